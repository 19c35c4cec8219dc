/*
 * Hosts the given scan-results view model and lets it end the modal dialog by passing its chosen
 * DialogResult through CloseAction.
 */
using System.Windows;
using MProcessClient.ViewModels;

namespace MProcessClient.Views
{
    public partial class ScanResultsDialog : Window
    {
        public ScanResultsDialog(ScanResultsViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            vm.CloseAction = result =>
            {
                DialogResult = result;
                Close();
            };
        }
    }
}
