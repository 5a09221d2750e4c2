using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Xps.Packaging;
using System.Windows.Shapes;

using UINT32 = System.UInt32;
using Path = System.Windows.Shapes.Path;
using XPSNBI;

namespace XPSFileConverter
{
    /// <summary>
    /// Converts either into interactive notebook objects (text, paths, images) or into one picture
    /// per page. The z-order counter, font dictionaries, page ratio and offsets are static, so
    /// every instance and helper shares them.
    /// </summary>
    public class XPSFileConverter
    {
        ///////////////////////////////////////////
        // private members
        private Type typePath = typeof(Path);
        private Type typeGlyphs = typeof(Glyphs);
        private Type typeCanvas = typeof(Canvas);

        private FixedDocumentSequence fixedDocumentSequence;
        private IXpsFixedDocumentSequenceReader fixedDocumentSequenceReader;

        /// <summary>
        /// Counts objects placed on the current page. It is cleared after each page, so numbering
        /// restarts on every page.
        /// </summary>
        static private UINT32 zOrder;

        static private Dictionary<String, String> fontNames;
        static private Dictionary<String, String> fontFiles;

        const UINT32 nbPageWidth = 800;
        private bool bInteractive = true;
        /// <summary>
        /// The scale from page units to the notebook page width, for example 800 / 816 ≈ 0.98. It
        /// is overwritten for every page read, so it always holds the ratio of the page being
        /// converted.
        /// </summary>
        static public double pageRatio;
        /// <summary>
        /// Sum of the translations of the Canvas elements enclosing the element being converted. It
        /// is cleared before each top-level child of a page.
        /// </summary>
        public static double offsetX;
        public static double offsetY;

        /// <summary>
        /// The constructor.
        /// </summary>
        public XPSFileConverter()
        {
        }

        /// <summary>
        /// Set necessary data for conversion. This is to be called before calling
        /// ConvertToNotebookDocument().
        /// </summary>
        /// <param name="_fixedDocumentSequence">
        /// A FixedDocumentSequence object returned by a call to 
        /// XpsDocument.GetFixedDocumentSequence() in the caller.
        /// </param>
        /// <param name="_fixedDocumentSequenceReader">
        /// A IXpsFixedDocumentSequenceReader object returned by a call to
        /// XpsDocument.FixedDocumentSequenceReader in the caller.
        /// </param>
        /// <param name="_bInteractive">
        /// A boolean value: true if interactive, otherwise false.
        /// </param>
        public void setup(FixedDocumentSequence _fixedDocumentSequence,
                          IXpsFixedDocumentSequenceReader _fixedDocumentSequenceReader,
                          bool _bInteractive)
        {
            fixedDocumentSequence = _fixedDocumentSequence;
            fixedDocumentSequenceReader = _fixedDocumentSequenceReader;
            bInteractive = _bInteractive;

            DebugLog.Message(DebugLog.GetLineNumber(), "pages count: "
                             + fixedDocumentSequence.DocumentPaginator.PageCount + "\n");

            // Recreated on each setup, so fonts of a previously set-up document are dropped. Keys
            // are the upper-cased font file names without extension.
            fontNames = new Dictionary<String, String>();
            fontFiles = new Dictionary<String, String>();

            // Go through all of the fonts in the Xps Document, create a corresponding
            // font for each font embedded in document, write the font to a temporary
            // location on disk, load that font (note that this does not install the
            // font in system as in AddFontMemResourceFromFile() in .Net Framework
            // 3.5, and then retrieve the font's name and store the font name in a
            // static dictionary.
            XPSFontHelper.GetObfuscatedFonts(this);

            string dumpStr = "fontName dictionary is as follows\r\n";
            foreach (String key in fontNames.Keys)
            {
                dumpStr = dumpStr + "\t" + key + " " + fontNames[key] + "\r\n";
            }
            DebugLog.Message(DebugLog.GetLineNumber(), dumpStr);

            dumpStr = "fontFiles dictionary is as follows\r\n";
            foreach (String key in fontFiles.Keys)
            {
                dumpStr = dumpStr + "\t" + key + " " + fontFiles[key] + "\r\n";
            }
            DebugLog.Message(DebugLog.GetLineNumber(), dumpStr);
        }

        /// <summary>
        /// The destructor.
        /// </summary>
        ~XPSFileConverter()
        {
        }

