/*
 * Runs the launcher's main window, which is its own DataContext and raises PropertyChanged for
 * every bound value. Startup runs in a fixed order. The window is hidden on SourceInitialized, and
 * Loaded first checks for an app update. Only if startup may continue does it show the window,
 * fill the list from the module cache and cached site info, then refresh both from the server.
 * Store modules are merged with locally installed ones into view models kept in _allProjects, and
 * the search text and filter mode narrow them into Projects. Installs share _isProgressVisible and
 * _cancellationTokenSource, and the visibility properties are recomputed from the loading, error
 * and progress flags whenever UpdateVisibility runs.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelneNia.Core.Common;
using PelneNia.Core.Modules;
using PelneNia.Launcher.Services;
using PelneNia.Launcher.Windows;

namespace PelneNia.Launcher;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Owned by this window and disposed in MainWindow_Closed; it supplies store listings, single
    /// installs and update checks.
    /// </summary>
    private readonly ModuleInstaller _installer;
    private readonly ModuleCacheService _cacheService;
    private readonly SiteInfoService _siteInfoService;
    /// <summary>
    /// Created for each single install in InstallModuleAsync and disposed and set to null in its
    /// finally block, so it is null whenever no single install is running and CancelButton_Click
    /// then does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// Together with _isLoading, these flags are all the visibility properties read; after changing
    /// any of them UpdateVisibility must be called, or the bound panels keep their old state.
    /// </summary>
    private bool _hasError;
    /// <summary>
    /// Set by LoadFromCache; when true, a failed server refresh keeps the cached list on screen
    /// instead of switching to the error panel.
    /// </summary>
    private bool _hasCachedData;
    /// <summary>
    /// While true, ListVisibility and ErrorVisibility are both collapsed, so only the progress
    /// panel shows.
    /// </summary>
    private bool _isProgressVisible;

    /// <summary>
    /// The contact texts stay empty until ApplySiteInfo receives a non-empty value, and that method
    /// only ever overwrites them, never clears them.
    /// </summary>
    public string ContactQQText
    {
        get => _contactQQText;
        set { _contactQQText = value; OnPropertyChanged(nameof(ContactQQText)); }
    }
    private string _contactQQText = string.Empty;

    public string ContactWechatText
    {
        get => _contactWechatText;
        set { _contactWechatText = value; OnPropertyChanged(nameof(ContactWechatText)); }
    }
    private string _contactWechatText = string.Empty;

    public string ContactEmailText
    {
        get => _contactEmailText;
        set { _contactEmailText = value; OnPropertyChanged(nameof(ContactEmailText)); }
    }
    private string _contactEmailText = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Projects is the filtered list the view binds to; it is a plain List, so replacing the whole
    /// property is the only way bindings learn that its contents changed.
    /// </summary>
    public List<ProjectItemViewModel> Projects
    {
        get => _projects;
        set { _projects = value; OnPropertyChanged(nameof(Projects)); }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
    }

    /// <summary>
    /// The code recognizes List and Card; any other string shows both view buttons in their
    /// unselected colors.
    /// </summary>
    public string ViewMode
    {
        get => _viewMode;
        set
        {
            _viewMode = value;
            OnPropertyChanged(nameof(ViewMode));
            // The four brush properties are computed from _viewMode, so their changes have to be
            // raised here as well.
            UpdateViewModeProperties();
        }
    }

    public Visibility LoadingVisibility
    {
        get => _isLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shown only when nothing is loading, no error is set and no install is running; a failed
    /// refresh that had cache leaves _hasError false, so the cached list stays visible.
    /// </summary>
    public Visibility ListVisibility
    {
        get => !_isLoading && !_hasError && !_isProgressVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public Visibility ErrorVisibility
    {
        // Progress takes priority: an error set while an install is running stays hidden until
        // _isProgressVisible goes back to false.
        get => _hasError && !_isProgressVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public Visibility ProgressVisibility
    {
        get => _isProgressVisible ? Visibility.Visible : Visibility.Collapsed;
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set { _errorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
    }

    public string ProgressStatus
    {
        get => _progressStatus;
        set { _progressStatus = value; OnPropertyChanged(nameof(ProgressStatus)); }
    }

    public string ProgressDetail
    {
        get => _progressDetail;
        set { _progressDetail = value; OnPropertyChanged(nameof(ProgressDetail)); }
    }

    /// <summary>
    /// Holds byte counts during a single install and a module index during a batch install, with
    /// ProgressMaximum set to match in each case.
    /// </summary>
    public long ProgressValue
    {
        get => _progressValue;
        set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); }
    }

    public long ProgressMaximum
    {
        get => _progressMaximum;
        set { _progressMaximum = value; OnPropertyChanged(nameof(ProgressMaximum)); }
    }

    /// <summary>
    /// Each brush is looked up in application resources on every read, so after ApplyTheme the next
    /// raise picks up the new theme; the literal colors apply only when the key is missing or is
    /// not a SolidColorBrush.
    /// </summary>
    public SolidColorBrush ListViewButtonBg => _viewMode == "List" 
        ? (Application.Current.TryFindResource("PrimaryBrush") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0))) 
        : (Application.Current.TryFindResource("CardBackgroundBrush") as SolidColorBrush ?? Brushes.White);

    public SolidColorBrush ListViewIconColor => _viewMode == "List" 
        ? (Application.Current.TryFindResource("PrimaryBrush") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)))
        : (Application.Current.TryFindResource("TextSecondaryBrush") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)));

    public SolidColorBrush CardViewButtonBg => _viewMode == "Card" 
        ? (Application.Current.TryFindResource("PrimaryBrush") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0xE0, 0xE0, 0xE0))) 
        : (Application.Current.TryFindResource("CardBackgroundBrush") as SolidColorBrush ?? Brushes.White);

    public SolidColorBrush CardViewIconColor => _viewMode == "Card" 
        ? (Application.Current.TryFindResource("PrimaryBrush") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)))
        : (Application.Current.TryFindResource("TextSecondaryBrush") as SolidColorBrush ?? new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)));

    /// <summary>
    /// Starts true so the loading panel is showing until LoadFromCache decides whether cached data
    /// exists.
    /// </summary>
    private bool _isLoading = true;
    private string _errorMessage = string.Empty;
    private string _progressStatus = string.Empty;
    private string _progressDetail = string.Empty;
    private long _progressValue = 0;
    private long _progressMaximum = 100;
    private string _statusText = "就绪";
    private string _viewMode = "List";
    private List<ProjectItemViewModel> _projects = new();
    /// <summary>
    /// The full merged list; selection, batch install and the unfiltered counts use it, while
    /// Projects holds a subset of these same view model objects.
    /// </summary>
    private List<ProjectItemViewModel> _allProjects = new();
    private string _searchText = string.Empty;
    /// <summary>
    /// Takes the Tag string of the selected filter item; all, installed, notInstalled and hasUpdate
    /// are recognized, and any other value filters nothing.
    /// </summary>
    private string _filterMode = "all";

    /// <summary>
    /// The first-run check runs inside the constructor, before the window is shown, so its prompt
    /// can appear ahead of any main UI.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // Binding to the window itself lets XAML reach these properties directly.
        DataContext = this;
        _installer = new ModuleInstaller();
        _cacheService = new ModuleCacheService();
        _siteInfoService = new SiteInfoService();

        CheckFirstRun();

        // Keeps the window hidden while the update check runs; MainWindow_Loaded calls Show only
        // after the check allows startup to continue.
        SourceInitialized += (_, _) => Hide();
        Loaded += MainWindow_Loaded;
        Closed += MainWindow_Closed;
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        _installer?.Dispose();
        _cancellationTokenSource?.Dispose();
    }

    /// <summary>
    /// A false result from the update check means shutdown was requested for an update, so nothing
    /// else is loaded. Cached data is applied before the network calls so the list appears at once.
    /// </summary>
    private async void MainWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        var updateResult = await CheckAppUpdateAndDecideAsync();
        if (!updateResult) return;

        Show();
        LoadFromCache();
        LoadSiteInfo();
        // Started without awaiting so it runs alongside the module refresh; its errors are
        // swallowed inside it.
        _ = RefreshSiteInfoAsync();
        await RefreshFromServerAsync();
    }

    /// <summary>
    /// Returns false only when a forced update has started the updater and requested shutdown.
    /// Network, timeout and parse failures are logged and treated as no update. For an optional
    /// update, the launch result is not used and true is returned.
    /// </summary>
    private async Task<bool> CheckAppUpdateAndDecideAsync()
    {
        try
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            var currentVersion = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            
            // The eight-second timeout bounds how long startup waits with the window hidden.
            using var httpClient = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var url = $"https://api.toolbox-updates.example/api/software/version?projectId=toolbox&currentVersion={Uri.EscapeDataString(currentVersion)}";
            var response = await httpClient.GetStringAsync(url);
            
            using var doc = System.Text.Json.JsonDocument.Parse(response);
            var root = doc.RootElement;
            
            var hasUpdate = false;
            // A missing hasUpdate, or any value other than JSON true (the string "true" included),
            // counts as no update.
            if (root.TryGetProperty("hasUpdate", out var hasUpdateEl))
            {
                hasUpdate = hasUpdateEl.ValueKind == System.Text.Json.JsonValueKind.True;
            }
            
            if (hasUpdate)
            {
                var isForce = root.TryGetProperty("isForce", out var isForceEl) && isForceEl.ValueKind == System.Text.Json.JsonValueKind.True;
                // GetString throws when the property is neither a string nor null; that exception
                // lands in the catch below, and startup continues.
                var latestVersion = root.TryGetProperty("latestVersion", out var lvEl) ? lvEl.GetString() : "";
                var changelog = root.TryGetProperty("changelog", out var clEl) ? clEl.GetString() : "";
                
                if (isForce)
                {
                    // InvokeAsync hands the dialog's decision back, so a started updater produces
                    // false and stops the rest of MainWindow_Loaded.
                    return await Dispatcher.InvokeAsync(() =>
                        LaunchToolboxUpdate(latestVersion ?? "", changelog ?? "", true));
                }

                Dispatcher.Invoke(() => LaunchToolboxUpdate(latestVersion ?? "", changelog ?? "", false));
                return true;
            }
        }
        catch (Exception ex)
        {
            // Logging is best effort: if the log cannot be written, that error is swallowed and
            // startup still continues.
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                if (!Directory.Exists(logDir)) Directory.CreateDirectory(logDir);
                // One log file per day, named by date, appended to on every failure.
                File.AppendAllText(Path.Combine(logDir, $"update_{DateTime.Now:yyyyMMdd}.log"), 
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 启动更新检查失败: {ex.Message}\n{ex.StackTrace}\n\n");
            }
            catch { }
        }
        
        return true;
    }

    /// <summary>
    /// Returns false only after the updater process starts and shutdown is requested. A declined
    /// prompt, a missing updater file or a failed process start all return true.
    /// </summary>
    private bool LaunchToolboxUpdate(string latestVersion, string changelog, bool isForce)
    {
        var updateMessage = isForce 
            ? $"发现重要更新 {latestVersion}\n\n更新日志：\n{changelog}\n\n此版本包含重要更新，程序将自动下载并安装新版本。"
            : $"发现新版本 {latestVersion}\n\n更新日志：\n{changelog}\n\n是否立即更新？";

        var title = isForce ? "强制更新" : "发现更新";
        var buttons = isForce ? MessageBoxButton.OK : MessageBoxButton.YesNo;
        var icon = isForce ? MessageBoxImage.Warning : MessageBoxImage.Information;

        var result = MessageBox.Show(updateMessage, title, buttons, icon);

        // Forced updates proceed only on OK, optional ones only on Yes.
        if (isForce ? result == MessageBoxResult.OK : result == MessageBoxResult.Yes)
        {
            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var appExeName = "PelneNia.Launcher.exe";
            var updaterPath = Path.Combine(appDir, "Renlevel.Updater.exe");

            if (!File.Exists(updaterPath))
            {
                MessageBox.Show("更新程序不存在，请手动下载更新。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return true;
            }

            // A pipe-separated list of files and folders, handed to the updater under
            // --preservePaths.
            var preservePaths = "account.json|BrowserCache|license.json|Exports|Logs|Feedback|Config/autoscripts.json|Config/theme.json";

            // The directory is passed without its trailing separator, because a trailing backslash
            // right before the closing quote would escape that quote under Windows argument
            // parsing. --force is written as lower-case true or false.
            var args = $"--projectId toolbox --apiUrl https://api.toolbox-updates.example " +
                      $"--appExePath \"{appExeName}\" --appDir \"{Path.TrimEndingDirectorySeparator(appDir)}\" --force {isForce.ToString().ToLower()} " +
                      $"--preservePaths \"{preservePaths}\"";

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = args,
                    UseShellExecute = true
                });

                // The app exits with code 0 as soon as the updater has started; returning false
                // tells the caller not to continue startup.
                System.Windows.Application.Current.Shutdown(exitCode: 0);
                return false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动更新程序失败: " + ex.Message, "更新失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        return true;
    }

    /// <summary>
    /// With any cached modules, the list is shown at once and marked as cached. With an empty
    /// cache, the loading panel stays up and _hasCachedData records that no fallback exists for a
    /// failed refresh.
    /// </summary>
    private void LoadFromCache()
    {
        var cachedModules = _cacheService.GetCachedOrEmpty();
        
        if (cachedModules.Count == 0)
        {
            _isLoading = true;
            _hasCachedData = false;
            UpdateVisibility();
            StatusText = "正在获取项目列表...";
            return;
        }
        
        _hasCachedData = true;
        _isLoading = false;
        _hasError = false;
        // Cached modules go through the same merge and filter as server data, so installed state
        // and update flags come from the local registry.
        UpdateProjectsFromStoreModules(cachedModules);
        StatusText = $"[缓存] 共 {Projects.Count} 个项目，正在检查更新...";
        UpdateVisibility();
    }

    /// <summary>
    /// With cache, the refresh runs quietly behind the cached list; without it, the loading panel
    /// shows until the refresh ends. On failure, no cache means the error panel, while with cache
    /// the list stays and only the status text reports the error.
    /// </summary>
    private async Task RefreshFromServerAsync()
    {
        _isLoading = !_hasCachedData;
        _hasError = false;
        
        if (!_hasCachedData)
        {
            UpdateVisibility();
            StatusText = "正在获取项目列表...";
        }

        try
        {
            // Any exception from the store call, whatever its cause, ends in the catch below and
            // leaves Projects unchanged.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var storeModules = await _installer.GetStoreModulesAsync(cts.Token);
            
            // An empty result is not saved, so an earlier non-empty cache survives, but the empty
            // list is still displayed.
            if (storeModules.Count > 0)
            {
                var cache = ModuleCacheService.FromStoreModules(storeModules);
                // The save is fire-and-forget; its outcome is neither awaited nor checked here.
                _ = _cacheService.SaveCacheAsync(cache);
            }
            
            UpdateProjectsFromStoreModules(storeModules);
            
            // While a search or filter is active, the counts describe the filtered Projects;
            // otherwise they describe the full _allProjects.
            if (!string.IsNullOrWhiteSpace(_searchText) || _filterMode != "all")
            {
                var filteredInstalled = Projects.Count(p => p.IsInstalled);
                StatusText = $"搜索到 {Projects.Count} 个项目，已安装 {filteredInstalled} 个";
            }
            else
            {
                var installedCount = _allProjects.Count(p => p.IsInstalled);
                var totalCount = _allProjects.Count;
                StatusText = $"共 {totalCount} 个项目，已安装 {installedCount} 个";
            }
        }
        catch (Exception ex)
        {
            if (!_hasCachedData)
            {
                _hasError = true;
                ErrorMessage = ex.Message;
                StatusText = "加载失败，无可用缓存";
            }
            else
            {
                StatusText = $"缓存数据 [刷新失败: {ex.Message}]";
            }
        }
        finally
        {
            // Cleared on success and failure alike, so the loading panel does not stay up after
            // this method ends.
            _isLoading = false;
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Builds one view model per store module and marks those found in the local registry as
    /// installed. Installed modules are keyed by Id with the first occurrence kept, so duplicate
    /// registrations do not throw. The new list replaces _allProjects, and the current search and
    /// filter are applied again.
    /// </summary>
    private void UpdateProjectsFromStoreModules(List<ModuleStoreInfo> storeModules)
    {
        var installedModules = ModuleRegistry.GetInstalledModules();
        var installedDict = new Dictionary<string, ModuleInfo>();
        foreach (var m in installedModules)
        {
            if (!installedDict.ContainsKey(m.Id))
                installedDict[m.Id] = m;
        }
        
        // Store entries with the Id "toolbox" or starting with "pelnenia" are left out of the list,
        // ignoring case.
        Projects = storeModules
            .Where(m => !m.Id.Equals("toolbox", StringComparison.OrdinalIgnoreCase) 
                && !m.Id.StartsWith("pelnenia", StringComparison.OrdinalIgnoreCase))
            .Select(m => {
                // Missing descriptions get a placeholder, which keeps Description non-null for the
                // Contains call in ApplyFilters.
                var vm = new ProjectItemViewModel
                {
                    Id = m.Id,
                    Name = m.Name,
                    Description = m.Description ?? "暂无描述",
                    Version = m.Version,
                    FileSize = m.FileSize,
                    RequiresLicense = m.RequiresLicense,
                    IconUrl = m.IconUrl,
                    ChangeLog = m.ChangeLog
                };
                if (installedDict.TryGetValue(m.Id, out var localModule))
                {
                    vm.IsInstalled = true;
                    vm.InstalledVersion = localModule.Version;
                    vm.InstalledModule = localModule;
                    // For example, store 1.2.10 against installed 1.2.9 sets HasUpdate; equal
                    // versions, or versions that fail to parse, leave it false.
                    if (IsNewerVersion(m.Version, localModule.Version))
                    {
                        vm.HasUpdate = true;
                    }
                    // The store's force flag counts only when a newer version exists, so forcing
                    // an up-to-date module has no effect.
                    vm.ForceUpdate = vm.HasUpdate && m.ForceUpdate;
                }
                return vm;
            })
            .ToList();

        // _allProjects now shares the full list just assigned to Projects, and ApplyFilters then
        // replaces Projects with a filtered copy.
        _allProjects = Projects;
        ApplyFilters();
    }

    /// <summary>
    /// Search matches the text anywhere in Name or Description, ignoring case, and the filter mode
    /// narrows the result further. For example, searching pdf with the installed filter keeps only
    /// installed items whose name or description contains pdf. ToList always produces a new list,
    /// so the binding sees a change.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<ProjectItemViewModel> filtered = _allProjects;
        
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            filtered = filtered.Where(p => 
                p.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ||
                p.Description.Contains(_searchText, StringComparison.OrdinalIgnoreCase));
        }
        
        filtered = _filterMode switch
        {
            "installed" => filtered.Where(p => p.IsInstalled),
            "notInstalled" => filtered.Where(p => !p.IsInstalled),
            "hasUpdate" => filtered.Where(p => p.HasUpdate),
            _ => filtered
        };
        
        Projects = filtered.ToList();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            _searchText = textBox.Text;
            // The placeholder lives inside the TextBox template, so it is looked up by name; when
            // the template has none, this step is skipped.
            var placeholder = textBox.Template?.FindName("PlaceholderText", textBox) as TextBlock;
            if (placeholder != null)
            {
                placeholder.Visibility = string.IsNullOrEmpty(textBox.Text) 
                    ? Visibility.Visible 
                    : Visibility.Collapsed;
            }
            ApplyFilters();
            
            // When search and filter are both cleared, the status text keeps its last message
            // rather than going back to the totals.
            if (!string.IsNullOrWhiteSpace(_searchText) || _filterMode != "all")
            {
                StatusText = $"搜索到 {Projects.Count} 个项目";
            }
        }
    }

    private void FilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox && comboBox.SelectedItem is ComboBoxItem item)
        {
            // Items without a string Tag are ignored and the previous filter stays active.
            var filter = item.Tag as string;
            if (filter != null)
            {
                _filterMode = filter;
                ApplyFilters();
                
                if (!string.IsNullOrWhiteSpace(_searchText) || _filterMode != "all")
                {
                    StatusText = $"搜索到 {Projects.Count} 个项目";
                }
            }
        }
    }

    /// <summary>
    /// Shared by the refresh button, single installs and the update check.
    /// </summary>
    private async Task LoadProjectsAsync()
    {
        await RefreshFromServerAsync();
    }

    /// <summary>
    /// The first-run mark is set before the runtime check and whatever its outcome, so declining
    /// the prompt does not keep this counted as a first run.
    /// </summary>
    private void CheckFirstRun()
    {
        if (AppConfig.IsFirstRun)
        {
            AppConfig.MarkFirstRunComplete();

            if (!RuntimeHelper.IsDotNet6RuntimeInstalled())
            {
                ShowRuntimeDownloadPrompt();
            }
        }
    }

    /// <summary>
    /// Yes opens the runtime download page; any other answer just returns.
    /// </summary>
    private void ShowRuntimeDownloadPrompt()
    {
        var result = MessageBox.Show(
            "检测到系统未安装 .NET 6 运行时。\n\n部分模块需要 .NET 6 运行时才能正常运行。\n\n是否立即下载安装？",
            "需要运行时",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
        {
            RuntimeHelper.OpenRuntimeDownloadPage();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await LoadProjectsAsync();
    }

    private void ListViewButton_Click(object sender, RoutedEventArgs e)
    {
        ViewMode = "List";
    }

    private void CardViewButton_Click(object sender, RoutedEventArgs e)
    {
        ViewMode = "Card";
    }

    private void UpdateViewModeProperties()
    {
        OnPropertyChanged(nameof(ListViewButtonBg));
        OnPropertyChanged(nameof(ListViewIconColor));
        OnPropertyChanged(nameof(CardViewButtonBg));
        OnPropertyChanged(nameof(CardViewIconColor));
    }

    private void LaunchButton_Click(object sender, RoutedEventArgs e)
    {
        // The runtime check runs before every launch, even for installed modules, and a failed
        // check returns without starting anything.
        if (sender is Button { Tag: ProjectItemViewModel vm })
        {
            if (!RuntimeHelper.IsDotNet6RuntimeInstalled())
            {
                var result = MessageBox.Show(
                    "该模块需要 .NET 6 运行时才能运行。\n\n是否现在下载安装运行时？",
                    "缺少运行时",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    RuntimeHelper.OpenRuntimeDownloadPage();
                }
                return;
            }

            // A view model without InstalledModule, or a start that reports false, shows the error
            // dialog instead.
            if (vm.InstalledModule != null && ModuleRegistry.StartModule(vm.InstalledModule))
            {
                StatusText = $"已启动 {vm.Name}";
            }
            else
            {
                MessageBox.Show($"无法启动模块：{vm.Name}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Updates need an extra confirmation, while fresh installs start immediately.
    /// </summary>
    private async void DownloadButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ProjectItemViewModel vm })
        {
            if (vm.HasUpdate)
            {
                var result = MessageBox.Show(
                    $"发现 {vm.Name} 新版本 (v{vm.Version})，是否更新？",
                    "发现更新",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes)
                    return;
            }
            
            await InstallModuleAsync(vm);
        }
    }

    /// <summary>
    /// Creates a fresh cancellation source for the Cancel button and shows the progress panel. The
    /// finally block hides the panel and disposes the source whatever the outcome.
    /// </summary>
    private async Task InstallModuleAsync(ProjectItemViewModel vm)
    {
        _cancellationTokenSource = new CancellationTokenSource();
        _isProgressVisible = true;
        UpdateVisibility();

        // The callback treats Item1 as bytes done, Item2 as total bytes (zero or less when
        // unknown) and Item3 as status text, and applies them on the dispatcher thread.
        var progress = new Progress<(long, long, string)>(p =>
        {
            Dispatcher.Invoke(() =>
            {
                ProgressStatus = p.Item3;
                ProgressValue = p.Item1;
                // A zero or negative total falls back to a maximum of 100, so the bar still has a
                // valid range.
                ProgressMaximum = p.Item2 > 0 ? p.Item2 : 100;
                
                if (p.Item2 > 0)
                {
                    // Multiplying before dividing keeps integer precision; for example, 512 of
                    // 2048 bytes gives 51200 / 2048 = 25 percent.
                    var percentage = (int)(p.Item1 * 100 / p.Item2);
                    ProgressDetail = $"{FormatFileSize(p.Item1)} / {FormatFileSize(p.Item2)} ({percentage}%)";
                }
                else
                {
                    ProgressDetail = FormatFileSize(p.Item1);
                }
            });
        });

        try
        {
            // Rebuilt from the view model; IconUrl and ChangeLog are not copied.
            var storeModule = new ModuleStoreInfo
            {
                Id = vm.Id,
                Name = vm.Name,
                Description = vm.Description,
                Version = vm.Version,
                FileSize = vm.FileSize,
                RequiresLicense = vm.RequiresLicense
            };

            var result = await _installer.InstallModuleAsync(
                storeModule,
                progress,
                _cancellationTokenSource.Token);

            if (result.Success)
            {
                // IsInstalled still reflects the state before this install, so it tells an update
                // apart from a fresh install.
                var action = vm.IsInstalled ? "更新" : "安装";
                MessageBox.Show($"{vm.Name} {action}成功！", $"{action}完成", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloads from the server so installed state and versions are refreshed after
                // success.
                await LoadProjectsAsync();
            }
            else
            {
                MessageBox.Show($"安装失败: {result.ErrorMessage}", "安装失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch (OperationCanceledException)
        {
            MessageBox.Show("安装已取消", "已取消", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"安装出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isProgressVisible = false;
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
            UpdateVisibility();
        }
    }

    /// <summary>
    /// Affects single installs only; batch installs pass CancellationToken.None.
    /// </summary>
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        _cancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Applies cached site info synchronously, so the contact and announcement bars can appear
    /// before the network fetch.
    /// </summary>
    private void LoadSiteInfo()
    {
        var cached = _siteInfoService.ReadCache();
        if (cached != null)
        {
            ApplySiteInfo(cached);
        }
    }

    /// <summary>
    /// Uses a ten-second limit and swallows every failure, which simply leaves the bars as they
    /// were. A successful fetch is displayed and then saved without awaiting the save.
    /// </summary>
    private async Task RefreshSiteInfoAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var info = await _siteInfoService.FetchAsync(cts.Token);
            if (info != null)
            {
                ApplySiteInfo(info);
                _ = _siteInfoService.SaveCacheAsync(info);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs its body through Dispatcher.Invoke so callers on any thread are handled. Only non-empty
    /// fields are applied, so an empty value in a later fetch cannot hide a bar that was already
    /// shown.
    /// </summary>
    private void ApplySiteInfo(SiteInfoService.SiteInfo info)
    {
        Dispatcher.Invoke(() =>
        {
            bool hasContactInfo = false;

            if (!string.IsNullOrEmpty(info.ContactQQ))
            {
                ContactQQText = info.ContactQQ;
                ContactQQRun.Text = info.ContactQQ;
                ContactQQ.Visibility = Visibility.Visible;
                hasContactInfo = true;
            }

            if (!string.IsNullOrEmpty(info.ContactWechat))
            {
                ContactWechatText = info.ContactWechat;
                ContactWechatRun.Text = info.ContactWechat;
                ContactWechat.Visibility = Visibility.Visible;
                hasContactInfo = true;
            }

            if (!string.IsNullOrEmpty(info.ContactEmail))
            {
                ContactEmailText = info.ContactEmail;
                ContactEmailRun.Text = info.ContactEmail;
                ContactEmail.Visibility = Visibility.Visible;
                hasContactInfo = true;
            }

            if (hasContactInfo)
            {
                ContactBar.Visibility = Visibility.Visible;
            }

            // An announcement needs both the enabled flag and a non-empty title; its content is
            // optional and stays hidden when empty.
            if (info.AnnouncementEnabled && !string.IsNullOrEmpty(info.AnnouncementTitle))
            {
                AnnouncementTitleText.Text = info.AnnouncementTitle;
                if (!string.IsNullOrEmpty(info.AnnouncementContent))
                {
                    AnnouncementContentText.Text = info.AnnouncementContent;
                    AnnouncementContentText.Visibility = Visibility.Visible;
                }
                AnnouncementBar.Visibility = Visibility.Visible;
            }
        });
    }

    private void CloseAnnouncement_Click(object sender, RoutedEventArgs e)
    {
        AnnouncementBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Opens the detail dialog modally and installs only when the dialog returns true.
    /// </summary>
    private async void DetailButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ProjectItemViewModel vm })
        {
            var detailWindow = new ModuleDetailWindow { Owner = this };
            var moduleInfo = new ModuleStoreInfo
            {
                Id = vm.Id,
                Name = vm.Name,
                Description = vm.Description,
                Version = vm.Version,
                FileSize = vm.FileSize,
                RequiresLicense = vm.RequiresLicense,
                ChangeLog = vm.ChangeLog
            };
            detailWindow.SetModule(moduleInfo, vm.IsInstalled);
            var result = detailWindow.ShowDialog();
            
            if (result == true)
            {
                await InstallModuleAsync(vm);
            }
        }
    }

    /// <summary>
    /// Clears every merged dictionary and adds one theme, so any other application-level merged
    /// dictionary is removed too. Only scifi selects the sci-fi theme; any other value picks the
    /// default. The brush properties are not raised here.
    /// </summary>
    public void ApplyTheme(string theme)
    {
        var themeUri = theme == "scifi" 
            ? new Uri("/Themes/SciFiTheme.xaml", UriKind.Relative)
            : new Uri("/Themes/DefaultTheme.xaml", UriKind.Relative);
        Application.Current.Resources.MergedDictionaries.Clear();
        var themeDict = new ResourceDictionary { Source = themeUri };
        Application.Current.Resources.MergedDictionaries.Add(themeDict);
    }

    /// <summary>
    /// Raises all four together, because each reads several of the same flags.
    /// </summary>
    private void UpdateVisibility()
    {
        OnPropertyChanged(nameof(LoadingVisibility));
        OnPropertyChanged(nameof(ListVisibility));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(ProgressVisibility));
    }

    private void ModuleStoreButton_Click(object sender, RoutedEventArgs e)
    {
        var storeWindow = new ModuleStoreWindow { Owner = this };
        storeWindow.ShowDialog();
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new SettingsWindow { Owner = this };
        settingsWindow.ShowDialog();
    }

    /// <summary>
    /// After confirmation the list is reloaded first, so _allProjects matches the server. Then
    /// every project whose Id appears in the updates is batch installed; Ids that are missing from
    /// the list are skipped.
    /// </summary>
    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var updates = await _installer.CheckUpdatesAsync();
            if (updates.Count == 0)
            {
                MessageBox.Show("所有模块已是最新版本", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                var message = string.Join("\n", updates.Select(u => $"- {u.Item1.Name}: {u.Item1.Version} → {u.Item2.Version}"));
                var result = MessageBox.Show(
                    $"发现 {updates.Count} 个模块有更新：\n\n{message}\n\n是否立即更新？",
                    "发现更新",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (result == MessageBoxResult.Yes)
                {
                    await LoadProjectsAsync();
                    await BatchInstallModulesAsync(_allProjects.Where(p => updates.Any(u => u.Item1.Id == p.Id)).ToList());
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"检查更新失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AboutButton_Click(object sender, RoutedEventArgs e)
    {
        var aboutWindow = new AboutWindow { Owner = this };
        aboutWindow.ShowDialog();
    }

    private void FeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        var feedbackWindow = new FeedbackWindow { Owner = this };
        feedbackWindow.ShowDialog();
    }

    /// <summary>
    /// 版本比较方法
    /// </summary>
    private static bool IsNewerVersion(string newVersion, string currentVersion)
    {
        // Compares dot-separated integer parts left to right and pads the shorter version with
        // zeros. For example, 1.2 against 1.2.0 is equal (false), and 1.10 against 1.9 is newer
        // (true). Any part that is not an integer, such as 1.2-beta, makes the result false.
        try
        {
            var newParts = newVersion.Split('.').Select(int.Parse).ToArray();
            var currentParts = currentVersion.Split('.').Select(int.Parse).ToArray();

            for (int i = 0; i < Math.Max(newParts.Length, currentParts.Length); i++)
            {
                var newPart = i < newParts.Length ? newParts[i] : 0;
                var currentPart = i < currentParts.Length ? currentParts[i] : 0;

                if (newPart > currentPart)
                    return true;
                if (newPart < currentPart)
                    return false;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 批量安装按钮点击事件
    /// </summary>
    private async void BatchInstallButton_Click(object sender, RoutedEventArgs e)
    {
        // Only checked modules that are either not installed or have an update qualify. Selection
        // is read from _allProjects, so checked items hidden by the current filter are included.
        var selectedModules = new List<ProjectItemViewModel>(_allProjects.Where(p => p.IsSelected && (!p.IsInstalled || p.HasUpdate)));
        if (selectedModules.Count == 0)
        {
            MessageBox.Show("请先勾选需要安装或更新的模块。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var moduleNames = string.Join("\n", selectedModules.Select(p => $"- {p.Name} (v{p.Version})"));
        var result = MessageBox.Show(
            $"将安装/更新以下 {selectedModules.Count} 个模块：\n\n{moduleNames}\n\n是否继续？",
            "批量安装",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        await BatchInstallModulesAsync(selectedModules);
    }

    /// <summary>
    /// 批量安装模块
    /// </summary>
    private async Task BatchInstallModulesAsync(List<ProjectItemViewModel> modules)
    {
        // Installs modules one at a time in list order. A failed result or an exception is
        // recorded with its message, and the loop moves on to the next module.
        _isProgressVisible = true;
        UpdateVisibility();

        int successCount = 0;
        int failCount = 0;
        var failedModules = new List<(string Name, string Error)>();

        for (int i = 0; i < modules.Count; i++)
        {
            var module = modules[i];
            // The status counts from 1, while the bar shows completed modules from 0; for example,
            // the second of three shows 2/3 in the status and 1/3 on the bar.
            StatusText = $"正在安装: {module.Name} ({i + 1}/{modules.Count})";
            ProgressStatus = $"总进度: {i}/{modules.Count}";
            ProgressValue = i;
            ProgressMaximum = modules.Count;

            try
            {
                var storeModule = new ModuleStoreInfo
                {
                    Id = module.Id,
                    Name = module.Name,
                    Description = module.Description ?? "暂无描述",
                    Version = module.Version,
                    FileSize = module.FileSize,
                    RequiresLicense = module.RequiresLicense
                };

                // No progress reporter and no token are passed, so per-module byte progress is not
                // shown and Cancel has no effect.
                var result = await _installer.InstallModuleAsync(storeModule, null, CancellationToken.None);

                if (result.Success)
                {
                    successCount++;
                }
                else
                {
                    failCount++;
                    failedModules.Add((module.Name, result.ErrorMessage ?? "未知错误"));
                }
            }
            catch (Exception ex)
            {
                failCount++;
                failedModules.Add((module.Name, ex.Message));
            }
        }

        // Refreshes before the summary, so the list already shows the new installed versions when
        // the dialog appears.
        await RefreshFromServerAsync();

        var summary = $"安装完成：成功 {successCount} 个，失败 {failCount} 个";
        if (failedModules.Count > 0)
        {
            summary += "\n\n失败详情：\n" + string.Join("\n", failedModules.Select(f => $"- {f.Name}: {f.Error}"));
        }

        MessageBox.Show(summary, "批量安装结果", MessageBoxButton.OK, 
            failedModules.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

        _isProgressVisible = false;
        UpdateVisibility();
    }

    /// <summary>
    /// 全选按钮点击事件
    /// </summary>
    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Selects every project, including those hidden by the current search or filter.
        foreach (var project in _allProjects)
        {
            project.IsSelected = true;
        }
    }

    /// <summary>
    /// 取消全选按钮点击事件
    /// </summary>
    private void DeselectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Clears the selection on every project, filtered out or not.
        foreach (var project in _allProjects)
        {
            project.IsSelected = false;
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches TB, then prints up to two
    /// decimals. For example, 1536 bytes gives 1.5 KB and 1048576 gives 1 MB. Zero or negative
    /// sizes give the placeholder text instead.
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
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

    /// <summary>
    /// CallerMemberName fills in the caller's name only when no name is passed; every call in this
    /// class passes one explicitly with nameof.
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
