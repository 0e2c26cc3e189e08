/*
 * Converts one brand hex colour into matching WPF and System.Drawing colours, so both UI kinds
 * share a single value.
 */
using System.Windows.Media;

namespace Zenvetor
{
    public static class BrandColors
    {
        public const string WarmPaperHex = "#FCF7F0";
        public static readonly Color WarmPaper = (Color)ColorConverter.ConvertFromString(WarmPaperHex);
        public static readonly System.Drawing.Color DrawingWarmPaper = System.Drawing.ColorTranslator.FromHtml(WarmPaperHex);
    }
}