        /// <summary>
        /// The main conversion routine.
        /// </summary>
        /// <param name="args">
        /// Extra arguments necessary for non-interactive calls.
        /// </param>
        /// <param name="notebookFile">
        /// The path to the notebook file to create.
        /// </param>
        /// <return value="bConvertedSuccessfully">
        /// On success, return true. Otherwise, return false.
        /// </return>
        public bool ConvertToNotebookDocument(string[] args, string notebookFile)
        {
            if (bInteractive)
            {
                XPSNBI.ManagedNBDoc nbDocument = new ManagedNBDoc();

                // Only the interactive path reaches here. Every fixed document is appended to the
                // same notebook document, so page numbers count across the whole sequence and start
                // at 0, as in ConvertToPng.
                UINT32 pageNum = 0;
                foreach (DocumentReference docRef in fixedDocumentSequence.References)
                {
                    // Fixed doc number can be determined by index here.
                    ReadFixedDocument(docRef, false, nbDocument, ref pageNum);
                }

                return nbDocument.SaveNBFile(notebookFile);
            }

            return ConvertToPng(args, notebookFile);
        }

        /// <summary>
        /// Read a Fixed Document. Its child elements are Fixed Pages.
        /// </summary>
        /// <param name="docRef">
        /// The document ref of the current Fixed Document.
        /// </param>
        /// <param name="bForceReload">
        /// Force reload the document.
        /// </param>
        /// <param name="nbDocument">
        /// The src document to which a Fixed Document corresponds.
        /// </param>
        /// <param name="pageNum">
        /// The notebook page number of the document's first page; on return, the number after its
        /// last page.
        /// </param>
        /// <return value="bRead">
        /// On success, return true. Otherwise, false.
        /// </return>
        private bool ReadFixedDocument(DocumentReference docRef, bool bForceReload, ManagedNBDoc nbDocument,
                                       ref UINT32 pageNum)
        {
            FixedDocument fixedDoc = docRef.GetDocument(bForceReload);

            foreach (PageContent pageContent in fixedDoc.Pages)
            {
                nbDocument.AddPage(pageNum);
                ReadFixedPage(pageContent, bForceReload, nbDocument, pageNum);

                ++pageNum;
            }

            return true;
        }

        private bool ReadFromEachPage(DocumentPage docPage, string filePath)
        {
            FrameworkElement page = docPage.Visual as FrameworkElement;
            // Uses the rendered width of the visual, not FixedPage.Width. Must be set before
            // ConvertImage runs.
            pageRatio = nbPageWidth / page.ActualWidth;
            
            PngForWholePageConversionHelper.ConvertImage(
                page, this, filePath);

            return true;
        }

        /// <summary>
        /// Read a Fixed Page. 
        /// </summary>
        /// <param name="page">
        /// The page content of the current Fixed Page.
        /// </param>
        /// <param name="bForceReload">
        /// Force reload the document.
        /// </param>
        /// <return value="bRead">
        /// On success, return true. Otherwise, false.
        /// </return>
        private bool ReadFixedPage(PageContent page, bool bForceReload, ManagedNBDoc nbDocument, UINT32 pageNum)
        {
            FixedPage fixedPage = page.GetPageRoot(bForceReload);

            // to control the size of the notebook page
            pageRatio = nbPageWidth / fixedPage.Width;
            // The height is scaled by the same ratio as the width, so the aspect ratio is kept.
            // For example, 816 x 1056 gives 1056 * 800 / 816 = 1035.29, which the cast truncates
            // to 1035.
            nbDocument.SetPageHeight(pageNum, (int)(fixedPage.Height * pageRatio));
            nbDocument.SetPageName(pageNum, fixedPage.Name);

            PathConversionHelper pathHelper = new PathConversionHelper();
            GlyphsConversionHelper glyphHelper = new GlyphsConversionHelper();

            // Iterate through the children of the FixedPage. These children can be
            // System.Windows.Shapes.Path objects, (which denotes vector graphic
            // objects or images) or System.Windows.Documents.Glyphs objects, (which
            // denotes text objects).
            foreach (UIElement element in fixedPage.Children)
            {
                // The Canvas branch takes its translation off again after its children; the offsets
                // are cleared here so that each top-level child starts from the page origin.
                offsetX = 0;
                offsetY = 0;
                ConvertElement(element, pathHelper, glyphHelper, nbDocument, pageNum);
            }

            // Images collected while converting paths are added only after every element of the
            // page has been visited.
            pathHelper.AddImages(nbDocument);

            nbDocument.AddObjectsToPage(pageNum);
            // Must follow AddObjectsToPage so the next page's objects start again at z-order 1.
            ResetZOrderCount();

            return true;
        }

