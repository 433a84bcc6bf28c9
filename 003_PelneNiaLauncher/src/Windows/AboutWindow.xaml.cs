using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows;
using PelneNia.Launcher.Services;

namespace PelneNia.Launcher.Windows;

/// <summary>
/// 关于窗口
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// One base address serves both the version query and the updater's --apiUrl argument, so both
    /// reach the same server.
    /// </summary>
    private const string ApiBaseUrl = "https://api.toolbox.example";
    
    /// <summary>
    /// LoadActivationStatus calls LoadLicense on this instance every time it runs, so the panel
    /// re-reads the stored license instead of relying on earlier state.
    /// </summary>
    private readonly LicenseService _licenseService;

    public AboutWindow()
    {
        InitializeComponent();
        _licenseService = new LicenseService();
        LoadVersionInfo();
        LoadActivationStatus();
    }
    
    /// <summary>
    /// 加载版本和版权信息
    /// </summary>
    private void LoadVersionInfo()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        
        // 版本号显示格式: 主.次.构建
        VersionRun.Text = version != null 
            ? $"{version.Major}.{version.Minor}.{version.Build}" 
            : "1.0.0";
        
        // 版权信息
        var copyright = assembly.GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>();
        // Used only when the assembly carries no AssemblyCopyrightAttribute.
        CopyrightRun.Text = copyright?.Copyright ?? "Copyright © 2026 Sample Studio";
    }
    
    /// <summary>
    /// 加载激活状态
    /// </summary>
    private void LoadActivationStatus()
    {
        // Must run before IsActivated and LicenseInfo are read, because both come from the loaded
        // license.
        _licenseService.LoadLicense();
        
        // There are three display states. The second applies only when a license exists and
        // IsValid is false. A null LicenseInfo, or a non-activated license whose IsValid is true,
        // falls through to the third state.
        if (_licenseService.IsActivated)
        {
            // 已激活
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53));
            StatusTextBlock.Text = "已激活";
            StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53));
            
            MaskedCodeTextBlock.Text = _licenseService.GetMaskedCode();
            // LicenseInfo can still be null while activated, and "--" is shown in that case.
            RemainingDaysTextBlock.Text = _licenseService.LicenseInfo?.RemainingDays.ToString() ?? "--";
            RemainingDaysTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x00, 0xC8, 0x53));
            
            // Only the label changes; every state opens the same ActivationWindow through one
            // click handler.
            ActivationButton.Content = "查看";
        }
        else if (_licenseService.LicenseInfo != null && !_licenseService.LicenseInfo.IsValid)
        {
            // 已过期
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0x52, 0x52));
            StatusTextBlock.Text = "已过期";
            StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0x52, 0x52));
            
            MaskedCodeTextBlock.Text = _licenseService.GetMaskedCode();
            // Shown as 0 directly instead of being read from LicenseInfo.
            RemainingDaysTextBlock.Text = "0";
            RemainingDaysTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xFF, 0x52, 0x52));
            
            ActivationButton.Content = "去激活";
        }
        else
        {
            // 未激活
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x9A, 0xA0, 0xA6));
            StatusTextBlock.Text = "未激活";
            StatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x9A, 0xA0, 0xA6));
            
            MaskedCodeTextBlock.Text = "---";
            RemainingDaysTextBlock.Text = "--";
            
            ActivationButton.Content = "去激活";
        }
    }
    
    /// <summary>
    /// 激活按钮点击
    /// </summary>
    private void ActivationButton_Click(object sender, RoutedEventArgs e)
    {
        // Owner ties the dialog to this window, so it stays in front of it.
        var dialog = new ActivationWindow
        {
            Owner = this
        };
        
        // ShowDialog returns bool?. Only true, which ActivationWindow sets after a successful
        // activation, triggers a refresh. Cancel or closing the window yields false or null.
        if (dialog.ShowDialog() == true)
        {
            // 激活成功，刷新状态
            LoadActivationStatus();
        }
    }
    
    /// <summary>
    /// 获取当前版本号
    /// </summary>
    private static string GetCurrentVersion()
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        // Uses the same three-part format as the displayed version, so the server receives exactly
        // what the user sees.
        return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
    }
    
    /// <summary>
    /// 检查更新按钮点击
    /// </summary>
    private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabled for the duration of the request so checks cannot overlap; the finally block
            // always restores it.
            CheckUpdateButton.IsEnabled = false;
            CheckUpdateButton.Content = "检查中...";
            
            var currentVersion = GetCurrentVersion();
            var url = $"{ApiBaseUrl}/api/software/version?projectId=toolbox&currentVersion={Uri.EscapeDataString(currentVersion)}";
            
            // A new client is used per check. When the 15-second timeout expires it throws, and
            // the catch below reports that as a failed check.
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(15);
            
            var response = await httpClient.GetStringAsync(url);
            using var json = JsonDocument.Parse(response);
            
            // A missing or false hasUpdate counts as up to date. A non-boolean value makes
            // GetBoolean throw, which is reported through the catch.
            if (json.RootElement.TryGetProperty("hasUpdate", out var hasUpdateElement) && hasUpdateElement.GetBoolean())
            {
                var isForce = json.RootElement.TryGetProperty("isForce", out var isForceElement) && isForceElement.GetBoolean();
                // A missing or JSON-null latestVersion or changelog becomes an empty string in the
                // message.
                var latestVersion = json.RootElement.TryGetProperty("latestVersion", out var verElement) ? verElement.GetString() ?? "" : "";
                var changelog = json.RootElement.TryGetProperty("changelog", out var logElement) ? logElement.GetString() ?? "" : "";
                
                LaunchAboutUpdate(latestVersion, changelog, isForce);
            }
            else
            {
                MessageBox.Show("当前已是最新版本", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"检查更新失败：{ex.Message}", "检查更新", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            CheckUpdateButton.Content = "检查更新";
        }
    }
    
    /// <summary>
    /// 启动外部更新程序（从关于页面）
    /// </summary>
    private void LaunchAboutUpdate(string latestVersion, string changelog, bool isForce)
    {
        var message = isForce 
            ? $"发现重要更新 {latestVersion}\n\n更新日志：\n{changelog}\n\n此版本包含重要更新，程序将自动下载并安装新版本。"
            : $"发现新版本 {latestVersion}\n\n更新日志：\n{changelog}\n\n是否立即更新？";
        
        // A forced update offers only OK, so it cannot be declined here. An optional update offers
        // Yes and No.
        var result = isForce 
            ? MessageBox.Show(message, "强制更新", MessageBoxButton.OK, MessageBoxImage.Warning)
            : MessageBox.Show(message, "发现更新", MessageBoxButton.YesNo, MessageBoxImage.Information);
        
        // Continues only on OK for a forced update or Yes for an optional one; any other result
        // leaves the app running.
        if (!(isForce ? result == MessageBoxResult.OK : result == MessageBoxResult.Yes))
        {
            return;
        }
        
        // BaseDirectory ends with a separator, which is trimmed from the quoted --appDir so the
        // backslash does not escape the closing quote.
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        // A bare file name, not a full path; the updater receives the directory separately through
        // --appDir.
        var appExePath = "PelneNia.Launcher.exe";
        var updaterPath = Path.Combine(appDir, "Renlevel.Updater.exe");
        
        // The updater must sit in the application directory itself.
        if (!File.Exists(updaterPath))
        {
            MessageBox.Show("更新程序不存在，请手动下载更新。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        
        // Pipe-separated relative paths, passed to the updater as one quoted --preservePaths
        // argument.
        var preservePaths = "account.json|BrowserCache|license.json|Exports|Logs|Feedback|Config/autoscripts.json|Config/theme.json";
        // ToLower turns the flag into "true" or "false", for example "--force false" for an
        // optional update.
        var arguments = $"--projectId toolbox --apiUrl {ApiBaseUrl} " +
                       $"--appExePath \"{appExePath}\" --appDir \"{Path.TrimEndingDirectorySeparator(appDir)}\" --force {isForce.ToString().ToLower()} " +
                       $"--preservePaths \"{preservePaths}\"";
        
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = updaterPath,
                Arguments = arguments,
                UseShellExecute = true
            });
            // Runs only if Process.Start did not throw. If the launch fails, the app stays open
            // and the error is shown instead.
            Application.Current.Shutdown(0);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"启动更新程序失败: {ex.Message}", "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
