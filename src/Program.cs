using System;
using System.IO;
using System.Windows.Xps.Packaging;

namespace XPSFileConverter
{
    /// <summary>
    /// The start. Three command forms:
    ///   XPSFileConverter xpsFile notebookFile                        (interactive objects)
    ///   XPSFileConverter -xps xpsFile notebookFile                   (one picture per page)
    ///   XPSFileConverter -xps xpsFile notebookFile pageNum pngFile   (one page's PNG, run by
    ///                                                                  ConvertToPng)
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// A private constructor. This class contains only static methods and should
        /// be used statically with its class name.
        /// </summary>
        private Program() { }

        /// <summary>
        /// WPF objects need an STA thread; the per-page AppDomain runs on the same thread.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool bInteractive = !(args.Length > 0 && args[0] == "-xps");
            int fileIndex = bInteractive ? 0 : 1;
            if (args.Length < fileIndex + 2)
            {
                Console.Error.WriteLine("usage: XPSFileConverter [-xps] xpsFile notebookFile");
                return 1;
            }

            XpsDocument document = new XpsDocument(args[fileIndex], FileAccess.Read);
            try
            {
                XPSFileConverter converter = new XPSFileConverter();
                converter.setup(document.GetFixedDocumentSequence(),
                                document.FixedDocumentSequenceReader, bInteractive);
                return converter.ConvertToNotebookDocument(args, args[fileIndex + 1]) ? 0 : 1;
            }
            finally
            {
                document.Close();
            }
        }
    }
}
