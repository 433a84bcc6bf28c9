using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using PelneNia.Core.Common;
using PelneNia.Core.Licensing;
using PelneNia.Core.Modules;

namespace Toolbox.Tests;

public class CoreTests
{
    /// <summary>
    /// Reports are recorded synchronously. Progress&lt;T&gt; would post them later, and they could
    /// arrive after the assertions.
    /// </summary>
    private sealed class ProgressLog : IProgress<(long, long, string)>
    {
        public List<(long, long, string)> Reports { get; } = new();
        public void Report((long, long, string) value) => Reports.Add(value);
    }

    private static string ModuleDir(string id) => Path.Combine(ModuleRegistry.GetModulesDirectory(), id);

    /// <summary>
    /// Tests that edit store data work on a copy, so the shared sample stays unchanged for the
    /// others.
    /// </summary>
    private static string CopySampleData()
    {
        var dataDir = TestServers.NewTempDir();
        foreach (var file in Directory.GetFiles(TestServers.SampleData, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dataDir, Path.GetRelativePath(TestServers.SampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        return dataDir;
    }

    [Fact]
    public async Task ListInstallAndStartAModule()
    {
        await using var stub = await TestServers.StartStubAsync();
        using var installer = new ModuleInstaller(stub.Url());

        var store = await installer.GetStoreModulesAsync(CancellationToken.None);
        var entry = Assert.Single(store, m => m.Id == "sample-module");
        Assert.Equal("示例模块", entry.Name);
        // A SHA256 digest is 32 bytes, which is 64 hex characters.
        Assert.Equal(64, entry.Sha256Hash!.Length);

        var progress = new ProgressLog();
        // Only the Id is passed, so name, version and hash must come from the store.
        var result = await installer.InstallModuleAsync(new ModuleStoreInfo { Id = "sample-module" }, progress, CancellationToken.None);

        Assert.True(result.Success, result.ErrorMessage);
        // The last download report must reach the listed FileSize, so the listing and the package
        // agree.
        Assert.Contains(progress.Reports, r => r.Item1 == entry.FileSize && r.Item2 == entry.FileSize && r.Item3.StartsWith("正在下载"));
        var installed = Assert.Single(ModuleRegistry.GetInstalledModules(), m => m.Id == "sample-module");
        Assert.Equal(("示例模块", "1.0.0"), (installed.Name, installed.Version));

        Assert.True(ModuleRegistry.StartModule(installed));
        var log = Path.Combine(ModuleDir("sample-module"), "started.log");
        // This waits up to 100 × 100 ms = 10 s for the started module to write its log.
        for (var i = 0; i < 100 && !File.Exists(log); i++) await Task.Delay(100);
        Assert.Contains("sample-module 已启动", File.ReadAllText(log));
    }

    [Fact]
    public async Task NewerStoreVersionIsFoundAndReplacesTheOlderFiles()
    {
        var dataDir = CopySampleData();
        var moduleData = Path.Combine(dataDir, "modules", "sample-module");
        await using var stub = await TestServers.StartStubAsync(dataDir);
        using var installer = new ModuleInstaller(stub.Url());
        Assert.True((await installer.InstallModuleAsync("sample-module", new ProgressLog(), CancellationToken.None)).Success);
        // A fresh install of the current version has nothing to update.
        Assert.Empty(await installer.CheckUpdatesAsync());

        var info = Path.Combine(moduleData, "info.json");
        // The server reads its data on every request, so edits show up without a restart.
        File.WriteAllText(info, File.ReadAllText(info).Replace("\"1.0.0\"", "\"1.1.0\""));
        File.Delete(Path.Combine(moduleData, "files", "readme.txt"));
        File.WriteAllText(Path.Combine(moduleData, "files", "changes.txt"), "1.1.0");

        var update = Assert.Single(await installer.CheckUpdatesAsync());
        Assert.Equal(("1.0.0", "1.1.0"), (update.Item1.Version, update.Item2.Version));

        Assert.True((await installer.InstallModuleAsync("sample-module", null, CancellationToken.None)).Success);
        // readme.txt being gone proves the old folder was replaced rather than merged.
        Assert.False(File.Exists(Path.Combine(ModuleDir("sample-module"), "readme.txt")));
        Assert.True(File.Exists(Path.Combine(ModuleDir("sample-module"), "changes.txt")));
        Assert.Equal("1.1.0", Assert.Single(ModuleRegistry.GetInstalledModules(), m => m.Id == "sample-module").Version);
        Assert.Empty(await installer.CheckUpdatesAsync());
    }

    [Fact]
    public async Task PackageWithWrongHashInstallsNothing()
    {
        await using var server = await TestServers.StartFakeAsync(app =>
        {
            app.MapGet("/api/modules", () => Results.Json(new[]
            {
                new { id = "broken-module", name = "损坏的模块", version = "1.0.0", sha256Hash = new string('0', 64) },
            }));
            app.MapGet("/api/modules/broken-module/download", () => Results.Bytes(new byte[2048], "application/zip"));
        });
        using var installer = new ModuleInstaller(server.Url());

        // The install must stop at the hash check.
        var result = await installer.InstallModuleAsync("broken-module", null, CancellationToken.None);

        Assert.False(result.Success);
        Assert.Contains("SHA256", result.ErrorMessage);
        // No folder and no record may remain after the failure.
        Assert.False(Directory.Exists(ModuleDir("broken-module")));
        Assert.DoesNotContain(ModuleRegistry.GetInstalledModules(), m => m.Id == "broken-module");
    }

    [Fact]
    public async Task CancelledUnknownAndMissingProgramAreRefused()
    {
        await using var stub = await TestServers.StartStubAsync();
        using var installer = new ModuleInstaller(stub.Url());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            installer.InstallModuleAsync("sample-module", null, new CancellationToken(true)));

        var unknown = await installer.InstallModuleAsync("no-such-module", null, CancellationToken.None);
        Assert.False(unknown.Success);
        Assert.Contains("no-such-module", unknown.ErrorMessage);

        // A missing program gives false rather than an exception.
        Assert.False(ModuleRegistry.StartModule(new ModuleInfo { Id = "no-such-module" }));
    }

    [Fact]
    public async Task LicenseServerRefusesActivation()
    {
        await using var stub = await TestServers.StartStubAsync();
        var client = new LicenseClient(stub.Url(), "toolbox");

        // The server answers 403 with a JSON body, and the client still reads its message.
        var result = await client.ActivateAsync("ABCD1234EFGH");

        Assert.False(result.Success);
        Assert.Equal("授权服务器替身不签发授权：激活码无效", result.Message);
    }

    [Fact]
    public void RuntimeInfoDescribesTheRunningRuntime()
    {
        var info = RuntimeHelper.GetRuntimeInfo();

        Assert.Equal(RuntimeInformation.FrameworkDescription, info.CurrentRuntime);
        Assert.Equal(RuntimeInformation.OSDescription, info.OsDescription);
        Assert.Equal(RuntimeInformation.OSArchitecture.ToString(), info.Architecture);
    }
}
