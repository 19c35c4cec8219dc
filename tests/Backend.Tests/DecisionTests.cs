using WinDivertPoC.Decision;

namespace Backend.Tests;

public class DecisionTests
{
    public DecisionTests() => L3RuleStore.LoadFromCache();

    private static ConnectionContext Ctx(bool own = false, string sni = "", bool range = false, bool download = false,
        bool kill = false, bool global = false, bool upstream = true, ushort track = 0) => new()
    {
        IsOwnUpstream = own, TlsSni = sni, IsHttpRangeRequest = range, IsLikelyDownloadRequest = download,
        BlockDirectConnect = kill, GlobalProxyEnabled = global, HasAnyUpstreamProxy = upstream,
        TrackPort = track, InitialAction = DecisionAction.Proxy
    };

    public static TheoryData<string, ConnectionContext, DecisionAction> Table() => new()
    {
        { "global without upstream fails closed", Ctx(global: true, upstream: false, sni: "local.test"), DecisionAction.Block },
        { "global with upstream", Ctx(global: true), DecisionAction.Proxy },
        { "own channel, blacklisted subdomain", Ctx(own: true, sni: "www.CASINO.test"), DecisionAction.Block },
        { "third-party channel is not blacklisted", Ctx(sni: "casino.test"), DecisionAction.Proxy },
        { "video category off unless disabled", Ctx(own: true, sni: "videos.test"), DecisionAction.Proxy },
        { "local forwarding goes direct", Ctx(sni: "cdn.local.test"), DecisionAction.Direct },
        { "kill switch vetoes local forwarding", Ctx(sni: "cdn.local.test", kill: true), DecisionAction.Proxy },
        { "http range goes direct", Ctx(range: true, download: true, own: true), DecisionAction.Direct },
        { "kill switch vetoes range, own download throttled", Ctx(range: true, download: true, own: true, kill: true), DecisionAction.Throttle },
        { "third-party download not throttled", Ctx(download: true), DecisionAction.Proxy },
        { "own large flow throttled", Ctx(own: true, track: 40001), DecisionAction.Throttle },
        { "own small flow keeps initial", Ctx(own: true, track: 40002), DecisionAction.Proxy },
    };

    [Theory]
    [MemberData(nameof(Table))]
    public void Engine_applies_first_matching_rule(string name, ConnectionContext context, DecisionAction expected)
    {
        L4FlowTracker.Remove(40001);
        L4FlowTracker.AddDownloadBytes(40001, 2000);
        var result = new DecisionEngine().Evaluate(context);
        Assert.True(expected == result.Action, name);
        Assert.Matches("^[A-Z0-9_]+$", result.ReasonCode);
        Assert.Equal(expected == DecisionAction.Throttle ? 50000 : 0, result.ThrottleRateBytesPerSec);
    }

    [Fact]
    public void Own_verified_proxy_matches_host_port_and_user()
    {
        Assert.True(L3RuleStore.IsOwnVerifiedProxy("OWN.proxy.test", 1080, " own "));
        Assert.False(L3RuleStore.IsOwnVerifiedProxy("own.proxy.test", 1081, "own"));
        Assert.False(L3RuleStore.IsOwnVerifiedProxy("third.proxy.test", 1080, "other"));
    }

    [Fact]
    public void Blacklist_domains_follow_own_verify_results()
    {
        var categories = new[]
        {
            new BlacklistCategory { Id = "video", Domains = ["videos.test"] },
            new BlacklistCategory { Id = "ads", Domains = ["ads.test", "ADS.test"] },
        };
        var bundle = new CloudPolicyBundle
        {
            Blacklists = categories,
            VerifyResults = [new VerifyResultItem { IsOwn = true, IsVideoDisabled = 1, BlacklistIds = ["video"] },
                             new VerifyResultItem { IsOwn = false, BlacklistIds = ["ads"] }]
        };
        Assert.Equal(["videos.test"], bundle.GetAllBlacklistDomains());
        Assert.Equal(["videos.test", "ads.test"], new CloudPolicyBundle { Blacklists = categories }.GetAllBlacklistDomains());
    }
}
