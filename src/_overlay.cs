/*
 * Shows text phrases or photos in a click-through, topmost, non-activating overlay window on one
 * monitor, fading each one in and out on a DispatcherTimer. Restart stops both timers and clears
 * animations. When the settings say running and healthAck, it shows the first item at once and
 * then one more every frequency seconds. ShowNext merges active phrases, user photos and pack
 * image paths into one index range with phrases first. It picks the next index in sequence or at
 * random, then styles, positions and animates that item. FontResolver maps a font name to a family
 * loaded once from a font folder, and WallpaperProbe averages the luma of a shrunken wallpaper to
 * choose light or dark text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Zenvetor
{
    // Click-through, topmost window covering one monitor's bounds. Hosts a phrase
    // or a still photo, animates it with the configured motion.
    public class OverlayWindow : Window
    {
        /// <summary>
        /// Single host for both the phrase and the photo; its Opacity and RenderTransform are what
        /// the animations drive.
        /// </summary>
        readonly Border _box;
        readonly TextBlock _text;
        readonly Image _image;
        readonly ScaleTransform _scale;
        /// <summary>
        /// _trans carries per-show motion and is zeroed by HideNow, while _posTrans holds the
        /// quadrant offset, so resetting motion never moves the item off its chosen corner.
        /// </summary>
        readonly TranslateTransform _trans, _posTrans;
        readonly DispatcherTimer _timer;
        /// <summary>
        /// Re-asserts topmost every 2 seconds, but only while an item is visible.
        /// </summary>
        readonly DispatcherTimer _topGuard;
        readonly string _fontDir;
        Settings _cfg;
        /// <summary>
        /// Counts up without wrapping; only its value modulo 4 is used to pick the corner.
        /// </summary>
        int _quadIdx;
        /// <summary>
        /// Keyed by file path; a failed decode is stored as null so that path is not decoded again.
        /// </summary>
        readonly Dictionary<string, BitmapImage> _photoCache = new Dictionary<string, BitmapImage>();
        IntPtr _hwnd;
        /// <summary>
        /// Starts at -1 so sequential order shows index 0 first.
        /// </summary>
        int _itemIdx = -1;
        int _lastShown = -1;
        /// <summary>
        /// Starts at -1 so the first random corner is never shifted.
        /// </summary>
        int _lastQuad = -1;
        readonly Random _rng = new Random();
        static readonly System.Windows.Media.Color Ink = System.Windows.Media.Color.FromRgb(20, 20, 20);
        static readonly System.Windows.Media.Color Cream = System.Windows.Media.Color.FromRgb(244, 241, 234);
        /// <summary>
        /// In cycle mode the corners are visited in this order, clockwise from top-left.
        /// </summary>
        static readonly string[] Quads = { "tl", "tr", "br", "bl" };

        public OverlayWindow(Settings cfg, string fontDir, Rect boundsDip)
        {
            _cfg = cfg;
            _fontDir = fontDir;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = null;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            IsHitTestVisible = false;
            ResizeMode = ResizeMode.NoResize;
            // Bounds are in device-independent units, so the window covers the monitor whatever
            // its DPI scale.
            Left = boundsDip.Left; Top = boundsDip.Top; Width = boundsDip.Width; Height = boundsDip.Height;

            _scale = new ScaleTransform(1, 1);
            _trans = new TranslateTransform(0, 0);
            _posTrans = new TranslateTransform(0, 0);
            var tg = new TransformGroup(); tg.Children.Add(_scale); tg.Children.Add(_trans); tg.Children.Add(_posTrans);

            // Leaves an 80-unit margin on each side, but never less than 200 wide.
            _text = new TextBlock { TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
                MaxWidth = Math.Max(200, Width - 160), LineStackingStrategy = LineStackingStrategy.BlockLineHeight, IsHitTestVisible = false };
            _image = new Image { Stretch = System.Windows.Media.Stretch.Uniform, MaxWidth = Width * 0.6, MaxHeight = Height * 0.6, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
            var stack = new Grid(); stack.Children.Add(_text); stack.Children.Add(_image);
            // Transform origin at the centre makes zooms grow and shrink around the middle; the
            // group applies scale, then motion offset, then quadrant offset.
            _box = new Border { Child = stack, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Opacity = 0, IsHitTestVisible = false, RenderTransform = tg, RenderTransformOrigin = new System.Windows.Point(0.5, 0.5) };
            var root = new Grid(); root.Children.Add(_box);
            Content = root;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            _timer = new DispatcherTimer();
            // The interval is set in Restart, from the frequency setting.
            _timer.Tick += (s, e) => ShowNext();
            _topGuard = new DispatcherTimer();
            _topGuard.Interval = TimeSpan.FromSeconds(2);
            _topGuard.Tick += (s, e) => { if (_box.Opacity > 0.01) EnsureTopmost(); };
            Closed += (s, e) => { _timer.Stop(); _topGuard.Stop(); }; // a ticking timer would keep a closed window alive
            SourceInitialized += OnSourceInitialized;
        }

        void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            var ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE).ToInt64();
            // WS_EX_TRANSPARENT on a layered window lets mouse input pass through, NOACTIVATE
            // keeps focus in other apps, and TOOLWINDOW keeps it out of Alt+Tab.
            ex |= Native.WS_EX_NOACTIVATE | Native.WS_EX_LAYERED | Native.WS_EX_TRANSPARENT | Native.WS_EX_TOOLWINDOW;
            Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, new IntPtr(ex));
            EnsureTopmost();
        }

        void EnsureTopmost()
        {
            try
            {
                // Before SourceInitialized there is no handle yet, so the lookup is retried and
                // the call does nothing while it is still zero.
                if (_hwnd == IntPtr.Zero) _hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (_hwnd == IntPtr.Zero) return;
                Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Without restart the new settings are only read on the next tick, and the old interval
        /// stays in force.
        /// </summary>
        public void Apply(Settings cfg, bool restart) { _cfg = cfg; if (restart) Restart(); }

        public void Restart()
        {
            _timer.Stop();
            _topGuard.Stop();
            HideNow();
            // Both flags are needed; otherwise the overlay stays hidden with both timers stopped.
            if (!_cfg.running || !_cfg.healthAck) return;
            _topGuard.Start();
            // Shows the first item right away instead of after one full interval.
            ShowNext();
            // Frequency is floored at one second, so 0.2 becomes 1 s.
            var freq = Math.Max(1.0, _cfg.frequency);
            _timer.Interval = TimeSpan.FromSeconds(freq);
            _timer.Start();
        }

        // Clear animatable transforms/opacity (animation overlays a local value that
        // outlives the clock, so explicit reset is needed between cycles).
        void HideNow()
        {
            // Passing null removes each running animation so the local values set below take
            // effect again.
            _box.BeginAnimation(UIElement.OpacityProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _trans.BeginAnimation(TranslateTransform.XProperty, null);
            _trans.BeginAnimation(TranslateTransform.YProperty, null);
            _box.Opacity = 0; _scale.ScaleX = 1; _scale.ScaleY = 1; _trans.X = 0; _trans.Y = 0;
        }

        List<string> ValidPhotos()
        {
            var l = new List<string>();
            // Photos count only for Plus. Disabled entries and missing files are skipped, and an
            // exception from the existence check just drops that path.
            if (!_cfg.IsPlus || _cfg.photos == null) return l;
            foreach (var p in _cfg.photos)
            {
                if (_cfg.photosOff != null && _cfg.photosOff.Contains(p)) continue;
                try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) l.Add(p); }
                catch (Exception) { }
            }
            return l;
        }

        void ShowNext()
        {
            var source = _cfg.source ?? "both";
            // ActivePhrases is used as returned; the two empty lists hide whichever kind the
            // source setting excludes.
            var phrases = source == "photos" ? new List<string>() : _cfg.ActivePhrases;
            var photos = source == "phrases" ? new List<string>() : ValidPhotos();
            if (source != "phrases")
            {
                // Pack image paths come after user photos and are not checked for existence here;
                // a path that fails to load hides that cycle in LoadPhoto.
                var packPaths = PackStore.GetSelectedImagePaths(_cfg);
                photos.AddRange(packPaths);
            }
            // Indices below phrases.Count pick a phrase and the rest pick a photo; with 3 phrases
            // and 2 photos, index 4 shows photos[1].
            var total = phrases.Count + photos.Count;
            // Checked again because a tick can arrive after Apply changed the settings without a
            // restart.
            if (!_cfg.running || !_cfg.healthAck || total == 0) { HideNow(); return; }
            if (_cfg.order == "random")
            {
                _itemIdx = _rng.Next(total);
                // A repeat is pushed to the next index: total 5, last 2, draw 2 gives 3. With a
                // single item a repeat is unavoidable.
                if (total > 1 && _itemIdx == _lastShown) _itemIdx = (_itemIdx + 1) % total;
            }
            else _itemIdx = (_itemIdx + 1) % total;
            _lastShown = _itemIdx;
            BitmapImage img = null;
            double target;
            if (_itemIdx < phrases.Count)
            {
                _text.Text = phrases[_itemIdx]; _text.Visibility = Visibility.Visible; _image.Visibility = Visibility.Collapsed;
                ApplyTextStyle();
                // Percent mapped and clamped to 0..1, so 150 gives 1 and -10 gives 0.
                target = Math.Max(0, Math.Min(1, _cfg.opacity / 100.0));
            }
            else
            {
                img = LoadPhoto(photos[_itemIdx - phrases.Count]);
                if (img == null) { HideNow(); return; }
                _image.Source = img; _image.Visibility = Visibility.Visible; _text.Visibility = Visibility.Collapsed;
                // Photos get a fixed 18-unit pad on both axes.
                ApplyPlate(18, -1);
                target = Math.Max(0, Math.Min(1, _cfg.photoOpacity / 100.0));
            }
            // At zero opacity the item is hidden rather than run through an invisible animation.
            if (target <= 0) { HideNow(); return; }
            ApplyPosition();
            EnsureTopmost();
            Animate(target);
        }

        void ApplyPosition()
        {
            var mode = _cfg.posMode ?? "center";
            string q = null;
            if (mode == "fixed") q = _cfg.posFixed;
            else if (mode == "cycle") { q = Quads[_quadIdx % 4]; _quadIdx++; }
            else if (mode == "random") { var k = _rng.Next(4); if (k == _lastQuad) k = (k + 1) % 4; _lastQuad = k; q = Quads[k]; }
            // Center mode, an unknown mode, or fixed with no corner set clears the offset and
            // restores the full-size limits.
            if (q == null) { _posTrans.X = 0; _posTrans.Y = 0; _text.MaxWidth = Math.Max(200, Width - 160); _image.MaxWidth = Width * 0.6; _image.MaxHeight = Height * 0.6; return; }
            // Moving by a quarter of the window centres the box in a quadrant; on 1920x1080, "tr"
            // gives X +480 and Y -270.
            double ox = Width / 4.0, oy = Height / 4.0;
            _posTrans.X = (q == "tr" || q == "br") ? ox : -ox;
            _posTrans.Y = (q == "bl" || q == "br") ? oy : -oy;
            // Narrower limits keep an item inside its half of the screen.
            _text.MaxWidth = Math.Max(160, Width / 2 - 120);
            _image.MaxWidth = Width * 0.42; _image.MaxHeight = Height * 0.42;
        }

        BitmapImage LoadPhoto(string path)
        {
            if (_photoCache.TryGetValue(path, out var cached)) return cached;
            try
            {
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(path);
                // Decoding at most 1600 pixels wide (or the window width) bounds memory, and
                // height scales to keep the aspect ratio.
                bi.DecodePixelWidth = (int)Math.Min(1600, Width);
                // OnLoad reads the whole file during EndInit so the stream is not kept open, and
                // Freeze makes the bitmap immutable and shareable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                _photoCache[path] = bi;
                return bi;
            }
            catch (Exception) { _photoCache[path] = null; return null; }
        }

        void ApplyTextStyle()
        {
            var fontName = _cfg.font;
            // Without Plus, only Bodoni Moda is allowed.
            if (!_cfg.IsPlus && fontName != "Bodoni Moda") fontName = "Bodoni Moda";
            _text.FontFamily = FontResolver.Resolve(_fontDir, fontName);
            _text.FontSize = Math.Max(8, _cfg.size);
            // Line height is 1.15 times the size and is applied exactly because of the
            // BlockLineHeight stacking set in the constructor.
            _text.LineHeight = _text.FontSize * 1.15;
            var col = ResolveColor();
            _text.Foreground = new SolidColorBrush(col);
            // Size 40 gives padX 20 and padY 12, so the card padding becomes 44 horizontally and
            // 28.8 vertically.
            ApplyPlate(_text.FontSize * 0.5, _text.FontSize * 0.3);
        }

        // Card backing (Plus only): dark card under light text, paper card under
        // dark text. Otherwise no backing at all.
        void ApplyPlate(double padX, double padY = -1)
        {
            // A negative padY means it matches padX.
            if (padY < 0) padY = padX;
            var backing = _cfg.backing ?? "none";
            // "plate" is handled the same as "card", and a card falls back to none without Plus.
            if (backing == "plate") backing = "card";
            if (backing == "card" && !_cfg.IsPlus) backing = "none";
            var col = ResolveColor();
            var pad = new Thickness(padX * 2.2, padY * 2.4, padX * 2.2, padY * 2.4);
            // Card plate (Plus only).
            if (backing == "card")
            {
                // Cream text gets an Ink card with a translucent cream border; any other colour
                // gets a light diagonal gradient with an Ink border.
                if (col == Cream) { _box.Background = new SolidColorBrush(Ink); _box.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x6E, 0xF4, 0xF1, 0xEA)); }
                else { _box.Background = new LinearGradientBrush(System.Windows.Media.Color.FromRgb(240, 238, 233), System.Windows.Media.Color.FromRgb(0xDC, 0xD8, 0xD0), new System.Windows.Point(0.329, 0.03), new System.Windows.Point(0.671, 0.97)); _box.BorderBrush = new SolidColorBrush(Ink); }
                _box.BorderThickness = new Thickness(1); _box.Padding = pad;
                return;
            }
            // Flat/default: fully transparent, no border, no padding
            _box.Background = null; _box.BorderBrush = null; _box.BorderThickness = new Thickness(0); _box.Padding = new Thickness(0);
        }

        System.Windows.Media.Color ResolveColor()
        {
            // Any other textColor value, including null, is decided from the wallpaper.
            if (_cfg.textColor == "light") return Cream;
            if (_cfg.textColor == "dark") return Ink;
            // resolved from the real wallpaper, not the app theme; a wallpaper that
            // can't be measured counts as light, so dark text is used.
            return WallpaperProbe.IsWallpaperDark() ? Cream : Ink;
        }

        // ---------------- animation (motion set baked into values) ---------------
        static DoubleAnimationUsingKeyFrames Anim(double durSec, params double[] fracValuePairs)
        {
            // Arguments come as (fraction of duration, value) pairs, and a trailing unpaired value
            // is ignored. HoldEnd keeps the final value until HideNow clears it.
            var a = new DoubleAnimationUsingKeyFrames();
            a.Duration = new Duration(TimeSpan.FromSeconds(durSec));
            a.FillBehavior = FillBehavior.HoldEnd;
            var ease = new KeySpline(0.25, 0.1, 0.25, 1);
            for (int i = 0; i + 1 < fracValuePairs.Length; i += 2)
            {
                // For durSec 2, the pair (0.2, 0.8) becomes a keyframe at 0.4 s with value 0.8,
                // eased by the shared spline.
                var kt = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(durSec * fracValuePairs[i]));
                a.KeyFrames.Add(new SplineDoubleKeyFrame(fracValuePairs[i + 1], kt, ease));
            }
            return a;
        }

        void Animate(double target)
        {
            HideNow();
            // Length is floored at 0.008 s.
            var len = Math.Max(0.008, _cfg.flashLen);
            var motion = _cfg.motion;
            // Without Plus, every motion is forced to Flash.
            if (!_cfg.IsPlus && motion != "Flash") motion = "Flash";
            DoubleAnimationUsingKeyFrames op;
            // A Flash under 0.3 s switches fully on at the start and off at the end with no fade;
            // a longer Flash takes the default fade below.
            if (motion == "Flash" && len < 0.3)
            {
                op = new DoubleAnimationUsingKeyFrames(); op.Duration = new Duration(TimeSpan.FromSeconds(len)); op.FillBehavior = FillBehavior.HoldEnd;
                op.KeyFrames.Add(new DiscreteDoubleKeyFrame(target, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                op.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(len))));
            }
            else if (motion == "Zoom In" || motion == "Zoom Out" || motion == "Pan Left" || motion == "Pan Right")
                op = Anim(len, 0, 0, 0.20, target, 0.8, target, 1, 0);
            else if (motion == "Bounce")
                op = Anim(len, 0, 0, 0.18, target, 0.85, target, 1, 0);
            else
                op = Anim(len, 0, 0, 0.15, target, 0.85, target, 1, 0);
            _box.BeginAnimation(UIElement.OpacityProperty, op);

            if (motion == "Zoom In")
            {
                // Grows from 0.72 to 1.14 over the whole show; Y gets a clone so both axes run the
                // same curve.
                var s = Anim(len, 0, 0.72, 1, 1.14);
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
            }
            else if (motion == "Zoom Out")
            {
                // Shrinks from 1.3 to 0.92 over the whole show, the reverse of Zoom In.
                var s = Anim(len, 0, 1.3, 1, 0.92);
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
            }
            else if (motion == "Pan Left")
            {
                // Drifts 180 units right to left, centred on the resting position.
                _trans.BeginAnimation(TranslateTransform.XProperty, Anim(len, 0, 90, 1, -90));
            }
            else if (motion == "Pan Right")
            {
                _trans.BeginAnimation(TranslateTransform.XProperty, Anim(len, 0, -90, 1, 90));
            }
            else if (motion == "Bounce")
            {
                // Negative Y is upward, so the item drops in from 46 above and bounces at 22 and
                // 9, settling by 68% of the length.
                var t = Anim(len, 0, -46, 0.18, 0, 0.32, -22, 0.46, 0, 0.58, -9, 0.68, 0, 1, 0);
                _trans.BeginAnimation(TranslateTransform.YProperty, t);
            }
        }
    }

    public static class FontResolver
    {
        /// <summary>
        /// Built on the first call that reaches the lookup; later calls reuse it whatever fontDir
        /// they pass.
        /// </summary>
        static Dictionary<string, System.Windows.Media.FontFamily> _cache;
        public static System.Windows.Media.FontFamily Resolve(string fontDir, string name)
        {
            // A fallback list: Helvetica if installed, otherwise Arial.
            if (name == "Helvetica") return new System.Windows.Media.FontFamily("Helvetica, Arial");
            try
            {
                if (_cache == null)
                {
                    _cache = new Dictionary<string, System.Windows.Media.FontFamily>();
                    // The key is the part of Source after '#', which is the family name inside the
                    // folder.
                    foreach (var f in Fonts.GetFontFamilies(fontDir.TrimEnd('\\') + "\\"))
                        _cache[f.Source.Substring(f.Source.IndexOf('#') + 1)] = f;
                }
                // An exact name match wins over the prefix search below.
                if (_cache.ContainsKey(name)) return _cache[name];
                foreach (var kv in _cache)
                    if (kv.Key.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            }
            catch (Exception) { }
            // Georgia is used when nothing matches or loading throws.
            return new System.Windows.Media.FontFamily("Georgia");
        }
    }

    // Resolves the real desktop wallpaper and measures how dark it is, so the text
    // colour is decided from the image itself rather than from the app theme.
    public static class WallpaperProbe
    {
        /// <summary>
        /// The measured result is reused while the wallpaper path and its last write time are
        /// unchanged.
        /// </summary>
        static string _cachedPath;
        static DateTime _cachedWrite;
        static bool _cachedDark;

        /// <summary>
        /// Clearing only the path is enough, because the cache check compares path first.
        /// </summary>
        public static void Invalidate() { _cachedPath = null; }

        // True when the user's actual desktop wallpaper is dark enough that a light
        // text treatment is required. A wallpaper that can't be measured (missing,
        // solid colour, slideshow folder) reports false.
        public static bool IsWallpaperDark()
        {
            try
            {
                var sb = new StringBuilder(1024);
                // Reads the wallpaper path into a buffer of up to 1024 characters.
                Native.SystemParametersInfo(Native.SPI_GETDESKWALLPAPER, (uint)sb.Capacity, sb, 0);
                var path = sb.ToString();
                // An empty path (solid colour) or a missing file counts as not dark.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                var w = File.GetLastWriteTimeUtc(path);
                if (path == _cachedPath && w == _cachedWrite) return _cachedDark;
                // Shrinking to 16x16 gives 256 samples; mean luma under 128 counts as dark, so a
                // mean of 100 gives light text.
                using (var src = System.Drawing.Image.FromFile(path))
                using (var small = new System.Drawing.Bitmap(src, new System.Drawing.Size(16, 16)))
                {
                    double sum = 0;
                    for (int y = 0; y < 16; y++)
                        for (int x = 0; x < 16; x++)
                        {
                            var c = small.GetPixel(x, y);
                            sum += 0.299 * c.R + 0.587 * c.G + 0.114 * c.B; // rec.601 luma
                        }
                    var mean = sum / 256.0;
                    _cachedPath = path; _cachedWrite = w; _cachedDark = mean < 128;
                    return _cachedDark;
                }
            }
            catch (Exception) { return false; } // unmeasurable -> not dark
        }
    }

    /// <summary>
    /// pngB64 holds PNG data encoded as base64.
    /// </summary>
    public class PackImage { public string name; public string pngB64; }
    /// <summary>
    /// carrier and beat are plain numeric fields; nothing here reads them.
    /// </summary>
    public class PackBeat { public string name; public double carrier; public double beat; }
    public class PackManifest
    {
        public string id, name, artist, productId;
        public List<string> bundleProductIds;
        public bool free;
        public List<string> phrases;
        public List<PackImage> images;
        public List<PackBeat> beats;
        public string artworkPngB64;
        /// <summary>
        /// JavaScriptSerializer skips imagePaths, so it is neither written to nor read from the
        /// manifest JSON.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public List<string> imagePaths;
    }
}
