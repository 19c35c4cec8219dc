/*
 * Settings dialog whose Save and Cancel only set DialogResult, plus a manual update check. The
 * check compares the running assembly's version with the update service's answer, then either
 * reports an error or that the version is current, or shows UpdateDialog. The user's choice there
 * starts the update through the main window, opens the download link, or marks that version as
 * ignored.
 */
using System;
using System.Reflection;
using System.Windows;
using MProcessClient.Services;
using MessageBox = System.Windows.MessageBox;

namespace MProcessClient.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
                var service = new UpdateService();
                var result = await service.CheckForUpdateAsync(currentVersion);

                if (!result.Success)
                {
                    MessageBox.Show(string.IsNullOrWhiteSpace(result.ErrorMessage) ? "检查更新失败，请稍后再试。" : result.ErrorMessage,
                        "检查更新", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A missing UpdateInfo is handled like having no new version, which is why the
                // later non-null assertion holds.
                if (result.UpdateInfo == null || !result.HasNewVersion)
                {
                    MessageBox.Show("当前已经是最新版本。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var info = result.UpdateInfo!;
                var dialog = new UpdateDialog(info) { Owner = this };
                dialog.ShowDialog();

                // A forced update proceeds whatever the user chose in the dialog, including simply
                // closing it.
                if (info.ForceUpdate || dialog.Result == UpdateDialogResult.Update)
                {
                    // The main window runs the update when it is available; otherwise the download
                    // URL is handed to the shell to open.
                    if (System.Windows.Application.Current.MainWindow is MainWindow mainWindow)
                        await mainWindow.StartUpdateAsync(info, info.ForceUpdate);
                    else
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = info.DownloadUrl,
                            UseShellExecute = true
                        });
                }
                else if (dialog.Result == UpdateDialogResult.Ignore)
                {
                    // Ignoring records the version so automatic checks skip it; this manual check
                    // still reports it.
                    UpdateService.IgnoreVersion(info);
                    MessageBox.Show("已忽略该版本，后续自动检查将不再提醒此版本。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the whole check, including one from the update start, is shown
                // to the user instead of escaping the async void handler.
                MessageBox.Show($"检查更新异常: {ex.Message}", "检查更新", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
