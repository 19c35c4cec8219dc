using System.Windows;

namespace MProcessClient.Views;

public enum ExitDialogResult { Exit, Cancel }

public partial class ConfirmExitWindow : Window
{
    public ExitDialogResult Result { get; private set; } = ExitDialogResult.Cancel;

    public bool KillAcceleratedApps => KillAppsCheckBox.IsChecked == true;

    public ConfirmExitWindow()
    {
        InitializeComponent();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Result = ExitDialogResult.Exit;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
