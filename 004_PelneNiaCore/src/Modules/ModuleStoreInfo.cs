namespace PelneNia.Core.Modules;

/// <summary>
/// 模块商店中的一个条目
/// </summary>
public class ModuleStoreInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// The installer compares versions numerically. A value that cannot be parsed never counts as
    /// an update.
    /// </summary>
    public string Version { get; set; } = "1.0.0";

    /// <summary>安装包大小（字节）</summary>
    public long FileSize { get; set; }

    public bool RequiresLicense { get; set; }

    /// <summary>安装包的 SHA256（小写十六进制）</summary>
    public string? Sha256Hash { get; set; }

    public string? IconUrl { get; set; }
    public string? ChangeLog { get; set; }

    /// <summary>服务器要求已安装的旧版本必须更新</summary>
    public bool ForceUpdate { get; set; }
}
