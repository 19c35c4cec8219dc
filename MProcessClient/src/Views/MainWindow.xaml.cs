using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using MProcessClient.Services;
using MProcessClient.ViewModels;

namespace MProcessClient.Views;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel = new();
    private readonly TrayIconManager _tray;
    private bool _closing;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        _tray = new TrayIconManager(this, _viewModel);
        Loaded += async (_, _) => await _viewModel.InitializeAsync();
        // Exiting goes through the tray's exit item (ConfirmExitWindow, then RealClose).
        Closing += (_, e) =>
        {
            if (_closing) return;
            e.Cancel = true;
            _tray.ShowInTray();
        };
    }

    public void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Stops the engine (and the accelerated apps if asked), cleans up and exits.</summary>
    public async void RealClose(bool killAcceleratedApps)
    {
        if (_closing) return;
        _closing = true;
        try { await _viewModel.ShutdownAsync(killAcceleratedApps); }
        catch { }
        _tray.Dispose();
        Close();
        Application.Current.Shutdown();
    }

    /// <summary>Downloads and starts the update; exits on success so the updater can replace the files.</summary>
    public async Task StartUpdateAsync(UpdateInfoDto info, bool force)
    {
        var result = await new UpdateInstallService().PrepareAndStartUpdateAsync(info);
        if (result.Success)
        {
            RealClose(false);
            return;
        }
        MessageBox.Show(result.ErrorMessage, force ? "强制更新失败" : "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
    }

    private void LibraryList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            _viewModel.AddDroppedFiles(files);
    }
}
