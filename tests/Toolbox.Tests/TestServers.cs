using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using ServerStub;

namespace Toolbox.Tests;

/// <summary>
/// 在 127.0.0.1 的空闲端口上启动替身服务器，或为故障用例启动一个只有几条路由的假服务器。
/// </summary>
internal static class TestServers
{
    public static string SampleData => Path.Combine(AppContext.BaseDirectory, "data");

    public static async Task<WebApplication> StartStubAsync(string? dataDir = null)
    {
        // Port 0 lets the OS choose a free port. Url() then reports the bound address.
        var app = StubServer.Create(["--urls", "http://127.0.0.1:0", "--data", dataDir ?? SampleData]);
        await app.StartAsync();
        return app;
    }

    public static async Task<WebApplication> StartFakeAsync(Action<WebApplication> map)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var app = builder.Build();
        map(app);
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// Each server binds one URL, so the first entry is its address.
    /// </summary>
    public static string Url(this WebApplication app) => app.Urls.First();

    public static string NewTempDir()
    {
        // Every call gets a new folder under one shared root. Nothing here deletes it.
        var dir = Path.Combine(Path.GetTempPath(), "toolbox-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
