using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Renlevel.Sdk.UpdateRunner;

namespace Toolbox.Tests;

public class UpdaterTests
{
    /// <summary>
    /// The value is pipe-separated. license.json is listed but absent from the old app, so the
    /// update must not create it.
    /// </summary>
    private const string PreservePaths = "account.json|Config/theme.json|Logs|license.json";

    /// <summary>
    /// 旧版本的应用目录：一个旧程序、一个只有旧版才有的文件，以及要保留的用户数据。
    /// </summary>
    private static string CreateOldApp()
    {
        var appDir = Path.Combine(TestServers.NewTempDir(), "sample-app");
        Directory.CreateDirectory(Path.Combine(appDir, "Config"));
        Directory.CreateDirectory(Path.Combine(appDir, "Logs"));
        File.WriteAllText(Path.Combine(appDir, "sample-app.sh"), "#!/bin/sh\necho 1.0.0\n");
        File.WriteAllText(Path.Combine(appDir, "old-only.txt"), "1.0.0");
        File.WriteAllText(Path.Combine(appDir, "account.json"), "{\"user\":\"me\"}");
        File.WriteAllText(Path.Combine(appDir, "Config", "theme.json"), "{\"theme\":\"dark\"}");
        File.WriteAllText(Path.Combine(appDir, "Logs", "started.log"), "旧日志\n");
        return appDir;
    }

    /// <summary>
    /// The update fails when the executable named by --appExePath is missing from the new files.
    /// </summary>
    private static string[] Args(string apiUrl, string appDir) =>
        ["--projectId", "sample-app", "--apiUrl", apiUrl, "--appExePath", "sample-app.sh", "--appDir", appDir,
         "--preservePaths", PreservePaths, "--force", "true"];

    private static async Task AssertUpdatedAsync(string appDir)
    {
        Assert.Contains("2.0.0", File.ReadAllText(Path.Combine(appDir, "sample-app.sh")));
        Assert.True(File.Exists(Path.Combine(appDir, "readme.txt")));
        Assert.False(File.Exists(Path.Combine(appDir, "old-only.txt")));
        Assert.Equal("{\"user\":\"me\"}", File.ReadAllText(Path.Combine(appDir, "account.json")));
        Assert.Equal("{\"theme\":\"dark\"}", File.ReadAllText(Path.Combine(appDir, "Config", "theme.json")));
        Assert.False(File.Exists(Path.Combine(appDir, "license.json")));

        // 新版本被启动后会在保留下来的日志后面追加一行
        var log = Path.Combine(appDir, "Logs", "started.log");
        // This waits up to 100 × 100 ms = 10 s for the started new version to append its line.
        for (var i = 0; i < 100 && !File.ReadAllText(log).Contains("2.0.0 已启动"); i++)
        {
            await Task.Delay(100);
        }
        // The log must keep the old line and add to it, proving Logs was preserved rather than
        // replaced.
        Assert.StartsWith("旧日志\n", File.ReadAllText(log));
        Assert.Contains("sample-app 2.0.0 已启动", File.ReadAllText(log));
    }

    private static void AssertUntouched(string appDir)
    {
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(appDir, "old-only.txt")));
        Assert.False(File.Exists(Path.Combine(appDir, "readme.txt")));
        // The parent temp folder must hold only sample-app, so no backup or staging folder is left
        // beside it.
        Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(appDir)!));
    }

    [Fact]
    public async Task UpdaterProgramUpdatesTheApp()
    {
        await using var stub = await TestServers.StartStubAsync();
        var appDir = CreateOldApp();

        var exitCode = await Renlevel.Updater.Program.Main(Args(stub.Url(), appDir));

        Assert.Equal(0, exitCode);
        await AssertUpdatedAsync(appDir);
    }

    [Fact]
    public async Task UpdateRunnerProgramUpdatesTheApp()
    {
        await using var stub = await TestServers.StartStubAsync();
        var appDir = CreateOldApp();

        // The runner starts in its own process, so its entry point and console output are tested
        // as shipped.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Renlevel.Sdk.UpdateRunner.dll"));
        foreach (var arg in Args(stub.Url(), appDir)) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();

        // Output is the failure message, so a failed run shows the updater's log.
        Assert.True(process.ExitCode == 0, output);
        Assert.Contains("[Updater] 更新完成", output);
        await AssertUpdatedAsync(appDir);
    }

    [Theory]
    [InlineData("--projectId")]
    [InlineData("--appExePath")]
    [InlineData("--appDir")]
    public async Task MissingRequiredArgumentFailsWithoutTouchingTheApp(string missing)
    {
        var appDir = CreateOldApp();
        var args = Args("http://127.0.0.1:9", appDir).ToList();
        // This removes both the flag and the value that follows it.
        args.RemoveRange(args.IndexOf(missing), 2);

        var exitCode = await Renlevel.Updater.Program.Main(args.ToArray());

        Assert.Equal(1, exitCode);
        AssertUntouched(appDir);
    }

    [Fact]
    public async Task HashMismatchFailsAndKeepsTheAppFolder()
    {
        await using var stub = await TestServers.StartStubAsync();
        // The version reply carries only downloadUrl and fileHash. The package itself comes from
        // the stub.
        await using var server = await TestServers.StartFakeAsync(app =>
            app.MapGet("/api/software/version", () => Results.Json(new
            {
                downloadUrl = $"{stub.Url()}/api/software/download/sample-app",
                fileHash = new string('0', 64),
            })));
        var appDir = CreateOldApp();

        var success = await UpdateExecutor.ExecuteAsync(UpdateArguments.Parse(Args(server.Url(), appDir)));

        Assert.False(success);
        AssertUntouched(appDir);
    }

    [Fact]
    public async Task FailureAfterTheBackupRestoresTheOldVersion()
    {
        await using var stub = await TestServers.StartStubAsync();
        var appDir = CreateOldApp();
        var args = Args(stub.Url(), appDir);
        // Renaming the executable makes the update fail after the backup, and the old files must
        // come back.
        args[Array.IndexOf(args, "sample-app.sh")] = "missing.sh";

        var success = await UpdateExecutor.ExecuteAsync(UpdateArguments.Parse(args));

        Assert.False(success);
        AssertUntouched(appDir);
    }

    [Fact]
    public void RestoreFromBackupCopiesFilesAndFoldersAndSkipsMissingPaths()
    {
        var root = TestServers.NewTempDir();
        var backup = Path.Combine(root, "backup");
        var target = Path.Combine(root, "app");
        Directory.CreateDirectory(Path.Combine(backup, "Exports", "2026"));
        File.WriteAllText(Path.Combine(backup, "license.json"), "授权");
        File.WriteAllText(Path.Combine(backup, "Exports", "2026", "a.csv"), "1,2");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "license.json"), "新版本自带");

        // The missing "Config/theme.json" and the blank entry are skipped. Only license.json and
        // Exports count, so 2 paths are restored.
        var restored = UserDataPreserver.RestoreFromBackup(backup, target, ["license.json", "Exports", "Config/theme.json", " "]);

        Assert.Equal(2, restored);
        // The backup copy overwrites the license.json shipped in the target.
        Assert.Equal("授权", File.ReadAllText(Path.Combine(target, "license.json")));
        Assert.Equal("1,2", File.ReadAllText(Path.Combine(target, "Exports", "2026", "a.csv")));
        Assert.False(Directory.Exists(Path.Combine(target, "Config")));
    }
}
