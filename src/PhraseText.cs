/*
 * A WPF element that lays out one phrase as centered, wrapped text. Setting Text or calling
 * SetLook invalidates both measure and render. MeasureOverride builds the FormattedText, caches it
 * and sizes the element to it, and OnRender draws the cached layout. Nothing is drawn until
 * SetLook has supplied a typeface.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Zenvetor
{
    /// <summary>
    /// Draws a phrase as centered, wrapped text in one brush, optionally
    /// widened by a round-joined outline of the same brush.
    /// </summary>
    sealed class PhraseText : FrameworkElement
    {
        private string _content = "";
        private double _size = 48;
        private Brush _fill = Brushes.Black;
        private Typeface _typeface;
        /// <summary>
        /// Built in MeasureOverride and read by OnRender, so rendering always uses the last
        /// measured layout.
        /// </summary>
        private FormattedText _layout;
        private Pen _spread;

        public string Text
        {
            get { return _content; }
            set
            {
                _content = value ?? "";
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        public void SetLook(FontFamily family, double size, Color fill, double spread = 0)
        {
            _typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            _size = size;
            _fill = new SolidColorBrush(fill);
            _fill.Freeze();
            if (spread > 0)
            {
                // A stroke extends half its width beyond the outline, so the pen is twice the
                // spread; a spread of 3 widens each glyph by 3 on every side.
                _spread = new Pen(_fill, spread * 2) { LineJoin = PenLineJoin.Round };
                _spread.Freeze();
            }
            else _spread = null;
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size available)
        {
            _layout = null;
            if (_content.Length == 0 || _typeface == null) return new Size(0, 0);
            var ft = new FormattedText(_content, CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, _typeface, _size, _fill,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            ft.TextAlignment = TextAlignment.Center;
            // A 115% line box for multi-line phrases.
            ft.LineHeight = _size * 1.15;
            // An unbounded width gets a very large finite wrap width, so the phrase breaks only at
            // explicit line breaks.
            double wrap = double.IsInfinity(available.Width)
                ? 100000 : System.Math.Max(1, available.Width);
            ft.MaxTextWidth = wrap;
            // Center in the MEASURED width, not the wrap width: the element is as
            // wide as its text, so centering against a wider wrap width would put
            // the glyphs off the element's middle.
            ft.MaxTextWidth = System.Math.Max(1,
                System.Math.Min(wrap, System.Math.Ceiling(ft.Width)));
            _layout = ft;
            // The element's width is the tightened text width and its height is the laid-out
            // height, including the 115% line boxes.
            return new Size(ft.MaxTextWidth, ft.Height);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_layout == null) return;
            if (_spread != null)
            {
                // In outline mode the glyph geometry is filled and stroked in the same brush, and
                // this replaces the plain text draw.
                var g = _layout.BuildGeometry(new Point(0, 0));
                dc.DrawGeometry(_fill, _spread, g);
                return;
            }
            dc.DrawText(_layout, new Point(0, 0));
        }
    }
}
