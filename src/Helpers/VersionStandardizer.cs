using System.IO;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 版本标准化（一键修复 / 导入时替换标准引擎 / 制作向导的 AFT3 数据库修复）：
/// 停止引擎 → 用该引擎的组件包覆盖网关与引擎 exe、同步该代配置模板、替换随包数据库（原库备份）
/// → 配置自愈 → AFT3 把旧 DBC 数据表转换为标准 A3DB.db（先备份）。
/// </summary>
internal static class VersionStandardizer
{
    /// <summary>组件包可能带的同代数据库，替换前备份。</summary>
    private static readonly string[] BundledDbs = { "GameLoad.DB", "GameData.DB" };

    public sealed class Result
    {
        public bool Ok { get; init; }
        public string Message { get; init; } = "";
        /// <summary>AFT3 旧 DBC 数据表已转换为标准 A3DB.db。</summary>
        public bool DbConverted { get; init; }
    }

    public static async Task<Result> StandardizeAsync(string root, string engine, Action<string>? log,
        bool stopBeforeDownload = true, string? zipUrlOverride = null, bool skipDownload = false,
        IReadOnlyList<CategoryCatalog.VariantFile>? filesOverride = null)
    {
        try
        {
            var found = ServerController.FindServerRoot(root);
            if (found != "") root = found;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return new Result { Message = "版本目录不存在" };

            // 1) 停止该版本的引擎与网关（调用方已经停过时跳过）
            if (stopBeforeDownload)
            {
                var left = await Task.Run(() => ServerController.StopEngineUnderRoot(root, log, 1500));
                if (left.Count > 0)
                    return new Result { Message = "以下进程未能停止，请手动结束后重试：" + string.Join("、", left) };
            }

            // 2) 组件包：覆盖网关与引擎 exe，同步该代配置模板，替换随包数据库（原文件备份）
            if (skipDownload)
                log?.Invoke("本地组件 MD5 与服务端一致，跳过组件包下载");
            else
            {
                var snapshots = SnapshotDbs(root);
                try
                {
                    var (ok, message) = await ServerController.ReplaceComponentsAsync(
                        SettingsHelper.Current.RelayServerUrl, root, engine, log, null, zipUrlOverride, filesOverride);
                    if (!ok) return new Result { Message = message };
                }
                finally { KeepReplacedDbBackups(snapshots, log); }
            }

            // 3) 配置自愈（端口、注册开关；空 IP = 中继模式）
            SelfHeal.Apply(root, "", log);

            // 4) AFT3：A3DB.db 没有 Monster/StdItems 数据时，从旧 DBC 数据表转换
            bool converted = false;
            if (EngineProfile.FromDisplayName(engine).Name == "AFT3")
            {
                var counts = A3DbImporter.Counts(root);
                if (counts.GetValueOrDefault("Monster") > 0 && counts.GetValueOrDefault("StdItems") > 0)
                    log?.Invoke("A3DB.db 已有数据，无需转换");
                else
                {
                    log?.Invoke("正在把旧 DBC 数据表转换为标准 A3DB.db…");
                    converted = await Task.Run(() => A3DbImporter.Import(root, log)) > 0;
                }
            }

            return new Result
            {
                Ok = true,
                Message = $"已替换为标准「{engine}」组件" + (converted ? "，数据库已转换为标准 A3DB.db" : ""),
                DbConverted = converted,
            };
        }
        catch (Exception ex)
        {
            return new Result { Message = "标准化失败：" + ex.Message };
        }
    }

    /// <summary>备份文件：第一次为 .ggmbak（保留最初的原件），之后为 .bak-时间戳。返回备份路径。</summary>
    internal static string Backup(string file)
    {
        var bak = file + ".ggmbak";
        if (File.Exists(bak)) bak = file + ".bak-" + DateTime.Now.ToString("yyyyMMddHHmmss");
        File.Copy(file, bak, overwrite: true);
        return bak;
    }

    /// <summary>替换前把版本内的随包数据库各复制一份（.bak-时间戳）。</summary>
    private static List<(string File, string Copy)> SnapshotDbs(string root)
    {
        var list = new List<(string, string)>();
        var opts = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true, MaxRecursionDepth = 4 };
        var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
        foreach (var name in BundledDbs)
            foreach (var f in Directory.EnumerateFiles(root, name, opts).ToList())
            {
                var copy = f + ".bak-" + stamp;
                File.Copy(f, copy, overwrite: true);
                list.Add((f, copy));
            }
        return list;
    }

    /// <summary>被组件包替换的数据库留下备份（第一次改名为 .ggmbak），没动过的删掉副本。</summary>
    private static void KeepReplacedDbBackups(List<(string File, string Copy)> snapshots, Action<string>? log)
    {
        foreach (var (file, copy) in snapshots)
        {
            try
            {
                if (File.Exists(file) && ServerController.Md5Of(file) == ServerController.Md5Of(copy)) { File.Delete(copy); continue; }
                var kept = copy;
                if (!File.Exists(file + ".ggmbak")) File.Move(copy, kept = file + ".ggmbak");
                log?.Invoke($"已替换数据库 {Path.GetFileName(file)}（原文件备份为 {Path.GetFileName(kept)}）");
            }
            catch { }
        }
    }
}
