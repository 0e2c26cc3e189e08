/*
 * Shows one item at a time (a phrase, a photo or a video clip) in a transparent, click-through,
 * topmost window, and paces the items by a clock. Restart clears everything and calls ShowNext,
 * which uses a weighted round to pick the kind of item, prepares the content and sets a reveal
 * flag. OnFrame, hooked to CompositionTarget.Rendering, starts that reveal once _nextAt arrives,
 * then calls ScheduleNext. ScheduleNext sets the next _nextAt and a timer that fires LeadMs early,
 * so the following ShowNext also runs inside a frame. Videos are armed from MediaOpened instead,
 * and ShowLive suspends the rotation until its _liveEnd timer calls EndLive. All of this runs on
 * the window's dispatcher thread and shares the clock fields and the pending flags.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Zenvetor
{
    /// <summary>
    /// The floating overlay. A borderless transparent topmost window over the given bounds,
    /// showing phrases, photos and videos one at a time, each revealed per the reveal settings.
    /// Click-through, non-activating and kept out of Alt+Tab and the taskbar.
    /// </summary>
    public class OverlayWindow : Window
    {
        // ---- Frame-synchronous animation driver --------------------------------------------
        // A due reveal is started from a CompositionTarget.Rendering callback once its instant
        // has arrived. The callback only reads the clock and decides what to start; when nothing
        // is pending it unhooks itself until the next hand-off.

        private const double LeadMs = 80;           // the next item is prepared this long before it is due
        /// <summary>
        /// ScheduleNext clamps the configured pause to at least this, so a frequency of 0.2 still
        /// gives a 0.5 s gap between items.
        /// </summary>
        public const double MinPause = 0.5;         // shortest pause between items, seconds
        /// <summary>
        /// ShowLive holds a live phrase for this long, or for its flash length plus 0.6 s when that
        /// is longer.
        /// </summary>
        private const double LiveHoldSeconds = 3;   // a live phrase holds at least this long
        /// <summary>
        /// Multiplied by the text size and passed as the last SetLook argument of every halo copy;
        /// at size 40 that gives 0.8.
        /// </summary>
        private const double HaloSpread = 0.02;     // halo spread, per unit of text size

        /// <summary>
        /// The single container that carries the reveal opacity, the three transforms and the card
        /// plate, so text, photo and video all fade and move together.
        /// </summary>
        private readonly Border _box;
        /// <summary>
        /// Holds the soft fill, the halo and the ink in that order, and later Grid children draw on
        /// top, so the ink is always above its backings.
        /// </summary>
        private readonly Grid _textStack;
        private readonly Border _soft;
        private readonly Grid _halo;
        private readonly PhraseText _text;
        private readonly System.Windows.Controls.Image _image;
        private readonly MediaElement _video;
        private readonly DispatcherTimer _videoStop;
        private readonly DispatcherTimer _videoWait;
        /// <summary>
        /// The motion transforms that Animate and PulseFrame drive and HideNow resets to identity;
        /// the quadrant shift lives in _posTrans so a reset does not move the content back to
        /// centre.
        /// </summary>
        private readonly ScaleTransform _scale;
        private readonly TranslateTransform _trans;
        /// <summary>
        /// Used as a one-shot: its Tick stops it before doing anything else.
        /// </summary>
        private readonly DispatcherTimer _timer;
        private readonly DispatcherTimer _topGuard;

        private bool _framesHooked;     // CompositionTarget.Rendering is subscribed
        private bool _inFrame;          // a frame callback is running now
        private double _lastFrameAt = -1;   // previous frame callback's time, ms; <0 = none
        /// <summary>
        /// Starts at about 16.7 ms, a 60 Hz guess, until OnFrame has measured real intervals.
        /// </summary>
        private double _frameMs = 1000d / 60;    // smoothed time between frames
        /// <summary>
        /// ScheduleNext measures the next due instant from this, but only when it is given a
        /// positive shown length.
        /// </summary>
        private double _shownAt = -1;   // when the current item was revealed, ms
        /// <summary>
        /// Gates both the preparation, half a frame early, and the reveal itself in OnFrame.
        /// </summary>
        private double _nextAt = -1;    // when the next item may appear, ms
        private bool _prepareDue;       // prepare the next item at the notice instant
        private bool _revealDue;        // a new item's reveal is pending
        /// <summary>
        /// Opacity and length that ShowNext stores for OnFrame to pass to Animate at the due frame.
        /// </summary>
        private double _revealB;
        private double _revealDur;
        private bool _pulseOn;          // a sub-300 ms pulse is drawn frame by frame
        private bool _pulsePending;     // pulse pending: its clock starts on the next frame
        /// <summary>
        /// _pulseAt is the pulse's start on the Now clock and _pulseLen its length in ms;
        /// PulseFrame reads both with _pulseTarget (peak opacity) and _pulseMotion.
        /// </summary>
        private double _pulseAt;
        private double _pulseLen;
        private double _pulseTarget;
        private string _pulseMotion = "Flash";

        private readonly string _fontDir;
        /// <summary>
        /// Keyed by path. A failed load is stored as null, so LoadPhoto returns null for that path
        /// from then on without trying the file again.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _photoCache = new Dictionary<string, BitmapImage>();
        /// <summary>
        /// Replaced by Apply and ShowLive; every later step reads the current value.
        /// </summary>
        private Settings _cfg;
        private readonly TranslateTransform _posTrans; // shifts the content into the quadrant

        // Rotation + rotation-position state.
        private int _phraseIdx = -1;
        /// <summary>
        /// -1 means nothing of that kind has been shown yet; NextIndex treats any out-of-range
        /// current value as a fresh start.
        /// </summary>
        private int _photoIdx = -1;
        private int _videoIdx = -1;
        /// <summary>
        /// Step within the weighted mix round; ShowNext resets it to 0 whenever it falls outside
        /// the current round's total.
        /// </summary>
        private int _rotPos;
        /// <summary>
        /// Only ever incremented; ApplyPosition reduces it modulo 4.
        /// </summary>
        private int _quadIdx;
        /// <summary>
        /// Written by the cycle and random branches of ApplyPosition; -1 until one has run.
        /// </summary>
        private int _lastQuad = -1;
        private readonly Random _rng = new Random();

        // Set by the host on the first overlay it builds, so a clip is heard once; the others play muted.
        public bool PlaysSound = false;

        // Sanctuary (safe mode): while set, the sanctNo* settings keep photos, phrases or videos
        // out of the overlay.
        public static bool InSanctuary = false;

        /// <summary>
        /// boundsDip is in device-independent pixels and becomes the window's exact rectangle. The
        /// visual tree and timers are built here, but the extended window styles wait for
        /// SourceInitialized, because the native handle does not exist yet.
        /// </summary>
        public OverlayWindow(Settings cfg, string fontDir, Rect boundsDip)
        {
            _cfg = cfg;
            _fontDir = fontDir;

            WindowStyle = WindowStyle.None;
            // WPF accepts AllowsTransparency only with WindowStyle.None, which the line above
            // sets.
            AllowsTransparency = true;
            Background = null;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            Focusable = false;
            // Keeps WPF hit testing off; the clicks pass through to windows below because of
            // WS_EX_TRANSPARENT, added in OnSourceInitialized.
            IsHitTestVisible = false;
            ResizeMode = ResizeMode.NoResize;
            Left = boundsDip.Left;
            Top = boundsDip.Top;
            Width = boundsDip.Width;
            Height = boundsDip.Height;

            _scale = new ScaleTransform(1, 1);
            _trans = new TranslateTransform(0, 0);
            _posTrans = new TranslateTransform(0, 0);
            // The transforms apply in this order: motion scale, motion offset, then quadrant
            // offset. Because of this order, a zoom scales the content before it is moved into its
            // corner.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(_scale); tg.Children.Add(_trans); tg.Children.Add(_posTrans);

            _text = new PhraseText();

            // Legibility backings, drawn under the ink: a soft blurred fill, and a halo of
            // blurred copies of the text. Both start hidden.
            _soft = new Border { Visibility = Visibility.Collapsed };
            // Caches the blurred copies as one bitmap. It gets exactly one copy per HaloLayers
            // row, and ApplyTextStyle relies on that when it indexes the children.
            _halo = new Grid { Visibility = Visibility.Collapsed, CacheMode = new BitmapCache() };
            for (int i = 0; i < HaloLayers.Length; i++)
            {
                PhraseText t = new PhraseText();
                // The blur radius stays at its default here; ApplyTextStyle sets it for each copy
                // from HaloLayers and the text size.
                t.Effect = new BlurEffect { KernelType = KernelType.Gaussian };
                _halo.Children.Add(t);
            }
            _textStack = new Grid();
            // Halo and soft backing are siblings of the text, stacked beneath it.
            _textStack.Children.Add(_soft);
            _textStack.Children.Add(_halo);
            _textStack.Children.Add(_text);
            // For example, a 1920-wide window wraps at 1760, and a 300-wide one at the 200 floor.
            // ApplyPosition resets this for each item.
            _textStack.MaxWidth = Math.Max(200, Width - 160);   // wrap wide phrases; centre via stack
            _textStack.IsHitTestVisible = false;                // never intercepts the desktop

            _image = new System.Windows.Controls.Image();
            _image.Stretch = System.Windows.Media.Stretch.Uniform;
            // Centred media is capped at 60% of the window; a corner placement lowers this to 42%.
            _image.MaxWidth = Width * 0.6;
            _image.MaxHeight = Height * 0.6;
            _image.Visibility = Visibility.Collapsed;
            _image.IsHitTestVisible = false;
            _video = new MediaElement();
            // Manual loading means the clip plays only on explicit Play, Pause and Stop calls;
            // Close on unload releases the media.
            _video.LoadedBehavior = MediaState.Manual;
            _video.UnloadedBehavior = MediaState.Close;
            _video.Stretch = System.Windows.Media.Stretch.Uniform;
            _video.MaxWidth = Width * 0.6;
            _video.MaxHeight = Height * 0.6;
            _video.Visibility = Visibility.Collapsed;
            _video.IsHitTestVisible = false;
            // Opening the clip, not ShowNext, is what arms a video's reveal.
            _video.MediaOpened += OnVideoOpened;
            // A clip that fails to play is dropped and hidden, and the next item is scheduled from
            // now with the minimum shown time.
            _video.MediaFailed += (s, e) => { StopVideo(); HideNow(); ScheduleNext(0); };
            Grid content = new Grid();
            content.Children.Add(_textStack);
            content.Children.Add(_image);
            content.Children.Add(_video);
            _box = new Border();
            _box.Child = content;
            _box.HorizontalAlignment = HorizontalAlignment.Center;
            _box.VerticalAlignment = VerticalAlignment.Center;
            // Stays invisible until the first reveal raises the opacity.
            _box.Opacity = 0;
            _box.IsHitTestVisible = false;
            _box.RenderTransform = tg;
            // A centre origin makes zooms grow and shrink about the middle of the content.
            _box.RenderTransformOrigin = new Point(0.5, 0.5);

            Grid root = new Grid();
            root.Children.Add(_box);
            Content = root;
            // Set on the window, so every text element below inherits it.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

            _timer = new DispatcherTimer(DispatcherPriority.Normal);
            // The tick does not prepare anything itself. It raises _prepareDue and hooks frames,
            // so that ShowNext runs inside OnFrame, where the half-frame check against _nextAt
            // applies.
            _timer.Tick += (s, e) => { _timer.Stop(); _prepareDue = true; HookFrames(); };
            // CompositionTarget.Rendering is a static event, so a handler left hooked would keep
            // this window reachable after close; the other timers stop too, so none re-hooks it.
            Closed += (s, e) => { _timer.Stop(); _topGuard.Stop(); _liveEnd.Stop(); StopVideo(); CancelPending(); };

            // _videoStop ends a clip when its reveal is over, _videoWait gives up on a clip that
            // does not open within four seconds, and _topGuard re-asserts topmost every two
            // seconds while something is showing.
            _videoStop = new DispatcherTimer();
            _videoStop.Tick += (s, e) => StopVideo();
            _videoWait = new DispatcherTimer();
            _videoWait.Interval = TimeSpan.FromSeconds(4);
            // Gives up on a clip that has not opened, hides it and schedules the next item from
            // now.
            _videoWait.Tick += (s, e) => { StopVideo(); HideNow(); ScheduleNext(0); };
            _topGuard = new DispatcherTimer();
            _topGuard.Interval = TimeSpan.FromSeconds(2);
            // Re-raises the window only while something is visible, because other topmost windows
            // can come above it.
            _topGuard.Tick += (s, e) => { if (_box.Opacity > 0.01) EnsureTopmost(); };
            _liveEnd = new DispatcherTimer();
            // Used as a one-shot, like _timer; the Interval is set by ShowLive each time.
            _liveEnd.Tick += (s, e) => { _liveEnd.Stop(); EndLive(); };
            SourceInitialized += OnSourceInitialized;
        }

        /// <summary>
        /// Zero until SourceInitialized; EnsureTopmost fetches it lazily when it is called earlier.
        /// </summary>
        private IntPtr _hwnd;
        private bool _videoDue;     // a video reveal is pending
        /// <summary>
        /// Opacity and length stored by OnVideoOpened for a clip that opened before its turn;
        /// OnFrame passes them to StartVideo.
        /// </summary>
        private double _videoB;
        private double _videoDur;   // animation length: the clip, capped at five seconds
        private readonly DispatcherTimer _liveEnd;  // a live phrase's holding tail
        private bool _live;         // true while a live phrase owns the overlay
        public bool InLive { get { return _live; } }

        /// <summary>
        /// The styles are ORed in, so bits already present stay. TRANSPARENT lets mouse input fall
        /// through, NOACTIVATE stops clicks from giving it focus, and TOOLWINDOW keeps it out of
        /// Alt+Tab; LAYERED goes with the transparent window.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e)
        {
            _hwnd = new WindowInteropHelper(this).Handle;
            long ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE).ToInt64();
            ex |= Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED | Native.WS_EX_NOACTIVATE
                | Native.WS_EX_TOOLWINDOW;
            Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, new IntPtr(ex));
            // Raises the window once the handle exists, before anything is shown.
            EnsureTopmost();
        }

        // ---- Topmost hold ------------------------------------------------------------------

        private void EnsureTopmost()
        {
            try
            {
                // When called before the handle exists, it tries again and returns quietly if
                // there is still none.
                if (_hwnd == IntPtr.Zero) _hwnd = new WindowInteropHelper(this).Handle;
                if (_hwnd == IntPtr.Zero) return;
                // NOSIZE and NOMOVE keep the geometry, and NOACTIVATE keeps focus where it is;
                // only the z-order changes.
                Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0,
                    Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
            }
            catch (Exception) { }
        }

        /// <summary>Adopt new settings, restarting the rotation if asked.</summary>
        public void Apply(Settings cfg, bool restart)
        {
            // Without restart, the new settings take effect at the next ShowNext or ScheduleNext,
            // since both read _cfg each time.
            _cfg = cfg;
            if (restart) Restart();
        }

        public void Restart()
        {
            // While a live phrase shows, a restart is ignored; EndLive later resumes the rotation
            // with whatever _cfg is current.
            if (_live) return;          // a live phrase owns the overlay
            _timer.Stop();
            _topGuard.Stop();
            StopVideo();
            HideNow();
            // Clears any armed reveal, pulse or clip so that a stale one cannot fire after the
            // restart.
            CancelPending();
            // When not running or not acknowledged, everything stays hidden with no timers armed.
            if (!_cfg.running || !_cfg.healthAck) return;
            // Start the topmost guard before the first item is shown.
            _topGuard.Start();
            // Makes the first item due at once, so its reveal starts on the first frame after
            // ShowNext arms it.
            _nextAt = Now();
            ShowNext();
        }

        // ---- Frame-synchronous driver -------------------------------------------------------

        private void HookFrames()
        {
            // The frame interval is measured afresh from the first callback after hooking.
            if (_framesHooked) return;
            _framesHooked = true;
            // -1 makes the first callback set a baseline without measuring an interval across the
            // idle gap.
            _lastFrameAt = -1;
            CompositionTarget.Rendering += OnFrame;
        }

        /// <summary>Drop the Rendering subscription. All callers run on the overlay's dispatcher
        /// thread, which is where Rendering is raised.</summary>
        private void UnhookFrames()
        {
            if (!_framesHooked) return;
            _framesHooked = false;
            CompositionTarget.Rendering -= OnFrame;
        }

        private void CancelPending()
        {
            // Does not stop _timer, so callers that must halt the rotation stop it themselves, as
            // Restart does.
            _prepareDue = false;
            _revealDue = false;
            _pulseOn = false;
            _pulsePending = false;
            _videoDue = false;
            UnhookFrames();
        }

        private void OnFrame(object sender, EventArgs e)
        {
            // The same Stopwatch clock that _nextAt and _shownAt use, in ms.
            double now = Now();

            // Smooth the measured frame interval, ignoring outliers.
            if (_lastFrameAt >= 0)
            {
                double dt = now - _lastFrameAt;
                // An exponential average, where outliers such as a 100 ms stall are ignored. From
                // 16.7 ms, a 33 ms frame moves it to 16.7×0.9+3.3 ≈ 18.3.
                if (dt > 4 && dt < 40) _frameMs = _frameMs * 0.9 + dt * 0.1;
            }
            _lastFrameAt = now;
            // At 60 Hz this is about 8.3 ms. Using it lets a step whose due instant falls before
            // the coming vsync count as due now, not a frame late.
            double half = _frameMs / 2;     // instants derived from "now" commit to the coming vsync

            // Tells Animate it runs inside a frame, so a new pulse starts at once instead of
            // waiting a frame.
            _inFrame = true;
            try
            {
                // A pulse armed outside a frame starts its clock here, at the first frame after
                // the arming.
                if (_pulsePending)
                {
                    // First frame of a pending pulse: its clock starts now.
                    _pulsePending = false;
                    _pulseOn = true;
                    _pulseAt = now;
                    PulseFrame(now, half);
                }
                else if (_pulseOn)
                {
                    // The pulse ends once less than half a frame remains, and the opacity drops
                    // straight to 0.
                    if (now >= _pulseAt + _pulseLen - half) { _pulseOn = false; _box.Opacity = 0; }
                    else PulseFrame(now, half);
                }

                // Prepares the next item as soon as nothing is visible. Otherwise it waits until
                // within half a frame of _nextAt, so the current item is not cut short by _timer's
                // LeadMs head start.
                if (_prepareDue && (_box.Opacity <= 0.01 || now >= _nextAt - half))
                {
                    _prepareDue = false;
                    // ShowNext can raise _revealDue, which the block below may act on within this
                    // same callback.
                    ShowNext();
                }

                // The reveal uses the exact due instant, not the half-frame lead.
                if (_revealDue && now >= _nextAt)
                {
                    _revealDue = false;
                    // The frame time becomes the reveal start, so ScheduleNext measures the next
                    // slot from it.
                    _shownAt = now;
                    // Inside a frame, so a short reveal starts its pulse at once.
                    Animate(_revealB, _revealDur);
                    // The next item is prepared LeadMs before its due instant.
                    ScheduleNext(_revealDur);
                }

                // A clip that opened early has waited paused on its first frame until now.
                if (_videoDue && now >= _nextAt)
                {
                    _videoDue = false;
                    // Playback starts with the frame that reveals it.
                    try { _video.Position = TimeSpan.Zero; _video.Play(); } catch (Exception) { }
                    // StartVideo sets _shownAt and schedules the following item.
                    StartVideo(_videoB, _videoDur);
                }
            }
            finally { _inFrame = false; }

            // Checked after the handlers, because Animate or ShowNext may have armed new work
            // during this frame.
            if (!_pulseOn && !_pulsePending && !_prepareDue && !_revealDue && !_videoDue)
                UnhookFrames();     // nothing pending: sleep until the next hand-off
        }

        /// <summary>
        /// One frame of a short reveal (under 300 ms), computed from the clock rather than run
        /// as a storyboard.
        /// </summary>
        private void PulseFrame(double now, double half)
        {
            // The fraction of the pulse done, with the half-frame lead, clamped to 0..1; Max(1, …)
            // guards a zero length. For a 200 ms pulse at 100 ms with half 8.3, p = 108.3/200 ≈
            // 0.54.
            double p = Math.Max(0, Math.Min(1, (now - _pulseAt + half) / Math.Max(1, _pulseLen)));
            double b = _pulseTarget;
            string m = _pulseMotion;
            // Zoom and pan rise to b by 20%, hold until 80% and fall to 0. Bounce uses 18% and
            // 85%. Flash or any other name holds at b, and the pulse's end sets 0.
            if (m == "Zoom In" || m == "Zoom Out" || m == "Pan Left" || m == "Pan Right")
                _box.Opacity = Seg(p, 0, 0, 0.2, b, 0.8, b, 1, 0);
            else if (m == "Bounce")
                _box.Opacity = Seg(p, 0, 0, 0.18, b, 0.85, b, 1, 0);
            else
                _box.Opacity = b;

            if (m == "Zoom In")
            {
                // Zoom In grows from 0.72 to 1.14 over the pulse; Zoom Out, below, shrinks from
                // 1.3 to 0.92.
                double s = Seg(p, 0, 0.72, 1, 1.14);
                _scale.ScaleX = s; _scale.ScaleY = s;
            }
            else if (m == "Zoom Out")
            {
                double s = Seg(p, 0, 1.3, 1, 0.92);
                _scale.ScaleX = s; _scale.ScaleY = s;
            }
            else if (m == "Pan Left") _trans.X = Seg(p, 0, 90, 1, -90);
            else if (m == "Pan Right") _trans.X = Seg(p, 0, -90, 1, 90);
            else if (m == "Bounce") _trans.Y = Seg(p, 0, -46, 0.18, 0, 0.32, -22, 0.46, 0, 0.58, -9, 0.68, 0, 1, 0);
        }

        /// <summary>Eased value at fraction p over (fraction, value) pairs, each segment eased.</summary>
        private static double Seg(double p, params double[] kv)
        {
            // kv holds alternating fraction and value, with the fractions ascending. Before the
            // first fraction it returns the first value, and past the last fraction it returns the
            // final value.
            if (p <= kv[0]) return kv[1];
            for (int i = 2; i + 1 < kv.Length; i += 2)
            {
                if (p <= kv[i])
                {
                    // f is the position within the segment. For p 0.5 between fractions 0.2 and
                    // 0.8, f = 0.3/0.6 = 0.5. Max(1e-9, …) guards two equal fractions.
                    double f = (p - kv[i - 2]) / Math.Max(1e-9, kv[i] - kv[i - 2]);
                    return kv[i - 1] + (kv[i + 1] - kv[i - 1]) * Ease(f);
                }
            }
            return kv[kv.Length - 1];
        }

        /// <summary>
        /// The "0.25,0.1,0.25,1" spline: Newton steps find the curve parameter for x, then the
        /// eased value is read from it.
        /// </summary>
        private static double Ease(double x)
        {
            // Starts from u = x, takes at most eight Newton steps, clamps each one to 0..1, and
            // stops early when the slope is nearly flat. Ease(0) gives 0 and Ease(1) gives 1.
            double u = x;
            for (int i = 0; i < 8; i++)
            {
                double t = 1 - u;
                // The curve's x at parameter u, minus the target x; Newton drives this toward
                // zero.
                double fx = 3 * t * t * u * 0.25 + 3 * t * u * u * 0.25 + u * u * u - x;
                double dx = 3 * t * t * 0.25 + 6 * t * u * 0.0 + 3 * u * u * 0.75;
                if (Math.Abs(dx) < 1e-6) break;
                u = Math.Max(0, Math.Min(1, u - fx / dx));
            }
            double s = 1 - u;
            // The eased output is the curve's y at u, with control y values of 0.1 and 1.
            return 3 * s * s * u * 0.1 + 3 * s * u * u * 1 + u * u * u;
        }

        /// <summary>
        /// ResolveColor returns only Ink or Cream, so equality tests against Cream choose the
        /// contrasting backing colour.
        /// </summary>
        private static readonly Color Ink = Color.FromRgb(0x14, 0x14, 0x14);
        private static readonly Color Cream = BrandColors.WarmPaper;
        /// <summary>
        /// Static, so every overlay window shares one clock; Now is ms since the type was first
        /// used.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double Now() => Clock.Elapsed.TotalMilliseconds;

        // Blur radius (per unit of text size) and opacity of each halo copy.
        private static readonly double[][] HaloLayers = new double[][]
        {
            new double[] { 0.0375, 1 }, new double[] { 0.075, 1 }, new double[] { 0.135, 1 },
            new double[] { 0.21, 1 }, new double[] { 0.33, 0.85 }, new double[] { 0.51, 0.55 }
        };

        /// <summary>Arm the next item: it is due after this one's reveal plus the pause.</summary>
        private void ScheduleNext(double shownSec)
        {
            // Re-arming replaces any pending tick, so only the newest schedule counts.
            _timer.Stop();
            // Stopped or unacknowledged: nothing more is armed.
            if (!_cfg.running || !_cfg.healthAck) { CancelPending(); return; }
            // A shown length of 0 still counts as 0.05 s.
            double shown = Math.Max(0.05, shownSec);
            // A NaN frequency means a 6 s pause.
            double pause = double.IsNaN(_cfg.frequency) ? 6 : Math.Max(MinPause, _cfg.frequency);
            // Measures from the reveal start only when given a positive length and a reveal has
            // happened, otherwise from now. A reveal at 10 000 ms with 1.2 s shown and a 6 s pause
            // is due at 17 200 ms.
            double from = shownSec > 0 && _shownAt >= 0 ? _shownAt : Now();
            _nextAt = from + (shown + pause) * 1000;
            // The timer fires LeadMs before the due instant, with at least 1 ms so that a late
            // schedule still ticks.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(1, _nextAt - LeadMs - Now()));
            _timer.Start();
        }

        private void StopVideo()
        {
            // Clearing _videoDue stops a clip that opened early from starting later; a null Source
            // releases the file.
            _videoStop.Stop();
            _videoWait.Stop();
            _videoDue = false;
            try { _video.Stop(); _video.Source = null; } catch (Exception) { }
            _video.Visibility = Visibility.Collapsed;
        }

        // ---- Video cue ---------------------------------------------------------------------

        private void OnVideoOpened(object sender, RoutedEventArgs e)
        {
            _videoWait.Stop();
            // An unknown clip length counts as five seconds.
            double dur = _video.NaturalDuration.HasTimeSpan ? _video.NaturalDuration.TimeSpan.TotalSeconds : 5;
            // Content longer than five seconds fades at five; shorter content ends when it's over.
            double clipSec = Math.Max(0.5, Math.Min(5, dur));
            double opacity = Math.Max(0, Math.Min(1, _cfg.photoOpacity / 100.0)); // a cue at 0% shows nothing
            if (opacity <= 0) { StopVideo(); HideNow(); ScheduleNext(0); return; }

            // The clip opened before its turn.
            if (Now() < _nextAt)
            {
                // Opened before its turn: hold the first frame and let the frame clock start it.
                try { _video.Pause(); } catch (Exception) { }
                _videoB = opacity; _videoDur = clipSec;
                _videoDue = true;
                HookFrames();
                return;
            }

            // Already due or late: the reveal starts now.
            StartVideo(opacity, clipSec);
        }

        private void StartVideo(double b, double dur)
        {
            // A clip picks its placement at reveal time, not when ShowNext prepares it.
            ApplyPosition();
            EnsureTopmost();            // raise before revealing, as ShowNext does for phrases and photos
            Animate(b, dur);
            // _videoStop calls StopVideo when the reveal ends, and StopVideo stops _videoStop too,
            // so it fires once.
            _videoStop.Interval = TimeSpan.FromSeconds(dur);
            _videoStop.Start();
            // Set after Animate so the next item is measured from this reveal.
            _shownAt = Now();
            ScheduleNext(dur);
        }

        // ---- LIVE (lyric phrase) -----------------------------------------------------------
        //
        // A live phrase interrupts the rotation: it is shown with the flash settings (or simply
        // held when flash is off), held for its tail, then the rotation resumes.

        public void ShowLive(Settings cfg, string phrase, bool flash)
        {
            // A live phrase needs settings, health acknowledgement and text, but not the running
            // flag.
            if (cfg == null || !cfg.healthAck || string.IsNullOrEmpty(phrase)) return;
            _cfg = cfg;
            // Restart does nothing until EndLive clears this.
            _live = true;
            _timer.Stop();
            // A second live phrase restarts the tail, extending the hold.
            _liveEnd.Stop();
            CancelPending();
            StopVideo();            // a live phrase replaces any clip
            SetPhrase(phrase);
            _textStack.Visibility = Visibility.Visible;
            _image.Visibility = Visibility.Collapsed;
            ApplyTextStyle();
            // Live placement reuses the last corner instead of drawing a new one.
            ApplyPosition(live: true);
            EnsureTopmost();

            // Any positive opacity setting gives full box opacity; the setting itself goes into
            // the ink's alpha in ApplyTextStyle.
            double b = _cfg.opacity > 0 ? 1 : 0;
            const double hold = LiveHoldSeconds;
            if (flash)
            {
                // The reveal is the flash length, fitted to the phrase when "fit letters" is on.
                double dur = _cfg.flashFit ? FitSeconds(phrase, _cfg.flashWord)
                                           : Math.Max(0.008, _cfg.flashLen);
                Animate(b, dur);
                // For example, a 0.2 s flash holds for max(3, 0.8) = 3 s, and a 5 s flash for 5.6
                // s.
                _liveEnd.Interval = TimeSpan.FromSeconds(Math.Max(hold, dur + 0.6));
            }
            else
            {
                // Flash off: the phrase is simply held.
                _box.BeginAnimation(OpacityProperty, null);
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                _trans.BeginAnimation(TranslateTransform.XProperty, null);
                _trans.BeginAnimation(TranslateTransform.YProperty, null);
                _scale.ScaleX = 1; _scale.ScaleY = 1; _trans.X = 0; _trans.Y = 0;
                _box.Opacity = b;
                _liveEnd.Interval = TimeSpan.FromSeconds(hold);
            }
            _liveEnd.Start();
        }

        private void EndLive()
        {
            _live = false;
            // Fades out over 0.45 s from wherever the opacity stands; an invisible box skips the
            // fade.
            if (_box.Opacity > 0.01)
            {
                DoubleAnimation retire = new DoubleAnimation(_box.Opacity, 0, new Duration(TimeSpan.FromSeconds(0.45)));
                retire.FillBehavior = FillBehavior.HoldEnd;
                _box.BeginAnimation(OpacityProperty, retire);
            }
            _shownAt = Now();
            // The next item is due at now + (0.45 + pause) s, with the fade counted as shown time.
            ScheduleNext(0.45);     // the rotation resumes after its usual pause
        }

        // ---- Rotation ----------------------------------------------------------------------

        private void HideNow()
        {
            // Removing the animations first matters: HoldEnd animations would otherwise keep
            // overriding the local values set below.
            _box.BeginAnimation(OpacityProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _trans.BeginAnimation(TranslateTransform.XProperty, null);
            _trans.BeginAnimation(TranslateTransform.YProperty, null);
            _box.Opacity = 0;
            // Also cancels a running or pending pulse, which would otherwise keep writing the
            // opacity.
            _pulseOn = false;
            _pulsePending = false;
            _scale.ScaleX = 1; _scale.ScaleY = 1; _trans.X = 0; _trans.Y = 0;
        }

        /// <summary>Valid photo paths: on the menu, not toggled off, and still on disk.</summary>
        private List<string> ValidPhotos()
        {
            List<string> good = new List<string>();
            // Without Plus, or without a photo list, no own photos are used.
            if (!_cfg.IsPlus || _cfg.photos == null) return good;  // own photos are a Plus feature
            foreach (string dp in _cfg.photos)
            {
                if (_cfg.photosOff != null && _cfg.photosOff.Contains(dp)) continue;
                // Paths that are empty, missing, or whose existence check throws are skipped.
                try { if (!string.IsNullOrEmpty(dp) && File.Exists(dp)) good.Add(dp); } catch (Exception) { }
            }
            return good;
        }

        /// <summary>Valid video paths — same checks as photos, Plus only.</summary>
        private List<string> ValidVideos()
        {
            List<string> good = new List<string>();
            // videoRotOff removes every clip from the rotation.
            if (!_cfg.IsPlus || _cfg.videoRotOff || _cfg.videos == null) return good;
            foreach (string vp in _cfg.videos)
            {
                // Off for the whole show, so off here too.
                if (_cfg.videosOff != null && _cfg.videosOff.Contains(vp)) continue;
                try { if (!string.IsNullOrEmpty(vp) && File.Exists(vp)) good.Add(vp); } catch (Exception) { }
            }
            return good;
        }

        /// <summary>
        /// Prepare the next item in the rotation and arm its reveal for _nextAt. Videos are armed
        /// from MediaOpened once they have decoded.
        /// </summary>
        private void ShowNext()
        {
            // A null source counts as "both", and so does any value other than "photos", "phrases"
            // or "none".
            string src = _cfg.source == null ? "both" : _cfg.source;
            bool sanctPhotos = InSanctuary && _cfg.sanctNoPhotos;
            bool sanctPhrases = InSanctuary && _cfg.sanctNoPhrases;
            bool sanctVideos = InSanctuary && _cfg.sanctNoVideos;
            bool allowPhrases = (src != "photos") && (src != "none") && !sanctPhrases;
            bool allowPhotos = (src != "phrases") && (src != "none") && !sanctPhotos;
            List<string> phrases = allowPhrases ? _cfg.ActivePhrases : new List<string>();
            List<string> photos = allowPhotos ? ValidPhotos() : new List<string>();
            // Selected pack images are added to the own photos, with no Plus check here.
            if (allowPhotos) photos.AddRange(PackStore.GetSelectedImagePaths(_cfg));
            // Videos follow only the sanctuary switch, not the source setting.
            List<string> vids = sanctVideos ? new List<string>() : ValidVideos();
            // Not running: hides with nothing scheduled, so the rotation stops.
            if (!_cfg.running || !_cfg.healthAck) { HideNow(); return; }
            // With nothing to show, it checks again one pause from now.
            if (phrases.Count + photos.Count + vids.Count == 0) { HideNow(); ScheduleNext(0); return; }

            // Mix rotation: a weighted round in the order phrases, photos, videos - each kind
            // runs its ratio of consecutive steps.
            var w = new List<KeyValuePair<char, int>>();
            // Each ratio is clamped to 1-5, and kinds with no items are left out of the round.
            if (phrases.Count > 0) w.Add(new KeyValuePair<char, int>('p', Math.Max(1, Math.Min(5, _cfg.ratioPhrases))));
            if (photos.Count > 0) w.Add(new KeyValuePair<char, int>('f', Math.Max(1, Math.Min(5, _cfg.ratioPhotos))));
            if (vids.Count > 0) w.Add(new KeyValuePair<char, int>('v', Math.Max(1, Math.Min(5, _cfg.ratioVideos))));
            int total = 0;
            foreach (var e in w) total += e.Value;
            // A change in the lists or ratios can shrink the total, so an out-of-range position
            // restarts the round.
            if (_rotPos < 0 || _rotPos >= total) _rotPos = 0;
            char kind = w[0].Key;
            {
                // With ratios 2, 1 and 1 the total is 4: positions 0-1 pick a phrase, 2 a photo
                // and 3 a video, then the round wraps.
                int rem = _rotPos;
                foreach (var e in w)
                {
                    if (rem < e.Value) { kind = e.Key; break; }
                    rem -= e.Value;
                }
                _rotPos = (_rotPos + 1) % total;
            }

            // Video when it's this step's turn.
            if (kind == 'v')
            {
                // The reveal is armed later by OnVideoOpened; _videoWait drops the clip if it has
                // not opened in four seconds.
                _videoIdx = NextIndex(_videoIdx, vids.Count);
                StopVideo(); HideNow();
                _textStack.Visibility = Visibility.Collapsed; _image.Visibility = Visibility.Collapsed;
                // Gives the clip an 18-unit card padding when the card backing is chosen.
                ApplyPlate(18);
                string vpath = vids[_videoIdx];

                // Muted when the settings or the clip say so, when a volume is zero, or when
                // another overlay plays the clip sound.
                int videoVol = _cfg.videoVolume.HasValue ? _cfg.videoVolume.Value : 100;
                int clipVol;
                if (_cfg.videoClipVolume == null || !_cfg.videoClipVolume.TryGetValue(vpath, out clipVol))
                    clipVol = 100;  // default
                bool clipMuted = _cfg.videoClipMuted != null && _cfg.videoClipMuted.Contains(vpath);
                _video.IsMuted = _cfg.videoMuted || clipMuted || (!PlaysSound) || videoVol <= 0 || clipVol <= 0;
                // The two percentages multiply, so 80 and 50 give 0.4, clamped to 0..1.
                _video.Volume = Math.Max(0, Math.Min(1, (videoVol / 100.0) * (clipVol / 100.0)));

                _video.Visibility = Visibility.Visible;
                _video.Source = new Uri(vpath);
                // Starts opening and decoding now; OnVideoOpened pauses the clip if it opens
                // before its turn.
                _video.Play();
                _videoWait.Start();
                return;
            }

            StopVideo();
            // Any flash length below 0.008 s is raised to 0.008.
            double dur = Math.Max(0.008, _cfg.flashLen); // the fixed flash length, in seconds
            double b;
            if (kind == 'p')
            {
                _phraseIdx = NextIndex(_phraseIdx, phrases.Count);
                SetPhrase(phrases[_phraseIdx]);
                // "Fit letters" replaces the fixed flash length with one fitted to the phrase.
                if (_cfg.flashFit) dur = FitSeconds(phrases[_phraseIdx], _cfg.flashWord);
                _textStack.Visibility = Visibility.Visible; _image.Visibility = Visibility.Collapsed;
                ApplyTextStyle();
                // Any positive phrase opacity gives full box opacity; ApplyTextStyle puts the
                // actual percentage into the ink's alpha.
                b = _cfg.opacity > 0 ? 1 : 0;
            }
            else
            {
                _photoIdx = NextIndex(_photoIdx, photos.Count);
                BitmapImage img = LoadPhoto(photos[_photoIdx]);
                // A photo that cannot load is skipped, and the next item is scheduled from now.
                if (img == null) { HideNow(); ScheduleNext(0); return; }
                _image.Source = img;
                _image.Visibility = Visibility.Visible; _textStack.Visibility = Visibility.Collapsed;
                ApplyPlate(18);
                b = Math.Max(0, Math.Min(1, _cfg.photoOpacity / 100.0)); // a photo's opacity is its own setting, separate from phrase opacity
                if (_cfg.flashFit) dur = WordSeconds(_cfg.flashWord);   // a picture has no text to fit
            }
            // Zero opacity would show nothing, so the item is skipped.
            if (b <= 0) { HideNow(); ScheduleNext(0); return; }
            ApplyPosition();
            EnsureTopmost();        // the overlay must sit above other windows before it's seen
            // The reveal waits for OnFrame to reach _nextAt.
            _revealB = b;
            _revealDur = dur;
            _revealDue = true;
            HookFrames();
        }

        /// <summary>
        /// Example: "hello world" at 0.25 s counts 5 letters → 1 unit plus 5 letters → 1 unit, 2
        /// units in all, giving 0.5 s. A word of four kanji alone counts 3 units, giving 0.75 s.
        /// </summary>
        public static double FitSeconds(string phrase, double perWord)
        {
            // Each kana or kanji counts 0.75 units; a word's other letters and digits count one
            // unit per eight, at least one. The total times the per-unit time, rounded to a
            // tenth, is kept within 0.1-5 s.
            double wordSec = WordSeconds(perWord);
            double units = 0;
            // Split with null separators splits on whitespace, and empty runs are dropped. A null
            // or blank phrase gives 0 units, which the floor raises to 0.1 s.
            foreach (string w in (phrase ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                int kanji = 0, letters = 0;
                foreach (char c in w)
                {
                    // The three ranges tested are the kana block and two CJK ideograph blocks;
                    // other punctuation counts nothing.
                    if ((c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u4DBF') || (c >= '\u4E00' && c <= '\u9FFF')) kanji++;
                    else if (char.IsLetterOrDigit(c)) letters++;
                }
                units += kanji * 0.75;
                // A 20-letter word counts 2.5 units; a 3-letter word still counts 1.
                if (letters > 0) units += Math.Max(1, letters / 8.0);
            }
            // Rounds half up to a tenth: 0.25 × 2.5 = 0.625 → 6.25 + 0.5 → floor 6 → 0.6 s.
            double fit = Math.Floor(wordSec * units * 10 + 0.5) / 10; // round to the tenth
            return Math.Max(0.1, Math.Min(5.0, fit));
        }

        /// <summary>Per-kanji-equivalent reveal time from the per-word control: 0.1-0.5 s each.</summary>
        public static double WordSeconds(double perWord)
        {
            // Non-positive or NaN falls back to 0.25 s.
            if (!(perWord > 0)) return 0.25;
            // For example, 1.0 becomes 0.5 and 0.05 becomes 0.1.
            return Math.Max(0.1, Math.Min(0.5, perWord));
        }

        private int NextIndex(int current, int count)
        {
            // With a single item the index is always 0; callers pass a count of at least 1.
            if (count <= 1) return 0;
            if (_cfg.order == "random")
            {
                if (current < 0 || current >= count) return _rng.Next(count);
                // Draws from the others and then steps past current: with 4 items and current 2,
                // the draws 0, 1 and 2 map to 0, 1 and 3.
                int pick = _rng.Next(count - 1);
                return pick < current ? pick : pick + 1;   // uniform over the others, never repeats
            }
            // Sequential order advances and wraps to 0 after the last item.
            if (current >= 0 && current < count - 1) return current + 1;
            return 0;
        }

        /// <summary>
        /// The four quadrants. A quadrant shifts the centre of the content by a quarter of the
        /// window's width and height towards that corner.
        /// </summary>
        private static readonly string[] Quads = new[] { "tl", "tr", "br", "bl" };

        private void ApplyPosition(bool live = false)
        {
            // A null mode, and any mode not handled below, leave quad null and centre the content.
            string mode = _cfg.posMode == null ? "center" : _cfg.posMode;
            string quad = null;
            // A null posFixed centres. Any other value that is not "tr", "bl" or "br" falls
            // through the tests below to the top-left offsets.
            if (mode == "fixed") quad = _cfg.posFixed;
            else if (live && (mode == "cycle" || mode == "random"))
                quad = Quads[Math.Max(0, _lastQuad) % 4];   // LIVE keeps the last spot
            else if (mode == "cycle") { _lastQuad = _quadIdx % 4; quad = Quads[_lastQuad]; _quadIdx++; }
            else if (mode == "random")
            {
                int i = _rng.Next(4);
                // On a repeat draw the next corner is taken instead: if the last was 2 and 2 is
                // drawn, 3 is used.
                if (i == _lastQuad) i = (i + 1) % 4;       // never the same corner twice
                _lastQuad = i;
                quad = Quads[i];
            }
            if (quad == null)
            {
                _posTrans.X = 0; _posTrans.Y = 0;
                _textStack.MaxWidth = Math.Max(200, Width - 160);
                _image.MaxWidth = Width * 0.6; _image.MaxHeight = Height * 0.6;
                _video.MaxWidth = Width * 0.6; _video.MaxHeight = Height * 0.6;
                return;
            }
            // A 1920×1080 window shifts the content by ±480 and ±270.
            double qx = Width / 4.0, qy = Height / 4.0;
            _posTrans.X = (quad == "tr" || quad == "br") ? qx : -qx;
            _posTrans.Y = (quad == "bl" || quad == "br") ? qy : -qy;
            // At 1920 wide a corner phrase wraps at 840.
            _textStack.MaxWidth = Math.Max(160, Width / 2.0 - 120);  // a corner has half the width to wrap in
            _image.MaxWidth = Width * 0.42; _image.MaxHeight = Height * 0.42;   // real shrink, not a scale
            _video.MaxWidth = Width * 0.42; _video.MaxHeight = Height * 0.42;
        }

        private BitmapImage LoadPhoto(string path)
        {
            BitmapImage cached;
            // A path cached as null returns null here too.
            if (_photoCache.TryGetValue(path, out cached)) return cached;
            try
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(path);
                // The decode is at most 1600 or the window's width; with only the width set, the
                // height keeps the aspect ratio.
                bi.DecodePixelWidth = (int)Math.Min(1600, Width);   // bounded decode, not whole-screen
                // OnLoad reads the whole file during EndInit, so the file is not held open.
                // Freezing makes the bitmap immutable and shareable from the cache.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                _photoCache[path] = bi;
                return bi;
            }
            catch (Exception) { _photoCache[path] = null; return null; }
        }

        // ---- Rendering ---------------------------------------------------------------------

        /// <summary>Set the phrase on the text and on every halo copy.</summary>
        private void SetPhrase(string phrase)
        {
            _text.Text = phrase;
            // Every halo copy must carry the same text so that its blur lines up under the ink.
            foreach (PhraseText t in _halo.Children) t.Text = phrase;
        }

        /// <summary>The legibility backing: none, card, soft or shadow.</summary>
        private string Backing()
        {
            string backing = _cfg.backing == null ? "none" : _cfg.backing;
            // "plate" is accepted as the card.
            if (backing == "plate") backing = "card"; // older name for the card
            // Unknown or empty values mean none.
            return (backing == "card" || backing == "soft" || backing == "shadow")
                ? backing : "none";
        }

        private double BackingStrength()
        {
            // The percentage becomes 0..1, so 150 gives 1 and negative values give 0.
            return Math.Max(0, Math.Min(1, _cfg.backingStrength / 100.0));
        }

        /// <summary>A copy of a colour at a new opacity.</summary>
        private static Color WithAlpha(Color c, double a)
        {
            // Example: alpha 0.5 gives 128, and values outside 0..1 are clamped first.
            return Color.FromArgb((byte)Math.Round(255 * Math.Max(0, Math.Min(1, a))), c.R, c.G, c.B);
        }

        private void ApplyTextStyle()
        {
            string font = _cfg.font;
            // Without Plus the font is always Bodoni Moda.
            if (!_cfg.IsPlus && font != "Bodoni Moda") font = "Bodoni Moda";
            // Text size is floored at 8.
            double size = Math.Max(8, _cfg.size);
            Color ink = ResolveColor();
            FontFamily family = FontResolver.Resolve(_fontDir, font);

            // The ink keeps its colour at the phrase opacity; the backings use the other colour.
            _text.SetLook(family, size, WithAlpha(ink, _cfg.opacity / 100.0), 0);

            // ---- The layer between the wallpaper and the text.
            //
            // None: nothing. Card: a plate behind the text (ApplyPlate).
            // Soft: a blurred fill in the contrasting colour behind the ink.
            // Shadow: blurred copies of the text in the contrasting colour.
            string behind = Backing();
            double bs = BackingStrength();
            // Uses the opposite of the two ink colours, so the backing contrasts with the ink.
            Color off = ink == Cream ? Ink : Cream;     // the legibility colour: dark behind light ink and vice versa
            bool soft = behind == "soft";
            bool halo = behind == "shadow";
            // Strength is scaled by 1.25 and WithAlpha clamps it, so strengths of 80% and above
            // give an opaque fill.
            double soft_opacity = bs * 1.25;

            if (soft)
            {
                _soft.Background = new SolidColorBrush(WithAlpha(off, soft_opacity));
                // Everything scales with size: at 40 the corner radius is 14, the margins are -16,
                // -6, -16 and -8, and the blur radius is 36.
                _soft.CornerRadius = new CornerRadius(0.35 * size);
                _soft.Margin = new Thickness(-0.4 * size, -0.15 * size, -0.4 * size, -0.2 * size);
                _soft.Effect = new BlurEffect { Radius = 0.9 * size, KernelType = KernelType.Gaussian };
                _soft.Visibility = Visibility.Visible;
            }
            else
            {
                _soft.Effect = null;
                _soft.Visibility = Visibility.Collapsed;
            }

            if (halo)
            {
                // At 50% strength the scale is 0.675, so the outermost copy has opacity 0.675 ×
                // 0.55 ≈ 0.37; strengths above about 74% reach 1.
                double scale = Math.Min(1, bs * 1.35);
                for (int i = 0; i < HaloLayers.Length; i++)
                {
                    PhraseText t = (PhraseText)_halo.Children[i];
                    t.SetLook(family, size, off, HaloSpread * size);
                    ((BlurEffect)t.Effect).Radius = Math.Max(0.5, HaloLayers[i][0] * size);
                    t.Opacity = scale * HaloLayers[i][1];
                }
                _halo.Visibility = Visibility.Visible;
            }
            else
            {
                _halo.Visibility = Visibility.Collapsed;
            }
            // Phrase padding is half the size horizontally and 0.3 of it vertically; it has an
            // effect only when the backing is "card".
            ApplyPlate(size * 0.5, size * 0.3);
        }

        private void ApplyPlate(double padX, double padY = -1)
        {
            // Photos and clips pass a single value, 18, for both sides.
            if (padY < 0) padY = padX;
            if (Backing() == "card")
            {
                // The backing strength scales both brushes.
                double bs = BackingStrength();

                // The card: a diagonal warm-paper gradient with a 1px rule.
                Brush fill, rule;
                // Calls ResolveColor again, so in wallpaper mode the plate follows the same probe
                // as the ink.
                if (ResolveColor() == Cream)
                {
                    // Light ink wants a dark plate or it vanishes.
                    fill = new SolidColorBrush(Ink);
                    rule = new SolidColorBrush(Color.FromArgb(110, BrandColors.WarmPaper.R, BrandColors.WarmPaper.G, BrandColors.WarmPaper.B));
                }
                else
                {
                    fill = new LinearGradientBrush(Color.FromRgb(0xF0, 0xEE, 0xE9), Color.FromRgb(0xDC, 0xD8, 0xD0), new Point(0.329, 0.03), new Point(0.671, 0.97));
                    rule = new SolidColorBrush(Ink);
                }
                // Opacity is set on the brushes, not on _box, so the card fades with the strength
                // while the content keeps its own opacity.
                fill.Opacity = bs;
                rule.Opacity = bs;
                _box.Background = fill;
                _box.BorderBrush = rule;
                _box.BorderThickness = new Thickness(1);
                // At size 40 the phrase padding is 44 horizontally and 28.8 vertically.
                _box.Padding = new Thickness(padX * 2.2, padY * 2.4, padX * 2.2, padY * 2.4);
            }
            else
            {
                // Any other backing removes the plate, border and padding entirely.
                _box.Background = null; _box.BorderBrush = null; _box.BorderThickness = new Thickness(0); _box.Padding = new Thickness(0);
            }
        }

        /// <summary>
        /// The colour the text is drawn in (Settings.TextColor): light or dark ink, or
        /// otherwise follow the wallpaper's brightness.
        /// </summary>
        private Color ResolveColor()
        {
            if (_cfg.textColor == "light") return Cream;
            if (_cfg.textColor == "dark") return Ink;
            // Dark wallpaper => light ink; otherwise dark ink.
            return WallpaperProbe.IsWallpaperDark() ? Cream : Ink;
        }

        /// <summary>
        /// A key-framed animation over (fraction, value) pairs, every segment eased with the
        /// 0.25,0.1,0.25,1 spline.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames Anim(double durSec, params double[] fracValuePairs)
        {
            // Keyframe fractions are multiplied by durSec, so every motion scales with the reveal
            // length.
            DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames();
            a.Duration = new Duration(TimeSpan.FromSeconds(durSec));
            a.FillBehavior = FillBehavior.HoldEnd;
            // The same curve as Ease, so frame-drawn pulses and storyboards ease alike.
            KeySpline ease = new KeySpline(0.25, 0.1, 0.25, 1);
            for (int i = 0; i + 1 < fracValuePairs.Length; i += 2)
            {
                KeyTime kt = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(durSec * fracValuePairs[i]));
                a.KeyFrames.Add(new SplineDoubleKeyFrame(fracValuePairs[i + 1], kt, ease));
            }
            return a;
        }

        /// <summary>
        /// Reveal the content at opacity b with the configured motion, over durSec (or the flash
        /// length). Reveals shorter than 300 ms are drawn frame by frame by PulseFrame; longer
        /// ones run as storyboards.
        /// </summary>
        private void Animate(double b, double durSec = -1)
        {
            // Each reveal starts from opacity 0 and identity transforms, with earlier animations
            // and pulses cleared.
            HideNow();
            // A non-positive durSec means the flash length, floored at 0.008 s.
            double dur = durSec > 0 ? durSec : Math.Max(0.008, _cfg.flashLen);
            string motion = _cfg.motion;
            // Without Plus every reveal uses Flash.
            if (!_cfg.IsPlus && motion != "Flash") motion = "Flash";

            // For example, a 0.2 s reveal becomes a 200 ms pulse drawn by PulseFrame.
            if (dur < 0.3)
            {
                _pulseLen = dur * 1000;
                _pulseTarget = b;
                _pulseMotion = motion;
                // Inside OnFrame the pulse starts on this frame; otherwise its clock starts on the
                // next one.
                if (_inFrame)
                {
                    _pulseOn = true;
                    _pulseAt = Now();
                    PulseFrame(_pulseAt, _frameMs / 2);
                }
                else _pulsePending = true;
                HookFrames();
                return;
            }

            // Flash, and any unrecognised motion, rises over the first 15% and falls over the last
            // 15%.
            DoubleAnimationUsingKeyFrames fade;
            if (motion == "Zoom In" || motion == "Zoom Out" || motion == "Pan Left" || motion == "Pan Right")
                fade = Anim(dur, 0, 0, 0.2, b, 0.8, b, 1, 0);
            else if (motion == "Bounce")
                fade = Anim(dur, 0, 0, 0.18, b, 0.85, b, 1, 0);
            else
                fade = Anim(dur, 0, 0, 0.15, b, 0.85, b, 1, 0);
            _box.BeginAnimation(OpacityProperty, fade);

            if (motion == "Zoom In")
            {
                DoubleAnimationUsingKeyFrames s = Anim(dur, 0, 0.72, 1, 1.14);
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
                // ScaleY gets a clone of the same keyframes, so both axes grow together.
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
            }
            else if (motion == "Zoom Out")
            {
                DoubleAnimationUsingKeyFrames s = Anim(dur, 0, 1.3, 1, 0.92);
                _scale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
                _scale.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
            }
            else if (motion == "Pan Left")
                _trans.BeginAnimation(TranslateTransform.XProperty, Anim(dur, 0, 90, 1, -90));
            else if (motion == "Pan Right")
                _trans.BeginAnimation(TranslateTransform.XProperty, Anim(dur, 0, -90, 1, 90));
            else if (motion == "Bounce")
                _trans.BeginAnimation(TranslateTransform.YProperty, Anim(dur, 0, -46, 0.18, 0, 0.32, -22, 0.46, 0, 0.58, -9, 0.68, 0, 1, 0));
        }
    }
}
