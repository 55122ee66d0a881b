/*
 * Encodes launcher configuration JSON by XOR-ing its UTF-8 bytes with a repeating key and
 * Base64-encoding the result. Decode reverses these steps, since XOR with the same key undoes
 * itself. It also defines begin and end marker strings for embedded config sections, in a current
 * form and a legacy form.
 */
using System;
using System.Text;

namespace ObbeLix.Client.Helpers
{
    /// <summary>
    /// DORROLIX Launcher 配置编解码：XOR 密钥 + UTF-8 + Base64。
    /// </summary>
    public static class LauncherCfg
    {
        /// <summary>新版 embed 段标记</summary>
        public const string EmbedBegin = "\n[DORROLIX_LAUNCHER_CFG2:begin]\n";
        public const string EmbedEnd = "\n[DORROLIX_LAUNCHER_CFG2:end]\n";

        /// <summary>老版本 embed 段标记，保留向后兼容</summary>
        public const string LegacyBegin = "\n[DORROLIX_LAUNCHER_CFG:begin]\n";
        public const string LegacyEnd = "\n[DORROLIX_LAUNCHER_CFG:end]\n";

        public static string Encode(string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = (byte)(bytes[i] ^ Key[i % Key.Length]);
            return Convert.ToBase64String(bytes);
        }

        public static string? Decode(string blob)
        {
            try
            {
                // Surrounding whitespace is trimmed first; text that is not valid Base64 makes
                // Decode return null.
                byte[] bytes = Convert.FromBase64String(blob.Trim());
                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = (byte)(bytes[i] ^ Key[i % Key.Length]);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_LAUNCHER_KEY");
    }
}