        private bool ConvertElement(UIElement element,
                                    PathConversionHelper pathHelper,
                                    GlyphsConversionHelper glyphHelper,
                                    ManagedNBDoc nbDocument,
                                    UINT32 pageNum)
        {
            if (typePath.IsInstanceOfType(element))
            {
                pathHelper.ConvertPath(element as Path, this, nbDocument, pageNum);
            }
            else if (typeGlyphs.IsInstanceOfType(element))
            {
                glyphHelper.ConvertGlyphs(element as Glyphs, this, nbDocument, pageNum);
            }
            else if (typeCanvas.IsInstanceOfType(element))
            {
                Canvas canvas = element as Canvas;
                // Only the translation part of the canvas transform is accumulated. Scale and
                // rotation are not applied here.
                offsetX += canvas.RenderTransform.Value.OffsetX;
                offsetY += canvas.RenderTransform.Value.OffsetY;

                foreach (UIElement child in canvas.Children)
                    ConvertElement(child, pathHelper, glyphHelper, nbDocument, pageNum);

                offsetX -= canvas.RenderTransform.Value.OffsetX;
                offsetY -= canvas.RenderTransform.Value.OffsetY;
            }
            else
            {
                // Unknown element types are logged and skipped. The method still returns true.
                DebugLog.Error(DebugLog.GetLineNumber(), "Unknown Element: " + element.GetType());
            }

            return true;
        }

        /// <summary>
        /// Get method.
        /// </summary>
        public FixedDocumentSequence GetFixedDocumentSequence(){ return fixedDocumentSequence; }

        /// <summary>
        /// Get method.
        /// </summary>
        public IXpsFixedDocumentSequenceReader GetIXpsFixedDocumentSequenceReader() { return fixedDocumentSequenceReader; }

        /// <summary>
        /// Get method.
        /// </summary>
        public Dictionary<String, String> GetFontNames() { return fontNames; }

        /// <summary>
        /// Get method.
        /// </summary>
        public Dictionary<String, String> GetFontFiles() { return fontFiles; }

        private bool ConvertToPng(string[] args, string notebookFile)
        {
            var paginator = fixedDocumentSequence.DocumentPaginator;

            // Three arguments mean a whole-document run. Each page is rendered by rerunning the
            // entry assembly in a new AppDomain with five arguments: the original three, then the
            // page number and a temporary PNG path. That call lands in the five-argument branch
            // below.
            if (3 == args.Length)
            {
                var doc = new ManagedNBDoc();

                // non-interactive
                // XPSFileConverter -xps xpsFile pngFile
                for (uint pageNum = 0; pageNum < paginator.PageCount; ++pageNum)
                {
                    // invoke another .Net application to convert each page!
                    // otherwise, memory will leak dramatically!

                    var processArgs = new List<string>(args);
                    processArgs.Add(pageNum.ToString());
                    var imgPath =
                        ConversionHelper.GetTemporaryFilePath(".png", ConversionHelper.TempFilePrefix);
                    processArgs.Add(imgPath);
                    // The page number makes each domain name distinct.
                    var domain = AppDomain.CreateDomain(AppDomain.CurrentDomain.FriendlyName + ".page." + pageNum);

                    // ExecuteAssembly returns only after the entry point finishes, so the PNG is
                    // expected at imgPath by the time the image is added below. Unloading the
                    // domain releases whatever the page render left behind.
                    domain.ExecuteAssembly(Assembly.GetEntryAssembly().Location, processArgs.ToArray());
                    AppDomain.Unload(domain);

                    // now reload the image from PNG
                    doc.AddPage(pageNum);
                    var page = paginator.GetPage((int)pageNum).Visual as FrameworkElement;
                    // The ratio is computed locally here; the static pageRatio is not touched in
                    // this branch.
                    var ratio = nbPageWidth / page.ActualWidth;
                    doc.SetPageHeight(pageNum, (int)(page.ActualHeight*ratio));
                    doc.SetPageName(pageNum, page.Name);

                    // The picture covers the whole notebook page from the origin. For example, 816
                    // x 1056 becomes 800 x 1035.29 before the int casts.
                    Rect bounds = new Rect(
                        0,
                        0,
                        page.ActualWidth * ratio,
                        page.ActualHeight * ratio);
                    doc.AddImage((int)bounds.Left, (int)bounds.Top, (int)bounds.Width, (int)bounds.Height, imgPath, pageNum);
                    
                    doc.AddObjectsToPage(pageNum);
                }

                return doc.SaveNBFile(notebookFile);
            }
            else if (5 == args.Length)
            {
                // XPSFileConverter -xps xpsFile pageNum pngFile
                var pageNum = int.Parse(args[3]);
                var filePath = args[4];
                return ReadFromEachPage(paginator.GetPage(pageNum), filePath);
            }
            else
            {
                // Any other argument count writes nothing and reports failure.
                return false;
            }
        }

