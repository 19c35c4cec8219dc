/*
 * Process-wide singleton that maps keys to a proxy host, port and credentials. It loads the JSON
 * once in the constructor and rewrites the whole file on each SetAssignment. A missing, unreadable
 * or malformed file gives an empty store. Write failures are ignored, so memory can differ from
 * disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using MProcessClient.Models;

namespace MProcessClient.Services;

/// <summary>
/// Which proxy an emulator instance (its instance id) or an application ("proc:&lt;exe&gt;") uses.
/// Kept in state/proxy_assignments.json beside the process and proxy libraries.
/// </summary>
public class ProxyAssignmentStore
{
    public class Assignment
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
    }

    private static readonly string StorePath = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory, "state", "proxy_assignments.json");

    public static ProxyAssignmentStore Instance { get; } = new();

    /// <summary>
    /// Guards both the dictionary and the file write, so concurrent setters neither corrupt the map
    /// nor interleave writes.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, Assignment> _assignments;

    private ProxyAssignmentStore()
    {
        try
        {
            // A file containing the JSON literal null deserializes to null, and the ?? turns that
            // into an empty map. Keys compare ordinally and case-sensitively.
            _assignments = File.Exists(StorePath)
                ? JsonSerializer.Deserialize<Dictionary<string, Assignment>>(File.ReadAllText(StorePath)) ?? new()
                : new();
        }
        catch { _assignments = new(); }
    }

    /// <summary>A copy, so callers cannot change the stored entry; null when none.</summary>
    public Assignment? GetAssignment(string key)
    {
        lock (_lock)
        {
            return _assignments.TryGetValue(key, out var a)
                ? new Assignment { Host = a.Host, Port = a.Port, Username = a.Username, Password = a.Password }
                : null;
        }
    }

    public void SetAssignment(string key, ProxyConfig proxy)
    {
        lock (_lock)
        {
            // This replaces any earlier entry for the key. Username and Password take ProxyUser
            // and ProxyPass as they are, so an empty string is stored rather than null.
            _assignments[key] = new Assignment
            {
                Host = proxy.ProxyHost, Port = proxy.ProxyPort, Username = proxy.ProxyUser, Password = proxy.ProxyPass
            };
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
                File.WriteAllText(StorePath, JsonSerializer.Serialize(_assignments, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
