/*
 * Turns an image file into a 132-pixel square JPEG data URI by cropping the centred square of its
 * shorter side and scaling it down. Results are cached in memory, keyed by path plus last-write
 * time, so an edited file gets a new entry. Get holds the lock only while reading or writing the
 * cache. Map calls Get once per distinct path and keeps only non-empty results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Zenvetor
{
    /// <summary>Small thumbnails for the session tiles (square crop, compressed JPEG), cached in memory.</summary>
    public static class Thumbs
    {
        /// <summary>
        /// Entries for older write times are never removed, and failed loads are stored as empty
        /// strings.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private const int Side = 132;

        /// <summary>Returns data:image/jpeg;base64,...; an empty string on failure.</summary>
        public static string Get(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string key;
            try
            {
                if (!File.Exists(path)) return "";
                key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
            }
            catch { return ""; }
            // The lock is released while the image is decoded, so two callers can build the same
            // thumbnail at once; the later write wins.
            lock (_cache)
            {
                string hit;
                if (_cache.TryGetValue(key, out hit)) return hit;
            }
            string result = "";
            try
            {
                using (var src = Image.FromFile(path))
                {
                    // For example, a 400x300 image gives s=300, ox=50 and oy=0, so the middle
                    // 300x300 square is scaled to 132x132.
                    int s = Math.Min(src.Width, src.Height);
                    int ox = (src.Width - s) / 2, oy = (src.Height - s) / 2;
                    using (var bmp = new Bitmap(Side, Side))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.DrawImage(src, new Rectangle(0, 0, Side, Side), new Rectangle(ox, oy, s, s), GraphicsUnit.Pixel);
                        }
                        using (var ms = new MemoryStream())
                        {
                            var codec = GetJpegEncoder();
                            if (codec != null)
                            {
                                var ep = new EncoderParameters(1);
                                // Quality is 72 on the encoder's 0–100 scale. When no JPEG encoder
                                // is found, the default-quality save in the else branch is used
                                // instead.
                                ep.Param[0] = new EncoderParameter(Encoder.Quality, 72L);
                                bmp.Save(ms, codec, ep);
                            }
                            else
                            {
                                bmp.Save(ms, ImageFormat.Jpeg);
                            }
                            result = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
            catch { result = ""; }
            lock (_cache) { _cache[key] = result; }
            return result;
        }

        /// <summary>Thumbnails for several paths at once (only those that exist).</summary>
        public static Dictionary<string, string> Map(IEnumerable<string> paths)
        {
            var d = new Dictionary<string, string>();
            if (paths == null) return d;
            foreach (var p in paths)
            {
                // d compares keys case-sensitively, unlike the cache, so paths that differ only in
                // case each get an entry.
                if (string.IsNullOrEmpty(p) || d.ContainsKey(p)) continue;
                string t = Get(p);
                if (t.Length > 0) d[p] = t;
            }
            return d;
        }

        /// <summary>
        /// Scans the installed encoders on every call for the one whose format GUID matches JPEG,
        /// and returns null if none does.
        /// </summary>
        private static ImageCodecInfo GetJpegEncoder()
        {
            foreach (var ci in ImageCodecInfo.GetImageEncoders())
                if (ci.FormatID == ImageFormat.Jpeg.Guid) return ci;
            return null;
        }
    }
}
