/*
 * Sends pipe command strings straight to IpcServer.HandleCommand and checks each reply text. It
 * covers process-name rules, per-pid proxy rules, base64 config round trips and traffic counters,
 * all on one shared ProxyState.
 */
using System.Text;
using WinDivertPoC;
using WinDivertPoC.Services;

namespace Backend.Tests;

/// <summary>The pipe commands through IpcServer's handler, with the state Program gives it.</summary>
public class IpcTests
{
    [Fact]
    public async Task Pipe_commands_keep_names_pid_rules_config_and_stats()
    {
        var state = new ProxyState();
        var server = new IpcServer(new RuleManager(), state);
        Task<string> Send(string command) => server.HandleCommand(command, CancellationToken.None);

        // The name keeps its inner space, so everything after the command word is taken as one
        // argument.
        Assert.Equal("OK", await Send("ADD_NAME My Game.exe"));
        Assert.Equal("My Game.exe", await Send("GET_RULES"));
        Assert.Equal("OK", await Send("REMOVE_NAME My Game.exe"));
        Assert.Equal("", await Send("GET_RULES"));

        Assert.Equal("OK", await Send("ADD_PID_RULE 4321 p.test 1080 user pass"));
        // A pid rule is listed as pid:host:port:user:pass. An empty list reads as EMPTY, unlike
        // the blank string that GET_RULES returns.
        Assert.Equal("4321:p.test:1080:user:pass", await Send("GET_PID_RULES"));
        Assert.Equal("OK", await Send("REMOVE_PID_RULE 4321"));
        Assert.Equal("EMPTY", await Send("GET_PID_RULES"));

        var cwd = Environment.CurrentDirectory;
        // SET_CONFIG writes config.json to the current directory, so the test works inside a fresh
        // temp directory and restores the old one afterwards.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("ipc").FullName;
        try
        {
            var json = """{"MagicIp":"198.19.0.1","ProxyPort":1080,"ProxyHost":"cfg.test","ProxyUser":"u","ProxyPass":"p","LocalPort":10089}""";
            Assert.Equal("OK", await Send("SET_CONFIG " + Convert.ToBase64String(Encoding.UTF8.GetBytes(json))));
            Assert.Equal(json, Encoding.UTF8.GetString(Convert.FromBase64String(await Send("GET_CONFIG"))));
            Assert.Contains("cfg.test", File.ReadAllText("config.json"));
            Assert.StartsWith("FAIL ", await Send("SET_CONFIG not-base64!"));
        }
        finally { Environment.CurrentDirectory = cwd; }

        state.TotalDownloadBytes = 200;
        state.TotalUploadBytes = 100;
        // Stats come back as download bytes, then upload bytes, separated by a pipe.
        Assert.Equal("200|100", await Send("GET_STATS"));
    }
}
