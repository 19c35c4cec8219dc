/*
 * Shows an update prompt filled from an UpdateInfoDto and stores the user's choice in Result for
 * the caller to read after the dialog closes. The constructor sets the texts and, for a forced
 * update, collapses every button except the update action. The Closing handler cancels any close
 * whose Result is not Update, so a forced dialog can only end through UpdateButton_Click.
 */
using System.Windows;
using System.Windows.Media;
using MProcessClient.Services;

namespace MProcessClient.Views;

public partial class UpdateDialog : Window
{
    private readonly bool _forceUpdate;

    /// <summary>
    /// Defaults to Later, so a non-forced dialog closed by other means, such as the window frame,
    /// reports Later.
    /// </summary>
    public UpdateDialogResult Result { get; private set; } = UpdateDialogResult.Later;

    public UpdateDialog(UpdateInfoDto info)
    {
        InitializeComponent();
        _forceUpdate = info.ForceUpdate;
        Closing += UpdateDialog_Closing;

        TitleTextBlock.Text = info.ForceUpdate ? "强制更新" : "发现新版本";
        SubtitleTextBlock.Text = info.ForceUpdate
            ? "当前版本已停止服务，请立即完成升级。"
            : "检测到可用新版本，建议现在完成更新。";
        VersionTextBlock.Text = $"v{info.VersionName}";
        NotesTextBlock.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "暂无更新说明" : info.ReleaseNotes;

        if (info.ForceUpdate)
        {
            ModeBadgeText.Text = "强制更新";
            ModeBadge.Background = new SolidColorBrush(Color.FromRgb(0xE0, 0x5A, 0x47));
            HintTextBlock.Text = "必须升级后才能继续使用。";
            IgnoreButton.Visibility = Visibility.Collapsed;
            LaterButton.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
            UpdateActionButton.Content = "立即升级";
        }
        else
        {
            ModeBadgeText.Text = "普通更新";
            ModeBadge.Background = new SolidColorBrush(Color.FromRgb(0x2C, 0x8E, 0xF4));
            HintTextBlock.Text = "可以稍后更新，也可以忽略此版本。";
        }
    }

    private void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        Result = UpdateDialogResult.Update;
        DialogResult = true;
        Close();
    }

    private void IgnoreButton_Click(object sender, RoutedEventArgs e)
    {
        Result = UpdateDialogResult.Ignore;
        DialogResult = false;
        Close();
    }

    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        Result = UpdateDialogResult.Later;
        DialogResult = false;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // With a forced update this button is already collapsed, and this check makes it do
        // nothing anyway.
        if (_forceUpdate)
        {
            return;
        }
        Result = UpdateDialogResult.Later;
        DialogResult = false;
        Close();
    }

    private void UpdateDialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // UpdateButton_Click sets Result to Update before calling Close, so it is the only path
        // that passes this check when the update is forced.
        if (_forceUpdate && Result != UpdateDialogResult.Update)
        {
            e.Cancel = true;
        }
    }
}
