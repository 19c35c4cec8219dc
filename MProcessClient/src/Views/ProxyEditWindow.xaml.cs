/*
 * Modal edit dialog whose code-behind only reports OK as a true DialogResult and Cancel as false,
 * and then closes.
 */
using System.Windows;

namespace MProcessClient.Views
{
    public partial class ProxyEditWindow : Window
    {
        public ProxyEditWindow()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
