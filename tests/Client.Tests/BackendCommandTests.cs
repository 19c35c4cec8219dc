using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO.Pipes;
using MProcessClient.Models;
using MProcessClient.Services;

namespace Client.Tests;

/// <summary>The client's commands to the backend, answered over the backend's pipe by this test.</summary>
public sealed class BackendCommandTests : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ConcurrentQueue<string> _commands = new();
    private Func<string, string> _reply = _ => "OK";
    private readonly Task _serving;

    /// <summary>The pipe is listening when the constructor returns.</summary>
    public BackendCommandTests() => _serving = Serve(NewPipe());

    private static NamedPipeServerStream NewPipe() => new("TorveToPipe", PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task Serve(NamedPipeServerStream pipe)
    {
        while (true)
        {
            try { await pipe.WaitForConnectionAsync(_stop.Token); }
            catch { pipe.Dispose(); return; }
            var connected = pipe;
            pipe = NewPipe();
            _ = Task.Run(async () =>
            {
                using (connected)
                {
                    var command = await new StreamReader(connected).ReadLineAsync();
                    if (command == null) return;
                    _commands.Enqueue(command);
                    await new StreamWriter(connected) { AutoFlush = true }.WriteLineAsync(_reply(command));
                }
            });
        }
    }

    [Fact]
    public async Task A_refused_proxy_switch_is_sent_again()
    {
        int setConfigs = 0;
        _reply = command => command.StartsWith("SET_CONFIG ") && Interlocked.Increment(ref setConfigs) == 1 ? "FAIL busy" : "OK";
        var engine = new EngineService(new IpcService());
        var proxy = new ProxyConfig { ProxyHost = "127.0.0.1", ProxyPort = 1080 };

        await engine.ApplyProxyAsync(proxy);
        await engine.ApplyProxyAsync(proxy);
        await engine.ApplyProxyAsync(proxy);

        Assert.Equal(2, _commands.Count(c => c.StartsWith("SET_CONFIG ")));
    }

    [Fact]
    public async Task A_renamed_accelerating_app_moves_to_its_new_name_in_the_engine()
    {
        var library = new ProcessLibraryManager(new IpcService());
        var item = new ApplicationItem { DisplayName = "Game", ProcessName = "old game.exe", IsAccelerating = true };

        library.EditApplication(item, new ApplicationItem { DisplayName = "Game", ProcessName = "new game.exe" },
            new ObservableCollection<ApplicationItem> { item });

        for (int i = 0; i < 100 && _commands.Count < 2; i++) await Task.Delay(20);
        Assert.Equal(new[] { "ADD_NAME new game.exe", "REMOVE_NAME old game.exe" }, _commands.Order());
    }

    [Fact]
    public void A_malformed_library_is_reported_and_kept_beside()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "state", "process_library.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, """[{"DisplayName":"Game","ProcessName":"game.ex""");
        var library = new ProcessLibraryManager(new IpcService());
        var status = new List<string>();
        library.StatusMessageChanged += status.Add;

        Assert.Empty(library.LoadProcessLibrary());
        Assert.StartsWith("加载进程库失败", Assert.Single(status));
        library.SaveProcessLibrary(new ObservableCollection<ApplicationItem>());
        Assert.Equal("""[{"DisplayName":"Game","ProcessName":"game.ex""", File.ReadAllText(path + ".bak"));
    }

    public void Dispose()
    {
        _stop.Cancel();
        _serving.Wait();
    }
}
