/*
 * Proxy manager window that hosts its own view model and remembers which test host the user picked
 * from a drop-down menu. The view model ends the dialog through CloseAction; DialogResult becomes
 * true only when it has set ResultProxy, so a plain close reports false to ShowDialog.
 */
using System.Windows;
using MProcessClient.ViewModels;

namespace MProcessClient.Views
{
    public partial class ProxyManagerWindow : Window
    {
        public ProxyManagerWindow()
        {
            InitializeComponent();

            var vm = new ProxyManagerViewModel();
            DataContext = vm;

            vm.CloseAction = () =>
            {
                if (vm.ResultProxy != null)
                    DialogResult = true;
                Close();
            };
        }

        public string SelectedTestTarget { get; private set; } = "global.bing.com";

        /// <summary>
        /// The context menu is opened in code, anchored below the button, so a normal left click
        /// shows it.
        /// </summary>
        private void BtnTestTarget_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// Each menu item carries its host in Tag, and the label is looked up inside the button's
        /// template, because template parts are not fields of the window.
        /// </summary>
        private void TestTarget_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.MenuItem item && item.Tag is string target)
            {
                SelectedTestTarget = target;
                if (BtnTestTarget.Template.FindName("TestTargetLabel", BtnTestTarget) is System.Windows.Controls.TextBlock txt)
                    txt.Text = target;
            }
        }
    }
}
