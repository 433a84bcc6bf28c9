namespace PelneNia.Core.Modules;

/// <summary>
/// 安装结果；失败时 ErrorMessage 说明原因
/// </summary>
public class ModuleInstallResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
