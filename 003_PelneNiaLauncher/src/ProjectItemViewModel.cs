/*
 * Holds one module card's bound state: name, version, install and update status, and an icon. The
 * icon is chosen by RefreshIconSource in this order: a local icon file inside the installed
 * module's folder, then the IconUrl from the server, then none. With no icon, the card falls back
 * to the first letter of the name on a brush picked from a hash of the Id. Setting IsInstalled or
 * IconUrl starts this icon lookup again, so InstalledModule must be set before IsInstalled for the
 * local file to be tried.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelneNia.Core.Modules;
using PelneNia.Launcher.Helpers;

namespace PelneNia.Launcher;

public class ProjectItemViewModel : INotifyPropertyChanged
{
    private string _id = string.Empty;
    private string _name = string.Empty;
    private bool _isInstalled;
    private bool _hasUpdate;
    private bool _isSelected;
    private bool _forceUpdate;
    /// <summary>
    /// Shared by all cards and keyed by Id hash, so every card whose Id has the same hash reuses
    /// one frozen brush. The lock guards it against concurrent access.
    /// </summary>
    private static readonly Dictionary<int, SolidColorBrush> _colorCache = new();
    private static readonly object _colorLock = new();
    private ImageSource? _iconSource;

    public string Id
    {
        get => _id;
        set { _id = value; OnPropertyChanged(); }
    }

    public string Name
    {
        get => _name;
        // FirstLetter comes from Name, so it is notified here as well.
        set { _name = value; OnPropertyChanged(); OnPropertyChanged(nameof(FirstLetter)); }
    }

    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = "1.0.0";
    public long FileSize { get; set; }
    public bool RequiresLicense { get; set; }
    private string? _iconUrl;
    public string? IconUrl
    {
        get => _iconUrl;
        set
        {
            _iconUrl = value;
            OnPropertyChanged(nameof(IconUrl));
            // Every assignment starts a new icon load, including assigning the same URL again.
            RefreshIconSource();
        }
    }
    public string? ChangeLog { get; set; }
    public string? InstalledVersion { get; set; }
    public ModuleInfo? InstalledModule { get; set; }

    public bool IsInstalled
    {
        get => _isInstalled;
        set
        {
            _isInstalled = value;
            OnPropertyChanged(nameof(IsInstalled));
            UpdateVisibilities();
            // Install state changes which icon source applies, since a local file is only tried
            // for installed modules.
            RefreshIconSource();
        }
    }

    public bool HasUpdate
    {
        get => _hasUpdate;
        set
        {
            _hasUpdate = value;
            OnPropertyChanged(nameof(HasUpdate));
            OnPropertyChanged(nameof(ButtonText));
            UpdateVisibilities();
        }
    }

    /// <summary>
    /// 强制显示更新按钮（即使本地是最新版本）
    /// </summary>
    public bool ForceUpdate
    {
        get => _forceUpdate;
        set
        {
            // Forcing hides Launch and shows the download button even when IsInstalled is true and
            // HasUpdate is false. ButtonText still follows HasUpdate alone.
            _forceUpdate = value;
            OnPropertyChanged(nameof(ForceUpdate));
            OnPropertyChanged(nameof(LaunchVisibility));
            OnPropertyChanged(nameof(DownloadVisibility));
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    public string FirstLetter => !string.IsNullOrEmpty(Name) ? Name[0].ToString() : "?";

    public string ButtonText => HasUpdate ? "更新" : "下载";

    public ImageSource? IconSource
    {
        get => _iconSource;
        private set { _iconSource = value; OnPropertyChanged(nameof(IconSource)); OnPropertyChanged(nameof(HasIconVisibility)); OnPropertyChanged(nameof(NoIconVisibility)); }
    }

    /// <summary>
    /// async void, so callers cannot await it. If two refreshes overlap, whichever finishes last
    /// sets IconSource.
    /// </summary>
    public async void RefreshIconSource()
    {
        // 优先加载模块自身的图标（已安装模块的本地图标）
        if (IsInstalled && InstalledModule != null)
        {
            string? localIcon = GetLocalIconPath();
            if (localIcon != null && File.Exists(localIcon))
            {
                // Decoding from disk runs on a worker thread. If it yields null, the code falls
                // through to the URL path instead of ending with no icon.
                BitmapSource? bmp = await Task.Run(() => IconLoader.LoadFromFile(localIcon, 96));
                if (bmp != null) { IconSource = bmp; return; }
            }
        }

        // 回退：加载后端下发的 IconUrl
        if (!string.IsNullOrEmpty(IconUrl))
        {
            string url = IconUrl;
            // A URL that does not start with "http" is treated as a path relative to a fixed
            // server address.
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                url = "https://api.modulehub.example" + url;

            BitmapSource? bmp = await IconLoader.LoadFromUrlAsync(url, 112);
            if (bmp != null) { IconSource = bmp; return; }
        }

        // Reached when no source worked, which switches the card to the first-letter placeholder
        // through the two visibility properties.
        IconSource = null;
    }

    public Visibility HasIconVisibility => IconSource != null ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NoIconVisibility => IconSource == null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Looks in a folder named after Id under the modules directory. A fixed list of file names is
    /// checked in order before any other .ico file.
    /// </summary>
    private string? GetLocalIconPath()
    {
        if (InstalledModule == null) return null;

        string modulesDir = ModuleRegistry.GetModulesDirectory();
        if (string.IsNullOrEmpty(modulesDir)) return null;

        string moduleDir = Path.Combine(modulesDir, Id);

        // 常见图标文件名
        string[] iconNames = { "icon.png", "icon.ico", "logo.png", "logo.ico", "app.ico", "app.png" };
        foreach (string name in iconNames)
        {
            string path = Path.Combine(moduleDir, name);
            if (File.Exists(path)) return path;
        }

        // 在模块目录中查找任意 .ico 文件
        if (Directory.Exists(moduleDir))
        {
            try
            {
                string[] icons = Directory.GetFiles(moduleDir, "*.ico", SearchOption.TopDirectoryOnly);
                if (icons.Length > 0) return icons[0];
            }
            catch { }
        }

        return null;
    }

    /// <summary>根据模块ID生成确定性的见面颜色（无图标时显示首字母圆卡）</summary>
    public SolidColorBrush IconColor => GetIconColor(Id);

    /// <summary>
    /// Launch needs an installed module that is not forced into update mode.
    /// </summary>
    public Visibility LaunchVisibility => (!IsInstalled || ForceUpdate) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The download or update button is hidden only when the module is installed, current and not
    /// forced.
    /// </summary>
    public Visibility DownloadVisibility => (IsInstalled && !HasUpdate && !ForceUpdate) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility InstalledLabelVisibility => IsInstalled ? Visibility.Visible : Visibility.Collapsed;

    public string FileSizeText => FormatFileSize(FileSize);

    private void UpdateVisibilities()
    {
        OnPropertyChanged(nameof(LaunchVisibility));
        OnPropertyChanged(nameof(DownloadVisibility));
        OnPropertyChanged(nameof(ButtonText));
        OnPropertyChanged(nameof(InstalledLabelVisibility));
    }

    /// <summary>基于模块ID哈希生成固定配色</summary>
    private static SolidColorBrush GetIconColor(string id)
    {
        if (string.IsNullOrEmpty(id)) id = "_default";
        int hash = id.GetHashCode();
        lock (_colorLock)
        {
            if (_colorCache.TryGetValue(hash, out SolidColorBrush? cached))
                return cached;
            // 预设 8 种明亮抽卡色（覆盖 hash % 8）
            Color[] colors =
            {
                Color.FromRgb(0x21, 0x96, 0xF3), // 蓝
                Color.FromRgb(0x4C, 0xAF, 0x50), // 绿
                Color.FromRgb(0xFF, 0x98, 0x00), // 橙
                Color.FromRgb(0x9C, 0x27, 0xB0), // 紫
                Color.FromRgb(0xF4, 0x43, 0x36), // 红
                Color.FromRgb(0x00, 0xBC, 0xD4), // 青
                Color.FromRgb(0xFF, 0x57, 0x22), // 深橙
                Color.FromRgb(0x60, 0x7D, 0x8B), // 蓝灰
            };
            // The remainder of a negative hash is negative, and Abs maps it into 0–7. For example,
            // a hash of -13 gives -13 % 8 = -5, so index 5.
            int idx = Math.Abs(hash % colors.Length);
            var brush = new SolidColorBrush(colors[idx]);
            // A frozen brush is read-only and can be shared across all cards and threads through
            // the cache.
            brush.Freeze();
            _colorCache[hash] = brush;
            return brush;
        }
    }

    private static string FormatFileSize(long bytes)
    {
        // Zero or negative sizes mean the size is unknown, so a text label is shown. Otherwise,
        // for example, 3145728 bytes becomes 3 MB.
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
