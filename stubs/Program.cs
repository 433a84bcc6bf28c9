// 替身（stand-in）：真实的更新服务器在这里无法获得，这个小程序代替它，只应监听 127.0.0.1。
// 每次请求都从数据目录（--data，默认是随程序复制的 data/）现算答案：
//   data/software/<项目ID>/info.json  版本号、是否强制、更新日志
//   data/software/<项目ID>/files/     打进更新包的文件
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ServerStub;

public static class StubServer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static Task Main(string[] args) => Create(args).RunAsync();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var dataDir = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");
        var app = builder.Build();

        app.MapGet("/api/software/version", (HttpRequest request, string projectId, string? currentVersion) =>
        {
            var dir = Path.Combine(dataDir, "software", projectId);
            if (!File.Exists(Path.Combine(dir, "info.json"))) return Results.NotFound();

            var info = ReadInfo(dir);
            var package = Package(dir);
            return Results.Json(new
            {
                hasUpdate = IsNewerVersion(info.Version, currentVersion),
                isForce = info.IsForce,
                latestVersion = info.Version,
                changelog = info.ChangeLog,
                downloadUrl = $"{request.Scheme}://{request.Host}/api/software/download/{Uri.EscapeDataString(projectId)}",
                fileHash = Convert.ToHexStringLower(SHA256.HashData(package)),
            });
        });

        app.MapGet("/api/software/download/{projectId}", (string projectId) =>
        {
            var dir = Path.Combine(dataDir, "software", projectId);
            return File.Exists(Path.Combine(dir, "info.json"))
                ? Results.File(Package(dir), "application/zip", $"{projectId}.zip")
                : Results.NotFound();
        });

        return app;
    }

    /// <summary>
    /// 把条目的 files/ 目录打成 zip；文件不变时每次得到相同的字节。
    /// </summary>
    private static byte[] Package(string dir)
    {
        using var stream = new MemoryStream();
        ZipFile.CreateFromDirectory(Path.Combine(dir, "files"), stream);
        return stream.ToArray();
    }

    private static EntryInfo ReadInfo(string dir) =>
        JsonSerializer.Deserialize<EntryInfo>(File.ReadAllText(Path.Combine(dir, "info.json")), JsonOptions)!;

    private static bool IsNewerVersion(string latest, string? current) =>
        !Version.TryParse(current, out var currentVersion)
        || (Version.TryParse(latest, out var latestVersion) && latestVersion > currentVersion);

    private record EntryInfo(string Version, bool IsForce, string? ChangeLog);
}
