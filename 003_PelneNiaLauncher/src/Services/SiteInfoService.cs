/*
 * Fetches site contact details and announcement settings from a fixed API and keeps a local JSON
 * copy of them. FetchAsync reads the raw key-value JSON and hands it to ParseSiteConfigs, which
 * routes each property through SetField into a SiteInfo. ReadCache and SaveCacheAsync serialize
 * SiteInfo directly, using its own property names. Fetching and reading turn errors into null, and
 * saving ignores them. FetchAsync does not write the cache; a caller has to call SaveCacheAsync.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelneNia.Launcher.Services;

/// <summary>
/// 站点配置服务 - 从站点 API 获取联系方式/公告
/// </summary>
public class SiteInfoService
{
    /// <summary>
    /// Uses the same PelneNia folder under LocalApplicationData as the module cache, in a separate
    /// file.
    /// </summary>
    private static readonly string CacheFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelneNia", "site-info.json");

    private static readonly string ApiBaseUrl = "https://api.toolbox-site.example";

    /// <summary>
    /// 站点信息
    /// </summary>
    public class SiteInfo
    {
        public string? ContactQQ { get; set; }
        public string? ContactWechat { get; set; }
        public string? ContactEmail { get; set; }
        public string? AnnouncementTitle { get; set; }
        public string? AnnouncementContent { get; set; }
        /// <summary>
        /// Defaults to true, so a response or cache file without this key leaves the announcement
        /// enabled.
        /// </summary>
        public bool AnnouncementEnabled { get; set; } = true;
        public string? AnnouncementCreatedAt { get; set; }
    }

    /// <summary>
    /// 从 API 获取站点配置
    /// </summary>
    public async Task<SiteInfo?> FetchAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A new client is built per call. A timeout or a cancelled token throws, and the catch
            // turns it into null.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.BaseAddress = new Uri(ApiBaseUrl);

            var response = await client.GetAsync("/api/site-configs", cancellationToken);
            // An HTTP error status yields null. A successful response whose body is read always
            // yields a SiteInfo, even one with every field unset.
            if (!response.IsSuccessStatusCode)
                return null;

            var json = await response.Content.ReadAsStringAsync(cancellationToken);
            return ParseSiteConfigs(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 从缓存读取站点配置
    /// </summary>
    public SiteInfo? ReadCache()
    {
        try
        {
            if (!File.Exists(CacheFilePath))
                return null;

            var json = File.ReadAllText(CacheFilePath);
            // Reads the PascalCase property names SaveCacheAsync writes, not the snake_case API
            // keys. A file holding the literal null also yields null.
            return JsonSerializer.Deserialize<SiteInfo>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 保存到缓存
    /// </summary>
    public async Task SaveCacheAsync(SiteInfo info)
    {
        try
        {
            var dir = Path.GetDirectoryName(CacheFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(CacheFilePath, json);
        }
        catch
        {
            // 缓存写入失败不影响主流程
        }
    }

    /// <summary>
    /// 解析 API 返回的键值对格式站点配置
    /// </summary>
    private SiteInfo ParseSiteConfigs(string json)
    {
        // 解析格式: { "data": { "contact_qq": "xxx", ...} }
        var info = new SiteInfo();
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // If "data" is missing or not an object, the defaults are returned: all strings null
            // and AnnouncementEnabled true.
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in data.EnumerateObject())
                {
                    // A key repeated in the object overwrites the earlier value, because each
                    // property is applied in order.
                    SetField(info, prop.Name, prop.Value);
                }
            }
        }
        catch
        {
            // 解析异常使用默认值
        }
        return info;
    }

    /// <summary>
    /// Turns any scalar into a string first: strings as-is, booleans to "true"/"false", numbers as
    /// raw text (12345 becomes "12345"). Arrays and objects leave value null.
    /// </summary>
    private void SetField(SiteInfo info, string key, JsonElement element)
    {
        if (string.IsNullOrEmpty(key)) return;
        string? value = null;
        if (element.ValueKind == JsonValueKind.String)
            value = element.GetString();
        else if (element.ValueKind == JsonValueKind.True)
            value = "true";
        else if (element.ValueKind == JsonValueKind.False)
            value = "false";
        else if (element.ValueKind == JsonValueKind.Number)
            value = element.GetRawText();
        else if (element.ValueKind == JsonValueKind.Null)
            return;

        // An empty string, or a skipped array or object, leaves the existing field unchanged.
        if (string.IsNullOrEmpty(value)) return;

        // Lowercasing makes keys case-insensitive, so "Contact_QQ" and "contactQQ" both match.
        // Unknown keys are ignored.
        switch (key.ToLower())
        {
            case "contact_qq" or "contactqq":
                info.ContactQQ = value;
                break;
            case "contact_wechat" or "contactwechat":
                info.ContactWechat = value;
                break;
            case "contact_email" or "contactemail":
                info.ContactEmail = value;
                break;
            case "announcement_title" or "announcementtitle":
                info.AnnouncementTitle = value;
                break;
            case "announcement_content" or "announcementcontent":
                info.AnnouncementContent = value;
                break;
            case "announcement_enabled" or "announcementenabled":
                // Only "true" in any letter case enables the announcement; a JSON number 1 becomes
                // "1" and disables it.
                info.AnnouncementEnabled = value.ToLower() == "true";
                break;
            // Four spellings are accepted, with or without the "_at" suffix.
            case "announcement_created" or "announcementcreated" or "announcement_created_at" or "announcementcreatedat":
                info.AnnouncementCreatedAt = value;
                break;
        }
    }
}
