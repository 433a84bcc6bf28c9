using PelneNia.Core.Modules;
using PelneNia.Launcher.Services;

namespace Toolbox.Tests;

public class LauncherServicesTests
{
    /// <summary>
    /// These paths land inside the temporary folders set up by AppDataFolders.
    /// </summary>
    private static string LocalDataFile(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNia", name);

    private static string RoamingDataFile(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelneNia", name);

    [Fact]
    public async Task ModuleListCacheRoundTripsAndRejectsOtherSchemasAndBrokenJson()
    {
        var service = new ModuleCacheService();
        var store = new List<ModuleStoreInfo>
        {
            new() { Id = "sample-module", Name = "示例模块", Version = "1.2.0", FileSize = 708, Sha256Hash = "ab", ChangeLog = "修复" },
        };

        await service.SaveCacheAsync(ModuleCacheService.FromStoreModules(store));
        var cached = Assert.Single(service.GetCachedOrEmpty());
        Assert.Equal(("sample-module", "示例模块", "1.2.0", 708L, "ab", "修复"),
            (cached.Id, cached.Name, cached.Version, cached.FileSize, cached.Sha256Hash, cached.ChangeLog));

        var old = service.ReadCache()!;
        // A schema version below the current one makes the saved cache read as empty.
        old.SchemaVersion = ModuleCacheService.CurrentSchemaVersion - 1;
        await service.SaveCacheAsync(old);
        Assert.Empty(service.GetCachedOrEmpty());

        // Truncated JSON must also give an empty list rather than an exception.
        File.WriteAllText(LocalDataFile("module-cache.json"), "{ \"Modules\": [");
        Assert.Empty(service.GetCachedOrEmpty());
    }

    [Fact]
    public async Task SiteInfoCacheRoundTrips()
    {
        var service = new SiteInfoService();

        await service.SaveCacheAsync(new SiteInfoService.SiteInfo
        {
            ContactQQ = "123456", ContactEmail = "help@studio.example",
            AnnouncementTitle = "维护通知", AnnouncementContent = "今晚维护", AnnouncementEnabled = false,
        });
        var info = service.ReadCache()!;

        Assert.Equal(("123456", null, "help@studio.example"), (info.ContactQQ, info.ContactWechat, info.ContactEmail));
        Assert.Equal(("维护通知", "今晚维护", false), (info.AnnouncementTitle, info.AnnouncementContent, info.AnnouncementEnabled));
    }

    [Fact]
    public void SettingsPersistAndFallBackToDefaults()
    {
        // This is true only while nothing earlier in the same run has marked first run complete.
        Assert.True(AppConfig.IsFirstRun);
        AppConfig.MarkFirstRunComplete();
        Assert.False(AppConfig.IsFirstRun);

        new AppConfig { Theme = "pink", SkipRuntimeCheck = true }.Save();
        var loaded = AppConfig.Load();
        Assert.Equal(("pink", true), (loaded.Theme, loaded.SkipRuntimeCheck));

        // Unreadable config falls back to the defaults "default" and false.
        File.WriteAllText(RoamingDataFile("config.json"), "{ \"Theme\": ");
        var defaults = AppConfig.Load();
        Assert.Equal(("default", false), (defaults.Theme, defaults.SkipRuntimeCheck));
    }

    [Fact]
    public async Task ShopActivationWithoutShopAccountIsRefusedBeforeAnyRequest()
    {
        var service = new LicenseService();

        // An empty shop account is refused locally. This test starts no server.
        var (success, message) = await service.ActivateAsync("ABCD1234EFGH", ActivationType.Shop, "");

        Assert.False(success);
        Assert.Equal("请输入店铺账号", message);
        Assert.False(service.IsActivated);
    }
}
