using System.IO;

namespace PelneNia.Launcher.Services;

/// <summary>
/// 运行时环境检测工具
/// 负责检测是否已安装 .NET 6 桌面运行时
/// </summary>
public static class RuntimeChecker
{
    /// <summary>
    /// 检测是否已安装 .NET 6 Desktop Runtime
    /// 通过检查目标路径下是否存在 6.x 版本目录来判断
    /// </summary>
    /// <returns>已安装返回 true，未安装返回 false</returns>
    public static bool IsNet6DesktopRuntimeInstalled()
    {
        // Three checks run in order and the first success wins; any unexpected exception means not
        // installed.
        try
        {
            // Only the default Program Files install is seen; a runtime in another location is
            // found only by the later fallbacks.
            string runtimePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "dotnet", "shared", "Microsoft.WindowsDesktop.App");

            // 如果运行时目录存在，查找是否有 6.x 版本
            if (Directory.Exists(runtimePath))
            {
                foreach (var dir in Directory.GetDirectories(runtimePath))
                {
                    var name = Path.GetFileName(dir);
                    // A prefix match, so any folder starting with "6." counts, including previews.
                    if (name.StartsWith("6."))
                        return true;
                }
            }

            // 备选检测方式：尝试加载 WPF 基础程序集
            try
            {
                // The load binds to the WPF assembly the current process already uses, even a newer
                // one, so only a 6.x result counts.
                var test = System.Reflection.Assembly.Load("PresentationCore, Version=6.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35");
                if (test != null && test.GetName().Version?.Major == 6)
                    return true;
            }
            catch
            {
                // 加载失败说明未安装 WPF 运行时
            }

            // 再检查是否有 .NET 6 字符串标识
            var frameworkDesc = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            // The second test is covered by the first, since any string containing ".NET 6.0"
            // contains ".NET 6".
            if (frameworkDesc.Contains(".NET 6") || frameworkDesc.Contains(".NET 6.0"))
            {
                // 尝试加载 PresentationFramework 确认 WPF 组件存在
                try
                {
                    System.Reflection.Assembly.Load("PresentationFramework");
                    return true;
                }
                catch { }
            }

            return false;
        }
        catch (Exception)
        {
            // 检测过程异常时视为未安装，确保后续流程可继续
            return false;
        }
    }

    /// <summary>
    /// 获取已安装的 .NET Desktop Runtime 版本列表
    /// </summary>
    /// <returns>版本号列表，如 ["6.0.36", "6.0.32"]</returns>
    public static List<string> GetInstalledDesktopRuntimeVersions()
    {
        // Errors leave the list empty or partial instead of throwing.
        var versions = new List<string>();
        try
        {
            string runtimePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "dotnet", "shared", "Microsoft.WindowsDesktop.App");

            if (Directory.Exists(runtimePath))
            {
                foreach (var dir in Directory.GetDirectories(runtimePath))
                {
                    // Folder names are returned unsorted and unfiltered, in file-system order.
                    versions.Add(Path.GetFileName(dir));
                }
            }
        }
        catch { }

        return versions;
    }
}
