/*
 * Guesses a game engine type name from an executable, or from a server folder by probing the
 * executables in it. Identify checks CompanyName against the company patterns, then
 * FileDescription against the desc patterns, then the exe name hint against exe_fallback, and
 * finally CategoryCatalog.NameForExe; the first non-empty answer wins. IdentifyFromDir passes
 * known relative paths through Identify, then every exe in the root and the listed subfolders,
 * then the engine folder. The rule table is parsed once and cached until InvalidateCache is
 * called.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System;

namespace ObbeLix.Client.Helpers;

/// <summary>
/// 从引擎 exe 识别引擎类型名。
/// 优先 FileVersionInfo（CompanyName/FileDescription）匹配，兜底 exe 文件名 → 引擎类型名。
/// 规则表可由 Settings.EngineRulesJson 覆盖。
/// </summary>
static class EngineIdentifier
{
    /// <summary>
    /// The built-in table has empty match and exe_fallback sections, so unless settings supply
    /// rules, only the CategoryCatalog lookup can produce a name.
    /// </summary>
    private const string DefaultRulesJson = """
        { "version": 1, "match": [], "exe_fallback": {} }
        """;

    private static Rules? _cache;

    /// <summary>
    /// Call this after the rules JSON in settings changes; otherwise LoadRules keeps returning the
    /// table it parsed first.
    /// </summary>
    public static void InvalidateCache() => _cache = null;

    /// <summary>
    /// 识别引擎类型名；engineExePath 可为空/不存在时直接按 exe 文件名兜底。
    /// </summary>
    public static string Identify(string? engineExePath, string? fallbackExeNameHint = null)
    {
        try
        {
            var rules = LoadRules();
            string company = "";
            string desc = "";
            // Version info is read only for an existing file. Otherwise company and desc stay
            // empty and only the name-based steps can match.
            if (!string.IsNullOrWhiteSpace(engineExePath) && File.Exists(engineExePath))
            {
                try
                {
                    var vi = FileVersionInfo.GetVersionInfo(engineExePath);
                    company = vi.CompanyName ?? "";
                    desc = vi.FileDescription ?? "";
                }
                catch { }
            }

            if (rules.Match is { } matchRules)
            {
                // CompanyName 优先
                foreach (var m in matchRules)
                {
                    if (string.IsNullOrWhiteSpace(m.Engine) || string.IsNullOrWhiteSpace(m.Company)) continue;
                    // Matching is a case-insensitive substring test in list order, so any company
                    // rule that hits wins over every FileDescription rule. Example: company "Foo"
                    // matches CompanyName "The FOO Corp".
                    if (company.IndexOf(m.Company, StringComparison.OrdinalIgnoreCase) >= 0) return m.Engine;
                }
                // FileDescription 次之
                foreach (var m in matchRules)
                {
                    if (string.IsNullOrWhiteSpace(m.Engine) || string.IsNullOrWhiteSpace(m.Desc)) continue;
                    if (desc.IndexOf(m.Desc, StringComparison.OrdinalIgnoreCase) >= 0) return m.Engine;
                }
            }

            // 最后：exe fallback 文件名 → 引擎类型名（规则表内置），再退到项目目录表
            string hint = fallbackExeNameHint ?? "";
            // An explicit hint takes priority over the path. Without one, the exe name minus its
            // extension is used, so Mir200\M2Server.exe gives M2Server.
            if (string.IsNullOrWhiteSpace(hint) && !string.IsNullOrWhiteSpace(engineExePath))
                hint = Path.GetFileNameWithoutExtension(engineExePath);

            if (!string.IsNullOrWhiteSpace(hint) && rules.ExeFallback is { } fb)
            {
                foreach (var kv in fb)
                {
                    // Keys are compared case-insensitively by a linear scan, so a hint of
                    // "m2server" still finds the key "M2Server".
                    if (string.Equals(kv.Key, hint, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
            }

            if (!string.IsNullOrWhiteSpace(hint))
            {
                var byExe = CategoryCatalog.NameForExe(hint);
                if (!string.IsNullOrWhiteSpace(byExe)) return byExe;
            }

            return "";
        }
        catch
        {
            // Any unexpected exception yields empty, the same value as "not identified".
            return "";
        }
    }

    /// <summary>
    /// 扫一个 ServerRoot/引擎根目录，探测各种引擎 exe 给出引擎类型名。
    /// 返回空串表示未识别。
    /// </summary>
    public static string IdentifyFromDir(string? serverRoot)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(serverRoot) || !Directory.Exists(serverRoot)) return "";
            // Probes run in array order and the first identified exe returns. An entry such as
            // LogServer\LogDataServer.exe therefore outranks the Mir200 and GameServer entries
            // below it.
            var candidates = new List<string>();
            // 常见约定位置
            var exeProbes = new[]
            {
                @"LogServer\LogDataServer.exe",
                @"DBServer\DBServer.exe",
                @"SelGate\SelGate.exe",
                @"LoginGate\LoginGate.exe",
                @"RunGate\RunGate.exe",
                @"Mir200\WolServer.exe",
                @"Mir200\GS.exe",
                @"Mir200\M2Server.exe",
                @"Mir200\A.F.T.Engine.exe",
                @"Mir200\X.Y.Engine.exe",
                @"GameServer\NewGs.exe",
                @"GameServer\U2Server.exe",
                @"GameServer\WolServer.exe",
            };
            foreach (var rel in exeProbes)
            {
                var full = Path.Combine(serverRoot, rel);
                if (!File.Exists(full)) continue;
                var hit = Identify(full, Path.GetFileNameWithoutExtension(full));
                if (!string.IsNullOrWhiteSpace(hit)) return hit;
            }

            // 再扫根目录及常见子目录下的任意 exe，按文件名兜底
            candidates.Add(serverRoot);
            var sub = new[] { "LogServer", "DBServer", "Mir200", "GameServer", "LoginSrv", "RunGate", "SelGate", "LoginGate" };
            foreach (var s in sub)
            {
                var full = Path.Combine(serverRoot, s);
                if (Directory.Exists(full)) candidates.Add(full);
            }
            foreach (var dir in candidates)
            {
                string[] files;
                // A folder that cannot be listed is skipped instead of ending the whole scan.
                try { files = Directory.GetFiles(dir, "*.exe"); }
                catch { continue; }
                foreach (var ef in files)
                {
                    var hit = Identify(ef, Path.GetFileNameWithoutExtension(ef));
                    if (!string.IsNullOrWhiteSpace(hit)) return hit;
                }
            }

            // 最后扫引擎目录（上面未扫过时）
            try
            {
                var engineDir = ServerController.ResolveEngineDir(serverRoot);
                // The engine folder is scanned only when it is not already among the folders
                // listed above, compared case-insensitively.
                if (Directory.Exists(engineDir) && !candidates.Exists(x =>
                        string.Equals(x, engineDir, StringComparison.OrdinalIgnoreCase)))
                {
                    foreach (var ef in Directory.GetFiles(engineDir, "*.exe"))
                    {
                        var hit = Identify(ef, Path.GetFileNameWithoutExtension(ef));
                        if (!string.IsNullOrWhiteSpace(hit)) return hit;
                    }
                }
            }
            catch { }
        }
        catch { }
        return "";
    }

    // ---- 规则表 ---------------------------------------------------------

    private static Rules LoadRules()
    {
        if (_cache != null) return _cache;

        Rules? parsed = null;
        try
        {
            // 1) AppSettings.EngineRulesJson（允许用户覆盖）
            var raw = SettingsHelper.Current.EngineRulesJson;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                parsed = JsonSerializer.Deserialize<Rules>(raw);
            }
        }
        catch { parsed = null; }

        // User JSON that fails to parse, is the literal null, or has neither section falls back to
        // the built-in default.
        if (parsed == null || (parsed.Match == null && parsed.ExeFallback == null))
        {
            // 2) 内置默认
            try
            {
                parsed = JsonSerializer.Deserialize<Rules>(DefaultRulesJson);
            }
            catch
            {
                parsed = new Rules();
            }
        }

        var rules = parsed ?? new Rules();
        // The fallback table is cached too, so a broken setting is not parsed again on every call.
        _cache = rules;
        return rules;
    }

    private sealed class Rules
    {
        [JsonPropertyName("match")]
        public List<MatchRule>? Match { get; set; }

        [JsonPropertyName("exe_fallback")]
        public Dictionary<string, string>? ExeFallback { get; set; }
    }

    private sealed class MatchRule
    {
        [JsonPropertyName("engine")]
        public string? Engine { get; set; }

        [JsonPropertyName("company")]
        public string? Company { get; set; }

        [JsonPropertyName("desc")]
        public string? Desc { get; set; }
    }
}
