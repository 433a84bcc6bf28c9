/*
 * Collects feedback type, title, description and optional contact, checks length limits and posts
 * the result as JSON. SubmitFeedbackAsync turns any network error or non-success status into
 * false. Submit_Click then appends the entry to a JSON list under the user's application-data
 * folder and closes the window with DialogResult true. If something else throws, the entry is also
 * saved but the window stays open. The overlay and IsEnabled block input while the request runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelneNia.Launcher.Windows;

/// <summary>
/// 反馈窗口
/// </summary>
public partial class FeedbackWindow : Window
{
    private const string FeedbackApiUrl = "https://api.studio.example/feedback";
    /// <summary>
    /// File that holds a JSON array of FeedbackData, under the roaming application-data folder.
    /// </summary>
    private readonly string _feedbackCachePath;
    
    public FeedbackWindow()
    {
        InitializeComponent();
        _feedbackCachePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelneNia", "Feedback", "offline_cache.json");
    }
    
    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        // 验证输入
        var title = TitleTextBox.Text.Trim();
        var description = DescriptionTextBox.Text.Trim();
        
        if (string.IsNullOrEmpty(title))
        {
            MessageBox.Show("请填写标题", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            TitleTextBox.Focus();
            return;
        }
        
        // Length is counted in UTF-16 characters after trimming: "a" is rejected and "ab" passes.
        if (title.Length < 2 || title.Length > 100)
        {
            MessageBox.Show("标题长度需要在2-100字符之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            TitleTextBox.Focus();
            return;
        }
        
        if (string.IsNullOrEmpty(description))
        {
            MessageBox.Show("请填写详细描述", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            DescriptionTextBox.Focus();
            return;
        }
        
        // Same rule with limits of 10 to 1000 characters.
        if (description.Length < 10 || description.Length > 1000)
        {
            MessageBox.Show("详细描述长度需要在10-1000字符之间", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            DescriptionTextBox.Focus();
            return;
        }
        
        // 获取类型
        var selectedTypeItem = (ComboBoxItem)TypeComboBox.SelectedItem;
        // The displayed label is mapped to the value that is sent; any label other than the two
        // listed becomes "other".
        var typeContent = selectedTypeItem.Content.ToString() ?? "其他";
        var type = typeContent switch
        {
            "Bug报告" => "bug",
            "功能建议" => "suggestion",
            _ => "other"
        };
        
        // 获取联系方式
        var contact = ContactTextBox.Text.Trim();
        
        // 构建反馈数据
        var feedback = new FeedbackData
        {
            Type = type,
            Title = title,
            Description = description,
            Contact = string.IsNullOrWhiteSpace(contact) ? null : contact,
            AppVersion = GetAppVersion(),
            Timestamp = DateTime.Now.ToString("O")
        };
        
        // 显示加载
        LoadingOverlay.Visibility = Visibility.Visible;
        // Disables the whole window, including Cancel, until the finally block re-enables it.
        IsEnabled = false;
        
        try
        {
            // 提交反馈
            var success = await SubmitFeedbackAsync(feedback);
            
            if (success)
            {
                MessageBox.Show("反馈提交成功，感谢您的宝贵意见！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            else
            {
                // 保存到离线缓存
                SaveOfflineFeedback(feedback);
                MessageBox.Show("网络连接失败，反馈已保存到本地，稍后会自动提交。\n感谢您的宝贵意见！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
        }
        catch (Exception ex)
        {
            // 保存到离线缓存
            SaveOfflineFeedback(feedback);
            MessageBox.Show($"提交失败：{ex.Message}\n反馈已保存到本地。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            LoadingOverlay.Visibility = Visibility.Collapsed;
            IsEnabled = true;
        }
    }
    
    private async Task<bool> SubmitFeedbackAsync(FeedbackData feedback)
    {
        try
        {
            using var client = new HttpClient();
            // When the 10-second timeout expires it throws, and the catch below turns that into
            // false.
            client.Timeout = TimeSpan.FromSeconds(10);
            
            var json = JsonSerializer.Serialize(feedback);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            var response = await client.PostAsync(FeedbackApiUrl, content);
            // Any non-2xx status counts the same as a network error, so the caller saves the entry
            // offline.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }
    
    private void SaveOfflineFeedback(FeedbackData feedback)
    {
        try
        {
            // 确保目录存在
            var dir = System.IO.Path.GetDirectoryName(_feedbackCachePath);
            // Creates the full folder chain on the first save.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            
            // 读取现有缓存
            List<FeedbackData> cache;
            if (File.Exists(_feedbackCachePath))
            {
                var existingJson = File.ReadAllText(_feedbackCachePath);
                // A file containing the JSON literal null yields a new list. Unreadable or
                // malformed content throws, nothing is written, and the catch swallows the error.
                cache = JsonSerializer.Deserialize<List<FeedbackData>>(existingJson) ?? new List<FeedbackData>();
            }
            else
            {
                cache = new List<FeedbackData>();
            }
            
            // 添加新反馈
            cache.Add(feedback);
            
            // 保存
            var json = JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true });
            // The whole list is rewritten on every save, and entries accumulate. Any I/O or JSON
            // error is swallowed, so the caller shows its message either way.
            File.WriteAllText(_feedbackCachePath, json);
        }
        catch
        {
        }
    }
    
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    
    private string GetAppVersion()
    {
        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Same three-part version format as the about window. A reflection error falls back to
            // "1.0.0".
            return version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
        }
        catch
        {
            return "1.0.0";
        }
    }
    
    /// <summary>
    /// 反馈数据
    /// </summary>
    private class FeedbackData
    {
        /// <summary>
        /// Serialized with default options, so property names stay in PascalCase. Type holds "bug",
        /// "suggestion" or "other".
        /// </summary>
        public string Type { get; set; } = "other";
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string? Contact { get; set; }
        public string AppVersion { get; set; } = "1.0.0";
        public string Timestamp { get; set; } = "";
    }
}
