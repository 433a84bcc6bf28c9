using System.Runtime.CompilerServices;

namespace Toolbox.Tests;

internal static class AppDataFolders
{
    /// <summary>
    /// 在任何被测代码读取路径之前，把本地（XDG_DATA_HOME）和漫游（XDG_CONFIG_HOME）应用数据目录指向新建的临时目录。
    /// </summary>
    [ModuleInitializer]
    internal static void PointAtTemporaryFolders()
    {
        // Module initializers run on assembly load. On Linux these variables decide where
        // SpecialFolder paths point.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TestServers.NewTempDir());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestServers.NewTempDir());
    }
}
