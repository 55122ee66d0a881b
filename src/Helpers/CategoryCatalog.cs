/*
 * Holds one process-wide catalog of engines and styles, parsed from JSON that comes either from a
 * cached string (Load) or from the "categories" entry of the server's client config
 * (RefreshAsync). RefreshAsync also stores the raw JSON and a UTC timestamp in settings. Every
 * lookup takes the Sync lock and reads the single _catalog reference, which is replaced whole only
 * after a parse succeeds, so a bad payload leaves the previous catalog in place. Most lookups
 * first pass their input through Normalize, which maps a name, engine key or alias to the
 * canonical Name, and then match on Name ignoring case. Until a valid catalog loads, the lists are
 * empty and lookups fall back to their input or to empty values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ObbeLix.Client.Models;
using ObbeLix.Client.Services;

namespace ObbeLix.Client.Helpers
{
    /// <summary>
    /// 游戏/官服/私服分类单一真相。
    /// 从缓存或服务端 client_config.categories 加载。
    /// </summary>
    public static class CategoryCatalog
    {
        /// <summary>
        /// This JSON parses to a catalog with no entries, which TryParse rejects, so the starting
        /// catalog is Parse's empty fallback and IsSynced starts out false.
        /// </summary>
        private const string EmptyJson = "{ \"engines\": [], \"styles\": [] }";
        /// <summary>
        /// Guards every read and every swap of _catalog, so a lookup never sees half of an old
        /// catalog and half of a new one.
        /// </summary>
        private static readonly object Sync = new();
        private static Catalog _catalog = Parse(EmptyJson);

        private sealed class Item
        {
            /// <summary>
            /// Name is the canonical value that every lookup matches against; entries whose Name is
            /// blank are dropped during parsing.
            /// </summary>
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("pack_key")] public string PackKey { get; set; } = "";
            /// <summary>EngineProfile 内部 Name。</summary>
            [JsonPropertyName("engine_key")] public string EngineKey { get; set; } = "";
            /// <summary>
            /// Normalize compares each alias with the trimmed input, ignoring case.
            /// </summary>
            [JsonPropertyName("aliases")] public List<string> Aliases { get; set; } = new();
            /// <summary>
            /// NameForExe needs an exact match here, ignoring case; the input is trimmed but these
            /// entries are not.
            /// </summary>
            [JsonPropertyName("exe_names")] public List<string> ExeNames { get; set; } = new();
            /// <summary>
            /// If this is null, or HasValues is false, Profile() returns null for the engine.
            /// </summary>
            [JsonPropertyName("profile")] public ProfileFields? Profile { get; set; }
            [JsonPropertyName("variants")] public List<Variant> Variants { get; set; } = new();
        }

        private sealed class Variant
        {
            [JsonPropertyName("key")] public string Key { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("type")] public string Type { get; set; } = "major";
            [JsonPropertyName("version_label")] public string VersionLabel { get; set; } = "";
            [JsonPropertyName("branch_label")] public string BranchLabel { get; set; } = "";
            [JsonPropertyName("pack_key")] public string PackKey { get; set; } = "";
            [JsonPropertyName("recommended")] public bool Recommended { get; set; }
            /// <summary>
            /// FilesForPackUrl compares only the file-name part of this value, after turning
            /// backslashes into slashes.
            /// </summary>
            [JsonPropertyName("components_zip")] public string ComponentsZip { get; set; } = "";
            [JsonPropertyName("size_mb")] public long SizeMb { get; set; }
            [JsonPropertyName("files")] public List<VariantFile> Files { get; set; } = new();
        }

        /// <summary>
        /// Public because FilesForPackUrl and VariantView hand these objects to callers.
        /// </summary>
        public sealed class VariantFile
        {
            [JsonPropertyName("path")] public string Path { get; set; } = "";
            [JsonPropertyName("md5")] public string Md5 { get; set; } = "";
            [JsonPropertyName("size")] public long Size { get; set; }
        }

        private sealed class ProfileFields
        {
            [JsonPropertyName("account_max")] public int AccountMax { get; set; }
            [JsonPropertyName("password_max")] public int PasswordMax { get; set; }
            [JsonPropertyName("user_name_max")] public int UserNameMax { get; set; }
            [JsonPropertyName("ssno_max")] public int SSNOMax { get; set; }
            [JsonPropertyName("phone_max")] public int PhoneMax { get; set; }
            [JsonPropertyName("quiz_max")] public int QuizMax { get; set; }
            [JsonPropertyName("answer_max")] public int AnswerMax { get; set; }
            [JsonPropertyName("email_max")] public int EmailMax { get; set; }
            [JsonPropertyName("quiz2_max")] public int Quiz2Max { get; set; }
            [JsonPropertyName("answer2_max")] public int Answer2Max { get; set; }
            [JsonPropertyName("birth_day_max")] public int BirthDayMax { get; set; }
            [JsonPropertyName("mobile_phone_max")] public int MobilePhoneMax { get; set; }
            [JsonPropertyName("memo_max")] public int MemoMax { get; set; }
            [JsonPropertyName("memo2_max")] public int Memo2Max { get; set; }
            /// <summary>
            /// Only the first three limits are checked, so a profile that sets only the other
            /// limits counts as empty and Profile() returns null.
            /// </summary>
            public bool HasValues => AccountMax > 0 || PasswordMax > 0 || UserNameMax > 0;
        }

        private sealed class Catalog
        {
            [JsonPropertyName("engines")] public List<Item> Engines { get; set; } = new();
            [JsonPropertyName("styles")] public List<Item> Styles { get; set; } = new();
        }

        /// <summary>
        /// TryParse never accepts an empty catalog, so false here means nothing valid has been
        /// loaded since startup.
        /// </summary>
        public static bool IsSynced
        {
            get
            {
                lock (Sync) return _catalog.Engines.Count > 0 || _catalog.Styles.Count > 0;
            }
        }

        public static IReadOnlyList<string> Engines
        {
            get
            {
                // Builds a new list of names in catalog order on each call, so callers can keep it
                // after the lock is released.
                lock (Sync) return _catalog.Engines.Select(e => e.Name).ToList();
            }
        }

        public static IReadOnlyList<string> Styles
        {
            get
            {
                lock (Sync) return _catalog.Styles.Select(s => s.Name).ToList();
            }
        }

        /// <summary>管理端「创建账号」下拉：清单游戏 + 其他。</summary>
        public static IReadOnlyList<string> CreatorEngines
        {
            // Contains is case-sensitive; the "其他" entry is appended only when no engine already
            // has that exact name, so it never appears twice.
            get
            {
                var list = Engines.ToList();
                if (!list.Contains("其他")) list.Add("其他");
                return list;
            }
        }

        /// <summary>缓存 JSON（client_config.categories）。</summary>
        public static void Load(string? cachedJson)
        {
            // Blank or unparseable JSON is ignored and the current catalog stays. Unlike
            // RefreshAsync, this method writes nothing to settings.
            if (string.IsNullOrWhiteSpace(cachedJson)) return;
            var parsed = TryParse(cachedJson);
            if (parsed == null) return;
            lock (Sync) _catalog = parsed;
        }

        public static async Task<bool> RefreshAsync(ApiService api)
        {
            try
            {
                // A null config, a missing "categories" key or a blank value all return false and
                // keep the current catalog.
                var cfg = await api.GetClientConfig();
                if (cfg == null || !cfg.TryGetValue("categories", out var raw) || string.IsNullOrWhiteSpace(raw))
                    return false;
                var catalog = TryParse(raw);
                if (catalog == null) return false;
                // The catalog is swapped before settings are saved. If Save throws, the catch
                // still returns false even though the new catalog is already live in memory.
                lock (Sync) _catalog = catalog;
                var s = SettingsHelper.Current;
                s.CategoryCatalogJson = raw;
                // The "o" format writes a round-trip ISO 8601 timestamp, which can be parsed back
                // exactly.
                s.CategoryCatalogFetchedAt = DateTime.UtcNow.ToString("o");
                SettingsHelper.Save();
                return true;
            }
            catch
            {
                // Any exception, from the request, the parse or the settings save, becomes false
                // instead of propagating to the caller.
                return false;
            }
        }

        public static string NameForExe(string exeName)
        {
            var needle = (exeName ?? "").Trim();
            if (needle.Length == 0) return "";
            lock (Sync)
            {
                // Only engines are searched, in list order, and the first engine that lists the
                // exe name wins.
                foreach (var e in _catalog.Engines)
                {
                    if (e.ExeNames.Any(x => string.Equals(x, needle, StringComparison.OrdinalIgnoreCase)))
                        return e.Name;
                }
            }
            return "";
        }

        /// <summary>
        /// For each engine in list order, the input is checked against Name, then EngineKey, then
        /// Aliases, and the first engine that matches any of them wins. Input that matches nothing
        /// comes back trimmed with its own casing; for example " Foo " becomes "Foo".
        /// </summary>
        public static string Normalize(string name)
        {
            var needle = (name ?? "").Trim();
            if (needle.Length == 0) return "";
            lock (Sync)
            {
                foreach (var e in _catalog.Engines)
                {
                    if (string.Equals(e.Name, needle, StringComparison.OrdinalIgnoreCase)) return e.Name;
                    if (string.Equals(e.EngineKey, needle, StringComparison.OrdinalIgnoreCase)) return e.Name;
                    if (e.Aliases.Any(a => string.Equals(a, needle, StringComparison.OrdinalIgnoreCase))) return e.Name;
                }
            }
            return needle;
        }

        public static bool IsKnown(string name)
        {
            // The input is normalized first, so an alias or engine key counts as known too.
            var n = Normalize(name);
            lock (Sync) return _catalog.Engines.Any(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
        }

        public static string PackKey(string name)
        {
            var n = Normalize(name);
            lock (Sync)
            {
                // Returns "" when the normalized name matches no engine.
                return _catalog.Engines.FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase))?.PackKey ?? "";
            }
        }

        public static string EngineKey(string display)
        {
            // Maps a display name or alias to the engine's EngineKey. For example, the alias "x"
            // on an engine with Name "A" and EngineKey "a1" gives "a1".
            var n = Normalize(display);
            lock (Sync)
            {
                var item = _catalog.Engines.FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
                if (item != null && !string.IsNullOrWhiteSpace(item.EngineKey)) return item.EngineKey;
            }
            // When no engine matches, or the engine's EngineKey is blank, the normalized name is
            // returned instead.
            return n;
        }

        public static string DisplayName(string engineKey)
        {
            // This reverse lookup skips Normalize, so aliases are not recognised here. The first
            // engine whose EngineKey or Name equals the key wins; if none does, the trimmed key is
            // returned.
            var key = (engineKey ?? "").Trim();
            if (key.Length == 0) return "";
            lock (Sync)
            {
                return _catalog.Engines.FirstOrDefault(e =>
                    string.Equals(e.EngineKey, key, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.Name, key, StringComparison.OrdinalIgnoreCase))?.Name ?? key;
            }
        }

        /// <summary>
        /// Converts the catalog profile into an EngineProfile, replacing any limit that is zero or
        /// negative with a fixed default. For example, account_max 0 with password_max 8 gives
        /// AccountMax 16 and PasswordMax 8.
        /// </summary>
        public static EngineProfile? Profile(string name)
        {
            var n = Normalize(name);
            lock (Sync)
            {
                var item = _catalog.Engines.FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
                var p = item?.Profile;
                if (p == null || !p.HasValues) return null;
                return new EngineProfile
                {
                    Name = item!.EngineKey,
                    DisplayName = item.Name,
                    AccountMax = p.AccountMax > 0 ? p.AccountMax : 16,
                    PasswordMax = p.PasswordMax > 0 ? p.PasswordMax : 10,
                    UserNameMax = p.UserNameMax > 0 ? p.UserNameMax : 20,
                    SSNOMax = p.SSNOMax > 0 ? p.SSNOMax : 14,
                    PhoneMax = p.PhoneMax > 0 ? p.PhoneMax : 14,
                    QuizMax = p.QuizMax > 0 ? p.QuizMax : 20,
                    AnswerMax = p.AnswerMax > 0 ? p.AnswerMax : 12,
                    EmailMax = p.EmailMax > 0 ? p.EmailMax : 40,
                    Quiz2Max = p.Quiz2Max > 0 ? p.Quiz2Max : 20,
                    Answer2Max = p.Answer2Max > 0 ? p.Answer2Max : 12,
                    BirthDayMax = p.BirthDayMax > 0 ? p.BirthDayMax : 10,
                    MobilePhoneMax = p.MobilePhoneMax > 0 ? p.MobilePhoneMax : 13,
                    MemoMax = p.MemoMax > 0 ? p.MemoMax : 20,
                    Memo2Max = p.Memo2Max > 0 ? p.Memo2Max : 20,
                };
            }
        }

        /// <summary>
        /// A per-call snapshot of a Variant for callers outside this class. Its Files property
        /// refers to the same list object the catalog holds.
        /// </summary>
        public sealed class VariantView
        {
            public string Key { get; init; } = "";
            public string Name { get; init; } = "";
            public string VersionLabel { get; init; } = "";
            public string BranchLabel { get; init; } = "";
            public string PackKey { get; init; } = "";
            public bool Recommended { get; init; }
            public string ComponentsZip { get; init; } = "";
            public long SizeMb { get; init; }
            public List<VariantFile> Files { get; init; } = new();
        }

        public sealed class EngineFamilyView
        {
            public string Name { get; init; } = "";
            public string FamilyKey { get; init; } = "";
            public string PackKey { get; init; } = "";
            public List<VariantView> Variants { get; init; } = new();
        }

        /// <summary>
        /// Builds new views on each call, in catalog order; an engine with no variants gets an
        /// empty Variants list.
        /// </summary>
        public static IReadOnlyList<EngineFamilyView> FamiliesWithVariants()
        {
            lock (Sync)
            {
                return _catalog.Engines.Select(e => new EngineFamilyView
                {
                    Name = e.Name,
                    FamilyKey = e.EngineKey,
                    PackKey = e.PackKey,
                    Variants = e.Variants.Select(v => new VariantView
                    {
                        Key = v.Key,
                        Name = v.Name,
                        VersionLabel = v.VersionLabel,
                        BranchLabel = v.BranchLabel,
                        PackKey = v.PackKey,
                        Recommended = v.Recommended,
                        ComponentsZip = v.ComponentsZip,
                        SizeMb = v.SizeMb,
                        Files = v.Files ?? new List<VariantFile>(),
                    }).ToList(),
                }).ToList();
            }
        }

        /// <summary>
        /// For VersionLabel "1.8" and BranchLabel "B" this returns "Name 1.8 · B", and for only
        /// BranchLabel "B" it returns "Name · B". An unknown engine returns the normalized input.
        /// An unknown variant key, or a variant with no labels, returns the engine Name.
        /// </summary>
        public static string VariantDisplayName(string engineName, string variantKey)
        {
            var n = Normalize(engineName);
            lock (Sync)
            {
                var item = _catalog.Engines.FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    return n;
                var v = item.Variants.FirstOrDefault(x => string.Equals(x.Key, variantKey, StringComparison.OrdinalIgnoreCase));
                if (v == null)
                    return item.Name;
                var bits = new List<string>();
                if (!string.IsNullOrWhiteSpace(v.VersionLabel)) bits.Add(v.VersionLabel);
                if (!string.IsNullOrWhiteSpace(v.BranchLabel)) bits.Add(v.BranchLabel);
                if (bits.Count == 0)
                    return item.Name;
                // With no version label the branch follows the name directly, so " · " separates
                // them; a version label is joined to the name by a plain space.
                var sep = string.IsNullOrWhiteSpace(v.VersionLabel) ? " · " : " ";
                return item.Name + sep + string.Join(" · ", bits);
            }
        }

        public static IReadOnlyList<string> VariantPackKeys(string engineName)
        {
            var n = Normalize(engineName);
            lock (Sync)
            {
                var item = _catalog.Engines.FirstOrDefault(e => string.Equals(e.Name, n, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    return Array.Empty<string>();
                // Blank pack keys are skipped and duplicates that differ only in case are removed,
                // keeping the first spelling in variant order.
                return item.Variants.Where(v => !string.IsNullOrWhiteSpace(v.PackKey))
                    .Select(v => v.PackKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        /// <summary>
        /// Reduces the URL to its last path segment without the query, so "dl/a/pack.zip?t=1"
        /// becomes "pack.zip". That segment is then compared, ignoring case, with the file name of
        /// each variant's ComponentsZip.
        /// </summary>
        public static IReadOnlyList<VariantFile> FilesForPackUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return Array.Empty<VariantFile>();
            var needle = url.Replace('\\', '/');
            var q = needle.IndexOf('?');
            if (q >= 0) needle = needle[..q];
            var slash = needle.LastIndexOf('/');
            if (slash >= 0) needle = needle[(slash + 1)..];
            if (needle.Length == 0) return Array.Empty<VariantFile>();

            lock (Sync)
            {
                foreach (var engine in _catalog.Engines)
                {
                    foreach (var v in engine.Variants)
                    {
                        if (string.IsNullOrWhiteSpace(v.ComponentsZip)) continue;
                        var zip = v.ComponentsZip.Replace('\\', '/');
                        var zipSlash = zip.LastIndexOf('/');
                        if (zipSlash >= 0) zip = zip[(zipSlash + 1)..];
                        if (!string.Equals(zip, needle, StringComparison.OrdinalIgnoreCase)) continue;
                        // A matching zip with an empty Files list does not end the search, so a
                        // later variant with the same zip name can still supply its files.
                        if (v.Files.Count > 0) return v.Files;
                    }
                }
            }
            return Array.Empty<VariantFile>();
        }

        /// <summary>
        /// Never returns null; any rejected JSON gives an empty catalog.
        /// </summary>
        private static Catalog Parse(string json) => TryParse(json) ?? new Catalog();

        /// <summary>
        /// Returns null for malformed JSON, for a JSON null, or when no entry with a non-blank name
        /// remains. That null is what stops Load and RefreshAsync from replacing a good catalog
        /// with an empty one.
        /// </summary>
        private static Catalog? TryParse(string json)
        {
            try
            {
                var c = System.Text.Json.JsonSerializer.Deserialize<Catalog>(json);
                if (c == null) return null;
                // These guards cover JSON that sets "engines" or "styles" to null explicitly,
                // which overrides the property initializers.
                c.Engines ??= new List<Item>();
                c.Styles ??= new List<Item>();
                c.Engines = c.Engines.Where(e => !string.IsNullOrWhiteSpace(e.Name)).ToList();
                c.Styles = c.Styles.Where(s => !string.IsNullOrWhiteSpace(s.Name)).ToList();
                if (c.Engines.Count == 0 && c.Styles.Count == 0) return null;
                return c;
            }
            catch
            {
                return null;
            }
        }
    }
}
