/*
 * Collects an activation code and a shop account and submits them through
 * LicenseService.ActivateAsync as a shop activation. Every text change re-evaluates whether the
 * button is enabled and clears the old status. The click handler validates again, blocks re-entry
 * with _isActivating and awaits the service. On success it sets DialogResult to true so the opener
 * can refresh. A failure or exception keeps the dialog open with the button restored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.RegularExpressions;
using PelneNia.Launcher.Services;

namespace PelneNia.Launcher.Windows;

/// <summary>
/// 激活弹窗
/// </summary>
public partial class ActivationWindow : Window
{
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Set before the await and cleared in finally, so only one activation request runs at a time.
    /// </summary>
    private bool _isActivating;

    public ActivationWindow()
    {
        InitializeComponent();
        _licenseService = new LicenseService();
    }
    
    private void ActivationCodeTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        UpdateButtonState();
        // Any edit in this handler removes the previous result message at once.
        ClearStatus();
    }
    
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Both inputs are trimmed before validation, so surrounding spaces do not fail the format
        // check.
        var code = ActivationCodeTextBox.Text.Trim();
        var shopId = ShopIdTextBox.Text.Trim();
        
        // 格式验证
        if (!IsValidActivationCode(code))
        {
            ShowStatus("激活码格式无效，应为8-20位字母数字", Colors.Red);
            return;
        }
        
        if (string.IsNullOrEmpty(shopId))
        {
            ShowStatus("请输入店铺账号", Colors.Red);
            return;
        }
        
        // Checked after input validation, so invalid input still shows its message while a request
        // is pending.
        if (_isActivating) return;
        _isActivating = true;
        
        try
        {
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = "验证中...";
            ShowStatus("正在验证激活码...", Colors.Gray);
            
            var (success, message) = await _licenseService.ActivateAsync(
                code, 
                ActivationType.Shop, 
                shopId,
                null);
            
            if (success)
            {
                ShowStatus(message, Color.FromRgb(0x00, 0xC8, 0x53));
                MessageBox.Show(message, "激活成功", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult ends the modal loop, so the opener's ShowDialog returns
                // true.
                DialogResult = true;
                Close();
            }
            else
            {
                ShowStatus(message, Colors.Red);
                ActivateButton.IsEnabled = true;
                ActivateButton.Content = "激  活";
            }
        }
        catch (Exception ex)
        {
            ShowStatus($"网络错误：{ex.Message}", Colors.Red);
            ActivateButton.IsEnabled = true;
            ActivateButton.Content = "激  活";
        }
        finally
        {
            _isActivating = false;
        }
    }
    
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }


    /// <summary>
    /// 验证激活码格式
    /// </summary>
    private static bool IsValidActivationCode(string code)
    {
        if (string.IsNullOrEmpty(code)) return false;
        // For example, "AB12CD34" (8 characters) matches, "AB12-CD34" fails because of the hyphen,
        // and a 21-character code fails. The null check comes first because Regex.IsMatch rejects
        // null input.
        return Regex.IsMatch(code, @"^[A-Za-z0-9]{8,20}$");
    }
    
    /// <summary>
    /// 更新按钮状态
    /// </summary>
    private void UpdateButtonState()
    {
        var code = ActivationCodeTextBox.Text.Trim();
        var shopId = ShopIdTextBox.Text.Trim();
        
        // Enabled only when the code format is valid and the shop account is non-empty.
        ActivateButton.IsEnabled = IsValidActivationCode(code) && !string.IsNullOrEmpty(shopId);
    }
    
    /// <summary>
    /// 显示状态信息
    /// </summary>
    private void ShowStatus(string message, Color color)
    {
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(color);
    }
    
    /// <summary>
    /// 清空状态信息
    /// </summary>
    private void ClearStatus()
    {
        StatusText.Text = "";
    }
}
