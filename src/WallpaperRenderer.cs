using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zenvetor {
/// <summary>
/// Renders phrases or a photograph into a bitmap and sets it as the desktop wallpaper,
/// and puts the user's own wallpaper back on request.
/// </summary>
public static class WallpaperRenderer {

    // Two file names alternate, so each render is set from a path Windows has not
    // just been given and the change shows up on screen.
    private static bool _alt;

    /// <summary>Renders phrases[phraseStart..] (one to three lines, wrapping) centred in Bodoni Moda.</summary>
    public static void Apply(Settings cfg, string fontDir, int phraseStart) {
        // Capture the user's own wallpaper BEFORE we first replace it — otherwise
        // pressing Write once and stopping leaves them stuck on our BMP forever.
        RememberOriginal();
        int w = Native.GetSystemMetrics(0), h = Native.GetSystemMetrics(1);
        if (w <= 0 || h <= 0) { w = 1920; h = 1080; }

        bool lightBg = cfg.wallStyle != "dark";
        List<string> lines = cfg.ActivePhrases;
        if (lines.Count == 0) lines = new List<string> { "Write your first phrase" };
        // "single" shows one line; otherwise up to three.
        int shown = cfg.wallLayout == "single" ? 1 : Math.Min(3, lines.Count);

        // Near-black ink on the light field, ivory ink on the dark one.
        Color ink = lightBg ? Color.FromRgb(0x14, 0x14, 0x14) : Color.FromRgb(0xf4, 0xf1, 0xea);

        Typeface face = new Typeface(FontResolver.Resolve(fontDir, "Bodoni Moda"), FontStyles.Normal,
            FontWeights.Normal, FontStretches.Normal);
        // Line height relative to the font size, and the gap between lines relative to the screen height.
        const double LeadRatio = 1.25, GapRatio = 10.0/212.0;
        double gap  = h * GapRatio;
        double maxW = w * 0.78;

        DrawingVisual v = new DrawingVisual();
        using (DrawingContext dc = v.RenderOpen()) {
            if (lightBg) {
                LinearGradientBrush bg = new LinearGradientBrush(
                    Color.FromRgb(0xf0, 0xee, 0xe9), Color.FromRgb(0xdc, 0xd8, 0xd0),
                    new System.Windows.Point(0.329, 0.03), new System.Windows.Point(0.671, 0.97));
                dc.DrawRectangle(bg, null, new System.Windows.Rect(0, 0, w, h));
            } else {
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14)),
                    null, new System.Windows.Rect(0, 0, w, h));
            }

            FormattedText[] fts = new FormattedText[shown];
            double total = 0;
            for (int i = 0; i < shown; i++) {
                string line = lines[(phraseStart + i) % lines.Count];
                // A single line is sized up; otherwise the first line is larger than the rest.
                double fs = cfg.wallLayout == "single" ? h * 24.0/212.0 : (i == 0 ? h * 20.0/212.0 : h * 15.0/212.0);
                FormattedText ft = new FormattedText(line,
                    System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
                    face, fs, new SolidColorBrush(ink));
                ft.TextAlignment = System.Windows.TextAlignment.Center;
                ft.MaxTextWidth = maxW;
                ft.LineHeight = fs * LeadRatio;
                fts[i] = ft;
                total += ft.Height;
                if (i > 0) total += gap;
            }
            // Centre the block of lines vertically.
            double y = (h - total) / 2.0;
            for (int i = 0; i < shown; i++) {
                dc.DrawText(fts[i], new System.Windows.Point(w / 2.0 - maxW / 2.0, y));
                y += fts[i].Height + gap;
            }
        }
        SetWall(v, w, h);
    }

    /// <summary>A photograph cover-filled to the screen, centred: crops rather than letterboxes.</summary>
    public static void ApplyPhoto(string path) {
        RememberOriginal();
        int w = Native.GetSystemMetrics(0), h = Native.GetSystemMetrics(1);
        if (w <= 0 || h <= 0) { w = 1920; h = 1080; }
        BitmapImage src = new BitmapImage();
        src.BeginInit();
        src.UriSource = new Uri(path);
        src.CacheOption = BitmapCacheOption.OnLoad;
        src.EndInit();
        src.Freeze();

        // Cover, not contain: scale so the photo fills the whole screen and crop the overflow.
        double scale = Math.Max((double)w / src.PixelWidth, (double)h / src.PixelHeight);
        double dw = src.PixelWidth * scale, dh = src.PixelHeight * scale;

        DrawingVisual v = new DrawingVisual();
        using (DrawingContext dc = v.RenderOpen()) {
            dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new System.Windows.Rect(0, 0, w, h));
            dc.DrawImage(src, new System.Windows.Rect((w - dw) / 2.0, (h - dh) / 2.0, dw, dh));
        }
        SetWall(v, w, h);
    }

    /// <summary>
    /// Renders the visual to one of the two wallpaper files and sets it. A wallpaper
    /// must be a file on disk, and setting the path Windows already has would change
    /// nothing on screen.
    /// </summary>
    private static void SetWall(DrawingVisual visual, int w, int h) {
        RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(visual);
        Directory.CreateDirectory(Store.Dir);
        string path = Path.Combine(Store.Dir, _alt ? "wallpaper-b.bmp" : "wallpaper-a.bmp");
        _alt = !_alt;
        BmpBitmapEncoder enc = new BmpBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using (FileStream fs = new FileStream(path, FileMode.Create)) enc.Save(fs);
        Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, path,
            Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
        // The wallpaper just changed, so any cached verdict about it is stale.
        WallpaperProbe.Invalidate();
    }

    // ----- restore original -----

    private static string MarkerPath { get { return Path.Combine(Store.Dir, "original-wallpaper.txt"); } }

    private static bool IsOurs(string path) {
        if (string.IsNullOrEmpty(path)) return false;
        if (path.IndexOf("ZENVETOR", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        string name = Path.GetFileName(path);
        return string.Equals(name, "wallpaper-a.bmp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "wallpaper-b.bmp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The wallpaper file we replaced — never one of our own renders.</summary>
    private static string FindOriginal() {
        try {
            if (File.Exists(MarkerPath)) {
                string saved = File.ReadAllText(MarkerPath).Trim();
                if (saved.Length > 0 && !IsOurs(saved) && File.Exists(saved)) return saved;
            }
            // The wallpaper currently set, unless it is one of ours.
            StringBuilder buf = new StringBuilder(1024);
            Native.SystemParametersInfo(Native.SPI_GETDESKWALLPAPER, (uint)buf.Capacity, buf, 0);
            string cur = buf.ToString();
            if (!IsOurs(cur) && !string.IsNullOrEmpty(cur) && File.Exists(cur)) return cur;
            // Last resort: the history slots (0 = current).
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\Wallpapers")) {
                if (k != null) for (int i = 0; i < 5; i++) {
                    string p = k.GetValue("BackgroundHistoryPath" + i) as string;
                    if (!string.IsNullOrEmpty(p) && !IsOurs(p) && File.Exists(p)) return p;
                }
            }
        } catch { }
        return null;
    }

    /// <summary>
    /// Records the original wallpaper before we first replace it. Without this the
    /// user pressed Write once, walked away, and is now stuck on our BMP forever.
    /// </summary>
    public static void RememberOriginal() {
        try {
            if (File.Exists(MarkerPath)) return;            // only before OUR first replacement
            string orig = FindOriginal();
            if (orig == null) return;
            Directory.CreateDirectory(Store.Dir);
            File.WriteAllText(MarkerPath, orig);
        } catch { }
    }

    /// <summary>Put back the user's own wallpaper.</summary>
    public static void RestoreOriginal() {
        try {
            string orig = FindOriginal();
            if (orig != null)
                Native.SystemParametersInfo(Native.SPI_SETDESKWALLPAPER, 0, orig,
                    Native.SPIF_UPDATEINIFILE | Native.SPIF_SENDCHANGE);
            // The wallpaper may have changed, so any cached verdict about it is stale.
            WallpaperProbe.Invalidate();
        } catch { }
    }
}
}
