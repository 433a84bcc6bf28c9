/*
 * Runs the update flow from the command line. It parses and validates the arguments, prints usage
 * and exits on error, then logs the settings. Next it kills running processes of the target app
 * and awaits UpdateExecutor, turning the result into the exit code.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Renlevel.Sdk.UpdateRunner;

namespace Renlevel.Updater;

/// <summary>
/// 独立的更新程序 - 执行完整的更新流程
/// 支持任意项目，只需正确传参即可
///
/// 用法:
///   Renlevel.Updater.exe --projectId 00000000 --appExePath 青云.exe --appDir <应用目录> --apiUrl http://api.example/api/projects/00000000/version
/// </summary>
public class Program
{
    /// <summary>
    /// Returns exit code 0 only when the update succeeds, and 1 for invalid arguments or a failed
    /// update.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        Console.WriteLine("========================================");
        Console.WriteLine("  青云自动更新程序 v1.0");
        Console.WriteLine("========================================");
        Console.WriteLine();

        var updateArgs = UpdateArguments.Parse(args);

        // Validate reports the reason through error, which is printed before the usage text.
        if (!updateArgs.Validate(out var error))
        {
            Console.WriteLine($"[Updater] 参数错误: {error}");
            Console.WriteLine();
            Console.WriteLine("用法: Renlevel.Updater.exe");
            Console.WriteLine("  --projectId <项目ID>          必填");
            Console.WriteLine("  --appExePath <EXE文件名>       必填");
            Console.WriteLine("  --appDir <应用目录>            必填");
            Console.WriteLine("  --apiUrl <API地址>            可选");
            Console.WriteLine("  --force <true|false>          可选");
            Console.WriteLine("  --preservePaths <路径|路径>    可选");
            return 1;
        }

        Console.WriteLine($"[Updater] 项目: {updateArgs.ProjectId}");
        Console.WriteLine($"[Updater] 目标: {updateArgs.AppExeName}");
        Console.WriteLine($"[Updater] 目录: {updateArgs.AppDir}");
        Console.WriteLine($"[Updater] 强制: {updateArgs.Force}");
        // Next, processes are matched by the executable name without its extension, so 青云.exe
        // gives 青云. This happens before the update executor runs.
        Console.WriteLine();

        // 关闭应用进程
        ProcessManager.KillProcesses(Path.GetFileNameWithoutExtension(updateArgs.AppExeName), 10);
        Console.WriteLine();

        // 执行更新
        var success = await UpdateExecutor.ExecuteAsync(updateArgs);

        if (success)
        {
            Console.WriteLine("[Updater] 更新流程完成");
            return 0;
        }
        else
        {
            // ReadKey(true) waits for a key without echoing it, which keeps the failure output
            // visible until the user responds.
            Console.WriteLine("[Updater] 更新失败，按任意键退出...");
            Console.ReadKey(true);
            return 1;
        }
    }
}
