using System.Text.Json.Serialization;

namespace PelneNia.Core.Modules;

/// <summary>
/// 已安装的模块，即安装时记录在模块目录 module.json 中的信息
/// </summary>
public class ModuleInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = "1.0.0";

    /// <summary>
    /// 模块程序：模块目录下以模块 Id 命名的 exe
    /// </summary>
    [JsonIgnore]
    public string ExecutablePath => Path.Combine(ModuleRegistry.GetModulesDirectory(), Id, Id + ".exe");
}