        /// <summary>
        /// Pre-increment, so the first value after a reset is 1.
        /// </summary>
        public static UINT32 GetNextZOrderCount() { return ++zOrder; }
        public static void ResetZOrderCount() { zOrder = 0; }
    }

    /// <summary>
    /// This class is used for handling the font conversion for the 
    /// converter class, it will store the font names associated with 
    /// the temporary font file names store in a dictionary and also 
    /// options to get the information from that dictionary.
    /// </summary>
    internal class XPSFontHelper
    {
        /// <summary>
        /// A private constructor. This class contains only static methods and should
        /// be used statically with its class name.
        /// </summary>
        private XPSFontHelper() { }

        /// <summary>
        /// Get the font name associated with the given resource name.
        /// </summary>
        /// <param name="resName">
        /// The resource name which corresponds to the font name.
        /// </param>
        /// <param name="converter">
        /// The XpsFileConverter object to which to read the font name.
        /// </param>
        /// <return value="fontName">
        /// The font name corresponding to the resource name. If nothing
        /// found, return an empty string.
        /// </return>
        public static string GetDeobfuscatedFontName(string resName, XPSFileConverter converter)
        {
            Dictionary<String, String> fontNames = converter.GetFontNames();

            string fontName = "";

            // An unknown resource name yields an empty string and an error log entry, not an
            // exception.
            if (fontNames.ContainsKey(resName))
            {
                fontName = fontNames[resName];
            }
            else
            {
                DebugLog.Error(DebugLog.GetLineNumber(),
                    "No font associated with the obfuscated font.");
            }

            return fontName;
        }

        public static void GetObfuscatedFonts(XPSFileConverter converter)
        {
            IXpsFixedDocumentSequenceReader reader =
                converter.GetIXpsFixedDocumentSequenceReader();
            Dictionary<String, String> fontNames = converter.GetFontNames();

            foreach (IXpsFixedDocumentReader docReader in reader.FixedDocuments)
            {
                foreach (IXpsFixedPageReader pageReader in docReader.FixedPages)
                {
                    foreach (XpsFont font in pageReader.Fonts)
                    {
                        String fileName = null;
                        String tempFilePath = null;

                        // Derives the dictionary key and the temporary path. Keys are upper-cased,
                        // so a font shared by several pages is extracted only once.
                        GetFontFileNameAndTempPath(font, ref fileName, ref tempFilePath);

                        // if font exists in Dictionary, then skip it and process next
                        if (fontNames.ContainsKey(fileName.ToUpper()))
                        {
                            continue;
                        }

                        // visit fonts and make a copy of it.
                        if (font.IsObfuscated)
                        {
                            WriteDeobfuscatedFont(font, fileName, tempFilePath);
                        }
                        else
                        {
                            WriteNonObfuscatedFont(font, fileName, tempFilePath);
                        }

                        // load the font file and store the font name in a dictionary
                        LoadFontName(converter, fileName, tempFilePath);
                    }
                }
            }
        }

        ///////////////////////////////////////////
        // private methods

        private static void GetFontFileNameAndTempPath(XpsFont font, ref String fileName, ref String tempFilePath)
        {
            // For font's Uri, something like the following:
            //
            //   /Resources/Fonts/593EC377-3BAD-4634-AB3B-A4BFC2E83E4A.odttf
            //
            // we want to retrieve the 593EC377-...-A4BFC2E83E4A part of the Uri.
            string uriStr = font.Uri.ToString();
            // "/Resources/Fonts/Name.odttf" yields "Name". A file name with no dot makes Substring
            // throw ArgumentOutOfRangeException.
            int slashIndex = uriStr.LastIndexOf('/');
            string fileNameWithExt = uriStr.Substring(slashIndex + 1);
            int dotIndex = fileNameWithExt.LastIndexOf('.');
            fileName = fileNameWithExt.Substring(0, dotIndex);

            // font file name
            var fontFileName = ConversionHelper.TempFilePrefix + "-" + fileName;

            // In fact, a font file extension will tell an operating system what kind of
            // font it is. However, here, any kind of extension will do fine. That is,
            // even if this font file has .odttf extension from the source file, we will
            // give a .ttf extension for it.
            var ext = ".ttf";

            // Create a font file in a temporary location
            tempFilePath = ConversionHelper.GetTemporaryFilePath(ext, fontFileName);
        }

