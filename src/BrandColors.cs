using System.Windows.Media;
using Drawing = System.Drawing;

namespace Zenvetor
{
    /// <summary>
    /// The app's warm paper background colour, in the forms WPF and Windows Forms each need.
    /// </summary>
    public static class BrandColors
    {
        /// <summary>Warm paper as a hex string.</summary>
        public const string WarmPaperHex = "#FCF7F0";

        /// <summary>The same paper as a WPF colour.</summary>
        public static readonly Color WarmPaper = (Color)ColorConverter.ConvertFromString(WarmPaperHex);

        /// <summary>The same paper for anything starting from a Drawing colour.</summary>
        public static readonly Drawing.Color DrawingWarmPaper = Drawing.ColorTranslator.FromHtml(WarmPaperHex);
    }
}
