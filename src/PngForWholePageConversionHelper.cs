using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace XPSFileConverter
{
    /// <summary>
    /// Renders a whole page into one PNG picture, for the picture-per-page conversion.
    /// </summary>
    internal class PngForWholePageConversionHelper
    {
        /// <summary>
        /// A private constructor. This class contains only static methods and should
        /// be used statically with its class name.
        /// </summary>
        private PngForWholePageConversionHelper() { }

        /// <summary>
        /// Render the page scaled by XPSFileConverter.pageRatio and write it as PNG to filePath.
        /// The dpi is scaled with the pixel size, so the page is scaled, not cropped.
        /// </summary>
        public static void ConvertImage(FrameworkElement page, XPSFileConverter converter, string filePath)
        {
            double ratio = XPSFileConverter.pageRatio;
            RenderTargetBitmap bitmap = new RenderTargetBitmap(
                (int)Math.Round(page.ActualWidth * ratio), (int)Math.Round(page.ActualHeight * ratio),
                96 * ratio, 96 * ratio, PixelFormats.Pbgra32);
            bitmap.Render(page);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (FileStream stream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(stream);
            }
            DebugLog.Message(DebugLog.GetLineNumber(), "page written to " + filePath);
        }
    }
}
