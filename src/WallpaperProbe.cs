/*
 * Reports whether the desktop wallpaper averages dark. It answers from a static cache while the
 * path and last-write time are unchanged, and Invalidate forces the next call to measure again. A
 * missing wallpaper, a missing file or any failure yields false.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace Zenvetor
{
    // Whether the current wallpaper is dark.
    public static class WallpaperProbe
    {
        // The darkness measurement is cached against the file and its last-write time, so
        // polling every few seconds never re-reads a multi-megabyte wallpaper.
        static string _cachedPath;
        static DateTime _cachedWrite;
        static bool _cachedDark;

        /// <summary>
        /// Clearing only the path is enough, because the cache check needs the path to match.
        /// </summary>
        public static void Invalidate() { _cachedPath = null; }

        // Reads the wallpaper path via SPI_GETDESKWALLPAPER, shrinks the image to 16x16
        // and averages its luminance.
        public static bool IsWallpaperDark()
        {
            try
            {
                var sb = new StringBuilder(1024);
                Native.SystemParametersInfo(Native.SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0);
                string path = sb.ToString();
                // No wallpaper file, as with a solid colour background, or a file that has
                // vanished counts as not dark and is not cached.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                var when = File.GetLastWriteTimeUtc(path);
                if (path == _cachedPath && when == _cachedWrite) return _cachedDark;

                double lum;
                using (var src = Image.FromFile(path))
                using (var dst = new Bitmap(src, new Size(16, 16)))
                {
                    double sum = 0;
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                        {
                            var p = dst.GetPixel(x, y);
                            // These weights give each pixel a value from 0 to 255.
                            sum += 0.299 * p.R + 0.587 * p.G + 0.114 * p.B;
                        }
                    lum = sum / 256.0;
                }

                _cachedPath = path;
                _cachedWrite = when;
                // The threshold is mid-grey: an average of 127.9 counts as dark, 128 does not.
                _cachedDark = lum < 128;
                return _cachedDark;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
