/*
 * Describes one predefined application entry with init-only data and derived display values: short
 * icon text, an icon image that PredefinedAppIconResolver looks up on each access, and a label
 * made of the name plus the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace MProcessClient.Services;

public class PredefinedAppEntry
{
    public string DisplayName { get; init; } = string.Empty;
    public string ProcessName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Region { get; init; } = "global";
    public IReadOnlyList<string> SuggestedChildren { get; init; } = Array.Empty<string>();
    public string? Launcher { get; init; }
    public string? Hint { get; init; }
    public string? IconAssetPath { get; init; }
    public bool HiddenFromList { get; init; }
    public string IconText => BuildIconText(DisplayName, ProcessName);
    public ImageSource? IconImage => PredefinedAppIconResolver.Resolve(ProcessName, IconAssetPath);
    public string DisplayText => $"{DisplayName} ({ProcessName})";

    /// <summary>
    /// Uses the display name, else the process name, else App. Text of two characters or fewer is
    /// returned uppercased. Text with whitespace takes the first letters of up to two words, so Net
    /// Client gives NC. Otherwise the first two characters are used, so tool.exe gives TO and
    /// my-app gives MY.
    /// </summary>
    private static string BuildIconText(string displayName, string processName)
    {
        var source = string.IsNullOrWhiteSpace(displayName) ? processName : displayName;
        if (string.IsNullOrWhiteSpace(source)) return "App";

        var cleaned = source
            .Replace(".exe", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Trim();
        if (cleaned.Length <= 2) return cleaned.ToUpperInvariant();

        if (cleaned.Any(char.IsWhiteSpace))
        {
            var parts = cleaned.Split(new[] { ' ', '\t', '\r', '\n', '-', '_', '(', '（' }, StringSplitOptions.RemoveEmptyEntries);
            var composed = new string(parts.Select(part => part[0]).Take(2).ToArray());
            if (composed.Length != 0) return composed.ToUpperInvariant();
        }

        return cleaned[..Math.Min(2, cleaned.Length)].ToUpperInvariant();
    }
}
