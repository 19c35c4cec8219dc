/*
 * Turns start at login on and off through a value under the current user's Run key that holds the
 * quoted executable path. Every method swallows registry errors, so IsEnabled then reports false
 * and Enable or Disable silently do nothing.
 */
using System;
using Microsoft.Win32;

namespace MProcessClient.Services;

/// <summary>Start at login through the current user's Run key.</summary>
public static class AutoStartManager
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BelvoVik";

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Only a string value counts, so a value of another type reads as disabled.
            return key?.GetValue(ValueName) is string;
        }
        catch { return false; }
    }

    public static void Enable()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The quotes keep a path with spaces together as one command.
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        }
        catch { }
    }

    public static void Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing key or value is not treated as an error.
            key?.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch { }
    }
}
