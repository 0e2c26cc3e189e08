/*
 * Turns an image file into a 132-pixel square JPEG data URL by cropping the centred square and
 * scaling it. Get keys a shared cache on the path and the last write time, so a changed file is
 * built again; Map calls Get for many paths and keeps only those that produced data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Zenvetor
{
	// Square JPEG thumbnails of session images as data URLs, cached by path and write time.
	// An unreadable image gives "".
	public static class Thumbs
	{
		private const int Side = 132;
		private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public static string Get(string path)
		{
			if (string.IsNullOrEmpty(path)) return "";
			string key;
			try
			{
				if (!File.Exists(path)) return "";
				// Adding the write time makes an edited file miss the cache; entries for older
				// times stay in it.
				key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks;
			}
			catch (Exception) { return ""; }
			// The lock covers only cache access, so two threads may both build the same thumbnail
			// and the later store wins.
			lock (_cache) { string hit; if (_cache.TryGetValue(key, out hit)) return hit; }
			string result = "";
			try
			{
				using (Image src = Image.FromFile(path))
				{
					// Example: a 400×300 image gives s = 300, x = 50, y = 0, cutting 50 pixels
					// from each side.
					int s = Math.Min(src.Width, src.Height), x = (src.Width - s) / 2, y = (src.Height - s) / 2; // centre square
					using (Bitmap dst = new Bitmap(Side, Side))
					{
						using (Graphics g = Graphics.FromImage(dst))
						{
							g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
							g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
							g.DrawImage(src, new Rectangle(0, 0, Side, Side), new Rectangle(x, y, s, s), GraphicsUnit.Pixel);
						}
						using (MemoryStream m = new MemoryStream())
						{
							ImageCodecInfo jpeg = GetJpegEncoder();
							// Without a JPEG encoder, the default JPEG save runs with no quality
							// setting.
							if (jpeg != null)
							{
								EncoderParameters p = new EncoderParameters(1);
								p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 72L);
								dst.Save(m, jpeg, p);
							}
							else dst.Save(m, ImageFormat.Jpeg);
							result = "data:image/jpeg;base64," + Convert.ToBase64String(m.ToArray());
						}
					}
				}
			}
			catch (Exception) { result = ""; }
			// Failures are cached as "" too, so an unreadable file is not tried again until its
			// write time changes.
			lock (_cache) { _cache[key] = result; }
			return result;
		}

		public static Dictionary<string, string> Map(IEnumerable<string> paths)
		{
			Dictionary<string, string> r = new Dictionary<string, string>();
			if (paths == null) return r;
			foreach (string p in paths)
			{
				// Duplicates are matched case-sensitively here, unlike the cache key.
				if (string.IsNullOrEmpty(p) || r.ContainsKey(p)) continue;
				string d = Get(p);
				if (d.Length > 0) r[p] = d;
			}
			return r;
		}

		private static ImageCodecInfo GetJpegEncoder()
		{
			foreach (ImageCodecInfo enc in ImageCodecInfo.GetImageEncoders()) if (enc.FormatID == ImageFormat.Jpeg.Guid) return enc;
			return null;
		}
	}
}
