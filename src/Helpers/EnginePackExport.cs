/*
 * Packs the engine and gateway executables of a detected server version folder into a zip and
 * uploads it through the logged-in API client as an engine pack that waits for review. RunAsync
 * drives the flow: it checks the folder, the login and the engine name, then asks
 * EnginePackExtractor.Collect for the fixed folder/exe list. It builds the zip on a worker thread
 * with BuildZip, then uploads it and reports through DarkDialog and the optional log callback.
 * BuildZip derives a version label from file versions and modification times and names the zip
 * after the engine and that label in a temp folder. It returns an ExtractedPack whose ZipPath
 * stays empty when nothing was packed.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows;
using ObbeLix.Client.Services;
using ObbeLix.Client.ViewModels;
using ObbeLix.Client.Views;
namespace ObbeLix.Client.Helpers;

/// <summary>
/// "提取组件"的全流程：把 DORROLIX 检测到的版本目录打成一个引擎组件包，交给 ApiService 上传到服务器
/// （"提交通用引擎 / 组件"），提交后等待管理员审核。
/// </summary>
internal static class EnginePackExport
{
    /// <summary>
    /// 在后台打包并上传。返回上传成功/失败。
    /// engineDisplay：UI 显示用的引擎名（如 PiaoYi/QiuMuBuil），可能为空或"未识别"。
    /// </summary>
    public static async Task<bool> RunAsync(Window owner, MainViewModel vm, string serverRoot, string engineDisplay, Action<string>? log = null)
    {
        // A blank folder, or one that no longer exists, stops the run here before any login is
        // requested.
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot))
        {
            DarkDialog.ShowWarning("未找到服务端根目录，请先重新检测。");
            return false;
        }

        // 上传需要登录账号。未登录时先弹登录
        if (string.IsNullOrWhiteSpace(vm.Api.Token))
        {
            DarkDialog.ShowWarning("提取组件需要登录 DORROLIX 账号（登记到引擎库）。", "需要登录");
            // The account window is shown modally, and the token is read again afterwards, so
            // closing the window without logging in ends the run with false.
            DialogDimmer.ShowDimmed(new AccountWindow(vm) { Owner = owner });
            if (string.IsNullOrWhiteSpace(vm.Api.Token)) return false;
        }

        // 引擎名：优先 UI 上已识别的，否则用服务端目录现判
        var engine = engineDisplay ?? "";
        // Blank, 未识别 and 其他 from the UI all fall back to detecting the engine from the folder; a
        // null engineDisplay counts as blank.
        if (string.IsNullOrWhiteSpace(engine) || engine == "未识别" || engine == "其他")
            engine = ServerController.IdentifyEngineName(serverRoot);
        // The name must map to a non-blank pack key, otherwise there is no engine for the upload
        // to be filed under.
        if (string.IsNullOrWhiteSpace(ServerController.PackKey(engine)))
        {
            DarkDialog.ShowWarning(
                $"未能识别引擎（{(string.IsNullOrWhiteSpace(engine) ? "空" : engine)}），" +
                $"无法确定要写到哪个引擎下。\n\n" +
                $"请先在服务端控制窗口点「🎯 选择引擎」指定，或在 dorrolix.config 里补上 engine 字段后重新检测。",
                "无法提取");
            return false;
        }

        // Only the fixed folder/exe pairs in EnginePackExtractor.Targets are collected, with at
        // most one exe per folder.
        var files = EnginePackExtractor.Collect(serverRoot);
        if (files.Count == 0)
        {
            DarkDialog.ShowWarning("版本目录里没有找到可提取的引擎/网关 exe。", "无法提取");
            return false;
        }

        // A running engine may hold the exes open, which can make zipping fail; the user may still
        // choose to continue.
        if (ServerController.IsEngineRunningUnder(serverRoot))
        {
            if (!DarkDialog.ShowConfirm("该版本的引擎正在运行，打包期间文件可能被占用。\n\n是否继续？", "引擎运行中"))
                return false;
        }

        log?.Invoke($"正在打包 {files.Count} 个组件…");
        // Zipping runs on the thread pool, and RunAsync does not catch exceptions from it, so a
        // file that cannot be read surfaces to the caller.
        var pack = await Task.Run(() => EnginePackExtractor.BuildZip(serverRoot, engine, files));
        if (string.IsNullOrWhiteSpace(pack.ZipPath) || !File.Exists(pack.ZipPath))
        {
            log?.Invoke("打包失败：没有生成组件包。");
            DarkDialog.ShowWarning("打包失败：没有生成组件包。", "提取组件");
            return false;
        }

        // Trailing separators are removed first so that the last folder name is returned, e.g. a
        // root ending in "Ver01\" gives "Ver01".
        var sourceVersion = Path.GetFileName(serverRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // The byte count is divided by 1,048,576, e.g. 5,767,168 bytes prints as 5.5 MB.
        var sizeMb = new FileInfo(pack.ZipPath).Length / (1024.0 * 1024.0);
        log?.Invoke($"正在上传组件包（{sizeMb:F1} MB）…");

        // 名字 = 引擎 + 版本号；描述写明来源版本和组件数
        var displayName = pack.DisplayName;
        var describe = $"由 DORROLIX 从本机版本「{sourceVersion}」提取的 {files.Count} 个组件。";

        // When the upload fails with a null message, it is shown as 未知错误 in both the log and the
        // dialog.
        var (ok, msg) = await vm.Api.UploadEnginePack(pack.ZipPath, engine, pack.VersionLabel, displayName, describe);
        if (!ok)
        {
            log?.Invoke("提取失败：" + (msg ?? "未知错误"));
            DarkDialog.ShowWarning("提取失败：\n\n" + (msg ?? "未知错误"), "提取组件");
            return false;
        }

        log?.Invoke($"✅ 已提交「{engine}」{pack.VersionLabel}，等待审核");
        DarkDialog.ShowInfo(
            $"已提交到引擎库，等待管理员审核：\n\n" +
            $"引擎：{engine}\n" +
            $"版本号：{pack.VersionLabel}\n" +
            $"组件：{pack.Files.Count} 个（{sizeMb:F1} MB）\n" +
            $"来源版本：{sourceVersion}\n\n" +
            "审核通过后，该版本会出现在「引擎管理」里；\n默认组件包和一键修复所用的版本都不会被改动。",
            "已提交审核");

        // 临时包不再需要保留
        try { File.Delete(pack.ZipPath); } catch { }
        // The temp zip is deleted only on this success path, and a failed delete is ignored; after
        // a failed upload the zip stays in the temp folder until the next build with the same name
        // overwrites it.
        return true;
    }
}

/// <summary>
/// A plain mutable result that BuildZip fills only after the archive has been fully written, so a
/// non-empty ZipPath points at a complete zip.
/// </summary>
public sealed class ExtractedPack
{
    /// <summary>生成的 zip 路径。</summary>
    public string ZipPath = "";
    /// <summary>算出来的版本号，如 21.4.9。</summary>
    public string VersionLabel = "";
    /// <summary>服务端用的显示名（引擎 + 版本号），如 "PiaoYi 21.4.9"。</summary>
    public string DisplayName = "";
    /// <summary>实际打进包里的相对路径列表。</summary>
    public List<string> Files = new();
}

/// <summary>
/// Selects the server exes to pack and builds the zip and version label for them; its members are
/// static and share only the read-only Targets table.
/// </summary>
internal static class EnginePackExtractor
{
    /// <summary>
    /// 固定目录 → 应该处在的 exe 候选。
    /// 只取这几个目录里的 exe（例如 GameSvr2 目录下的 Monitor.EXE 不算）。
    /// </summary>
    private static readonly (string dir, string[] exes)[] Targets =
    [
        ("DBServer",  new[] { "DBServer.exe" }),
        ("LoginSrv",  new[] { "LoginSrv.exe" }),
        ("LogServer", new[] { "LogDataServer.exe", "LogServer.exe" }),   // 引擎版本不同名字也不同
        ("RunGate",   new[] { "RunGate.exe" }),
        ("SelGate",   new[] { "SelGate.exe" }),
        ("LoginGate", new[] { "LoginGate.exe" }),
        ("Mir200",    VersionValidator.EngineNames.Select(n => n + ".exe").ToArray()),
        ("GameServer", VersionValidator.EngineNames.Select(n => n + ".exe").ToArray()),
    ];

    /// <summary>收集能对上的单文件 exe，返回 (相对路径, 本地绝对路径)。</summary>
    public static List<(string rel, string abs)> Collect(string serverRoot)
    {
        // Entries are appended in Targets order, so the list, and therefore the zip entry order,
        // runs from DBServer to GameServer for whatever exists; a blank or missing root yields an
        // empty list.
        var list = new List<(string, string)>();
        if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return list;

        var seenRel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // 相对路径去重

        foreach (var (dir, exes) in Targets)
        {
            var d = Path.Combine(serverRoot, dir);
            if (!Directory.Exists(d)) continue;

            // Candidates are tried in array order and the first existing one wins, e.g. a
            // LogServer folder holding both LogDataServer.exe and LogServer.exe yields only
            // LogServer/LogDataServer.exe.
            foreach (var exe in exes)
            {
                var abs = Path.Combine(d, exe);
                if (!File.Exists(abs)) continue;

                // 相对路径固定用这个目录结构；斜杠统一成 /
                var rel = (dir + "/" + exe).Replace('\\', '/');
                // The relative path uses the names as written in Targets, not their casing on
                // disk; a path that was already seen also ends the search in this folder.
                if (!seenRel.Add(rel)) break;
                list.Add((rel, abs));
                break;   // 同目录只取命中的那一个名字
            }
        }
        return list;
    }

    /// <summary>算版本号：优先用引擎主程序（Mir200/GameServer）的 FileVersion，后接修改日期。</summary>
    public static string BuildVersionLabel(IReadOnlyList<(string rel, string abs)> files)
    {
        // The version text comes from the first engine exe (in the Mir200 or GameServer folder)
        // that has a usable FileVersion, or otherwise from the first other exe that has one.
        string otherVersion = "", engineVersion = "";
        var engineTime = DateTime.MinValue;  // 引擎主程序 LastWriteTime——优先用它定日期
        var latestTime = DateTime.MinValue;  // 所有文件中最新的 LastWriteTime——兜底
        foreach (var (rel, abs) in files)
        {
            // 用相对路径判角色（本地文件名与服务端归放的名字可能不同）
            var isEngine = rel.Contains("Mir200/", StringComparison.OrdinalIgnoreCase) ||
                           rel.Contains("GameServer/", StringComparison.OrdinalIgnoreCase);
            // Any error for a file skips both its version and its time, because the time is read
            // after the version inside the same try.
            try
            {
                var fv = FileVersionInfo.GetVersionInfo(abs).FileVersion?.Trim() ?? "";
                if (fv == "0.0.0.0") fv = "";
                if (fv.Length > 0)
                {
                    if (isEngine) { if (engineVersion == "") engineVersion = fv; }
                    else if (otherVersion == "") otherVersion = fv;
                }
                // 取修改时间：所有文件的最新值兜底；引擎主程序单独跟踪
                var t = File.GetLastWriteTime(abs);
                if (t > latestTime) latestTime = t;
                if (isEngine && t > engineTime) engineTime = t;
            }
            catch { }
        }

        var ver = engineVersion.Length > 0 ? engineVersion : otherVersion;
        // 日期优先用引擎主程序的修改时间，没有才用所有文件中最新的，都没有才用今天
        var dateBase = engineTime != DateTime.MinValue ? engineTime
                     : latestTime != DateTime.MinValue ? latestTime
                     : DateTime.Now;
        var date = dateBase.ToString("yyyyMMdd");
        // E.g. an engine FileVersion of 21.4.9 gives "21.4.9-" followed by the yyyyMMdd of that
        // exe's modification day; with no usable FileVersion the label is only those eight digits,
        // and today's date is used only when no file time could be read.
        return ver.Length > 0 ? $"{ver}-{date}" : date;
    }

    /// <summary>
    /// 打进一个 zip，名字 引擎_版本.zip，默认临时放在系统 Temp 里（上传完删除）。
    /// 返回生成结果，没有文件时 ZipPath 为空。
    /// </summary>
    public static ExtractedPack BuildZip(string serverRoot, string engineDisplay, IReadOnlyList<(string rel, string abs)> files, string? outDir = null)
    {
        var pack = new ExtractedPack();
        // No files means no zip: the returned pack has an empty ZipPath, VersionLabel and Files.
        if (files.Count == 0) return pack;

        var ver = BuildVersionLabel(files);
        // A blank engine name becomes "engine" in both the zip name and DisplayName.
        var eng = string.IsNullOrWhiteSpace(engineDisplay) ? "engine" : engineDisplay;

        outDir ??= Path.Combine(Path.GetTempPath(), "dorrolix_engine_extract");
        Directory.CreateDirectory(outDir);
        // Both parts go through Sanitize, e.g. engine PiaoYi and label 21.4.9-yyyyMMdd give
        // PiaoYi_21.4.9-yyyyMMdd.zip, so the same engine and label always map to the same file.
        var zipPath = Path.Combine(outDir, $"{Sanitize(eng)}_{Sanitize(ver)}.zip");

        // 覆盖同名旧文件
        try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }

        // FileMode.Create also truncates an existing file; if the earlier delete failed because
        // the file is locked, opening it here throws instead.
        using (var stream = File.Open(zipPath, FileMode.Create))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (rel, abs) in files)
            {
                // Entry names are the forward-slash relative paths, so the archive keeps the
                // Folder/Exe layout.
                zip.CreateEntryFromFile(abs, rel, CompressionLevel.Optimal);
                pack.Files.Add(rel);
            }
        }

        // These fields are set only after both usings have closed, so the archive has been
        // finished before ZipPath is published.
        pack.ZipPath = zipPath;
        pack.VersionLabel = ver;
        // DisplayName joins the unsanitized engine name and the label with a space.
        pack.DisplayName = eng + " " + ver;
        return pack;
    }

    private static string Sanitize(string s)
    {
        // Every character that is invalid in a file name, and then every space, becomes an
        // underscore.
        foreach (var bad in Path.GetInvalidFileNameChars()) s = s.Replace(bad, '_');
        return s.Replace(' ', '_');
    }
}
