/*
 * Shows one store module's details in a dialog and reports the user's choice through DialogResult:
 * the install button sets it to true, and the close button leaves it unset. SetModule must be
 * called after construction to fill the named XAML controls. It also starts a background icon
 * download that later swaps the coloured letter placeholder for the image on the UI thread.
 * Whether the module is installed changes only the install button's label.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PelneNia.Core.Modules;
using PelneNia.Launcher.Helpers;

namespace PelneNia.Launcher.Windows
{
    public partial class ModuleDetailWindow : Window
    {
        private ModuleStoreInfo _module;
        private bool _isInstalled;

        public ModuleDetailWindow()
        {
            InitializeComponent();
        }

        public void SetModule(ModuleStoreInfo module, bool isInstalled = false)
        {
            _module = module;
            _isInstalled = isInstalled;

            NameText.Text = module.Name;
            VersionText.Text = $"v{module.Version}";
            DescriptionText.Text = module.Description ?? "暂无描述";
            SizeText.Text = FormatFileSize(module.FileSize);
            HashText.Text = string.IsNullOrEmpty(module.Sha256Hash) ? "未提供" : module.Sha256Hash;

            // 设置首字母
            FirstLetterText.Text = string.IsNullOrEmpty(module.Name) ? "?" : module.Name[0].ToString();

            // 设置默认颜色
            var colors = GetColors();
            // The Id's hash picks one of the eight colours. For example, a hash of -13 gives Abs
            // 13, and 13 % 8 = 5, which selects RGB(0, 188, 212).
            var colorIndex = Math.Abs(module.Id.GetHashCode()) % colors.Length;
            IconBorder.Background = new SolidColorBrush(colors[colorIndex]);

            // 异步加载图标
            if (!string.IsNullOrEmpty(module.IconUrl))
            {
                var iconUrl = module.IconUrl;
                // The download runs on a pool thread and is not awaited, so the window is usable
                // at once. A null bitmap leaves the letter placeholder in place.
                _ = Task.Run(async () =>
                {
                    var bitmap = await IconLoader.LoadFromUrlAsync(iconUrl, 112);
                    if (bitmap != null)
                    {
                        // WPF elements may be touched only on their dispatcher thread, so the pool
                        // thread hands the UI work over through Invoke.
                        Dispatcher.Invoke(() =>
                        {
                            // 创建一个包含首字母和图片的容器
                            var container = new System.Windows.Controls.Grid();

                            // 添加首字母文本
                            IconBorder.Child = null;
                            // Clearing the border's child first releases the element it held,
                            // because WPF rejects adding an element that still has a parent. The
                            // image is added after the letter, so it is drawn on top of it.
                            container.Children.Add(FirstLetterText);

                            // 添加图片
                            var image = new System.Windows.Controls.Image
                            {
                                Source = bitmap,
                                Stretch = Stretch.UniformToFill
                            };
                            container.Children.Add(image);

                            IconBorder.Child = container;
                        });
                    }
                });
            }

            // 显示修改通知
            if (!string.IsNullOrWhiteSpace(module.ChangeLog))
            {
                ChangeLogText.Text = module.ChangeLog;
                ChangeLogText.Visibility = Visibility.Visible;
                ChangeLogHeader.Visibility = Visibility.Visible;
            }

            // 授权信息
            if (module.RequiresLicense)
            {
                LicenseText.Visibility = Visibility.Visible;
            }

            // 安装按钮
            if (!isInstalled)
            {
                // Both branches show the button and differ only in the label. The click handler
                // does the same for either label.
                InstallButton.Visibility = Visibility.Visible;
                InstallButton.Content = "下载并安装";
            }
            else
            {
                InstallButton.Visibility = Visibility.Visible;
                InstallButton.Content = "检查更新";
            }
        }

        private Color[] GetColors()
        {
            return new[]
            {
                Color.FromRgb(33, 150, 243),
                Color.FromRgb(76, 175, 80),
                Color.FromRgb(255, 152, 0),
                Color.FromRgb(156, 39, 176),
                Color.FromRgb(244, 67, 54),
                Color.FromRgb(0, 188, 212),
                Color.FromRgb(255, 87, 34),
                Color.FromRgb(96, 125, 139)
            };
        }

        private string FormatFileSize(long bytes)
        {
            if (bytes <= 0) return "未知大小";

            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;
            double size = bytes;

            // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example,
            // 1536 gives 1.5 KB and 5,000,000 gives 4.77 MB; the 0.## format drops trailing zeros.
            // Sizes of zero or less show as unknown.
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }

            return $"{size:0.##} {units[unitIndex]}";
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // This is the only path that yields true, which the caller can read as a request to
            // install or check for updates.
            DialogResult = true;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
