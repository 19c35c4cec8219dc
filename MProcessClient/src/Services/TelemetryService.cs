/*
 * Times acceleration attempts and, when the options load, posts one event per distinct host with
 * the outcome, the duration and the encrypted host. Options and the log are fixed at type
 * initialization. Attempt records the outcome, and its Dispose builds the events, writes a summary
 * log line and starts the posts without awaiting them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using WindowsTelemetry;

namespace MProcessClient.Services;

/// <summary>
/// Reports how an acceleration attempt ended. Off unless telemetry.json beside the executable
/// holds valid options for this app. Hosts are sent only encrypted (EncryptHost).
/// </summary>
public static class TelemetryService
{
    private const string AppId = "BelvoVik";
    /// <summary>
    /// Null when telemetry.json is missing or invalid. That disables both posting and the file log.
    /// </summary>
    private static readonly TelemetryOptions? Options = LoadOptions();
    private static readonly TelemetryFileLog Log = new(
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"), enabled: Options != null);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private static TelemetryOptions? LoadOptions()
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetry.json"));
            return TelemetryOptions.Load(stream, AppId);
        }
        catch { return null; }
    }

    /// <summary>
    /// Hosts are fetched only when the attempt is disposed, so the list reflects the end of the
    /// attempt.
    /// </summary>
    public static Attempt BeginAttempt(string name, Func<IEnumerable<string>> hosts) => new(name, hosts);

    /// <summary>Cancelled() or EngineReady() settle it; Dispose reports it (unsettled = failed).</summary>
    public sealed class Attempt : IDisposable
    {
        private readonly string _name;
        private readonly Func<IEnumerable<string>> _hosts;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        /// <summary>
        /// An attempt that is disposed without being settled reports "failed".
        /// </summary>
        private string _result = "failed";
        private bool _disposed;

        internal Attempt(string name, Func<IEnumerable<string>> hosts) { _name = name; _hosts = hosts; }

        /// <summary>
        /// Cancelled and EngineReady can both be called, and the later call decides the result.
        /// </summary>
        public void Cancelled() => _result = "cancelled";

        public void EngineReady() => _result = "success";

        public void Dispose()
        {
            // A second Dispose does nothing. Without options nothing is logged or sent.
            if (_disposed || Options == null) return;
            _disposed = true;
            var options = Options;
            var events = new List<TelemetryEvent>();
            // If collecting hosts or encrypting one throws ArgumentException, the events built so
            // far are still logged and sent.
            try
            {
                // Hosts are de-duplicated case-insensitively, so "a.example" and "A.example" give
                // one event.
                foreach (var host in _hosts().Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    events.Add(new TelemetryEvent
                    {
                        EventId = Guid.NewGuid().ToString(),
                        ClientId = ClientId,
                        AppId = options.AppId,
                        AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0",
                        Timestamp = DateTimeOffset.UtcNow,
                        Result = _result,
                        Stage = _name,
                        DurationMs = _watch.ElapsedMilliseconds,
                        ServerAddressEnc = options.EncryptHost(host),
                        ServerAddressKeyId = options.KeyId
                    });
                }
            }
            catch (ArgumentException) { }
            Log.Write($"{_name} {_result} events={events.Count} duration_ms={_watch.ElapsedMilliseconds}");
            // The posts are fire-and-forget. PostAsync swallows its own errors, so nothing reaches
            // Dispose.
            foreach (var evt in events) _ = PostAsync(options, evt);
        }
    }

    /// <summary>
    /// A SHA-256 of "machine|user" as hex, cut to its first 32 characters (128 bits) and
    /// lowercased, so it stays the same on each run for the same machine and user.
    /// </summary>
    private static readonly string ClientId = Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..32].ToLowerInvariant();

    private static async Task PostAsync(TelemetryOptions options, TelemetryEvent evt)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, options.Endpoint)
            {
                Content = new StringContent(JsonSerializer.Serialize(evt), Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-App-Key", options.AppKey);
            // The response is disposed unread, and its status is not checked.
            using var response = await Http.SendAsync(request);
        }
        catch { }
    }
}
