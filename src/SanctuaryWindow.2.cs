using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Zenvetor {
public class SanctuaryWindow : Window {
    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
    private const uint ES_CONTINUOUS = 0x80000000, ES_DISPLAY_REQUIRED = 0x00000002;
    private static readonly Brush Cream = new SolidColorBrush(Color.FromRgb(0xF4, 0xF1, 0xEA)), TrueBlack = new SolidColorBrush(Colors.Black);
    // The hint stays long enough to be read, then dissolves — and comes back ONLY on mouse
    // movement, so it behaves like the cursor it replaces.
    private const double HintHold = 4.5, HintFade = 1.8, RiseIn = 0.9;
    private readonly TextBlock _hint;
    private Point _lastPos; private bool _seenPointer;

    /// Mirror the stage's own legibility rule: dark text with nothing behind it renders on
    /// cream paper, not black.
    public static bool WantsLightStage(Settings cfg) {
        if (cfg == null) return false;
        string tc = cfg.textColor ?? "light", b = cfg.backing ?? "none";
        return tc == "dark" && b == "none";
    }

    public SanctuaryWindow(Settings cfg, string fontDir, Rect boundsDip) {
        // Dark text + no backing means the stage renders on CREAM — so the sanctuary matches.
        bool light = WantsLightStage(cfg);
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Topmost = false; // relies on activation instead
        Background = light ? Cream : TrueBlack;
        Left = boundsDip.X; Top = boundsDip.Y; Width = boundsDip.Width; Height = boundsDip.Height;
        Color markInk = Color.FromRgb(0x8A, 0x85, 0x7C);
        Color hintInk = light ? Color.FromRgb(0xA9, 0xA3, 0x98) : Color.FromRgb(0x63, 0x5E, 0x56);

        Grid root = new Grid();
        FontFamily bodoni = FontResolver.Resolve(fontDir, "Bodoni Moda"), cormorant = FontResolver.Resolve(fontDir, "Cormorant Garamond");
        TextBlock mark = new TextBlock {
            Text = "S O M O T E", FontFamily = bodoni, FontSize = 30, Foreground = new SolidColorBrush(markInk),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 40, 0, 0), Opacity = 0
        };
        _hint = new TextBlock {
            Text = "Click anywhere, or press Esc, to leave",
            FontFamily = cormorant, FontStyle = FontStyles.Italic, FontSize = 16,
            Foreground = new SolidColorBrush(hintInk),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 44), Opacity = 0
        };
        root.Children.Add(mark); root.Children.Add(_hint);
        Content = root;
        MouseDown += (s, e) => Close();   // any click leaves (the hint names it)
        KeyDown  += (s, e) => { if (e.Key == Key.Escape) Close(); };
        MouseMove += OnPointerMoved;            // the hint answers pointing — but only pointing
        Loaded += (s, e) => {
            Activate(); Focus();
            try { SetThreadExecutionState(ES_CONTINUOUS | ES_DISPLAY_REQUIRED); } catch (Exception) { } // AWAKE and VISIBLE: keeps the display on while this window is open. The flag dies with the process.
            DoubleAnimation da = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromSeconds(RiseIn)));  // the mark rises out of the dark
            mark.BeginAnimation(OpacityProperty, da);
            ShowHint(rise: true);
        };
        // Release the display hold on any path out of this window.
        Closed += (s, e) => { try { SetThreadExecutionState(ES_CONTINUOUS); } catch (Exception) { } };
    }

    private void ShowHint(bool rise) {
        // One keyframed fade: [rise] -> visible -> hold -> dissolve.
        double t = rise ? RiseIn : 0;
        DoubleAnimationUsingKeyFrames a = new DoubleAnimationUsingKeyFrames();
        a.FillBehavior = FillBehavior.HoldEnd;
        if (rise) a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t))));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t + HintHold))));
        a.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(t + HintHold + HintFade))));
        _hint.BeginAnimation(UIElement.OpacityProperty, a);
    }

    private void OnPointerMoved(object sender, MouseEventArgs e) {
        // First sample is the baseline, not a movement: the window springing open under a
        // resting cursor must NOT fire the hint.
        Point p; try { p = e.GetPosition(this); } catch (Exception) { return; }
        if (!_seenPointer) { _seenPointer = true; _lastPos = p; return; }
        if (Math.Abs(p.X - _lastPos.X) + Math.Abs(p.Y - _lastPos.Y) < 8) return; // absorb vibration-level jitter
        _lastPos = p;
        ShowHint(rise: false);
    }
}
}