        private static void WriteDeobfuscatedFont(XpsFont font, String fileName, String tempFilePath)
        {
            Stream stream = font.GetStream();
            // CreateNew throws IOException if the file already exists.
            Stream tempFileStream = new FileStream(tempFilePath,
                                                   FileMode.CreateNew);

            // The following is from the XPS Specification 1.0, 5.1.3.1.2 Obfuscation.
            Guid fileNameAsGuid = new Guid(fileName);
            // "N" gives 32 hex digits without hyphens, so pair i becomes key byte i in textual
            // order.
            String fileNameAsHexString = fileNameAsGuid.ToString("N");

            Byte[] fileNameAsBytes = new Byte[16];
            for (int i = 0; i < fileNameAsBytes.Length; ++i)
            {
                fileNameAsBytes[i] = Convert.ToByte(fileNameAsHexString.Substring(i * 2, 2), 16);
            }

            Byte[] bytes = new Byte[32];
            ReadBytes(stream, bytes, 32);
            for (int i = 0; i < 32; ++i)
            {
                // j = 15 - (i % 16), so i = 0 → 15, i = 15 → 0, i = 16 → 15. Each half of the
                // 32-byte header is XORed with the key bytes in reverse order. Bytes after the
                // first 32 are copied unchanged.
                int j = fileNameAsBytes.Length - (((i) % fileNameAsBytes.Length) + 1);
                bytes[i] ^= fileNameAsBytes[j];
            }
            tempFileStream.Write(bytes, 0, 32);

            // copy the rest of (stream) to tempFileStream
            bytes = new Byte[4132];
            int read = 0;
            while ((read = stream.Read(bytes, 0, 4132)) > 0)
            {
                tempFileStream.Write(bytes, 0, read);
            }

            stream.Close();
            tempFileStream.Close();
        }

        private static void WriteNonObfuscatedFont(XpsFont font, String fileName, String tempFilePath)
        {
            Stream stream = font.GetStream();
            FileStream tempFileStream = new FileStream(tempFilePath,
                                                       FileMode.CreateNew);

            // The whole font is read into a single array, so its length must fit in an int.
            Byte[] bytes = new Byte[stream.Length];
            ReadBytes(stream, bytes, (int)(stream.Length));
            tempFileStream.Write(bytes, 0, (int)(stream.Length));

            stream.Close();
            tempFileStream.Close();
        }

        /// <summary>
        /// Read count bytes into bytes, or fewer where the stream ends first. One Read may return
        /// fewer bytes than asked for, as a compressed package part's stream does.
        /// </summary>
        private static void ReadBytes(Stream stream, Byte[] bytes, int count)
        {
            int total = 0;
            int read;
            while (total < count && (read = stream.Read(bytes, total, count - total)) > 0)
            {
                total += read;
            }
        }

        private static void LoadFontName(XPSFileConverter converter,
                                         String fileName, String tempFilePath)
        {
            Dictionary<String, String> fontNames = converter.GetFontNames();
            Dictionary<String, String> fontFiles = converter.GetFontFiles();

            try
            {
                // The file path is recorded before the font is loaded. A load failure therefore
                // leaves an entry in fontFiles but none in fontNames. Add throws ArgumentException
                // on a duplicate key, which is caught below.
                fontFiles.Add(fileName.ToUpper(), tempFilePath);

                // Disposing the collection releases the font file and its native resources; only
                // the name is kept.
                using (PrivateFontCollection pfc = new PrivateFontCollection())
                {
                    pfc.AddFontFile(tempFilePath);

                    // only load the font, don't install it in the system.

                    fontNames.Add(fileName.ToUpper(), pfc.Families[0].Name);
                }
            }
            catch (System.IO.FileNotFoundException) { }
            catch (System.ArgumentException) { }
        }

    }

    internal struct sImageData
    {
        public string imgPath;
        public Rect bounds;
        public int nLevel;
    };
}
