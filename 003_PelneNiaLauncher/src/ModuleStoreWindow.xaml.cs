/*
 * Shows the module store: module entries already on disk in the local cache appear first, then the
 * list is refreshed from the server and cached again. Each store entry is merged with the locally
 * installed modules to decide whether it shows Install, Update or Installed. The Install and
 * Update buttons both run one install flow, which reports download progress into bound properties
 * and can be cancelled. Panel visibility is computed from a few private flags, so any code that
 * changes those flags must call UpdateVisibility afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PelneNia.Core.Modules;
using PelneNia.Launcher.Services;

namespace PelneNia.Launcher;

public partial class ModuleStoreWindow : Window, INotifyPropertyChanged
{
    private readonly ModuleInstaller _installer;
    private readonly ModuleCacheService _cacheService;
    private List<ModuleStoreItemViewModel> _modules = new();
    /// <summary>
    /// Starts true so the loading panel is visible before Loaded has run and chosen between cached
    /// data and a server fetch.
    /// </summary>
    private bool _isLoading = true;
    private string _errorMessage = string.Empty;
    private string _progressStatus = string.Empty;
    private string _progressDetail = string.Empty;
    private long _progressValue;
    private long _progressMaximum = 100;
    private string _statusMessage = "就绪";
    private bool _hasError = false;
    /// <summary>
    /// Set only by LoadFromCache. It decides whether a later refresh shows the loading panel and
    /// whether a refresh failure becomes a full error or just a status message.
    /// </summary>
    private bool _hasCachedData = false;
    private bool _isProgressVisible = false;

    public event PropertyChangedEventHandler? PropertyChanged;

    public List<ModuleStoreItemViewModel> Modules
    {
        get => _modules;
        set { _modules = value; OnPropertyChanged(); }
    }

    public Visibility LoadingVisibility => _isLoading ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The list is hidden while loading, on error, or while an install is in progress, so the
    /// progress panel replaces it.
    /// </summary>
    public Visibility ModuleListVisibility => (_isLoading || _hasError || _isProgressVisible) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// An install in progress hides any earlier load error until the install finishes.
    /// </summary>
    public Visibility ErrorVisibility => (_hasError && !_isProgressVisible) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ProgressVisibility => _isProgressVisible ? Visibility.Visible : Visibility.Collapsed;

    public string ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; OnPropertyChanged(); }
    }

    public string ProgressStatus
    {
        get => _progressStatus;
        set { _progressStatus = value; OnPropertyChanged(); }
    }

    public string ProgressDetail
    {
        get => _progressDetail;
        set { _progressDetail = value; OnPropertyChanged(); }
    }

    public long ProgressValue
    {
        get => _progressValue;
        set { _progressValue = value; OnPropertyChanged(); }
    }

    public long ProgressMaximum
    {
        get => _progressMaximum;
        set { _progressMaximum = value; OnPropertyChanged(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set { _statusMessage = value; OnPropertyChanged(); }
    }

    public ModuleStoreWindow()
    {
        InitializeComponent();
        DataContext = this;
        _installer = new ModuleInstaller(null);
        _cacheService = new ModuleCacheService();
        // The cache and server loads wait for Loaded so that binding through DataContext is
        // already in place when the properties first change.
        Loaded += ModuleStoreWindow_Loaded;
    }

    /// <summary>
    /// The cache is read first so cached entries appear at once. The server refresh then replaces
    /// them, or only changes the status text if it fails.
    /// </summary>
    private async void ModuleStoreWindow_Loaded(object sender, RoutedEventArgs e)
    {
        LoadFromCache();
        await RefreshFromServerAsync();
    }

    private void LoadFromCache()
    {
        List<ModuleStoreInfo> cached = _cacheService.GetCachedOrEmpty();
        // An empty cache counts the same as no cache, so the window waits on the server with the
        // loading panel shown.
        if (cached.Count == 0)
        {
            // 没缓存 — 保持加载状态，等服务器数据
            _isLoading = true;
            _hasCachedData = false;
            UpdateVisibility();
            StatusMessage = "正在获取模块列表...";
            return;
        }

        // 有缓存 — 立即显示
        _hasCachedData = true;
        _isLoading = false;
        _hasError = false;
        UpdateModulesFromStoreInfos(cached);
        StatusMessage = $"[缓存] 共 {Modules.Count} 个模块，正在检查更新...";
        UpdateVisibility();
    }

    /// <summary>
    /// Also runs from the Refresh button and after a successful install. It replaces Modules
    /// completely with the server list, even when that list is empty.
    /// </summary>
    private async Task RefreshFromServerAsync()
    {
        // 只在首次加载时显示加载动画
        _isLoading = !_hasCachedData;
        _hasError = false;

        if (!_hasCachedData)
        {
            UpdateVisibility();
            StatusMessage = "正在获取模块列表...";
        }

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(15));
            List<ModuleStoreInfo> storeModules = await _installer.GetStoreModulesAsync(cts.Token);

            // 保存到本地缓存
            if (storeModules.Count > 0)
            {
                ModuleCacheService.CachedModuleList cacheData = ModuleCacheService.FromStoreModules(storeModules);
                // The save is not awaited. A slow or failing write does not delay the list, and
                // its errors are not observed here.
                _ = _cacheService.SaveCacheAsync(cacheData);
            }

            UpdateModulesFromStoreInfos(storeModules);
            StatusMessage = $"共 {Modules.Count} 个模块";
        }
        catch (Exception ex)
        {
            // Without cached data there is nothing to show, so the error panel is used. With
            // cached data the old list stays and only the status text reports the failure.
            if (!_hasCachedData)
            {
                _hasError = true;
                ErrorMessage = ex.Message;
                StatusMessage = "加载失败，无可用缓存";
            }
            else
            {
                StatusMessage = $"缓存数据 [刷新失败: {ex.Message}]";
            }
        }
        finally
        {
            // Clearing the flag here covers success and failure alike, so the loading panel cannot
            // stay up after an exception.
            _isLoading = false;
            UpdateVisibility();
        }
    }

    /// <summary>将商店模块数据合并到 ViewModel 列表</summary>
    private void UpdateModulesFromStoreInfos(List<ModuleStoreInfo> storeModules)
    {
        List<ModuleInfo> installedModules = ModuleRegistry.GetInstalledModules();
        // ToDictionary throws on two installed modules with the same Id. On the server path that
        // exception goes to RefreshFromServerAsync's catch.
        Dictionary<string, string> installedDict = installedModules.ToDictionary(m => m.Id, m => m.Version);

        Modules = storeModules.Select(m =>
        {
            ModuleStoreItemViewModel vm = new()
            {
                Id = m.Id,
                Name = m.Name,
                Description = m.Description ?? "",
                Version = m.Version,
                FileSize = m.FileSize,
                RequiresLicense = m.RequiresLicense,
            };

            if (installedDict.TryGetValue(m.Id, out string? installedVersion))
            {
                vm.IsInstalled = true;
                vm.InstalledVersion = installedVersion;
                // A store version equal to or older than the installed one leaves HasUpdate false,
                // so the entry shows as installed with no Update button.
                if (IsNewerVersion(m.Version, installedVersion))
                {
                    vm.HasUpdate = true;
                }
            }

            return vm;
        }).ToList();
    }

    private async Task LoadModulesAsync()
    {
        await RefreshFromServerAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadModulesAsync();
    }

    /// <summary>
    /// The button's Tag must carry the row's ModuleStoreItemViewModel. Any other sender or Tag does
    /// nothing.
    /// </summary>
    private async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Tag is ModuleStoreItemViewModel vm)
        {
            await InstallModuleAsync(vm);
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Button btn && btn.Tag is ModuleStoreItemViewModel vm)
        {
            await InstallModuleAsync(vm);
        }
    }

    /// <summary>
    /// Only one CancellationTokenSource field exists, so the Cancel button always acts on the
    /// install started most recently.
    /// </summary>
    private async Task InstallModuleAsync(ModuleStoreItemViewModel vm)
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _isProgressVisible = true;
        UpdateVisibility();

        // Progress<T> created on the UI thread posts reports back through that thread's context,
        // and Dispatcher.Invoke keeps the property updates on the UI thread as well.
        Progress<(long bytesReceived, long totalBytes, string status)> progress = new((report) =>
        {
            Dispatcher.Invoke(() =>
            {
                ProgressStatus = report.status;
                ProgressValue = report.bytesReceived;
                // When the total size is unknown (0 or less) the maximum falls back to 100 so the
                // bar still has a valid range.
                ProgressMaximum = report.totalBytes > 0 ? report.totalBytes : 100;

                if (report.totalBytes > 0)
                {
                    // Integer math on longs, for example 512 of 2048 bytes gives 51200 / 2048 =
                    // 25.
                    int percent = (int)(report.bytesReceived * 100 / report.totalBytes);
                    ProgressDetail = $"{FormatFileSize(report.bytesReceived)} / {FormatFileSize(report.totalBytes)} ({percent}%)";
                }
                else
                {
                    ProgressDetail = FormatFileSize(report.bytesReceived);
                }
            });
        });

        try
        {
            ModuleInstallResult result = await _installer.InstallModuleAsync(
                vm.Id,
                progress,
                _cancellationTokenSource.Token);

            if (result.Success)
            {
                MessageBox.Show(
                    $"模块 {vm.Name} 安装成功！",
                    "安装完成",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Reloading re-reads the installed modules, so the entry switches from Install or
                // Update to Installed.
                await LoadModulesAsync();
            }
            else
            {
                MessageBox.Show(
                    $"安装失败: {result.ErrorMessage}",
                    "安装失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
        catch (OperationCanceledException)
        {
            MessageBox.Show(
                "安装已取消",
                "已取消",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"安装出错: {ex.Message}",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs after every outcome, including cancel and errors, so the list returns and the
            // progress panel is hidden.
            _isProgressVisible = false;
            _cancellationTokenSource?.Dispose();
            // Set to null so a Cancel click after the install ends does nothing instead of
            // touching a disposed source.
            _cancellationTokenSource = null;
            UpdateVisibility();
        }
    }

    private CancellationTokenSource? _cancellationTokenSource;

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// The Visibility properties are computed from private fields and raise no notifications of
    /// their own, so every flag change must end with this call.
    /// </summary>
    private void UpdateVisibility()
    {
        OnPropertyChanged(nameof(LoadingVisibility));
        OnPropertyChanged(nameof(ModuleListVisibility));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(ProgressVisibility));
    }

    /// <summary>
    /// Parts are compared numerically left to right, and a missing part counts as 0. For example,
    /// "1.2" against "1.1.9" compares 1=1, then 2&gt;1, so it returns true. "1.0" against "1.0.0"
    /// returns false.
    /// </summary>
    private static bool IsNewerVersion(string newVersion, string currentVersion)
    {
        try
        {
            // int.Parse throws on any part that is not a number, such as "1.0-beta", and the catch
            // turns that into false, so no update is flagged.
            int[] newParts = newVersion.Split('.').Select(int.Parse).ToArray();
            int[] currentParts = currentVersion.Split('.').Select(int.Parse).ToArray();

            for (int i = 0; i < Math.Max(newParts.Length, currentParts.Length); i++)
            {
                int newPart = i < newParts.Length ? newParts[i] : 0;
                int currentPart = i < currentParts.Length ? currentParts[i] : 0;

                if (newPart > currentPart) return true;
                if (newPart < currentPart) return false;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The value is divided by 1024 until it drops below 1024 or reaches TB, for example 1536 gives
    /// 1.5 KB. Unlike the item version, 0 gives "0 B".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {sizes[order]}";
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

/// <summary>
/// One row in the store list. IsInstalled and HasUpdate drive which of the four status visibilities
/// are shown.
/// </summary>
public class ModuleStoreItemViewModel : INotifyPropertyChanged
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = "1.0.0";
    public long FileSize { get; set; }
    public bool RequiresLicense { get; set; }
    public string? InstalledVersion { get; set; }

    private bool _isInstalled;
    private bool _hasUpdate;

    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            _isInstalled = value;
            OnPropertyChanged(nameof(IsInstalled));
            UpdateVisibilities();
        }
    }

    public bool HasUpdate
    {
        get => _hasUpdate;
        set
        {
            _hasUpdate = value;
            OnPropertyChanged(nameof(HasUpdate));
            UpdateVisibilities();
        }
    }

    public Visibility InstallVisibility => IsInstalled ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Update appears only for installed modules with a newer store version.
    /// InstalledNoUpdateVisibility covers the other installed case, so at most one of the two is
    /// visible.
    /// </summary>
    public Visibility UpdateVisibility => (IsInstalled && HasUpdate) ? Visibility.Visible : Visibility.Collapsed;
    public Visibility InstalledVisibility => IsInstalled ? Visibility.Visible : Visibility.Collapsed;
    public Visibility InstalledNoUpdateVisibility => (IsInstalled && !HasUpdate) ? Visibility.Visible : Visibility.Collapsed;

    public string FileSizeText => FormatFileSize(FileSize);

    private void UpdateVisibilities()
    {
        OnPropertyChanged(nameof(InstallVisibility));
        OnPropertyChanged(nameof(UpdateVisibility));
        OnPropertyChanged(nameof(InstalledVisibility));
        OnPropertyChanged(nameof(InstalledNoUpdateVisibility));
    }

    private static string FormatFileSize(long bytes)
    {
        // Zero or negative sizes mean the store gave no size, so a text label replaces "0 B".
        if (bytes <= 0) return "未知大小";
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {sizes[order]}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
