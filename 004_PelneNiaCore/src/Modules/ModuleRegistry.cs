using System.Diagnostics;
using System.Text.Json;

namespace PelneNia.Core.Modules;

/// <summary>
/// 本地已安装模块：%LocalAppData%/PelneNia/Modules 下每个模块一个以 Id 命名的目录
/// </summary>
public static class ModuleRegistry
{
    /// <summary>安装记录的文件名，位于模块目录中</summary>
    internal const string RecordFileName = "module.json";

    /// <summary>
    /// On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME or ~/.local/share.
    /// </summary>
    public static string GetModulesDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelneNia", "Modules");

    /// <summary>
    /// 列出所有带安装记录的模块；没有记录或记录损坏的目录不算已安装
    /// </summary>
    public static List<ModuleInfo> GetInstalledModules()
    {
        var modules = new List<ModuleInfo>();
        var modulesDir = GetModulesDirectory();
        // Before the first install there is no folder, so the result is an empty list.
        if (!Directory.Exists(modulesDir)) return modules;

        foreach (var dir in Directory.GetDirectories(modulesDir))
        {
            try
            {
                // Default options expect PascalCase, matching how the installer writes the record.
                // A missing file throws and is skipped below.
                var record = JsonSerializer.Deserialize<ModuleInfo>(File.ReadAllText(Path.Combine(dir, RecordFileName)));
                // A record of JSON null is skipped as well.
                if (record != null) modules.Add(record);
            }
            catch (Exception)
            {
            }
        }

        return modules;
    }

    /// <summary>
    /// 在模块目录中启动模块程序；程序不存在或启动失败返回 false
    /// </summary>
    public static bool StartModule(ModuleInfo module)
    {
        try
        {
            if (!File.Exists(module.ExecutablePath)) return false;

            // The working directory is the module folder, so the module's relative paths resolve
            // there.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = module.ExecutablePath,
                WorkingDirectory = Path.GetDirectoryName(module.ExecutablePath),
                UseShellExecute = true,
            });
            // Null means no new process was started. Disposing only releases the handle and leaves
            // the program running.
            return process != null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
