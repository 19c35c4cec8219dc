using System.Security.Cryptography;
using System.Text;
using WindowsTelemetry;

namespace WindowsTelemetry.Tests;

public class TelemetryOptionsTests
{
    private static readonly RSA Key = RSA.Create(3072);
    private static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();

    private static TelemetryOptions Valid() => new("https://t.example.com/v1/events", "BelvoVik", "key-123", "k1", PublicPem);

    private static Stream Json(string json) => new MemoryStream(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void Load_reads_case_insensitive_json_and_validates()
    {
        var json = $$"""{"endpoint":"https://t.example.com/v1/events","appid":"BelvoVik","APPKEY":"key-123","keyId":"k1","publicKeyPem":{{System.Text.Json.JsonSerializer.Serialize(PublicPem)}}}""";
        var options = TelemetryOptions.Load(Json(json), "BelvoVik");
        Assert.Equal(Valid(), options);
        Assert.Equal("Missing telemetry configuration", Assert.Throws<InvalidDataException>(() => TelemetryOptions.Load(Json("null"), "BelvoVik")).Message);
    }

    public static TheoryData<string, TelemetryOptions> Invalid()
    {
        var smallKey = RSA.Create(2048).ExportSubjectPublicKeyInfoPem();
        var v = Valid();
        return new()
        {
            { "Telemetry requires an HTTPS endpoint", v with { Endpoint = "http://t.example.com/" } },
            { "Telemetry requires an HTTPS endpoint", v with { Endpoint = "https://u:p@t.example.com/" } },
            { "Telemetry requires an HTTPS endpoint", v with { Endpoint = "https://t.example.com/?a=1" } },
            { "Telemetry requires an HTTPS endpoint", v with { Endpoint = "https://t.example.com/#x" } },
            { "Telemetry application identity mismatch", v with { AppId = "Other" } },
            { "Missing telemetry credentials", v with { AppKey = "a b" } },
            { "Missing telemetry credentials", v with { AppKey = "ключ" } },
            { "Missing telemetry credentials", v with { KeyId = " " } },
            { "Only the server public key is allowed", v with { PublicKeyPem = Key.ExportPkcs8PrivateKeyPem() } },
            { "Unsupported telemetry RSA key size", v with { PublicKeyPem = smallKey } },
        };
    }

    [Theory]
    [MemberData(nameof(Invalid))]
    public void Validate_refuses_each_broken_rule(string message, TelemetryOptions options)
    {
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => options.Validate("BelvoVik")).Message);
    }

    [Fact]
    public void EncryptHost_decrypts_with_private_key_and_refuses_overlong_host()
    {
        var cipher = Convert.FromBase64String(Valid().EncryptHost(" Proxy.Example.COM "));
        Assert.Equal(384, cipher.Length);
        Assert.Equal("proxy.example.com", Encoding.UTF8.GetString(Key.Decrypt(cipher, RSAEncryptionPadding.OaepSHA256)));

        var longHost = string.Join('.', Enumerable.Repeat(new string('a', 60), 6));
        Assert.Throws<ArgumentException>(() => Valid().EncryptHost(longHost));
    }

    [Fact]
    public void NormalizeHost_accepts_ips_and_names_only()
    {
        Assert.Equal("::1", TelemetryOptions.NormalizeHost("[::1]"));
        Assert.Equal("10.0.0.1", TelemetryOptions.NormalizeHost(" 10.0.0.1 "));
        Assert.Equal("host.example", TelemetryOptions.NormalizeHost("HOST.example"));
        foreach (var bad in new[] { "", "a b", "http://x/", "x_y!" })
            Assert.Throws<ArgumentException>(() => TelemetryOptions.NormalizeHost(bad));
    }
}

public class TelemetryFileLogTests
{
    private static string NewFolder() => Directory.CreateTempSubdirectory("tlog").FullName;

    [Fact]
    public async Task Disabled_log_writes_nothing()
    {
        var dir = NewFolder();
        await using (var log = new TelemetryFileLog(dir))
            log.Write("hello");
        Assert.False(File.Exists(Path.Combine(dir, "telemetry.log")));
    }

    [Fact]
    public async Task Dispose_drains_queue_and_drops_multiline_or_overlong()
    {
        var dir = NewFolder();
        await using (var log = new TelemetryFileLog(dir, enabled: true))
        {
            log.Write("one");
            log.Write("two\nlines");
            log.Write("three\r");
            log.Write(new string('x', 513));
            log.Write(new string('y', 512));
        }
        var lines = File.ReadAllLines(Path.Combine(dir, "telemetry.log"));
        Assert.Equal(2, lines.Length);
        Assert.EndsWith(" one", lines[0]);
        Assert.EndsWith(new string('y', 512), lines[1]);
    }

    [Fact]
    public async Task Rotates_to_dot_one_past_256_KiB()
    {
        var dir = NewFolder();
        var path = Path.Combine(dir, "telemetry.log");
        File.WriteAllText(path, new string('o', 256 * 1024 - 10));
        await using (var log = new TelemetryFileLog(dir, enabled: true))
            log.Write("new line");
        Assert.Equal(256 * 1024 - 10, new FileInfo(path + ".1").Length);
        Assert.EndsWith(" new line", File.ReadAllText(path).TrimEnd());
    }
}
