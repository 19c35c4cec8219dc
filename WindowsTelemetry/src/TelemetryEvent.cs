/*
 * Defines one dial_result telemetry record as an immutable record. Required properties must be set
 * in an object initializer, and the rest have defaults; the OS description and lower-cased process
 * architecture (for example "x64") are read from the running process. The default ServerAddressAlg
 * label names the RSA OAEP SHA-256 scheme that TelemetryOptions.EncryptHost applies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace WindowsTelemetry;

public sealed record TelemetryEvent
{
    public string Event { get; init; } = "dial_result";
    public required string EventId { get; init; }
    public required string ClientId { get; init; }
    public required string AppId { get; init; }
    public required string AppVersion { get; init; }
    public ulong VersionCode { get; init; }
    public string Platform { get; init; } = "windows";
    public string? OsVersion { get; init; } = RuntimeInformation.OSDescription;
    public string? Arch { get; init; } = RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
    public DateTimeOffset Timestamp { get; init; }
    public string Protocol { get; init; } = "socks5";
    public required string Result { get; init; }
    public int RasError { get; init; }
    public required string Stage { get; init; }
    public long DurationMs { get; init; }
    public int RetryCount { get; init; }
    public required string ServerAddressEnc { get; init; }
    public string ServerAddressAlg { get; init; } = "RSA-OAEP-SHA256";
    public required string ServerAddressKeyId { get; init; }
    /// <summary>
    /// Each instance gets its own dictionary seeded with one measurement entry; a caller that sets
    /// Properties replaces it and loses that entry.
    /// </summary>
    public Dictionary<string, string> Properties { get; init; } = new() { ["measurement"] = "engine_start" };
}
