/*
 * Builds ggmz packages from a folder: it writes a dorrolix.config JSON of deploy settings into the
 * source folder, zips every file plus a .dorrolix entry holding the deploy root, and encrypts the
 * zip with DorrolixCrypto.EncryptFileToGgmz. When version metadata JSON is given, the metadata and
 * images are added as the extra bundle through DorrolixArchive.Rewrite. The temporary zip and
 * dorrolix.config are removed in a finally block whether packing succeeds or fails. It also
 * resolves the output base folder from settings and supplies short IDs and file-system-safe names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using ObbeLix.Client.Models;

namespace ObbeLix.Client.Helpers
{
    internal static class DorrolixPackager
    {
        /// <summary>
        /// newpack 基目录（绝对路径）。
        /// 优先返回「游戏库路径」设置项（GameLibraryDir）；读取失败或留空时退回
        /// &lt;主程序目录&gt;/newpack。
        /// </summary>
        public static string NewPackDir => NewPackDir_SettingsAware();

        // 设置感知版：优先「游戏库路径」（GameLibraryDir）。
        private static string NewPackDir_SettingsAware()
        {
            try
            {
                // Settings are loaded on every read of NewPackDir; a load error or an empty
                // GameLibraryDir falls back to the newpack folder beside the executable.
                var s = SettingsHelper.Load();
                if (!string.IsNullOrWhiteSpace(s.GameLibraryDir))
                    return s.GameLibraryDir!;
            }
            catch { /* 设置读不到就退回老路径 */ }
            return Path.Combine(AppContext.BaseDirectory, "newpack");
        }

        public static string NewPackId()
        {
            // The first 8 hex digits of a new GUID in upper case, e.g. 3F2A9C01; NewSubId produces
            // the same format.
            return Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        public static string NewSubId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        // 制作向导用：把版本根打包到 outputPath（部署根即版本根）。
        public static string Pack(string root, string engine, string outputPath, string? metaJson, IEnumerable<(string Name, byte[] Data)>? images)
            => PackToGgmz(root, Path.GetDirectoryName(Path.GetFullPath(outputPath))!, Path.GetFileName(outputPath), root, engine: engine, metaJson: metaJson, images: images);

        // 把 sourceDir 打包为 zip（附 dorrolix.config 与 .dorrolix 元信息），再加密为 ggmz，返回 ggmz 路径。
        public static string PackToGgmz(string sourceDir, string outputDir, string fileName, string deployRoot, string? launcherExe = null, string? launcherFile = null, string? patchDir = null, string? engine = null, string? clientDir = null, string? clientVersion = null, string? metaJson = null, IEnumerable<(string Name, byte[] Data)>? images = null, Action<int, int>? onProgress = null, Action<long, long>? onEncryptProgress = null)
        {
            Directory.CreateDirectory(outputDir);
            // The zip sits beside the ggmz under the same name with a .zip extension, e.g.
            // Game.ggmz uses Game.zip; existing files at either path are deleted first.
            string zipPath = Path.Combine(outputDir, Path.ChangeExtension(fileName, ".zip"));
            string ggmzPath = Path.Combine(outputDir, fileName);

            if (File.Exists(zipPath)) File.Delete(zipPath);
            if (File.Exists(ggmzPath)) File.Delete(ggmzPath);

            // 写入 dorrolix.config 元信息
            var metaConfigPath = Path.Combine(sourceDir, "dorrolix.config");
            // A null deployRoot falls back to sourceDir, a null engine falls back to the default
            // engine profile name, and every other unset field becomes an empty string.
            var configData = new Dictionary<string, string>
            {
                ["deploy_root"] = deployRoot ?? sourceDir,
                ["launcher_exe"] = launcherExe ?? "",
                ["launcher_file"] = launcherFile ?? "",
                ["patch_dir"] = patchDir ?? "",
                ["engine"] = engine ?? EngineProfile.Default.Name,
                ["client_dir"] = clientDir ?? "",
                ["client_version"] = clientVersion ?? ""
            };
            File.WriteAllText(metaConfigPath, JsonSerializer.Serialize(configData, new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);

            try
            {
                // Listed after dorrolix.config is written, so that file is packed with the rest.
                string[] files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
                int total = files.Length;
                int current = 0;

                using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                {
                    // 写入 .dorrolix 元信息
                    var dorrolixEntry = zip.CreateEntry(".dorrolix", CompressionLevel.Optimal);
                    // Written through a StreamWriter with its default UTF-8 encoding.
                    using (var sw = new StreamWriter(dorrolixEntry.Open()))
                    {
                        sw.Write(deployRoot ?? sourceDir);
                    }

                    foreach (var file in files)
                    {
                        // Entry names are relative to sourceDir, so the folder structure is kept
                        // inside the zip.
                        string relativePath = Path.GetRelativePath(sourceDir, file);
                        zip.CreateEntryFromFile(file, relativePath);
                        current++;

                        // Progress fires every 10 files, then once with (total, total), then once
                        // with (-1, total) just before encryption starts; encryption progress goes
                        // to onEncryptProgress instead.
                        if (current % 10 == 0 && onProgress != null)
                        {
                            onProgress(current, total);
                        }
                    }
                }
                if (onProgress != null) onProgress(total, total);

                if (onProgress != null) onProgress(-1, total);
                DorrolixCrypto.EncryptFileToGgmz(zipPath, ggmzPath, onEncryptProgress);

                // 「扩展包」：若带 metaJson，把版本元信息与图片一起写进 extra-bundle。
                if (!string.IsNullOrWhiteSpace(metaJson))
                {
                    // Invalid JSON throws here, after the ggmz has already been written; the
                    // finally block still removes the temporary files.
                    var meta = JsonSerializer.Deserialize<VersionMeta>(metaJson);
                    if (meta != null)
                        DorrolixArchive.Rewrite(ggmzPath, meta, images ?? Enumerable.Empty<(string, byte[])>());
                }
            }
            finally
            {
                try { if (File.Exists(metaConfigPath)) File.Delete(metaConfigPath); } catch { }
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            }

            return ggmzPath;
        }

        /// <summary>
        /// Splits on invalid file-name characters and joins the non-empty pieces with '_'; "a//b"
        /// becomes "a_b", and a name made only of invalid characters becomes Unnamed.
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Unnamed";
            var invalid = Path.GetInvalidFileNameChars();
            var clean = string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
            return string.IsNullOrWhiteSpace(clean) ? "Unnamed" : clean.Trim();
        }
    }
}
