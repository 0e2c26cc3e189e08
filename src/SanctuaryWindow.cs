/*
 * Builds a borderless window over the given bounds that shows a fading wordmark and a timed hint,
 * keeps the display awake while it is open, and closes on any click or Esc. When the settings
 * report IsPlus, StartStage adds a WebView2, maps the ui folder to a virtual host and opens
 * sanctuary.html with the saved settings packed into the query string. OnKalMessage handles
 * messages posted by that page: it either closes the window or raises SettingsChanged,
 * AudioChanged or WaitChanged for the host. The host sends audio changes back the other way
 * through PostAudio, and the Closed handler releases the web view and drops the display request
 * made in Loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Zenvetor
{
    /// <summary>The Sanctuary — the whole display becomes a meditation room.
    /// Warm cream or true black (Settings → Appearance → Text); the wordmark rises
    /// into view and rests; a hint fades in, holds and fades out; for Plus the
    /// Kal stage loads behind it. Any click or Esc leaves.</summary>
    public class SanctuaryWindow : Window
    {
        /// <summary>
        /// These are flags for SetThreadExecutionState: continuous makes a request last until it is
        /// replaced, and display-required keeps the screen from blanking. Loaded sets both, and
        /// Closed sets continuous alone to drop the display request.
        /// </summary>
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        // The hint rises into view, holds 4.5 s and fades away; moving the
        // pointer brings it back.
        private const double HintHold = 4.5;
        /// <summary>
        /// With these timings, a full hint pass after the rise lasts 0.9 + 4.5 + 1.8 = 7.2 s.
        /// </summary>
        private const double HintFade = 1.8;
        /// <summary>
        /// The wordmark animation and the first ShowHint share this rise length, and ShowHint
        /// delays its hold by it so both arrive together.
        /// </summary>
        private const double RiseIn = 0.9;

        private readonly TextBlock _hint;
        /// <summary>
        /// This is null unless the stage is running. StartStage sets it, and both its failure path
        /// and Closed reset it, so PostAudio checks it before use.
        /// </summary>
        private WebView2 _kal;
        /// <summary>
        /// Each event gets the whole decoded message, including its type key, and only for messages
        /// whose source passed the origin check.
        /// </summary>
        public event Action<Dictionary<String, Object>> SettingsChanged;
        public event Action<Dictionary<String, Object>> AudioChanged;
        public event Action<Boolean> WaitChanged;

        // Black needs no explanation; only a cream stage swaps the hint
        // colour for one that reads on it.
        private static readonly Brush Cream = new SolidColorBrush(BrandColors.WarmPaper);
        private static readonly Brush TrueBlack = new SolidColorBrush(Colors.Black);

        /// <summary>True only when dark text is chosen with no backing, which puts it on a cream stage.</summary>
        public static bool WantsLightStage(Settings cfg)
        {
            if (cfg == null) return false;
            // Missing values count as light text and no backing, so an empty settings record gives
            // the black stage.
            string text = cfg.textColor ?? "light";
            string backing = cfg.backing ?? "none";
            return text == "dark" && backing == "none";
        }

        public SanctuaryWindow(Settings cfg, string fontDir, Rect boundsDip)
        {
            Title = Store.IsReview ? "ZENVETOR Next · Sanctuary" : "ZENVETOR · Sanctuary";
            bool light = WantsLightStage(cfg);

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = false;   // below Settings, Credits and the custom MessageBox
            Background = light ? Cream : TrueBlack;
            // The bounds are already in device-independent pixels, so they are used without
            // scaling.
            Left = boundsDip.X; Top = boundsDip.Y;
            Width = boundsDip.Width; Height = boundsDip.Height;

            Color markInk = Color.FromRgb(138, 133, 124);
            Color hintInk = light
                ? Color.FromRgb(0xA9, 0xA3, 0x98)
                : Color.FromRgb(99, 94, 86);

            var grid = new Grid();
            var bodoni = FontResolver.Resolve(fontDir, "Bodoni Moda");
            var cormorant = FontResolver.Resolve(fontDir, "Cormorant Garamond");

            // The wordmark starts transparent, and the Loaded handler fades it in.
            var mark = new TextBlock
            {
                Text = "S O M O T E",
                FontFamily = bodoni, FontSize = 30,
                Foreground = new SolidColorBrush(markInk),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 40, 0, 0),
                Opacity = 0
            };

            // The hint stays at the bottom center.
            _hint = new TextBlock
            {
                Text = Lang.T("Click anywhere, or press Esc, to leave"),
                FontFamily = cormorant, FontStyle = FontStyles.Italic, FontSize = 16,
                Foreground = new SolidColorBrush(hintInk),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 44), Opacity = 0
            };

            // The text goes in first so that the web view, added later, draws on top of it in the
            // grid.
            grid.Children.Add(mark);
            grid.Children.Add(_hint);
            Content = grid;

            if (cfg.IsPlus)
            {
                // StartStage is async void, so the constructor returns before the page loads, and
                // failures are handled inside StartStage.
                StartStage(cfg, light, grid);
            }

            // Clicks that land on the web view go to the page instead, and the page can close the
            // window by posting an exit message.
            MouseDown += (s, e) => Close();
            KeyDown += (s, e) => { if (e.Key == Key.Escape) Close(); };
            MouseMove += OnPointerMoved;
            Loaded += (s, e) =>
            {
                Activate(); Focus();
                // A failed call is ignored, and the room opens anyway.
                try { SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED); } catch { }
                var riseIn = new System.Windows.Media.Animation.DoubleAnimation(
                    0, 1, new Duration(TimeSpan.FromSeconds(RiseIn)));
                mark.BeginAnimation(UIElement.OpacityProperty, riseIn);
                // The first hint pass rises together with the wordmark.
                ShowHint(true);
            };
            Closed += (s, e) =>
            {
                // Errors are swallowed so that closing always clears the display request.
                if (_kal != null) { try { _kal.Dispose(); } catch { } _kal = null; }
                try { SetThreadExecutionState(ES_CONTINUOUS); } catch { }
            };
        }

        [DllImport("kernel32.dll")] static extern uint SetThreadExecutionState(uint flags);

        private async void StartStage(Settings cfg, bool light, Grid grid)
        {
            _kal = new WebView2();
            // WebView2 defaults to a white control surface until the page
            // paints over it.
            try { _kal.DefaultBackgroundColor = System.Drawing.Color.Black; } catch { }
            grid.Children.Add(_kal);
            try
            {
                // Both awaits can throw, and a throw lands in the catch, which removes the
                // half-built view.
                var env = await SettingsWindow.SharedEnvironment();
                await _kal.EnsureCoreWebView2Async(env);
                CoreWebView2 core = _kal.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.IsZoomControlEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                string uiFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui");
                // Every resource in the ui folder is allowed under the virtual host, and
                // OnKalMessage accepts messages only from this same origin.
                core.SetVirtualHostNameToFolderMapping("zenvetor.invalid", uiFolder,
                    CoreWebView2HostResourceAccessKind.Allow);
                core.WebMessageReceived += OnKalMessage;
                // Each sanctNo flag is inverted into a show flag; for example, sanctNoPhotos set
                // to true gives photos=0.
                string showQ =
                    "&phrases=" + (cfg.sanctNoPhrases ? "0" : "1") +
                    "&photos=" + (cfg.sanctNoPhotos ? "0" : "1") +
                    "&videos=" + (cfg.sanctNoVideos ? "0" : "1");
                string rotKinds = RotationKinds(cfg);
                string ratioQ = "&rp=" + cfg.ratioPhrases + "&rf=" + cfg.ratioPhotos + "&rv=" + cfg.ratioVideos;
                // The stage mode (normal or light) rides the query.
                string stageMode = light ? "&light=1" : "&light=0";
                // Version from the served file's write time, so an updated
                // sanctuary.html is never masked by WebView2's virtual-host cache.
                long kalVersion = File.GetLastWriteTimeUtc(
                    Path.Combine(uiFolder, "sanctuary.html")).Ticks;
                // The translation script, when Lang supplies one, is registered before navigation
                // so that it runs as sanctuary.html's document is created.
                string kalTranslationScript = Lang.PageScript(uiFolder);
                if (kalTranslationScript != null)
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(kalTranslationScript);
                // Only a notifySound of bell sends bell, and any other value, including null,
                // sends bowl. A null palette falls back to ocean and is escaped.
                core.Navigate("https://zenvetor.invalid/sanctuary.html?v=" + kalVersion +
                    "&on=" + (cfg.kalOn ? "1" : "0") +
                    "&palette=" + Uri.EscapeDataString(cfg.kalPalette ?? "ocean") +
                    "&pace=" + cfg.kalPace +
                    "&sides=" + cfg.kalSides +
                    "&timer=" + (cfg.kalTimer ? "1" : "0") +
                    "&minutes=" + cfg.kalMinutes +
                    "&during=" + (cfg.kalPlaylistDuring ? "1" : "0") +
                    showQ +
                    "&rot=" + rotKinds + ratioQ +
                    "&ns=" + (cfg.notifySound == "bell" ? "bell" : "bowl") +
                    AudioQuery(cfg) + stageMode);
                _kal.Focus();
            }
            catch
            {
                // Any failure removes the view so the text room stays visible, and raises
                // WaitChanged with false.
                if (_kal != null)
                {
                    try { grid.Children.Remove(_kal); } catch { }
                    _kal = null;
                }
                if (WaitChanged != null) WaitChanged(false);
            }
        }

        private static String AudioQuery(Settings cfg)
        {
            // Sound is off when soundOn is false, and otherwise bilateral or binaural depending on
            // BilateralActive. vc is 1 when at least one ordered voice file exists, and PostAudio
            // sends the same three values.
            return "&snd=" + (cfg.soundOn
                    ? (cfg.BilateralActive ? "bilateral" : "binaural") : "off")
                + "&voice=" + (cfg.voiceOn ? "1" : "0")
                + "&vc=" + (cfg.OrderedVoiceFiles.Count > 0 ? "1" : "0");
        }

        public void PostAudio(Settings cfg)
        {
            try
            {
                // If there is no stage or its core isn't ready yet, the call is dropped.
                if (_kal == null || _kal.CoreWebView2 == null) return;
                var msg = new Dictionary<String, Object>();
                msg["type"] = "audio";
                msg["snd"] = cfg.soundOn ? (cfg.BilateralActive ? "bilateral" : "binaural") : "off";
                msg["voice"] = cfg.voiceOn;
                msg["vc"] = cfg.OrderedVoiceFiles.Count > 0;
                // Here the values travel as a JSON object, with booleans kept as booleans, while
                // the query-string form uses 1 and 0.
                _kal.CoreWebView2.PostWebMessageAsJson(
                    new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(msg));
            }
            catch { }
        }

        // The Sanctuary rotation kinds from saved settings (mirrors
        // settings.html's rotationSets).
        private static String RotationKinds(Settings cfg)
        {
            // Without IsPlus the source is forced to phrases, and f and v are never added. For
            // example, IsPlus with source photos and videoRotOff false gives fv, and IsPlus with
            // an unrecognised source and videoRotOff true gives x.
            String source = cfg.IsPlus ? (cfg.source ?? "both") : "phrases";
            String kinds = "";
            if (source == "both" || source == "phrases") kinds += "p";
            if (cfg.IsPlus && (source == "both" || source == "photos")) kinds += "f";
            if (cfg.IsPlus && !cfg.videoRotOff) kinds += "v";
            return kinds == "" ? "x" : kinds;   // "x" won't match any kind character
        }

        private void OnKalMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Only the locally served page can close the window or raise the events.
            if (e.Source == null ||
                !e.Source.StartsWith("https://zenvetor.invalid/", StringComparison.Ordinal)) return;
            Dictionary<String, Object> msg;
            try
            {
                // Malformed JSON ends handling silently.
                msg = new System.Web.Script.Serialization.JavaScriptSerializer()
                    .Deserialize<Dictionary<String, Object>>(e.WebMessageAsJson);
            }
            catch { return; }
            // Messages without a type, or with an unknown type, do nothing.
            if (msg == null || !msg.ContainsKey("type")) return;
            String type = Convert.ToString(msg["type"]);
            if (type == "exit")
            {
                Close();
            }
            else if (type == "settings")
            {
                if (SettingsChanged != null) SettingsChanged(msg);
            }
            else if (type == "audio")
            {
                if (AudioChanged != null) AudioChanged(msg);
            }
            else if (type == "wait" && msg.ContainsKey("value"))
            {
                // A value that Convert can't read counts as false; for example, the string yes
                // throws and leaves on as false.
                bool on = false;
                try { on = Convert.ToBoolean(msg["value"]); } catch { }
                if (WaitChanged != null) WaitChanged(on);
            }
        }

        /// <summary>Phase-synced hint: fade up (first entrance), hold ~4.5 s, fade out.</summary>
        private void ShowHint(bool rise)
        {
            // A re-show has no zero key frame, so the hint jumps to full opacity at once, while a
            // rise starts at 0 and holds only after RiseIn.
            double t0 = rise ? RiseIn : 0;
            var a = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames();
            // HoldEnd leaves the opacity at 0 afterwards. Beginning a new animation replaces the
            // running one, so a move during the fade restarts the full hold.
            a.FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd;
            if (rise)
                a.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // On the first pass the hint is fully visible at 0.9 s, holds until 5.4 s, and is gone
            // at 7.2 s.
            a.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t0))));
            a.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t0 + HintHold))));
            a.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0, System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t0 + HintHold + HintFade))));
            _hint.BeginAnimation(UIElement.OpacityProperty, a);
        }

        private Point _lastPos;
        private bool _seenPointer;

        private void OnPointerMoved(object sender, MouseEventArgs e)
        {
            Point p;
            try { p = e.GetPosition(this); } catch { return; }
            // The first move only records a starting point and doesn't re-show the hint.
            if (!_seenPointer) { _seenPointer = true; _lastPos = p; return; }
            // Movement is measured as |dx| + |dy| in DIPs. Smaller moves keep the old baseline, so
            // drift adds up: steps of 3 in X trigger on the third step, at a total of 9.
            if (Math.Abs(p.X - _lastPos.X) + Math.Abs(p.Y - _lastPos.Y) < 8) return;
            _lastPos = p;
            ShowHint(false);
        }
    }
}
