/*
 * Appends timestamped single-line messages to telemetry.log in a given directory, only when
 * enabled at construction. Write queues a line and returns at once, and one background loop
 * started in the constructor writes the queue to disk. DisposeAsync closes the queue and waits for
 * that loop to write the lines still queued.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace WindowsTelemetry;

public sealed class TelemetryFileLog : IAsyncDisposable
{
    private const int MaxBytes = 256 * 1024;
    /// <summary>
    /// Holds at most 128 pending lines; when full, new lines are dropped instead of blocking the
    /// caller.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(128)
    { SingleReader = true, FullMode = BoundedChannelFullMode.DropWrite });
    private readonly Task _worker;
    private readonly string _path;
    private readonly bool _enabled;

    public TelemetryFileLog(string directory, bool enabled = false)
    {
        _enabled = enabled;
        _path = Path.Combine(directory, "telemetry.log");
        _worker = enabled ? Task.Run(WriteLoopAsync) : Task.CompletedTask;
    }

    public void Write(string safeMessage)
    {
        if (!_enabled)
            return;
        // Messages over 512 characters or containing a line break are discarded silently, so each
        // entry stays on one line.
        if (safeMessage.Length > 512 || safeMessage.Contains('\n') || safeMessage.Contains('\r'))
            return;
        _queue.Writer.TryWrite($"{DateTimeOffset.UtcNow:O} {safeMessage}");
    }

    private async Task WriteLoopAsync()
    {
        await foreach (var line in _queue.Reader.ReadAllAsync())
        {
            // A failed write loses only the current line; the loop goes on with the next.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                var byteCount = Encoding.UTF8.GetByteCount(line + Environment.NewLine);
                // Rotates before a write that would push the file past 256 KiB, overwriting any
                // earlier telemetry.log.1, so at most two files are kept.
                if (File.Exists(_path) && new FileInfo(_path).Length + byteCount > MaxBytes)
                    File.Move(_path, _path + ".1", overwrite: true);
                await File.AppendAllTextAsync(_path, line + Environment.NewLine, Encoding.UTF8)
                    .ConfigureAwait(false);
            }
            catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _queue.Writer.TryComplete();
        await _worker.ConfigureAwait(false);
    }
}
