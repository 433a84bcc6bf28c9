/*
 * Holds the updater's command-line options and builds them from an array of flag/value pairs.
 * Parse walks the array once, and each recognised flag takes the next element as its value.
 * Unknown tokens are skipped, and a flag in last position with no value after it is ignored.
 * Validate then checks that the options with no usable default are present.
 */
using System.Collections.Generic;

namespace Renlevel.Sdk.UpdateRunner;

public class UpdateArguments
{
    public string ProjectId { get; set; } = "";
    /// <summary>
    /// Because ApiUrl has a default, Validate does not require --apiUrl.
    /// </summary>
    public string ApiUrl { get; set; } = "https://api.updates.example";
    public string AppExeName { get; set; } = "";
    public string AppDir { get; set; } = "";
    public List<string> PreservePaths { get; set; } = new();
    public bool Force { get; set; } = false;

    public static UpdateArguments Parse(string[] args)
    {
        var result = new UpdateArguments();

        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--projectId":
                    // The pre-increment moves past the value so it is not read again as a flag; if
                    // a flag repeats, the later value wins.
                    if (i + 1 < args.Length) result.ProjectId = args[++i];
                    break;
                case "--apiUrl":
                    if (i + 1 < args.Length) result.ApiUrl = args[++i];
                    break;
                case "--appExePath":
                    if (i + 1 < args.Length) result.AppExeName = args[++i];
                    break;
                case "--appDir":
                    if (i + 1 < args.Length) result.AppDir = args[++i];
                    break;
                case "--preservePaths":
                    if (i + 1 < args.Length)
                    {
                        var paths = args[++i];
                        if (!string.IsNullOrWhiteSpace(paths))
                        {
                            // Entries are split on '|', and empty segments are dropped, e.g.
                            // "data|logs||cfg.json" yields three entries; a repeated
                            // --preservePaths appends rather than replaces.
                            result.PreservePaths.AddRange(paths.Split('|', StringSplitOptions.RemoveEmptyEntries));
                        }
                    }
                    break;
                case "--force":
                    if (i + 1 < args.Length)
                    {
                        // Force is true only when the value parses as a boolean true
                        // (case-insensitive "true"); values such as "1" or "yes" give false.
                        result.Force = bool.TryParse(args[++i], out var force) && force;
                    }
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Checks run in a fixed order and only the first missing option is reported; a value of only
    /// whitespace counts as missing.
    /// </summary>
    public bool Validate(out string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(ProjectId))
        {
            errorMessage = "缺少 --projectId 参数";
            return false;
        }
        if (string.IsNullOrWhiteSpace(AppExeName))
        {
            errorMessage = "缺少 --appExePath 参数";
            return false;
        }
        if (string.IsNullOrWhiteSpace(AppDir))
        {
            errorMessage = "缺少 --appDir 参数";
            return false;
        }
        errorMessage = "";
        return true;
    }
}
