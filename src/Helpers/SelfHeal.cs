using System.IO;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 启动前自愈：把引擎配置里会导致玩家连不上/注册不了的设置改回可用值。
/// · 网关监听端口：登录/角色/游戏网关 = 7000/7100/7200（中继与直连都按这三个端口转发）；
/// · 注册开关：LoginSrv 配置里的 EnableMakingID 关闭时打开；
/// · 外网 IP：externalIp 为空 = 中继模式（写 127.0.0.1），否则写入该公网 IP。
/// 已正确的设置不改动。
/// </summary>
public static class SelfHeal
{
    private static readonly (string Dir, int Port)[] StandardGatePorts = { ("LoginGate", 7000), ("SelGate", 7100), ("RunGate", 7200) };

    public static void Apply(string root, string externalIp, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return;
        try
        {
            foreach (var (dir, port) in StandardGatePorts)
                foreach (var ini in IniFiles(Path.Combine(root, dir)))
                {
                    var cur = EngineNetConfig.ReadIniKey(ini, "GatePort");
                    if (cur == "" || cur == port.ToString()) continue;
                    if (EngineNetConfig.SetIniKey(ini, "GatePort", port.ToString()))
                        log?.Invoke($"[自愈] {dir}\\{Path.GetFileName(ini)}: GatePort {cur} → {port}");
                }

            foreach (var ini in IniFiles(Path.Combine(root, "LoginSrv")))
            {
                var cur = EngineNetConfig.ReadIniKey(ini, "EnableMakingID");
                if (!cur.Equals("FALSE", StringComparison.OrdinalIgnoreCase) && cur != "0") continue;
                if (EngineNetConfig.SetIniKey(ini, "EnableMakingID", cur == "0" ? "1" : "TRUE"))
                    log?.Invoke($"[自愈] LoginSrv\\{Path.GetFileName(ini)}: 已打开账号注册（EnableMakingID）");
            }

            var ip = string.IsNullOrWhiteSpace(externalIp) ? "127.0.0.1" : externalIp.Trim();
            if (EngineNetConfig.VerifyDirectConfig(root, ip).Count > 0 && EngineNetConfig.SetExternalIp(root, ip))
                log?.Invoke("[自愈] 引擎外网 IP → " + ip + (ip == "127.0.0.1" ? "（中继模式）" : "（公网直连）"));
        }
        catch (Exception ex) { log?.Invoke("[自愈] 跳过：" + ex.Message); }
    }

    private static string[] IniFiles(string dir)
    {
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.ini") : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }
}
