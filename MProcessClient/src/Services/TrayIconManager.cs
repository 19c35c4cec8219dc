/*
 * Keeps the app reachable from the Windows notification area while its WPF window is hidden. The
 * constructor builds the NotifyIcon and a context menu whose changing items carry Name strings,
 * and UpdateContextMenu finds them by those names to refresh text, checks and the
 * accelerated-process submenu from the view model each time the menu opens. ShowInTray hides the
 * window and shows the icon. HideFromTray restores the window and turns the icon off again. Menu
 * actions that touch the view model or WPF windows are run on the WPF dispatcher, and Dispose
 * releases the icon.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using MProcessClient.ViewModels;
using MProcessClient.Views;

namespace MProcessClient.Services;

public class TrayIconManager : IDisposable
{
    private readonly NotifyIcon _notifyIcon;
    private readonly Window _window;
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// Set by the first ShowInTray call, so the minimise balloon appears once per manager instance.
    /// </summary>
    private bool _hasShownTip = false;

    public TrayIconManager(Window window, MainWindowViewModel viewModel)
    {
        _window = window;
        _viewModel = viewModel;

        // Lookup order is icon.ico in the application folder, then the icon associated with the
        // executable; a null result or any exception falls back to the drawn icon from
        // CreateDefaultIcon.
        System.Drawing.Icon? trayIcon = null;
        try
        {
            var iconPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
            if (File.Exists(iconPath))
            {
                trayIcon = new System.Drawing.Icon(iconPath);
            }
            else
            {
                trayIcon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
            }
        }
        catch { }

        _notifyIcon = new NotifyIcon
        {
            Icon = trayIcon ?? CreateDefaultIcon(),
            Text = "云境进程代理Win",
            Visible = true
        };
        
        // Double-click and the first menu item both restore the window through HideFromTray.
        _notifyIcon.DoubleClick += OnTrayIconDoubleClick;
        _notifyIcon.ContextMenuStrip = CreateContextMenu();
    }

    /// <summary>
    /// Draws a 16x16 fallback on a transparent background: the fill covers pixels 2 to 13, and a
    /// DrawRectangle of width 11 outlines the same 2 to 13 span in white.
    /// </summary>
    private System.Drawing.Icon CreateDefaultIcon()
    {
        // 创建一个默认的托盘图标
        var bitmap = new System.Drawing.Bitmap(16, 16);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.Clear(System.Drawing.Color.Transparent);
            graphics.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(75, 0, 130)), 2, 2, 12, 12);
            graphics.DrawRectangle(System.Drawing.Pens.White, 2, 2, 11, 11);
        }

        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    /// <summary>
    /// 将窗口真正隐藏到托盘，确保关闭窗口后程序继续运行
    /// </summary>
    public void ShowInTray()
    {
        // Visible is set again because HideFromTray turns the icon off.
        _notifyIcon.Visible = true;
        _window.Hide();

        // 仅在第一次显示提示
        if (!_hasShownTip)
        {
            _notifyIcon.ShowBalloonTip(3000, "云境进程代理", "应用已最小化到系统托盘，双击图标可恢复窗口", ToolTipIcon.Info);
            _hasShownTip = true;
        }
    }

    /// <summary>
    /// 显示一条系统通知（托盘气泡）
    /// </summary>
    public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
    {
        // A balloon is shown by the tray icon, so the icon is made visible first, even while the
        // window is on screen.
        _notifyIcon.Visible = true;
        _notifyIcon.ShowBalloonTip(5000, title, message, icon);
    }

    /// <summary>
    /// 从托盘恢复窗口（通过 RestoreFromTray，保留现有窗口和 ViewModel）
    /// </summary>
    public void HideFromTray()
    {
        // MainWindow restores itself through RestoreFromTray. Any other window gets its taskbar
        // button, normal state, Show and Activate here.
        if (_window is MainWindow mainWindow)
        {
            mainWindow.RestoreFromTray();
        }
        else
        {
            _window.ShowInTaskbar = true;
            _window.WindowState = WindowState.Normal;
            _window.Show();
            _window.Activate();
        }
        // After a restore the tray icon stays off until ShowInTray or ShowNotification turns it on
        // again.
        _notifyIcon.Visible = false;
    }

    private void OnTrayIconDoubleClick(object? sender, EventArgs e)
    {
        HideFromTray();
    }

    /// <summary>
    /// The menu is built once. Each Name set here must match the string UpdateContextMenu passes to
    /// Items.Find, or that item is no longer refreshed.
    /// </summary>
    private ContextMenuStrip CreateContextMenu()
    {
        var menu = new ContextMenuStrip();

        // 显示/隐藏
        var showHideItem = new ToolStripMenuItem("显示主窗口");
        showHideItem.Name = "ShowHideItem";
        showHideItem.Click += (s, e) => { HideFromTray(); };
        menu.Items.Add(showHideItem);

        // 全局代理状态（动态更新）
        var globalProxyStatusItem = new ToolStripMenuItem("全局代理：关闭");
        globalProxyStatusItem.Name = "GlobalProxyStatusItem";
        // Disabled so it acts as a read-only status line; its text is replaced every time the menu
        // opens.
        globalProxyStatusItem.Enabled = false;
        menu.Items.Add(globalProxyStatusItem);

        // 关闭系统代理（快捷操作）
        var disableGlobalProxyItem = new ToolStripMenuItem("关闭全局代理");
        disableGlobalProxyItem.Name = "DisableGlobalProxyItem";
        // The click comes from the WinForms menu, so the async disable call is posted to the WPF
        // dispatcher.
        disableGlobalProxyItem.Click += async (s, e) => 
        { 
            await Application.Current.Dispatcher.InvokeAsync(async () => { await _viewModel.DisableGlobalProxyAsync(); });
        };
        menu.Items.Add(disableGlobalProxyItem);

        menu.Items.Add(new ToolStripSeparator());

        // 引擎启停
        var toggleEngineItem = new ToolStripMenuItem();
        toggleEngineItem.Name = "ToggleEngineItem";
        toggleEngineItem.Click += async (s, e) => { await OnToggleEngine(); };
        menu.Items.Add(toggleEngineItem);

        // 已加速进程（动态更新）
        var processesItem = new ToolStripMenuItem("已加速进程");
        processesItem.Name = "ProcessesItem";
        menu.Items.Add(processesItem);

        menu.Items.Add(new ToolStripSeparator());

        // 自启设置
        var autoStartItem = new ToolStripMenuItem("开机自启");
        autoStartItem.Name = "AutoStartItem";
        // CheckOnClick flips Checked before Click fires, so OnAutoStartToggle reads the new state.
        autoStartItem.CheckOnClick = true;
        autoStartItem.Click += OnAutoStartToggle;
        menu.Items.Add(autoStartItem);

        menu.Items.Add(new ToolStripSeparator());

        // 退出
        var exitItem = new ToolStripMenuItem("退出");
        // No Name is needed because nothing refreshes this item. The confirmation dialog runs
        // synchronously on the WPF dispatcher.
        exitItem.Click += (s, e) => Application.Current.Dispatcher.Invoke(ShowExitConfirmation);
        menu.Items.Add(exitItem);

        // Opening 事件：菜单每次弹出时动态更新状态
        menu.Opening += (s, e) => { UpdateContextMenu(menu); };

        return menu;
    }

    private void UpdateContextMenu(ContextMenuStrip menu)
    {
        // Toggle engine item
        var toggleEngineItem = menu.Items.Find("ToggleEngineItem", false).FirstOrDefault() as ToolStripMenuItem;
        if (toggleEngineItem != null)
        {
            toggleEngineItem.Text = _viewModel.IsProxyRunning ? "停止引擎" : "启动引擎";
        }

        // Processes list — 以子项方式更新
        var processesParentItem = menu.Items.Find("ProcessesItem", false).FirstOrDefault() as ToolStripMenuItem;
        if (processesParentItem != null)
        {
            // The submenu is rebuilt from scratch on each opening. It gets one disabled entry per
            // process with IsAccelerating set, or a single disabled placeholder when there are
            // none; for example, two accelerating processes give two entries.
            processesParentItem.DropDownItems.Clear();
            var accelerated = _viewModel.ProcessLibrary.Where(p => p.IsAccelerating).ToList();
            if (accelerated.Any())
            {
                foreach (var proc in accelerated)
                {
                    var subItem = new ToolStripMenuItem($"⚡ {proc.DisplayName}");
                    subItem.Enabled = false;
                    processesParentItem.DropDownItems.Add(subItem);
                }
            }
            else
            {
                var empty = new ToolStripMenuItem("(无)");
                empty.Enabled = false;
                processesParentItem.DropDownItems.Add(empty);
            }
        }

        // Auto start checkbox
        var autoStartItem = menu.Items.Find("AutoStartItem", false).FirstOrDefault() as ToolStripMenuItem;
        if (autoStartItem != null)
        {
            // Checked is read from the stored auto-start setting, so a change made elsewhere shows
            // on the next opening.
            autoStartItem.Checked = AutoStartManager.IsEnabled();
        }

        // Global proxy status
        var globalProxyStatusItem = menu.Items.Find("GlobalProxyStatusItem", false).FirstOrDefault() as ToolStripMenuItem;
        if (globalProxyStatusItem != null)
        {
            globalProxyStatusItem.Text = _viewModel.GlobalProxyEnabled 
                ? $"全局代理：已开启 · {_viewModel.GlobalProxyProxyDisplay}" 
                : "全局代理：关闭";
        }

        // Disable global proxy item — 仅在全局代理开启时显示
        var disableGlobalProxyItem = menu.Items.Find("DisableGlobalProxyItem", false).FirstOrDefault() as ToolStripMenuItem;
        if (disableGlobalProxyItem != null)
        {
            // Hidden and disabled together while the global proxy is off.
            disableGlobalProxyItem.Visible = _viewModel.GlobalProxyEnabled;
            disableGlobalProxyItem.Enabled = _viewModel.GlobalProxyEnabled;
        }
    }

    /// <summary>
    /// Stopping restores the window first and then runs StopEngineCommand. Starting is not done
    /// from the tray: a balloon hint is shown and the window is restored so processes can be
    /// picked.
    /// </summary>
    private async Task OnToggleEngine()
    {
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            if (_viewModel.IsProxyRunning)
            {
                HideFromTray();
                _viewModel.StopEngineCommand.Execute(null);
            }
            else
            {
                _notifyIcon.ShowBalloonTip(2000, "提示", "请在主窗口中选择进程加速", ToolTipIcon.Info);
                HideFromTray();
            }
        });
    }

    /// <summary>
    /// Enable or Disable is chosen from Checked, which CheckOnClick has already toggled.
    /// </summary>
    private void OnAutoStartToggle(object? sender, EventArgs e)
    {
        if (sender is ToolStripMenuItem menuItem)
        {
            if (menuItem.Checked)
                AutoStartManager.Enable();
            else
                AutoStartManager.Disable();
        }
    }

    private void ShowExitConfirmation()
    {
        var dlg = new Views.ConfirmExitWindow();

        // 为确认窗口设置 Owner，确保它属于主窗口的逻辑窗口树的一部分
        var ownerWindow = Application.Current.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible && w.WindowState != System.Windows.WindowState.Minimized);
        // The owner is the first window that is active, visible and not minimised. If none
        // qualifies, for example while the main window sits in the tray, or if setting Owner
        // throws, the dialog opens unowned at its default position.
        if (ownerWindow != null)
        {
            try
            {
                dlg.Owner = ownerWindow;
                dlg.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
            }
            catch { }
        }

        // ShowDialog blocks until the dialog closes, and only an Exit result continues past the
        // check below.
        dlg.ShowDialog();

        if (dlg.Result != Views.ExitDialogResult.Exit) return;

        // MainWindow performs the real close and receives the dialog's choice about killing
        // accelerated apps; any other window type shuts the application down directly.
        if (_window is Views.MainWindow mw)
        {
            mw.RealClose(dlg.KillAcceleratedApps);
        }
        else
        {
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Disposing the NotifyIcon removes it from the tray.
    /// </summary>
    public void Dispose()
    {
        _notifyIcon?.Dispose();
    }
}
