/*
 * Prompts the user to get the .NET 6 runtime and exposes a never-remind choice for the caller to
 * read after the dialog closes. All three buttons close the window, and only NeverRemindButton
 * sets NeverRemind.
 */
using System;
using System.Windows;
using System.Diagnostics;

namespace PelneNia.Launcher.Windows
{
    /// <summary>
    /// .NET 6 运行时下载提示对话框
    /// </summary>
    public partial class RuntimeDownloadDialog : Window
    {
        // .NET 6
        private const string DotNet6DownloadUrl = "https://dotnet.microsoft.com/download/dotnet/6.0";

        /// <summary>
        /// 是否选择了"不再提醒"
        /// </summary>
        public bool NeverRemind { get; private set; } = false;

        public RuntimeDownloadDialog()
        {
            InitializeComponent();
        }

        private void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is needed to open a URL in the default browser on .NET Core and
            // later. If that fails, the URL is shown in a message box so the user can visit it by
            // hand.
            try
            {
                // 打开 .NET 6 下载页面
                Process.Start(new ProcessStartInfo
                {
                    FileName = DotNet6DownloadUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开下载页面，请手动访问：\n{DotNet6DownloadUrl}\n\n错误：{ex.Message}",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            Close();
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void NeverRemindButton_Click(object sender, RoutedEventArgs e)
        {
            NeverRemind = true;
            Close();
        }
    }
}
