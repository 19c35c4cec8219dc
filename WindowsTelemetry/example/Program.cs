// Example: loads telemetry options, encrypts one host into an event and logs one line, as the
// client's TelemetryService does.
// Usage: dotnet run --project WindowsTelemetry/example -- <options.json> <host> <log folder>
using System.Text.Json;
using WindowsTelemetry;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: TelemetryExample <options.json> <host> <log folder>");
    return 2;
}

const string AppId = "BelvoVik";
TelemetryOptions options;
string encrypted;
try
{
    using (var stream = File.OpenRead(args[0]))
        options = TelemetryOptions.Load(stream, AppId);
    encrypted = options.EncryptHost(args[1]);
}
catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IOException or JsonException
                              or System.Security.Cryptography.CryptographicException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

var started = DateTimeOffset.UtcNow;
var evt = new TelemetryEvent
{
    EventId = Guid.NewGuid().ToString(),
    ClientId = Environment.MachineName,
    AppId = options.AppId,
    AppVersion = "1.0.0",
    Timestamp = started,
    Result = "success",
    Stage = "engine_ready",
    ServerAddressEnc = encrypted,
    ServerAddressKeyId = options.KeyId,
};

await using (var log = new TelemetryFileLog(args[2], enabled: true))
    log.Write($"{evt.Event} {evt.Result} {evt.Stage}");

Console.WriteLine(JsonSerializer.Serialize(evt, new JsonSerializerOptions { WriteIndented = true }));
return 0;
