/*
 * Shows runtime, system and module-path details and edits the shared App.Config. The constructor
 * fills the controls from RuntimeHelper, ModuleRegistry and the config. The checkbox and theme
 * handlers write back and save immediately, and a theme change is also applied to the owning
 * MainWindow right away.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using PelneNia.Core.Common;
using PelneNia.Core.Modules;
using PelneNia.Launcher.Services;

namespace PelneNia.Launcher.Windows
{
    /// <summary>
    /// 设置窗口
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes to the named controls that call
            // creates.
            LoadSettings();
        }
        
        /// <summary>
        /// 加载设置
        /// </summary>
        private void LoadSettings()
        {
            // 版本信息
            var runtimeInfo = RuntimeHelper.GetRuntimeInfo();
            CurrentRuntimeText.Text = runtimeInfo.CurrentRuntime;
            Net6RuntimeText.Text = runtimeInfo.IsDotNet6Installed ? "已安装" : "未安装";
            
            // 系统与路径信息
            OsDescriptionText.Text = runtimeInfo.OsDescription;
            ArchitectureText.Text = runtimeInfo.Architecture;
            ModulePathTextBox.Text = ModuleRegistry.GetModulesDirectory();
            
            // 配置设置
            var config = App.Config;
            SkipRuntimeCheckCheckBox.IsChecked = config.SkipRuntimeCheck;

            // 选中当前主题
            string currentTheme = config.Theme ?? "default";
            // Selects the item whose Tag equals the saved theme name, treating a null theme as
            // "default". An unknown name leaves nothing selected.
            foreach (ComboBoxItem item in ThemeComboBox.Items)
            {
                if (item.Tag?.ToString() == currentTheme)
                {
                    ThemeComboBox.SelectedItem = item;
                    break;
                }
            }
        }
        
        private void OpenModulePath_Click(object sender, RoutedEventArgs e)
        {
            var modulesDir = ModuleRegistry.GetModulesDirectory();
            if (Directory.Exists(modulesDir))
            {
                // Opens the folder in the shell's file browser. A missing folder gets a message
                // instead of a failed launch.
                Process.Start(new ProcessStartInfo
                {
                    FileName = modulesDir,
                    UseShellExecute = true,
                    Verb = "open"
                });
            }
            else
            {
                MessageBox.Show("模块目录不存在", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        
        private void SkipRuntimeCheck_Changed(object sender, RoutedEventArgs e)
        {
            var config = App.Config;
            // IsChecked is nullable, so the indeterminate state counts as false.
            config.SkipRuntimeCheck = SkipRuntimeCheckCheckBox.IsChecked == true;
            config.Save();
        }

        private void ThemeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Acts only when the selected item carries a string Tag. The theme is saved before it
            // is applied.
            if (ThemeComboBox.SelectedItem is ComboBoxItem item && item.Tag is string theme)
            {
                // 保存主题设置
                var config = App.Config;
                config.Theme = theme;
                config.Save();

                // 立即应用主题
                if (Owner is MainWindow mainWindow)
                {
                    // The live switch reaches only an Owner that is a MainWindow; with any other
                    // owner the theme is saved but not applied here.
                    mainWindow.ApplyTheme(theme);
                }
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // 保存所有设置
            var config = App.Config;
            // The checkbox already saves on each change, so this repeats that write and then
            // confirms it to the user.
            config.SkipRuntimeCheck = SkipRuntimeCheckCheckBox.IsChecked == true;
            config.Save();

            MessageBox.Show("设置已保存", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
