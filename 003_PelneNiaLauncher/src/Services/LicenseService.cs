/*
 * Holds the current license in memory, activates it through a LicenseClient in one of three ways,
 * re-verifies it, and stores it as license.json in a PelneNia folder under local application data.
 * LoadLicense reads the file and decrypts the stored code. The activation paths and a successful
 * VerifyAsync replace or refresh the in-memory LicenseInfo and then call SaveLicense. IsActivated,
 * GetLicenseStatusText and GetMaskedCode all read that same state. The code stays plain in memory
 * and is encrypted with Windows DPAPI only on disk.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using PelneNia.Core.Licensing;

namespace PelneNia.Launcher.Services
{
    /// <summary>
    /// 授权服务
    /// </summary>
    public class LicenseService
    {
        private const string ApiBaseUrl = "https://api.toolbox-licensing.example";
        private const string ProjectId = "toolbox";
        private const string LicenseFile = "license.json";

        private readonly LicenseClient _client;
        /// <summary>
        /// Null means not activated. LoadLicense or a successful activation sets it, and a failed
        /// load resets it to null.
        /// </summary>
        private LicenseInfo? _licenseInfo;

        public LicenseService()
        {
            _client = new LicenseClient(ApiBaseUrl, ProjectId);
        }

        /// <summary>
        /// 是否已激活
        /// </summary>
        public bool IsActivated => _licenseInfo != null && _licenseInfo.IsValid;

        /// <summary>
        /// 当前授权信息
        /// </summary>
        public LicenseInfo? LicenseInfo => _licenseInfo;

        /// <summary>
        /// 加载本地授权
        /// </summary>
        public void LoadLicense()
        {
            try
            {
                var path = GetLicensePath();
                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // IsValid, RemainingDays and the other fields come back exactly as last saved,
                    // so IsActivated reflects the previous run until VerifyAsync is called.
                    _licenseInfo = JsonSerializer.Deserialize<LicenseInfo>(json);

                    // 解密授权码
                    if (_licenseInfo != null && !string.IsNullOrEmpty(_licenseInfo.Code))
                    {
                        _licenseInfo.Code = DecryptCode(_licenseInfo.Code);
                    }
                }
            }
            catch
            {
                // Any failure, including bad Base64 or a DPAPI blob from another Windows user,
                // leaves the service unactivated rather than holding a half-loaded record.
                _licenseInfo = null;
            }
        }

        /// <summary>
        /// 激活授权码
        /// </summary>
        public async Task<(bool Success, string Message)> ActivateAsync(string code, ActivationType type, string? shopId = null, string? shopName = null)
        {
            try
            {
                switch (type)
                {
                    case ActivationType.Shop:
                        // Shop activation is refused before any network call when no shop account
                        // is given; the shop name stays optional.
                        if (string.IsNullOrEmpty(shopId))
                        {
                            return (false, "请输入店铺账号");
                        }
                        return await ActivateShopAsync(code, shopId, shopName);

                    case ActivationType.Project:
                        return await ActivateProjectAsync(code);

                    case ActivationType.Device:
                        return await ActivateDeviceAsync(code);

                    default:
                        return (false, "不支持的激活类型");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the client are turned into a failure tuple carrying the
                // exception message, so callers never see them thrown.
                return (false, $"激活失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 验证授权
        /// </summary>
        public async Task<bool> VerifyAsync()
        {
            if (_licenseInfo == null) return false;

            // A network exception lands in the catch below and returns false without touching
            // _licenseInfo, so an offline check keeps the last known validity.
            try
            {
                var result = await _client.VerifyAsync(_licenseInfo.Code);
                if (result.Valid)
                {
                    // Values the server omits fall back to zero remaining days and an expiry of
                    // DateTime.MaxValue, the same defaults used at activation.
                    _licenseInfo.RemainingDays = result.RemainingDays ?? 0;
                    _licenseInfo.ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue;
                    _licenseInfo.LastVerified = DateTime.Now;
                    _licenseInfo.IsValid = true;
                    SaveLicense();
                    return true;
                }
                else
                {
                    // A rejected code is marked invalid only in memory and is not saved. The file
                    // still holds IsValid true, so the next LoadLicense reports it as activated
                    // until verification runs again.
                    _licenseInfo.IsValid = false;
                    return false;
                }
            }
            catch
            {
                // 网络失败
                return false;
            }
        }

        /// <summary>
        /// 项目通用授权激活
        /// </summary>
        private async Task<(bool Success, string Message)> ActivateProjectAsync(string code)
        {
            var result = await _client.ActivateAsync(code);

            if (result.Success)
            {
                // A successful activation replaces any previous license entirely. The bind type
                // defaults to "project" when the server omits it.
                _licenseInfo = new LicenseInfo
                {
                    Code = code,
                    IsValid = true,
                    ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue,
                    RemainingDays = result.RemainingDays ?? 0,
                    BindType = result.BindType ?? "project",
                    LastVerified = DateTime.Now,
                    ActivationType = ActivationType.Project.ToString()
                };

                SaveLicense();
                return (true, "激活成功！");
            }

            return (false, result.Message ?? "激活失败");
        }

        /// <summary>
        /// 店铺授权激活
        /// </summary>
        private async Task<(bool Success, string Message)> ActivateShopAsync(string code, string shopId, string? shopName)
        {
            // The shop account and optional name are sent along with the code. On success the
            // server's own message is shown when present.
            var result = await _client.ActivateShopAsync(code, shopId, shopName);

            if (result.Success)
            {
                _licenseInfo = new LicenseInfo
                {
                    Code = code,
                    IsValid = true,
                    ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue,
                    RemainingDays = result.RemainingDays ?? 0,
                    BindType = result.BindType ?? "shop",
                    LastVerified = DateTime.Now,
                    ActivationType = ActivationType.Shop.ToString()
                };

                SaveLicense();
                return (true, result.Message ?? "激活成功！");
            }

            return (false, result.Message ?? "激活失败");
        }

        /// <summary>
        /// 设备授权激活
        /// </summary>
        private async Task<(bool Success, string Message)> ActivateDeviceAsync(string code)
        {
            // The recorded bind type defaults to "device", and the activation type is stored as
            // Device.
            var result = await _client.ActivateAsync(code);

            if (result.Success)
            {
                _licenseInfo = new LicenseInfo
                {
                    Code = code,
                    IsValid = true,
                    ExpiresAt = result.ExpiresAt ?? DateTime.MaxValue,
                    RemainingDays = result.RemainingDays ?? 0,
                    BindType = result.BindType ?? "device",
                    LastVerified = DateTime.Now,
                    ActivationType = ActivationType.Device.ToString()
                };

                SaveLicense();
                return (true, "激活成功！");
            }

            return (false, result.Message ?? "激活失败");
        }

        /// <summary>
        /// 获取授权状态文本
        /// </summary>
        public string GetLicenseStatusText()
        {
            // Checks run in order: no license, then the invalid flag, then the remaining-day count
            // as last received from the server.
            if (_licenseInfo == null)
            {
                return "未激活";
            }

            if (!_licenseInfo.IsValid)
            {
                return "已过期";
            }

            return $"已激活，剩余 {_licenseInfo.RemainingDays} 天";
        }

        /// <summary>
        /// 获取脱敏后的授权码
        /// </summary>
        public string GetMaskedCode()
        {
            if (string.IsNullOrEmpty(_licenseInfo?.Code)) return "";

            var code = _licenseInfo.Code;
            if (code.Length <= 4) return code;

            // 脱敏显示：除后4位外均以 X 代替，每4位一组
            var middle = new string('X', code.Length - 4);
            // Every character except the last four becomes X, split into groups of four. A
            // 10-character code ending ABCD gives six X's, split into XXXX and XX, so the result
            // is XXXX-XX-ABCD. Codes of four characters or fewer are returned as they are.
            var parts = new System.Collections.Generic.List<string>();
            for (int i = 0; i < middle.Length; i += 4)
            {
                parts.Add(middle.Substring(i, Math.Min(4, middle.Length - i)));
            }
            parts.Add(code.Substring(code.Length - 4));
            return string.Join("-", parts);
        }

        /// <summary>
        /// 保存授权到本地
        /// </summary>
        private void SaveLicense()
        {
            // The plain code is captured before encryption so the finally block can restore it.
            // Without that, the in-memory record would keep the Base64 ciphertext, and later
            // verification and masking would use it.
            var plainCode = _licenseInfo?.Code;
            try
            {
                var path = GetLicensePath();

                // 加密授权码
                if (_licenseInfo != null && !string.IsNullOrEmpty(_licenseInfo.Code))
                {
                    _licenseInfo.Code = EncryptCode(_licenseInfo.Code);
                }

                var json = JsonSerializer.Serialize(_licenseInfo, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                // Write failures are ignored, so a license can be active for this session yet be
                // missing from disk at the next start.
                File.WriteAllText(path, json);
            }
            catch
            {
                // 忽略保存失败
            }
            finally
            {
                if (_licenseInfo != null && plainCode != null)
                {
                    _licenseInfo.Code = plainCode;
                }
            }
        }

        /// <summary>
        /// 简单加密授权码
        /// </summary>
        private string EncryptCode(string code)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(code);
            // CurrentUser scope with no extra entropy ties the blob to the Windows user profile.
            // Base64 lets the result sit in a JSON string.
            var encrypted = System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// 简单解密授权码
        /// </summary>
        private string DecryptCode(string encryptedCode)
        {
            // Throws on input that is not Base64, or on a blob this user cannot unprotect; the
            // catch in LoadLicense turns either case into no license.
            var bytes = Convert.FromBase64String(encryptedCode);
            var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(decrypted);
        }

        private string GetLicensePath()
        {
            // Creates the folder as a side effect, so SaveLicense needs no directory check of its
            // own. This is local application data, not the roaming folder AppConfig uses.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelneNia");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, LicenseFile);
        }
    }

    /// <summary>
    /// 授权信息
    /// </summary>
    public class LicenseInfo
    {
        public string Code { get; set; } = "";
        public bool IsValid { get; set; }
        public DateTime ExpiresAt { get; set; }
        public int RemainingDays { get; set; }
        public DateTime LastVerified { get; set; }
        public string BindType { get; set; } = "shop";
        /// <summary>
        /// Holds the ActivationType enum name as text, for example "Shop".
        /// </summary>
        public string ActivationType { get; set; }
    }

}
