/*
 * Collects raw proxy-list text for the caller, either pasted into the box or read from a chosen
 * file. ImportText stays empty unless the dialog ends with a true DialogResult, so callers should
 * check ShowDialog's result first.
 */
using System;
using System.Windows;

namespace MProcessClient.Views
{
    public partial class ProxyImportWindow : Window
    {
        public string ImportText { get; private set; } = string.Empty;

        public ProxyImportWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// One button serves two roles: any non-whitespace text in the box is imported at once, and
        /// otherwise a file picker opens.
        /// </summary>
        private void ImportOrBrowse_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(InputBox.Text))
            {
                ImportText = InputBox.Text;
                DialogResult = true;
                Close();
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                Title = "选择代理列表文件"
            };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    var content = System.IO.File.ReadAllText(dialog.FileName);
                    // A whitespace-only file is rejected and the dialog stays open, so the user
                    // can pick again.
                    if (string.IsNullOrWhiteSpace(content))
                    {
                        System.Windows.MessageBox.Show("文件内容为空，请选择包含代理列表的文件。", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        return;
                    }
                    ImportText = content;
                    DialogResult = true;
                    Close();
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("读取文件失败: " + ex.Message, "错误", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }
            else
            {
                // Cancelling the picker with an empty box shows the expected line formats instead
                // of closing.
                System.Windows.MessageBox.Show("请输入或粘贴代理列表，或选择一个导入文件。\n格式: IP:Port 或 IP:Port:User:Pass", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
