using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelneNia.Core.Common;

/// <summary>
/// 运行时环境工具：模块需要 .NET 6 运行时
/// </summary>
public static class RuntimeHelper
{
    private const string DotNet6DownloadUrl = "https://dotnet.microsoft.com/download/dotnet/6.0";

    /// <summary>
    /// 当前运行时所在的 shared 目录（如 shared/Microsoft.NETCore.App）里有 6.x 版本目录即视为已安装
    /// </summary>
    public static bool IsDotNet6RuntimeInstalled()
    {
        // With a trailing separator, GetDirectoryName would return the version folder itself. For
        // example, ".../shared/Microsoft.NETCore.App/8.0.1/" is trimmed first and then gives
        // ".../shared/Microsoft.NETCore.App".
        var sharedDir = Path.GetDirectoryName(RuntimeEnvironment.GetRuntimeDirectory().TrimEnd(Path.DirectorySeparatorChar));
        // Only folders under this one framework are counted. A "6." prefix matches "6.0.36" but
        // not "60.0".
        return Directory.Exists(sharedDir)
            && Directory.GetDirectories(sharedDir).Any(dir => Path.GetFileName(dir).StartsWith("6."));
    }

    /// <summary>
    /// 用默认浏览器打开 .NET 6 下载页面
    /// </summary>
    public static void OpenRuntimeDownloadPage()
    {
        // Process.Start can throw when nothing handles the link. Callers need no try of their own.
        try
        {
            Process.Start(new ProcessStartInfo { FileName = DotNet6DownloadUrl, UseShellExecute = true });
        }
        catch (Exception)
        {
            // 无法打开浏览器时忽略
        }
    }

    public static RuntimeInfo GetRuntimeInfo() => new()
    {
        CurrentRuntime = RuntimeInformation.FrameworkDescription,
        IsDotNet6Installed = IsDotNet6RuntimeInstalled(),
        OsDescription = RuntimeInformation.OSDescription,
        Architecture = RuntimeInformation.OSArchitecture.ToString(),
    };
}

/// <summary>
/// 设置窗口显示的运行环境信息
/// </summary>
public class RuntimeInfo
{
    public string CurrentRuntime { get; set; } = string.Empty;
    public bool IsDotNet6Installed { get; set; }
    public string OsDescription { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
}
