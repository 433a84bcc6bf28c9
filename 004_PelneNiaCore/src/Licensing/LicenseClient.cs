using System.Net.Http.Json;
using System.Text.Json;

namespace PelneNia.Core.Licensing;

/// <summary>
/// 授权服务器客户端：激活与验证的结论只来自服务器的应答
/// </summary>
public class LicenseClient
{
    /// <summary>
    /// One shared client serves every instance. The 15 second timeout surfaces from the calls as a
    /// TaskCanceledException.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Web defaults write camelCase and read case-insensitively, so "success" fills Success.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _apiBaseUrl;
    private readonly string _projectId;

    public LicenseClient(string apiBaseUrl, string projectId)
    {
        // The trim keeps a base ending in "/" from producing "//api".
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        _projectId = projectId;
    }

    /// <summary>
    /// 激活授权码（项目授权与设备授权共用）
    /// </summary>
    public Task<ActivationResult> ActivateAsync(string code) =>
        PostAsync<ActivationResult>("activate", new { projectId = _projectId, code });

    /// <summary>
    /// 以店铺账号激活授权码
    /// </summary>
    public Task<ActivationResult> ActivateShopAsync(string code, string shopId, string? shopName) =>
        PostAsync<ActivationResult>("activate-shop", new { projectId = _projectId, code, shopId, shopName });

    /// <summary>
    /// 验证已激活的授权码
    /// </summary>
    public Task<VerifyResult> VerifyAsync(string code) =>
        PostAsync<VerifyResult>("verify", new { projectId = _projectId, code });

    private async Task<T> PostAsync<T>(string action, object body) where T : new()
    {
        // Transport errors and timeouts propagate. A body that is not JSON makes the read throw
        // rather than return a result.
        using var response = await HttpClient.PostAsJsonAsync($"{_apiBaseUrl}/api/license/{action}", body, JsonOptions);
        // 拒绝时服务器同样以 JSON 说明原因，所以不论状态码都读取应答；应答缺少的字段即为未通过
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions) ?? new T();
    }
}

/// <summary>
/// Success defaults to false, so any field the server leaves out counts as not activated.
/// </summary>
public class ActivationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? RemainingDays { get; set; }
    public string? BindType { get; set; }
}

public class VerifyResult
{
    public bool Valid { get; set; }
    public string? Message { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int? RemainingDays { get; set; }
}
