/*
 * Installs a ggmz package into a target folder: it decrypts the package to a temporary zip,
 * extracts that zip with overwrite, releases any extra bundle through DorrolixArchive, then
 * rewrites absolute paths inside .ini and .txt files. ExtractAndFix returns null on success and
 * the exception message on failure, and runs MemoryTrim in either case. The old root comes from
 * deploy_root in dorrolix.config, otherwise from the legacy .dorrolix file, which is deleted
 * whenever present. The chosen new root replaces the old one in the text files and is written back
 * to dorrolix.config.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Compression;

namespace ObbeLix.Client.Helpers
{
    /// <summary>
    /// 解压 ggmz 并修正内部绝对路径
    /// </summary>
    internal static class DorrolixDeployer
    {
        public static string? ExtractAndFix(string ggmzPath, string targetDir)
        {
            try
            {
                // A blank or missing path returns a message instead of throwing.
                if (string.IsNullOrWhiteSpace(ggmzPath) || !File.Exists(ggmzPath))
                    return "安装包不存在";

                Directory.CreateDirectory(targetDir);

                // 流式解密到临时 zip，然后用标准 ZipFile.ExtractToDirectory 解压
                string tempZip = DorrolixCrypto.DecryptDorrolixToTempZip(ggmzPath);
                try
                {
                    ZipFile.ExtractToDirectory(tempZip, targetDir, overwriteFiles: true);
                }
                finally
                {
                    // Deleting in finally removes the temp zip even when extraction fails.
                    try { File.Delete(tempZip); } catch { }
                }

                // 若 ggmz 携带「扩展包」(extra-bundle footer)，把其中资源也释出到客户端目录。
                DorrolixArchive.MaterializeInto(ggmzPath, targetDir);

                // 路径修正
                FixupConfigPaths(targetDir);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // Trimming runs after success and failure alike.
                MemoryTrim.Run();
            }
        }

        private static void FixupConfigPaths(string deployDir)
        {
            // The text config files and the legacy marker are read and written as GBK, while
            // dorrolix.config is read and written as UTF-8.
            var enc = System.Text.Encoding.GetEncoding("GBK");

            string oldRoot = "";
            var metaPath = Path.Combine(deployDir, "dorrolix.config");
            if (File.Exists(metaPath))
            {
                try
                {
                    var meta = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(metaPath, System.Text.Encoding.UTF8));
                    if (meta != null && meta.TryGetValue("deploy_root", out var dr)) oldRoot = dr ?? "";
                }
                catch { }
            }

            // 兼容老格式：.dorrolix 文件
            var dorrolixMeta = Path.Combine(deployDir, ".dorrolix");
            if (string.IsNullOrWhiteSpace(oldRoot) && File.Exists(dorrolixMeta))
            {
                try { oldRoot = File.ReadAllText(dorrolixMeta, enc).Trim(); } catch { }
            }

            try { if (File.Exists(dorrolixMeta)) File.Delete(dorrolixMeta); } catch { }

            // With no known old root there is nothing to replace, so no file is touched.
            if (string.IsNullOrWhiteSpace(oldRoot)) return;

            // All matching texts are read up front so they can be passed to the root choice and
            // then rewritten without a second read.
            var configFiles = new System.Collections.Generic.List<(string Path, string Text)>();
            try
            {
                foreach (var file in Directory.GetFiles(deployDir, "*", SearchOption.AllDirectories))
                {
                    var ext = Path.GetExtension(file);
                    if (ext.Equals(".ini", StringComparison.OrdinalIgnoreCase) || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase))
                    {
                        try { configFiles.Add((file, File.ReadAllText(file, enc))); } catch { }
                    }
                }
            }
            catch { }

            var newRoot = ConfigPathRepair.PickNewRoot(
                oldRoot,
                deployDir,
                ServerController.FindServerRoot(deployDir),
                configFiles.Select(f => f.Text));

            // Trailing separators are trimmed so that a stored root like D:\Pack\ still matches; a
            // path D:\Pack\data.ini in a file then becomes newRoot followed by \data.ini.
            var oldRootTrim = oldRoot.TrimEnd('\\', '/');

            foreach (var (path, text) in configFiles)
            {
                try
                {
                    // 一次替换：新根以旧根开头（如 X_2）时不会再被替换第二遍
                    string newText = text.Replace(oldRootTrim, newRoot);
                    // Only files whose text actually changed are rewritten.
                    if (newText != text) File.WriteAllText(path, newText, enc);
                }
                catch { }
            }

            try
            {
                if (File.Exists(metaPath))
                {
                    var meta = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(File.ReadAllText(metaPath, System.Text.Encoding.UTF8)) ?? new System.Collections.Generic.Dictionary<string, string>();
                    // Storing the new root means a later run replaces paths starting from the
                    // current location.
                    meta["deploy_root"] = newRoot;
                    File.WriteAllText(metaPath, System.Text.Json.JsonSerializer.Serialize(meta, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
