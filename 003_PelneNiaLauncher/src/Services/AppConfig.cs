/*
 * Keeps the launcher's user settings as a JSON file in a PelneNia folder under the roaming
 * application-data directory, and tracks first run with a separate marker file in that folder.
 * Load and Save swallow every exception, so a missing, unreadable or malformed file yields
 * defaults, and a failed write is lost without any error reaching the caller. First run is judged
 * only by whether the marker file exists, so IsFirstRun stays true until MarkFirstRunComplete
 * succeeds once.
 */
using System;
using System.IO;
using System.Text.Json;

namespace PelneNia.Launcher.Services
{
    /// <summary>
    /// 应用配置
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// 是否跳过运行时检查
        /// </summary>
        public bool SkipRuntimeCheck { get; set; } = false;

        /// <summary>
        /// 主题
        /// default - 默认紫色
        /// black-gold - 黑金商务
        /// pink - 粉色可爱
        /// </summary>
        public string Theme { get; set; } = "default";
        
        /// <summary>
        /// 配置文件路径
        /// </summary>
        private static string ConfigFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelneNia", "config.json");
        
        /// <summary>
        /// 首次运行标记文件，与配置文件在同一目录
        /// </summary>
        private static string FirstRunMarkerPath => Path.Combine(
            Path.GetDirectoryName(ConfigFilePath)!, "first-run.done");

        /// <summary>
        /// 是否首次运行（尚未调用 MarkFirstRunComplete）
        /// </summary>
        public static bool IsFirstRun => !File.Exists(FirstRunMarkerPath);

        /// <summary>
        /// 记下首次运行已完成
        /// </summary>
        public static void MarkFirstRunComplete()
        {
            // The marker holds a round-trip timestamp, but only its existence is ever checked. The
            // directory is created first because the marker can be written before any Save has
            // made the folder.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FirstRunMarkerPath)!);
                File.WriteAllText(FirstRunMarkerPath, DateTime.Now.ToString("O"));
            }
            catch (Exception)
            {
                // 写入失败忽略，下次启动仍视为首次运行
            }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                if (File.Exists(ConfigFilePath))
                {
                    var json = File.ReadAllText(ConfigFilePath);
                    // Deserialize returns null when the file holds the JSON literal null, and that
                    // case falls back to defaults. Properties missing from the file keep their
                    // initializer values: the "default" theme, and SkipRuntimeCheck false.
                    return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                }
            }
            catch (Exception)
            {
                // 加载失败返回默认配置
            }
            
            return new AppConfig();
        }
        
        /// <summary>
        /// 保存配置
        /// </summary>
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                // The PelneNia folder under roaming AppData is created on the first save.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The whole object is rewritten on each call, so every public property is saved
                // together, and the last caller's values win.
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(ConfigFilePath, json);
            }
            catch (Exception)
            {
                // 保存失败忽略
            }
        }
    }
}
