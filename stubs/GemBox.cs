// Stand-in for GemBox.Document and GemBox.Pdf (document loading and rendering), which no registry
// serves here. It has only what DocumentConverter uses and renders nothing as those libraries do:
// a .docx document gives its paragraphs' text, laid out in pages; a PDF gives one page for each page
// object found in the file; a page is saved as a JPEG image of its text (a PDF page: of the file's
// name and the page's number). ComponentInfo keeps the licence key it is given; these stand-ins
// have no free limit, so FreeLimitReached is never raised.
#pragma warning disable CS0067 // FreeLimitReached: never raised, these stand-ins have no free limit
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GemBox
{
    static class PageImage
    {
        // An A4 page at 96 dpi with the lines drawn on it from the top.
        public static void Save(string path, IEnumerable<string> lines)
        {
            using (var bitmap = new Bitmap(794, 1123))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, 11))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(string.Join("\n", lines), font, Brushes.Black, new RectangleF(48, 48, 698, 1027));
                bitmap.Save(path, ImageFormat.Jpeg);
            }
        }
    }
}

namespace GemBox.Document
{
    public enum FreeLimitReachedAction { ContinueAsTrial }

    public class FreeLimitEventArgs : EventArgs
    {
        public FreeLimitReachedAction FreeLimitReachedAction { get; set; }
    }

    public static class ComponentInfo
    {
        static string licenseKey;

        public static event EventHandler<FreeLimitEventArgs> FreeLimitReached;

        public static void SetLicense(string key)
        {
            licenseKey = key;
        }
    }

    public enum ImageSaveFormat { Jpeg }

    public class ImageSaveOptions
    {
        public ImageSaveFormat Format { get; set; }
    }

    public class DocumentModel
    {
        const int ParagraphsPerPage = 30;
        readonly List<string> paragraphs;

        DocumentModel(List<string> paragraphs)
        {
            this.paragraphs = paragraphs;
        }

        public static DocumentModel Load(string path)
        {
            var paragraphs = new List<string>();
            using (var file = File.OpenRead(path))
            {
                if (Path.GetExtension(path).ToLower() == ".docx")
                {
                    XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
                    using (var zip = new ZipArchive(file))
                    using (var part = zip.GetEntry("word/document.xml").Open())
                    {
                        paragraphs.AddRange(XDocument.Load(part).Descendants(w + "p")
                            .Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value))));
                    }
                }
            }
            return new DocumentModel(paragraphs);
        }

        public DocumentModelPaginator GetPaginator()
        {
            var pages = new List<DocumentModelPage>();
            for (int i = 0; i == 0 || i < paragraphs.Count; i += ParagraphsPerPage)
            {
                pages.Add(new DocumentModelPage(paragraphs.Skip(i).Take(ParagraphsPerPage).ToList()));
            }
            return new DocumentModelPaginator { Pages = pages };
        }
    }

    public class DocumentModelPaginator
    {
        public IList<DocumentModelPage> Pages { get; internal set; }
    }

    public class DocumentModelPage
    {
        readonly List<string> lines;

        internal DocumentModelPage(List<string> lines)
        {
            this.lines = lines;
        }

        public void Save(string path, ImageSaveOptions options)
        {
            PageImage.Save(path, lines);
        }
    }
}

namespace GemBox.Pdf
{
    public enum FreeLimitReachedAction { ContinueAsTrial }

    public class FreeLimitEventArgs : EventArgs
    {
        public FreeLimitReachedAction FreeLimitReachedAction { get; set; }
    }

    public static class ComponentInfo
    {
        static string licenseKey;

        public static event EventHandler<FreeLimitEventArgs> FreeLimitReached;

        public static void SetLicense(string key)
        {
            licenseKey = key;
        }
    }

    public enum ImageSaveFormat { Jpeg }

    public class ImageSaveOptions
    {
        public int PageCount { get; set; }
        public int PageNumber { get; set; }
        public ImageSaveFormat Format { get; set; }
    }

    public class PdfPages
    {
        public int Count { get; internal set; }
    }

    public class PdfDocument : IDisposable
    {
        string name;

        public PdfPages Pages { get; private set; }

        public static PdfDocument Load(string path)
        {
            // "/Type /Page" marks a page object ("/Pages" a page tree); a file that keeps its
            // objects compressed shows none, and counts as one page.
            string text = File.ReadAllText(path, Encoding.GetEncoding("ISO-8859-1"));
            int count = Regex.Matches(text, @"/Type\s*/Page\b").Count;
            return new PdfDocument { name = Path.GetFileName(path), Pages = new PdfPages { Count = Math.Max(count, 1) } };
        }

        public void Save(string path, ImageSaveOptions options)
        {
            PageImage.Save(path, new[] { name, "Page " + (options.PageNumber + 1) + " of " + Pages.Count });
        }

        // Load reads the whole file and keeps nothing open, so there is nothing to free.
        public void Dispose() { }
    }
}
