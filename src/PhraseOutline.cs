/*
 * Draws centred, wrapped text with an optional outline stroked round every glyph, and picks an
 * outline colour and width to suit a given text colour. SetLook must be called before anything
 * shows, since measuring returns zero size until a typeface exists. MeasureOverride builds the
 * layout and padding that OnRender reuses, so nothing is drawn until a measure pass has run.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Zenvetor
{
    // Text drawn with a one-colour edge round each letter, so it reads over any background.
    internal sealed class OutlinedText : FrameworkElement
    {
        private string _content = "";
        private double _size = 48;
        private Typeface _typeface;
        private Brush _fill = Brushes.Black;
        private Pen _edge;
        private FormattedText _layout;
        /// <summary>
        /// Half the stroke plus one pixel on each side, so the outline, which straddles the glyph
        /// edges, stays inside the element's bounds.
        /// </summary>
        private double _pad;

        public string Text
        {
            get { return _content; }
            // Null becomes empty, which measures to zero size.
            set { _content = value ?? ""; InvalidateMeasure(); InvalidateVisual(); }
        }

        public void SetLook(FontFamily family, double size, Color fill, Color edge, double edgeWidth)
        {
            _typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            _size = size;
            _fill = new SolidColorBrush(fill);
            // Frozen brushes and pens can't change later, which lets WPF skip change tracking for
            // them.
            _fill.Freeze();
            // A width of zero or less removes both the outline and its padding.
            if (edgeWidth > 0)
            {
                _edge = new Pen(new SolidColorBrush(edge), edgeWidth)
                {
                    LineJoin = PenLineJoin.Round,
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                _edge.Freeze();
            }
            else _edge = null;
            InvalidateMeasure();
            InvalidateVisual();
        }

        protected override Size MeasureOverride(Size available)
        {
            _layout = null;
            if (_content.Length == 0 || _typeface == null) return new Size(0, 0);
            _pad = _edge != null ? _edge.Thickness / 2 + 1 : 0;
            FormattedText ft = new FormattedText(_content, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, _typeface, _size, _fill,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            ft.TextAlignment = TextAlignment.Center;
            // A 48-pixel size gives 55.2-pixel lines.
            ft.LineHeight = _size * 1.15;
            // Wrap at the available width, then narrow the column to the text's own width,
            // rounded up to whole pixels, so centred lines stay centred in the block.
            double column = double.IsInfinity(available.Width) ? 100000 : Math.Max(1, available.Width - _pad * 2);
            ft.MaxTextWidth = column;
            // Example: a 400-pixel column whose widest wrapped line is 251.3 wide narrows to 252.
            ft.MaxTextWidth = Math.Max(1, Math.Min(column, Math.Ceiling(ft.Width)));
            _layout = ft;
            return new Size(ft.MaxTextWidth + _pad * 2, ft.Height + _pad * 2);
        }

        protected override void OnRender(DrawingContext dc)
        {
            if (_layout == null) return;
            Point origin = new Point(_pad, _pad);
            // Outline first, fill on top, so the fill covers the inner half of the stroke and only
            // the outer half shows.
            if (_edge != null) dc.DrawGeometry(null, _edge, _layout.BuildGeometry(origin));
            dc.DrawText(_layout, origin);
        }
    }

    // The edge contrasts with the text itself: dark behind light text, light behind dark.
    internal static class PhraseContrast
    {
        public static Color EdgeColor(Color foreground)
        {
            // Weighted channel sum scaled to 0-1: white gives 1.0, pure blue 0.0722, so blue text
            // gets the light outline.
            double luma = (0.2126 * foreground.R + 0.7152 * foreground.G + 0.0722 * foreground.B) / 255.0;
            return luma > 0.5 ? Color.FromRgb(0x0D, 0x0D, 0x0D) : BrandColors.WarmPaper;
        }

        public static double EdgeWidth(double fontSize)
        {
            // Five percent of the font size, held to 1.5-6: size 48 gives 2.4, 20 gives 1.5, 200
            // gives 6.
            return System.Math.Max(1.5, System.Math.Min(6, fontSize * 0.05));
        }
    }
}
