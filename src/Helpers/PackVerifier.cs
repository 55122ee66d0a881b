/*
 * Proves a server pack can be deployed by deploying it for real. VerifyAsync decrypts and extracts
 * the pack into the directory from ResolveDeployDir and stops any other running server root. It
 * then prepares the environment, including DBC files and MySQL through MySqlHelper, starts every
 * component and waits for port 7000. Finally it sends one registration with a fixed test account
 * over either the AFT client or the generic packet helper. A success or already-exists reply
 * passes, the engine is stopped in finally, and the extracted files stay in place.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using ObbeLix.Client.Helpers.AftProtocol;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 服务端包入库时的引擎可用性校验。
///
/// 只验证「解包能否启动」是不够的：包解出来能启动引擎，但注册服务不可用时玩家依然无法登录。
///
/// 因此要做一次完整的部署 + 功能探活：解包 → 初始化环境（DBC 种子、MySQL）→ 启动引擎 →
/// 用协议做一次真实注册 → 停止引擎。解包目录即统一版本目录，校验后保留。
/// </summary>
internal static class PackVerifier
{
    public sealed record Result(bool Ok, string Message);

    /// <summary>
    /// 完整校验一个服务端包（解包到统一版本目录 → 启动 → 注册探活 → 停止）。返回是否可部署。
    /// </summary>
    public static async Task<Result> VerifyAsync(string packPath, string engineDisplay, Action<string>? log)
    {
        if (string.IsNullOrWhiteSpace(packPath) || !File.Exists(packPath))
            return new Result(false, "版本包不存在");

        // 固定解到统一版本目录 DORROLIX_服务端名称 —— 探活结束后不删除，保留包内容供后续部署与启动。
        string deployDir;
        try
        {
            deployDir = ResolveDeployDir(packPath);
            Directory.CreateDirectory(deployDir);
        }
        catch (Exception ex) { return new Result(false, "无法准备部署目录：" + ex.Message); }

        // LooksDeployed only changes the log wording; extraction overwrites in both cases.
        log?.Invoke((LooksDeployed(deployDir) ? "正在覆盖解包到 " : "正在解包到 ") + deployDir);
        try
        {
            await Task.Run(() =>
            {
                // The decrypted zip is a temp file, extracted with overwrite and deleted in
                // finally. MaterializeInto runs only after that extraction succeeds.
                var plainZip = DorrolixCrypto.DecryptDorrolixToTempZip(packPath);
                try { ZipFile.ExtractToDirectory(plainZip, deployDir, true); }
                finally { try { File.Delete(plainZip); } catch { } }
                DorrolixArchive.MaterializeInto(packPath, deployDir);
            });
        }
        catch (Exception ex) { return new Result(false, "解包失败：" + ex.Message); }

        var root = ServerController.FindServerRoot(deployDir);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return new Result(false, "未找到服务端目录");

        // 端口很容易已被本机其他版本的服务端占着；先停掉，避免拿别的版本去「验证」当前包。
        var running = ServerController.FindRunningServerRoot();
        // Only a different root is stopped; SameRoot compares normalized full paths
        // case-insensitively.
        if (!string.IsNullOrWhiteSpace(running) && !SameRoot(running, root))
        {
            log?.Invoke("停止其他版本的服务端…");
            await Task.Run(() => ServerController.StopEngineUnderRoot(running, null, 900));
        }

        try
        {
            // Each preparation step may throw, which is only logged before continuing. The MySQL
            // result is not checked here; the port wait and the registration decide the outcome.
            EngineNetConfig.RevertExternalIp(root);
            await Task.Run(() => DbcHelper.SeedA3DbFromTemplate(root));
            await Task.Run(() => ServerController.UnblockVersionExes(root));
            var relayUrl = SettingsHelper.Load().RelayServerUrl?.TrimEnd('/') ?? "";
            if (relayUrl.Length > 0)
                await DbcHelper.EnsureReadyAsync(root, relayUrl + "/static/zips/64_DBC2000.zip", m => log?.Invoke(m));
            // U2/MPWEB：启动服务端包内自带 MySQL（依据 DBopt.ini 的库名与端口）。
            await MySqlHelper.EnsureRunningAsync(root, m => log?.Invoke(m));
        }
        catch (Exception ex) { log?.Invoke("启动前准备异常（继续尝试）：" + ex.Message); }

        var comps = ServerController.Resolve(root);
        // With no components, nothing has been started and nothing needs stopping.
        if (comps.Count == 0) return new Result(false, "未检测到引擎组件");

        log?.Invoke("正在启动引擎与网关…");
        var started = false;
        try
        {
            // Failed components are only logged; the readiness wait still runs.
            var startFailed = await ServerController.StartAllAsync(comps, IntPtr.Zero, m => log?.Invoke(m));
            if (startFailed.Count > 0) log?.Invoke("启动失败组件：" + string.Join("、", startFailed.Select(f => f.Def.Key)));

            var ready = false;
            // Up to 90 rounds, each a probe of up to 300 ms plus a 1 s delay, so about 90 to 117
            // s. On timeout, finally still stops any engine that appears to be running.
            for (var i = 0; i < 90; i++)
            {
                if (await ProbePortAsync(7000, 300))
                {
                    ready = true;
                    break;
                }
                await Task.Delay(1000);
            }
            if (!ready) return new Result(false, "引擎未能就绪（7000 端口未监听）");

            started = true;
            log?.Invoke("引擎已就绪，开始注册测试…");
            const string account = "ggmresiger";
            const string password = "ggmresiger";
            string result;
            if (AftEngineInfo.IsAft(engineDisplay))
            {
                await using var aft = new AftProtocolClient("127.0.0.1", 7000, m => log?.Invoke(m));
                await aft.ConnectAsync();
                var r = await aft.RegisterAsync(new AftRegisterInfo(account, password, "测试", "", "", "", "123", "123"));
                // The AFT reply is reduced to the same prefixes the generic helper returns. Ident
                // 505 maps to FAIL, which is treated below as an existing account and therefore a
                // pass.
                result = r.Ok ? "SUCCESS" : (r.Ident == 505 ? "FAIL" : r.Outcome == AftOutcome.Timeout ? "TIMEOUT" : "ERROR: " + r.Detail);
            }
            else
            {
                var prof = EngineProfile.FromDisplayName(engineDisplay);
                result = await GamePacketHelper.SendRegisterPacket(account, password, "测试", "", "", "", "", "", "127.0.0.1", 7000, null, prof, null);
            }

            // Only the prefix is compared, so text after SUCCESS or FAIL does not matter.
            if (result.StartsWith("SUCCESS", StringComparison.Ordinal)) return new Result(true, "注册验证通过");
            if (result.StartsWith("FAIL", StringComparison.Ordinal)) return new Result(true, "测试账号已存在，注册服务正常");
            return new Result(false, "注册验证失败：" + result);
        }
        catch (Exception ex)
        {
            return new Result(false, "验证过程异常：" + ex.Message);
        }
        finally
        {
            // Stops the engine when it became ready or when any server root still appears to run,
            // which covers timeouts and partial starts. The stop targets this pack's root.
            if (started || !string.IsNullOrWhiteSpace(ServerController.FindRunningServerRoot()))
            {
                log?.Invoke("正在停止验证用的引擎…");
                try
                {
                    await Task.Run(() => ServerController.StopEngineUnderRoot(root, null, 900));
                }
                catch { }
            }
        }
    }

    // ───────────── 私有 ─────────────

    /// <summary>包在本机已有登记则沿用，否则走统一规则 DORROLIX_服务端名称。</summary>
    private static string ResolveDeployDir(string packPath)
    {
        // Lookup order is a deployed entry with the same ZipFile path, then one with the same
        // PackId read from the pack, then the default. For C:\p\abc.pack with no PackId and drive
        // D, the default is D:\DORROLIX\DORROLIX_abc after SanitizeFileName.
        var dep = (SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>()).FirstOrDefault(d =>
            !string.IsNullOrWhiteSpace(d.DeployPath) &&
            string.Equals(d.ZipFile, packPath, StringComparison.OrdinalIgnoreCase));
        // 外链改名后路径变了，路径匹配会丢，先按 PackId 兜底
        dep ??= (SettingsHelper.Load().DeployedVersions ?? new List<DeployedVersionEntry>()).FirstOrDefault(d =>
            !string.IsNullOrWhiteSpace(d.DeployPath) && !string.IsNullOrWhiteSpace(d.PackId) &&
            string.Equals(d.PackId, DorrolixArchive.ReadInfo(packPath)?.Meta?.PackId ?? "", StringComparison.OrdinalIgnoreCase));
        if (dep != null && !string.IsNullOrWhiteSpace(dep.DeployPath)) return dep.DeployPath!;
        var drive = SettingsHelper.Load().DeployDrive ?? "D";
        var name = DorrolixArchive.ReadInfo(packPath)?.Meta?.PackId ?? "";
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(packPath);
        return Path.Combine(drive + ":\\DORROLIX", "DORROLIX_" + DorrolixPackager.SanitizeFileName(name));
    }

    private static bool LooksDeployed(string dir)
    {
        // Any file at any depth counts as deployed; errors give false.
        try { return Directory.Exists(dir) && Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length > 0; }
        catch { return false; }
    }

    private static bool SameRoot(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static async Task<bool> ProbePortAsync(int port, int timeoutMs)
    {
        try
        {
            using var tcp = new TcpClient();
            var connect = tcp.ConnectAsync("127.0.0.1", port);
            // Connect races a delay; losing the race, or a refused connection that throws, gives
            // false.
            var done = await Task.WhenAny(connect, Task.Delay(timeoutMs));
            return done == connect && tcp.Connected;
        }
        catch { return false; }
    }
}
