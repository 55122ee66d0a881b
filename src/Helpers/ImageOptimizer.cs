/*
 * Recompresses a .jpg, .jpeg or .bmp image as JPEG at quality 82, scaling it down to at most 1200
 * pixels wide. It returns the bytes with a .jpg entry name only when the result is smaller than
 * the source file. Every failure, including a missing WPF imaging library, yields null.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObbeLix.Client.Helpers
{
    internal static class ImageOptimizer
    {
        public const int MaxWidth = 1200;
        public const int JpegQuality = 82;

        public static (byte[] Data, string EntryName)? TryOptimize(string path)
        {
            // 非 Windows 上没有 WPF 图像库：加载失败发生在进入方法体之前，在这里兜住
            try { return Optimize(path); } catch { return null; }
        }

        private static (byte[] Data, string EntryName)? Optimize(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string ext0 = Path.GetExtension(path).ToLowerInvariant();
                if (ext0 != ".jpg" && ext0 != ".jpeg" && ext0 != ".bmp") return null;

                long srcLen = new FileInfo(path).Length;

                BitmapImage bi;
                using (var fs = File.OpenRead(path))
                {
                    bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the pixels during EndInit, so the file stream can close at
                    // the end of the using block; Freeze then makes the bitmap read-only.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = fs;
                    bi.EndInit();
                }
                bi.Freeze();

                int w = bi.PixelWidth, h = bi.PixelHeight;
                if (w <= 0 || h <= 0) return null;
                int newW = w > MaxWidth ? MaxWidth : w;
                // Height keeps the aspect ratio, so 2400x1350 becomes 1200x675; images 1200 pixels
                // wide or narrower keep their size.
                int newH = w > MaxWidth ? (int)Math.Round(h * (double)MaxWidth / w) : h;

                var resized = new TransformedBitmap(bi, new ScaleTransform((double)newW / w, (double)newH / h));
                resized.Freeze();

                var enc = new JpegBitmapEncoder { QualityLevel = JpegQuality };
                enc.Frames.Add(BitmapFrame.Create(resized));
                using var ms = new MemoryStream();
                enc.Save(ms);
                var data = ms.ToArray();
                // A result that is not smaller than the source is dropped, so callers keep the
                // original file.
                if (data.Length >= srcLen) return null;

                // 任何源格式都写成 .jpg
                string baseName = Path.GetFileNameWithoutExtension(path);
                return (data, baseName + ".jpg");
            }
            catch { return null; }
        }
    }
}
