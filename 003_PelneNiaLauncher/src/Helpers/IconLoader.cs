/*
 * Loads icon images from a URL, a local file or a byte array into frozen BitmapSource objects,
 * returning null on any failure instead of throwing. The URL and file loaders only fetch bytes and
 * pass them to LoadFromBytes. LoadFromBytes tries the ICO decoder first and falls back to the
 * general BitmapImage decoder. Both URL paths share one HttpClient.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

namespace PelneNia.Launcher.Helpers;

/// <summary>
/// 图标加载辅助类 - 从 URL 或本地缓存加载并缩放图标
/// </summary>
public static class IconLoader
{
    /// <summary>
    /// One static client is reused by every call; a download slower than 10 seconds throws and ends
    /// as a null result.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// 从 URL 异步加载图片并缩放至指定尺寸
    /// </summary>
    public static async Task<BitmapSource?> LoadFromUrlAsync(string url, int targetSize)
    {
        // A null or empty URL returns null without touching the network.
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var bytes = await _httpClient.GetByteArrayAsync(url);
            return LoadFromBytes(bytes, targetSize);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 从 URL 同步下载并加载图片
    /// </summary>
    public static BitmapSource? LoadFromUrl(string url, int targetSize)
    {
        if (string.IsNullOrEmpty(url)) return null;
        // Blocks the calling thread until the download finishes or the 10-second timeout throws.
        try
        {
            // 使用同步 HTTP GET 下载图片字节
            var bytes = _httpClient.GetByteArrayAsync(url).GetAwaiter().GetResult();
            return LoadFromBytes(bytes, targetSize);
        }
        catch (Exception)
        {
            // 下载或加载失败时返回 null
            return null;
        }
    }

    /// <summary>
    /// 从字节数组加载图片并缩放至指定尺寸
    /// 优先使用 IconBitmapDecoder 提取 ICO 文件中合适尺寸的帧
    /// </summary>
    public static BitmapSource? LoadFromBytes(byte[] bytes, int targetSize)
    {
        if (bytes == null || bytes.Length == 0) return null;

        // Both decoders read this one stream, so its position is reset to 0 before each attempt.
        // OnLoad caching reads all data during decoding, so disposing the stream at method end is
        // fine.
        using var ms = new MemoryStream(bytes);

        // ── 1. 尝试使用 IconBitmapDecoder（ICO 文件最佳选择）────────────
        try
        {
            ms.Position = 0;
            var iconDecoder = new IconBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

            // Zero frames falls through to the BitmapImage path below.
            if (iconDecoder.Frames.Count > 1)
            {
                // With targetSize 32 and frames of 16, 32, 48 and 256, the keys are MaxValue-16,
                // 32, 48 and 256, so 32 wins. With targetSize 512, every frame is smaller, so the
                // largest frame (256) gets the smallest key. ThenBy breaks ties toward fewer
                // pixels.
                var best = iconDecoder.Frames
                    // 优先选择 >= targetSize 的最小帧，否则取最大帧
                    .OrderBy(f => { int s = Math.Max(f.PixelWidth, f.PixelHeight); return s >= targetSize ? s : int.MaxValue - s; })
                    .ThenBy(f => f.PixelWidth * f.PixelHeight)
                    .FirstOrDefault();

                if (best != null)
                {
                    // Frozen bitmaps are immutable and can be used from threads other than the one
                    // that decoded them.
                    best.Freeze();
                    return best;
                }
            }
            else if (iconDecoder.Frames.Count == 1)
            {
                // 单帧：直接返回（可能需要缩放，由 Image.Width/Height 处理）
                var frame = iconDecoder.Frames[0];
                // This frame keeps its native size; targetSize is not applied here.
                frame.Freeze();
                return frame;
            }
        }
        catch
        {
            // 非 ICO 格式，继续尝试通用解码
        }

        // ── 2. 回退到通用 BitmapImage（对 PNG/JPG 有效）────────────────
        try
        {
            ms.Position = 0;
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.StreamSource = ms;
            bi.CacheOption = BitmapCacheOption.OnLoad;
            // Setting both dimensions decodes to targetSize × targetSize, whatever the source
            // aspect ratio.
            bi.DecodePixelWidth = targetSize;
            bi.DecodePixelHeight = targetSize;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 从本地文件加载图片并缩放至指定尺寸
    /// </summary>
    /// <param name="filePath">本地文件路径</param>
    /// <param name="targetSize">目标尺寸（像素）</param>
    /// <returns>解码后的基础图片源，文件不存在或解码失败返回 null</returns>
    public static BitmapSource? LoadFromFile(string filePath, int targetSize)
    {
        // A missing file returns null before any read; read errors inside the try also become
        // null.
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
        try
        {
            var bytes = File.ReadAllBytes(filePath);
            return LoadFromBytes(bytes, targetSize);
        }
        catch
        {
            return null;
        }
    }
}
