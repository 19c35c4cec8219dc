/*
 * Finds an app icon in two stages. First it loads an asset file, rooted or relative to the base
 * directory, into a frozen BitmapImage. Otherwise it takes the associated icon of the first
 * running process with that image name whose main module path can be read. Any exception along the
 * way gives null.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MProcessClient.Services;

/// <summary>
/// The icon of a predefined app: its asset file, else the icon of its running process, else
/// null so the entry shows IconText.
/// </summary>
public static class PredefinedAppIconResolver
{
    public static ImageSource? Resolve(string processName, string? iconAssetPath)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(iconAssetPath))
            {
                var path = Path.IsPathRooted(iconAssetPath)
                    ? iconAssetPath
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, iconAssetPath);
                if (File.Exists(path))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not left open
                    // afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path);
                    image.EndInit();
                    // A frozen image can be used from threads other than the one that made it.
                    image.Freeze();
                    return image;
                }
            }

            // GetProcessesByName expects the name without ".exe", so "app.exe" becomes "app".
            var name = Path.GetFileNameWithoutExtension(processName);
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    string? exe;
                    // Reading MainModule can throw for processes the caller may not inspect. Such
                    // processes are skipped instead of ending the search.
                    try { exe = process.MainModule?.FileName; } catch { continue; }
                    if (exe == null) continue;
                    using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                    if (icon == null) continue;
                    // The HICON is copied into a WPF BitmapSource here, which lets the using block
                    // dispose the Icon.
                    var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    source.Freeze();
                    return source;
                }
            }
        }
        catch { }
        return null;
    }
}
