// 替身（stand-in）：真实的更新服务器、模块商店和授权服务器在这里无法获得，这个小程序代替它们，只应监听 127.0.0.1。
// 每次请求都从数据目录（--data，默认是随程序复制的 data/）现算答案：
//   data/software/<项目ID>/info.json  版本号、是否强制、更新日志
//   data/software/<项目ID>/files/     打进更新包的文件
//   data/modules/<模块ID>/info.json   名称、版本、描述、更新日志、是否需要授权、是否强制更新
//   data/modules/<模块ID>/files/      打进模块安装包的文件
// 授权请求一律拒绝。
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

        app.MapGet("/api/software/download/{projectId}", (string projectId) => Download(Path.Combine(dataDir, "software", projectId)));

        app.MapGet("/api/modules", () =>
        {
            var modulesDir = Path.Combine(dataDir, "modules");
            var modules = !Directory.Exists(modulesDir) ? [] : Directory.GetDirectories(modulesDir)
                .Where(dir => File.Exists(Path.Combine(dir, "info.json")))
                .Select(dir =>
                {
                    var info = ReadInfo(dir);
                    var package = Package(dir);
                    return new
                    {
                        id = Path.GetFileName(dir),
                        name = info.Name,
                        description = info.Description,
                        version = info.Version,
                        fileSize = package.LongLength,
                        requiresLicense = info.RequiresLicense,
                        sha256Hash = Convert.ToHexStringLower(SHA256.HashData(package)),
                        changeLog = info.ChangeLog,
                        forceUpdate = info.IsForce,
                    };
                });
            return Results.Json(modules);
        });

        app.MapGet("/api/modules/{moduleId}/download", (string moduleId) => Download(Path.Combine(dataDir, "modules", moduleId)));

        // 授权服务器替身不签发任何授权
        app.MapPost("/api/license/{action}", () => Results.Json(
            new { success = false, valid = false, message = "授权服务器替身不签发授权：激活码无效" },
            statusCode: StatusCodes.Status403Forbidden));

        return app;
    }

    private static IResult Download(string dir) =>
        File.Exists(Path.Combine(dir, "info.json"))
            ? Results.File(Package(dir), "application/zip", $"{Path.GetFileName(dir)}.zip")
            : Results.NotFound();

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

    private record EntryInfo(string Version, bool IsForce, string? ChangeLog, string? Name, string? Description, bool RequiresLicense);
}
