/*
 * Supplies a per-machine ID made of a 32-hex-digit SHA-256 fingerprint of the first motherboard
 * serial and a MAC address, followed by '_' and 8 random hex digits. GetHardwareId reuses the ID
 * saved in settings when it starts with the current fingerprint, and otherwise creates and saves a
 * new one. The result is cached in a static field for the rest of the process.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
namespace ObbeLix.Client.Helpers
{
    public static class HardwareIdHelper
    {
        /// <summary>
        /// Once set, it is returned without checking settings or hardware again.
        /// </summary>
        private static string? _cachedHwid;

        public static string GetHardwareId()
        {
            if (_cachedHwid != null) return _cachedHwid;

            try
            {
                var settings = SettingsHelper.Load();
                if (!string.IsNullOrWhiteSpace(settings.HardwareId))
                {
                    // 验证 settings 里的硬件ID是否与当前硬件匹配（防止从其他机器拷贝）
                    var computedId = ComputeHardwareId();
                    // A prefix match ignores the random suffix, so a saved ID stays valid as long
                    // as the fingerprint part is unchanged.
                    if (settings.HardwareId.StartsWith(computedId))
                    {
                        _cachedHwid = settings.HardwareId;
                        return _cachedHwid;
                    }
                }
            }
            catch { }

            // 首次或换机：自动生成硬件ID（硬件指纹 + 随机后缀）
            _cachedHwid = ComputeHardwareId() + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                SettingsHelper.Load().HardwareId = _cachedHwid;
                SettingsHelper.Save();
            }
            catch { }

            return _cachedHwid;
        }

        private static string ComputeHardwareId()
        {
            var sb = new StringBuilder();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
                foreach (var obj in searcher.Get())
                {
                    sb.Append(obj["SerialNumber"]?.ToString() ?? "");
                    break;
                }
            }
            catch { sb.Append("unknown_mb"); }
            try
            {
                var macs = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up
                                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel
                                && n.NetworkInterfaceType != NetworkInterfaceType.Unknown)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(m => !string.IsNullOrWhiteSpace(m) && m.Length >= 12)
                    .OrderBy(m => m)
                    .ToList();
                // The lowest-sorting address among up, non-loopback, non-tunnel interfaces is
                // used, so the choice does not depend on interface order; with none, the machine
                // name is used.
                sb.Append(macs.FirstOrDefault() ?? ComputeFallbackMac());
            }
            catch
            {
                sb.Append(ComputeFallbackMac());
            }

            // Keeps the first 32 of the 64 hex digits; ToHexString already returns upper case.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 32).ToUpper();
        }

        private static string ComputeFallbackMac()
        {
            return Environment.MachineName;
        }
    }
}
