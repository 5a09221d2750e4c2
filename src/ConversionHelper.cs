using System;
using System.Windows.Media;

namespace XPSFileConverter
{
    /// <summary>
    /// Temporary files, colours and placing shared by the conversion helpers.
    /// </summary>
    internal class ConversionHelper
    {
        public const string TempFilePrefix = "XPSFileConverter";

        /// <summary>
        /// A private constructor. This class contains only static methods and should
        /// be used statically with its class name.
        /// </summary>
        private ConversionHelper() { }

        /// <summary>
        /// A new path in the temporary folder, made of the prefix, a new GUID and the extension.
        /// The file is not created.
        /// </summary>
        public static string GetTemporaryFilePath(string extension, string prefix)
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                          prefix + "-" + Guid.NewGuid() + extension);
        }

        /// <summary>
        /// The matrix that places an element on the notebook page: its render transform, then
        /// the translation of its enclosing canvases, then the page ratio.
        /// </summary>
        public static Matrix GetPlacingMatrix(Transform renderTransform)
        {
            Matrix matrix = renderTransform.Value;
            matrix.Translate(XPSFileConverter.offsetX, XPSFileConverter.offsetY);
            matrix.Scale(XPSFileConverter.pageRatio, XPSFileConverter.pageRatio);
            return matrix;
        }

        /// <summary>
        /// The colour of a SolidColorBrush as "#AARRGGBB". A null brush, or another kind of
        /// brush, which is logged, gives null: nothing is painted.
        /// </summary>
        public static string GetColor(Brush brush)
        {
            SolidColorBrush solidBrush = brush as SolidColorBrush;
            if (solidBrush == null)
            {
                if (brush != null)
                {
                    DebugLog.Error(DebugLog.GetLineNumber(), "Unsupported brush: " + brush.GetType());
                }
                return null;
            }

            Color color = solidBrush.Color;
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
        }
    }
}
