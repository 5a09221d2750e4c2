// Stand-in for the notebook writer (namespace XPSNBI), outside code that can't be had here. It
// keeps the pages and objects that the converter gives it and saves the document as a zip of one
// SVG per page (page0.svg, page1.svg, ...), with the pictures copied beside them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

using UINT32 = System.UInt32;

namespace XPSNBI
{
    public class ManagedNBDoc
    {
        private const int pageWidth = 800;
        private static readonly XNamespace svg = "http://www.w3.org/2000/svg";

        private class Page
        {
            public int height;
            public string name;
            public List<KeyValuePair<UINT32, XElement>> staged = new List<KeyValuePair<UINT32, XElement>>();
            public List<XElement> objects = new List<XElement>();
        }

        private List<Page> pages = new List<Page>();
        /// <summary>
        /// The page that a page number names: the last one added under that number.
        /// </summary>
        private Dictionary<UINT32, Page> pagesByNumber = new Dictionary<UINT32, Page>();
        /// <summary>
        /// The files of the pictures, by their entry names in the saved zip.
        /// </summary>
        private Dictionary<string, string> images = new Dictionary<string, string>();

        public ManagedNBDoc()
        {
        }

        public void AddPage(UINT32 pageNum)
        {
            Page page = new Page();
            pages.Add(page);
            pagesByNumber[pageNum] = page;
        }

        public void SetPageHeight(UINT32 pageNum, int height)
        {
            pagesByNumber[pageNum].height = height;
        }

        public void SetPageName(UINT32 pageNum, string name)
        {
            pagesByNumber[pageNum].name = name;
        }

        public void AddImage(int x, int y, int width, int height, string imgPath, UINT32 pageNum, UINT32 zOrder = 0)
        {
            string entryName = "image" + images.Count + ".png";
            images.Add(entryName, imgPath);
            Stage(pageNum, zOrder, new XElement(svg + "image",
                new XAttribute("x", x), new XAttribute("y", y),
                new XAttribute("width", width), new XAttribute("height", height),
                new XAttribute("href", entryName)));
        }

        public void AddText(string text, double x, double y, double fontSize, string fontFamily,
                            string color, UINT32 pageNum, UINT32 zOrder)
        {
            XElement element = new XElement(svg + "text",
                new XAttribute("x", x), new XAttribute("y", y),
                new XAttribute("font-family", fontFamily), new XAttribute("font-size", fontSize), text);
            SetColor(element, "fill", color);
            Stage(pageNum, zOrder, element);
        }

        /// <summary>
        /// Adds a vector path. matrix holds M11, M12, M21, M22, OffsetX and OffsetY.
        /// </summary>
        public void AddPath(string pathData, string fillRule, double[] matrix, string fill,
                            string stroke, double strokeWidth, UINT32 pageNum, UINT32 zOrder)
        {
            XElement element = new XElement(svg + "path",
                new XAttribute("d", pathData), new XAttribute("fill-rule", fillRule),
                new XAttribute("transform", "matrix(" + string.Join(" ",
                    matrix.Select(value => value.ToString(CultureInfo.InvariantCulture))) + ")"),
                new XAttribute("stroke-width", strokeWidth));
            SetColor(element, "fill", fill);
            SetColor(element, "stroke", stroke);
            Stage(pageNum, zOrder, element);
        }

        /// <summary>
        /// Puts the staged objects of the page onto it, ordered by z-order.
        /// </summary>
        public void AddObjectsToPage(UINT32 pageNum)
        {
            Page page = pagesByNumber[pageNum];
            page.objects.AddRange(page.staged.OrderBy(pair => pair.Key).Select(pair => pair.Value));
            page.staged.Clear();
        }

        /// <summary>
        /// Writes the document to path. Returns false when the file cannot be written or a
        /// picture cannot be read.
        /// </summary>
        public bool SaveNBFile(string path)
        {
            try
            {
                using (ZipArchive zip = new ZipArchive(new FileStream(path, FileMode.Create), ZipArchiveMode.Create))
                {
                    for (int i = 0; i < pages.Count; ++i)
                    {
                        XElement page = new XElement(svg + "svg",
                            new XAttribute("width", pageWidth), new XAttribute("height", pages[i].height),
                            new XElement(svg + "title", pages[i].name ?? ""), pages[i].objects);
                        using (Stream stream = zip.CreateEntry("page" + i + ".svg").Open())
                        {
                            new XDocument(page).Save(stream);
                        }
                    }
                    foreach (KeyValuePair<string, string> image in images)
                    {
                        using (Stream source = File.OpenRead(image.Value))
                        using (Stream stream = zip.CreateEntry(image.Key).Open())
                        {
                            source.CopyTo(stream);
                        }
                    }
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private void Stage(UINT32 pageNum, UINT32 zOrder, XElement element)
        {
            pagesByNumber[pageNum].staged.Add(new KeyValuePair<UINT32, XElement>(zOrder, element));
        }

        /// <summary>
        /// Sets a colour given as "#AARRGGBB"; null paints nothing.
        /// </summary>
        private static void SetColor(XElement element, string name, string color)
        {
            if (color == null)
            {
                element.SetAttributeValue(name, "none");
                return;
            }
            element.SetAttributeValue(name, "#" + color.Substring(3));
            element.SetAttributeValue(name + "-opacity", Convert.ToInt32(color.Substring(1, 2), 16) / 255.0);
        }
    }
}
