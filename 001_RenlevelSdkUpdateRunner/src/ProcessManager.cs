/*
 * Shuts down every running process with a given name and can launch an executable from a working
 * directory through the shell. KillProcesses first asks each process to close its main window,
 * then polls until all have exited or the timeout passes, and finally force-kills any that remain.
 * It works on one snapshot of processes taken at the start, so instances started later only show
 * up in the final recount. StartProcess checks that the file exists before launching and returns
 * whatever Process.Start returns.
 */
using System.Diagnostics;

namespace Renlevel.Sdk.UpdateRunner;

public static class ProcessManager
{
    public static void KillProcesses(string processName, int timeoutSeconds = 10)
    {
        // This array is reused by the close, poll and kill phases, so all three act on the same
        // set of process objects.
        var processes = Process.GetProcessesByName(processName);
        if (processes.Length == 0)
        {
            Console.WriteLine($"[Updater] 未找到运行中的 {processName} 进程");
            return;
        }

        Console.WriteLine($"[Updater] 找到 {processes.Length} 个 {processName} 进程，正在关闭...");

        foreach (var proc in processes)
        {
            try
            {
                if (!proc.HasExited)
                {
                    // CloseMainWindow only posts a close request, so a process without a main
                    // window ignores it and is left for the kill phase.
                    proc.CloseMainWindow();
                    Console.WriteLine($"[Updater] 已发送关闭信号给 PID {proc.Id}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Updater] 关闭 PID {proc.Id} 失败: {ex.Message}");
            }
        }

        // With the default 10 seconds and the 500 ms sleep below, the loop checks about 20 times
        // before giving up.
        var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
        while (DateTime.Now < deadline)
        {
            bool allExited = true;
            foreach (var proc in processes)
            {
                try
                {
                    // If HasExited throws, the empty catch leaves allExited true, so that process
                    // counts as gone.
                    if (!proc.HasExited)
                    {
                        allExited = false;
                        break;
                    }
                }
                catch
                {
                }
            }

            if (allExited)
            {
                Console.WriteLine($"[Updater] 所有 {processName} 进程已关闭");
                return;
            }

            Thread.Sleep(500);
        }

        Console.WriteLine($"[Updater] 优雅关闭超时，强制终止剩余进程...");
        foreach (var proc in processes)
        {
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill();
                    Console.WriteLine($"[Updater] 已强制终止 PID {proc.Id}");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Updater] 强制终止 PID {proc.Id} 失败: {ex.Message}");
            }
        }

        // The pause gives killed processes time to disappear; the recount queries by name again,
        // so it also counts instances started after the snapshot.
        Thread.Sleep(1000);
        var remaining = Process.GetProcessesByName(processName).Length;
        if (remaining > 0)
        {
            Console.WriteLine($"[Updater] 警告：仍有 {remaining} 个 {processName} 进程未退出");
        }
        else
        {
            Console.WriteLine($"[Updater] 所有 {processName} 进程已关闭");
        }
    }

    public static Process? StartProcess(string exePath, string workingDirectory)
    {
        // If exePath is already rooted, Path.Combine returns it unchanged and workingDirectory
        // only serves as the launch directory.
        var fullPath = Path.Combine(workingDirectory, exePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"新版本 EXE 不存在: {fullPath}");
        }

        // UseShellExecute true launches through the shell, so there is no stream redirection; the
        // returned Process may be null.
        var psi = new ProcessStartInfo
        {
            FileName = fullPath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = true,
        };

        Console.WriteLine($"[Updater] 启动新版本: {fullPath}");
        return Process.Start(psi);
    }
}
