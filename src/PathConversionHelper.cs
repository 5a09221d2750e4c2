using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using UINT32 = System.UInt32;
using Path = System.Windows.Shapes.Path;
using XPSNBI;

namespace XPSFileConverter
{
    /// <summary>
    /// Converts the Path elements of one page: a Path filled with an ImageBrush becomes a picture,
    /// any other Path a vector path. Pictures are kept until AddImages adds them to the page.
    /// </summary>
    internal class PathConversionHelper
    {
        private List<sImageData> images = new List<sImageData>();
        private UINT32 pageNum;

        public void ConvertPath(Path path, XPSFileConverter converter, ManagedNBDoc nbDocument, UINT32 pageNum)
        {
            this.pageNum = pageNum;
            Matrix matrix = ConversionHelper.GetPlacingMatrix(path.RenderTransform);

            ImageBrush imageBrush = path.Fill as ImageBrush;
            if (imageBrush != null)
            {
                sImageData image = new sImageData();
                image.imgPath = ConversionHelper.GetTemporaryFilePath(".png", ConversionHelper.TempFilePrefix);
                // Bounds already holds the geometry's own Transform.
                image.bounds = Rect.Transform(path.Data.Bounds, matrix);
                image.nLevel = (int)XPSFileConverter.GetNextZOrderCount();

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create((BitmapSource)imageBrush.ImageSource));
                using (FileStream stream = new FileStream(image.imgPath, FileMode.CreateNew))
                {
                    encoder.Save(stream);
                }
                images.Add(image);
                return;
            }

            // The figures are given without the geometry's own Transform, which goes first.
            PathGeometry geometry = PathGeometry.CreateFromGeometry(path.Data);
            matrix = Matrix.Multiply(path.Data.Transform.Value, matrix);
            nbDocument.AddPath(geometry.Figures.ToString(CultureInfo.InvariantCulture),
                               geometry.FillRule.ToString().ToLowerInvariant(),
                               new double[] { matrix.M11, matrix.M12, matrix.M21, matrix.M22,
                                              matrix.OffsetX, matrix.OffsetY },
                               ConversionHelper.GetColor(path.Fill),
                               ConversionHelper.GetColor(path.Stroke),
                               path.StrokeThickness, pageNum, XPSFileConverter.GetNextZOrderCount());
        }

        /// <summary>
        /// Add the kept pictures to the page that ConvertPath was given, each with its z-order.
        /// </summary>
        public void AddImages(ManagedNBDoc nbDocument)
        {
            foreach (sImageData image in images)
            {
                nbDocument.AddImage((int)image.bounds.Left, (int)image.bounds.Top,
                                    (int)image.bounds.Width, (int)image.bounds.Height,
                                    image.imgPath, pageNum, (UINT32)image.nLevel);
            }
        }
    }
}
