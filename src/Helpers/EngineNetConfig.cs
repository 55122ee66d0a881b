using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 引擎对外 IP 配置：直连模式写入公网 IP，中继模式写回 127.0.0.1。
/// 涉及文件：DBServer\!serverinfo.txt 第一行里的 IP，U2 的 GameServer\GameServer.ini 中 GSIP / GDIP。
/// GBK 读写，只改 IP，不动其它内容。
/// </summary>
public static class EngineNetConfig
{
    private const string Loopback = "127.0.0.1";
    private static readonly string[] U2IpKeys = { "GSIP", "GDIP" };

    private static string ServerInfoPath(string root) => Path.Combine(root, "DBServer", "!serverinfo.txt");
    private static string U2IniPath(string root) => Path.Combine(root, "GameServer", "GameServer.ini");

    /// <summary>点分十进制 IPv4（不接受 "7100" 这类整数写法）。</summary>
    private static bool IsIpv4Token(string s) =>
        s.Count(ch => ch == '.') == 3 && IPAddress.TryParse(s, out var a) && a.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>返回是否写回了任一文件（写不进去的不算）。</summary>
    public static bool SetExternalIp(string root, string ip)
    {
        // An empty root or a non-IPv4 ip returns false without reading any file.
        if (string.IsNullOrWhiteSpace(root) || !IsIpv4Token(ip ?? "")) return false;
        root = Root(root);
        bool wrote = false;
        try
        {
            var info = ServerInfoPath(root);
            if (File.Exists(info))
            {
                var enc = ConfigPathRepair.GetGbk();
                var text = File.ReadAllText(info, enc);
                var nl = text.IndexOf('\n');
                // Only the first line is edited; the rest, including the line break, is kept as
                // is.
                var first = nl < 0 ? text : text[..nl];
                var parts = first.Split(' ');
                for (int i = 0; i < parts.Length; i++)
                    if (IsIpv4Token(parts[i].Trim())) parts[i] = parts[i].Replace(parts[i].Trim(), ip);
                var line = string.Join(" ", parts);
                if (line != first) { File.WriteAllText(info, line + (nl < 0 ? "" : text[nl..]), enc); wrote = true; }
            }
        }
        catch { }
        var u2 = U2IniPath(root);
        if (File.Exists(u2))
            foreach (var k in U2IpKeys) wrote |= SetIniKey(u2, k, ip);
        return wrote;
    }

    public static void RevertExternalIp(string root) => SetExternalIp(root, Loopback);

    /// <summary>公网 IPv4：排除私网、回环、链路本地、运营商 NAT、组播等。</summary>
    public static bool IsPublicIpv4(string ip)
    {
        if (!IsIpv4Token((ip ?? "").Trim())) return false;
        var b = IPAddress.Parse(ip.Trim()).GetAddressBytes();
        return !(b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                 || (b[0] == 100 && b[1] >= 64 && b[1] < 128)
                 || (b[0] == 169 && b[1] == 254)
                 || (b[0] == 172 && b[1] >= 16 && b[1] < 32)
                 || (b[0] == 192 && b[1] == 168));
    }

    /// <summary>本机网卡上的公网 IPv4（云服务器常见）；在 NAT 之后找不到时返回 ""。最多等待 timeoutMs。</summary>
    public static async Task<string> DetectPublicIpAsync(int timeoutMs)
    {
        var find = Task.Run(() =>
        {
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        var s = ua.Address.ToString();
                        if (ua.Address.AddressFamily == AddressFamily.InterNetwork && IsPublicIpv4(s)) return s;
                    }
                }
            }
            catch { }
            return "";
        });
        // If the timeout wins, "" is returned while the search keeps running in the background
        // until it finishes.
        return await Task.WhenAny(find, Task.Delay(timeoutMs)) == find ? find.Result : "";
    }

    /// <summary>配置里不是 127.0.0.1 的 IP（去重）。</summary>
    public static List<string> GetNonLocalIps(string root) =>
        ReadIps(Root(root)).Select(x => x.Ip).Where(ip => ip != Loopback).Distinct().ToList();

    /// <summary>直连模式校验：返回未写成 publicIp 的条目（文件: 值）。</summary>
    public static List<string> VerifyDirectConfig(string root, string publicIp) =>
        ReadIps(Root(root)).Where(x => x.Ip != publicIp).Select(x => x.Entry + " = " + x.Ip).ToList();

    private static string Root(string root)
    {
        var r = ServerController.FindServerRoot(root);
        return r != "" ? r : root;
    }

    private static List<(string Entry, string Ip)> ReadIps(string root)
    {
        var list = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(root)) return list;
        try
        {
            var info = ServerInfoPath(root);
            if (File.Exists(info))
            {
                var first = File.ReadLines(info, ConfigPathRepair.GetGbk()).FirstOrDefault() ?? "";
                // Empty parts are dropped here, whereas SetExternalIp splits on single spaces so
                // it can rebuild the original spacing.
                foreach (var t in first.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (IsIpv4Token(t)) list.Add((@"DBServer\!serverinfo.txt", t));
            }
        }
        catch { list.Add((@"DBServer\!serverinfo.txt", "（无法读取）")); }
        var u2 = U2IniPath(root);
        if (File.Exists(u2))
            foreach (var k in U2IpKeys)
            {
                var v = ReadIniKey(u2, k);
                if (v != "") list.Add((@"GameServer\GameServer.ini " + k, v));
            }
        return list;
    }

    // ───────────── INI（GBK，保留原有行尾与其它内容） ─────────────

    /// <summary>读取 key 的值（不限节）；没有返回 ""。</summary>
    internal static string ReadIniKey(string path, string key)
    {
        try
        {
            foreach (var raw in File.ReadLines(path, ConfigPathRepair.GetGbk()))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                // Lines without a key name (eq <= 0), section headers and ';' comments are
                // skipped.
                if (eq <= 0 || line.StartsWith("[") || line.StartsWith(";")) continue;
                // The first match in the whole file is returned, whatever its section.
                if (line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return line[(eq + 1)..].Trim();
            }
        }
        catch { }
        return "";
    }

    /// <summary>把 key（不限节）的值设为 value，只在有变化时写回；返回是否写回了改动（读写失败为 false）。</summary>
    internal static bool SetIniKey(string path, string key, string value)
    {
        try
        {
            var enc = ConfigPathRepair.GetGbk();
            var text = File.ReadAllText(path, enc);
            // The file's own line ending is detected so that it is kept when the lines are joined
            // again.
            var nl = text.Contains("\r\n") ? "\r\n" : "\n";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            bool changed = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                var eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith("[") || line.StartsWith(";")) continue;
                if (!line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
                // Lines that already hold the value are left alone, so a file with nothing to
                // change is never written.
                if (line[(eq + 1)..].Trim() == value) continue;
                // Every matching line in any section is rewritten as a trimmed "key=value".
                lines[i] = line[..eq].Trim() + "=" + value;
                changed = true;
            }
            if (changed) File.WriteAllText(path, string.Join(nl, lines), enc);
            return changed;
        }
        catch { return false; }
    }
}
