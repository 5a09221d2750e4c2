using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

using UINT32 = System.UInt32;
using XPSNBI;

namespace XPSFileConverter
{
    /// <summary>
    /// Converts the Glyphs elements of a page into text objects.
    /// </summary>
    internal class GlyphsConversionHelper
    {
        public void ConvertGlyphs(Glyphs glyphs, XPSFileConverter converter, ManagedNBDoc nbDocument, UINT32 pageNum)
        {
            Matrix matrix = ConversionHelper.GetPlacingMatrix(glyphs.RenderTransform);
            // The origin is the start of the baseline.
            Point origin = matrix.Transform(new Point(glyphs.OriginX, glyphs.OriginY));
            double fontSize = matrix.Transform(new Vector(0, glyphs.FontRenderingEmSize)).Length;

            // The key that setup stored: the font file name, upper-cased, without its extension.
            string fontKey = System.IO.Path.GetFileNameWithoutExtension(glyphs.FontUri.ToString()).ToUpper();
            string fontName = XPSFontHelper.GetDeobfuscatedFontName(fontKey, converter);

            nbDocument.AddText(glyphs.UnicodeString, origin.X, origin.Y, fontSize, fontName,
                               ConversionHelper.GetColor(glyphs.Fill), pageNum,
                               XPSFileConverter.GetNextZOrderCount());
        }
    }
}
