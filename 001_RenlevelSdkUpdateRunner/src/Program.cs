/*
 * Entry point of the updater. It parses and validates the command-line arguments and closes
 * running instances of the target application. It then runs the download-and-install sequence and
 * turns its result into exit code 0 for success or 1 for failure.
 */
namespace Renlevel.Sdk.UpdateRunner;

/// <summary>
/// Renlevel.Sdk.UpdateRunner - 更新执行器
/// 命令行参数：
///   --projectId     软件项目 ID
///   --apiUrl        服务端 API 地址
///   --appExePath   应用 EXE 路径（相对于应用目录）
///   --appDir        应用目录
///   --preservePaths 保留路径列表（用 | 分隔）
///   --force         强制更新（忽略版本检查）
/// </summary>
class Program
{
    static async Task<int> Main(string[] args)
    {
        Console.WriteLine("=== Renlevel.Sdk.UpdateRunner v1.0.0 ===");
        Console.WriteLine($"参数: {string.Join(" ", args)}");

        var arguments = UpdateArguments.Parse(args);
        if (!arguments.Validate(out var error))
        {
            Console.WriteLine($"[Updater] 参数错误: {error}");
            Console.WriteLine("用法: Renlevel.Sdk.UpdateRunner --projectId <ID> --apiUrl <URL> --appExePath <PATH> --appDir <DIR> [--preservePaths path1|path2] [--force true]");
            return 1;
        }

        try
        {
            // The process name is the file name without extension, e.g. "bin/App.exe" gives "App".
            // A failure here is only logged, and the update still goes ahead.
            ProcessManager.KillProcesses(Path.GetFileNameWithoutExtension(arguments.AppExeName));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Updater] 关闭进程失败: {ex.Message}");
        }

        var success = await UpdateExecutor.ExecuteAsync(arguments);

        if (success)
        {
            Console.WriteLine("[Updater] 更新完成");
            return 0;
        }
        else
        {
            Console.WriteLine("[Updater] 更新失败");
            return 1;
        }
    }
}
