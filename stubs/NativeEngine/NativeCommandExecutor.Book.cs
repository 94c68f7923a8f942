// STAND-IN for the native reading/DRM engine behind NativeCommandExecutor (not rebuilt here):
// how the stand-in reads a book. An EPUB gives its package metadata, one page of plain text per
// spine item and the table of contents of its navigation document or NCX; an EPUB under a licence
// (META-INF/rights.xml) or with encrypted spine items is protected, and its text is not read. A PDF,
// read through PdfPig, gives its Info title and author, each page's text, its outline as the table
// of contents and the size of its first page; one with a user password opens with that password.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Outline;

namespace TormeRa.Interop
{
    public partial class NativeCommandExecutor
    {
        private static readonly Size s_defaultPageSize = new Size(612, 792);

        private class TocEntry
        {
            public Book Book;
            public string Title;
            public int Page = -1;
            public readonly List<TocEntry> Children = new List<TocEntry>();
        }

        private class Book
        {
            public readonly List<string> Pages = new List<string>();
            public readonly Dictionary<string, string> Metadata = new Dictionary<string, string>();
            public readonly TocEntry Toc;
            public readonly List<string> Errors = new List<string>();
            public Size PageSize = s_defaultPageSize;
            public bool IsReflowable;
            public bool IsRightToLeft;
            public bool IsProtected;
            public string Password;

            public Book()
            {
                Toc = new TocEntry { Book = this };
            }

            /// <summary>
            /// False when the book is a PDF that Password does not open.
            /// </summary>
            public bool Read(string path)
            {
                var head = new byte[4];
                using (var file = File.OpenRead(path))
                {
                    file.Read(head, 0, head.Length);
                }

                if (Encoding.ASCII.GetString(head) == "%PDF")
                {
                    try
                    {
                        ReadPdf(path);
                    }
                    catch (PdfDocumentEncryptedException)
                    {
                        return false;
                    }
                }
                else
                {
                    using (var zip = ZipFile.OpenRead(path))
                    {
                        ReadEpub(zip);
                    }
                }

                if (Pages.Count == 0 && !IsProtected)
                {
                    throw new InvalidDataException("The book has no pages.");
                }
                return true;
            }

            private void ReadEpub(ZipArchive zip)
            {
                XNamespace container = "urn:oasis:names:tc:opendocument:xmlns:container";
                XNamespace opf = "http://www.idpf.org/2007/opf";
                XNamespace dc = "http://purl.org/dc/elements/1.1/";
                IsReflowable = true;

                string packagePath = ReadXml(zip, "META-INF/container.xml").Descendants(container + "rootfile").First().Attribute("full-path").Value;
                XDocument package = ReadXml(zip, packagePath);

                foreach (var name in new[] { "identifier", "title", "creator", "publisher" })
                {
                    XElement element = package.Descendants(dc + name).FirstOrDefault();
                    if (element != null)
                    {
                        Metadata["DC." + name] = element.Value.Trim();
                    }
                }

                var manifest = package.Descendants(opf + "item").ToDictionary(i => (string)i.Attribute("id"));
                XElement spine = package.Descendants(opf + "spine").First();
                IsRightToLeft = (string)spine.Attribute("page-progression-direction") == "rtl";

                var spinePaths = spine.Elements(opf + "itemref")
                    .Select(itemref => ResolvePath(packagePath, (string)manifest[(string)itemref.Attribute("idref")].Attribute("href"))).ToList();
                IsProtected = zip.GetEntry("META-INF/rights.xml") != null || spinePaths.Intersect(EncryptedPaths(zip)).Any();
                if (IsProtected)
                {
                    return;
                }

                var pageOfPath = new Dictionary<string, int>();
                foreach (string path in spinePaths)
                {
                    pageOfPath[path] = Pages.Count;
                    Pages.Add(PlainText(ReadString(zip, path)));
                }

                XElement nav = manifest.Values.FirstOrDefault(i => ((string)i.Attribute("properties") ?? "").Split(' ').Contains("nav"));
                XElement ncx = manifest.Values.FirstOrDefault(i => (string)i.Attribute("id") == (string)spine.Attribute("toc"));
                if (nav != null)
                {
                    XNamespace xhtml = "http://www.w3.org/1999/xhtml";
                    XNamespace ops = "http://www.idpf.org/2007/ops";
                    string navPath = ResolvePath(packagePath, (string)nav.Attribute("href"));
                    var navs = ReadXml(zip, navPath).Descendants(xhtml + "nav").ToList();
                    XElement toc = navs.FirstOrDefault(n => (string)n.Attribute(ops + "type") == "toc") ?? navs.FirstOrDefault();
                    ReadNavList(toc?.Element(xhtml + "ol"), Toc, xhtml, navPath, pageOfPath);
                }
                else if (ncx != null)
                {
                    XNamespace daisy = "http://www.daisy.org/z3986/2005/ncx/";
                    string ncxPath = ResolvePath(packagePath, (string)ncx.Attribute("href"));
                    ReadNavPoints(ReadXml(zip, ncxPath).Descendants(daisy + "navMap").FirstOrDefault(), Toc, daisy, ncxPath, pageOfPath);
                }
            }

            private void ReadNavList(XElement list, TocEntry parent, XNamespace xhtml, string navPath, Dictionary<string, int> pageOfPath)
            {
                if (list == null)
                {
                    return;
                }

                foreach (XElement item in list.Elements(xhtml + "li"))
                {
                    XElement label = item.Element(xhtml + "a") ?? item.Element(xhtml + "span");
                    var entry = new TocEntry { Book = this, Title = label == null ? "" : label.Value.Trim() };
                    entry.Page = PageOf((string)label?.Attribute("href"), navPath, pageOfPath);
                    parent.Children.Add(entry);
                    ReadNavList(item.Element(xhtml + "ol"), entry, xhtml, navPath, pageOfPath);
                }
            }

            private void ReadNavPoints(XElement parentPoint, TocEntry parent, XNamespace daisy, string ncxPath, Dictionary<string, int> pageOfPath)
            {
                if (parentPoint == null)
                {
                    return;
                }

                foreach (XElement point in parentPoint.Elements(daisy + "navPoint"))
                {
                    var entry = new TocEntry { Book = this, Title = ((string)point.Element(daisy + "navLabel")?.Element(daisy + "text") ?? "").Trim() };
                    entry.Page = PageOf((string)point.Element(daisy + "content")?.Attribute("src"), ncxPath, pageOfPath);
                    parent.Children.Add(entry);
                    ReadNavPoints(point, entry, daisy, ncxPath, pageOfPath);
                }
            }

            private static int PageOf(string href, string fromPath, Dictionary<string, int> pageOfPath)
            {
                int page;
                return href != null && pageOfPath.TryGetValue(ResolvePath(fromPath, href), out page) ? page : -1;
            }

            /// <summary>
            /// The zip entry name of a reference made from the file at fromPath.
            /// </summary>
            private static string ResolvePath(string fromPath, string href)
            {
                var parts = fromPath.Split('/').ToList();
                parts.RemoveAt(parts.Count - 1);
                foreach (string part in Uri.UnescapeDataString(href.Split('#')[0]).Split('/'))
                {
                    if (part == "..")
                    {
                        parts.RemoveAt(parts.Count - 1);
                    }
                    else if (part != "." && part != "")
                    {
                        parts.Add(part);
                    }
                }
                return string.Join("/", parts);
            }

            /// <summary>
            /// The zip entry names that META-INF/encryption.xml names as encrypted.
            /// </summary>
            private static IEnumerable<string> EncryptedPaths(ZipArchive zip)
            {
                XNamespace xmlenc = "http://www.w3.org/2001/04/xmlenc#";
                return zip.GetEntry("META-INF/encryption.xml") == null ? Enumerable.Empty<string>()
                    : ReadXml(zip, "META-INF/encryption.xml").Descendants(xmlenc + "CipherReference")
                        .Select(reference => Uri.UnescapeDataString((string)reference.Attribute("URI")).TrimStart('/'));
            }

            private static string ReadString(ZipArchive zip, string path)
            {
                using (var reader = new StreamReader(zip.GetEntry(path).Open()))
                {
                    return reader.ReadToEnd();
                }
            }

            private static XDocument ReadXml(ZipArchive zip, string path)
            {
                return XDocument.Parse(ReadString(zip, path));
            }

            private static string PlainText(string xhtml)
            {
                string text = Regex.Replace(xhtml, @"<(head|script|style)\b[\s\S]*?</\1\s*>", "", RegexOptions.IgnoreCase);
                text = Regex.Replace(text, @"</(p|div|h[1-6]|li|tr|blockquote|section)\s*>|<br\b[^>]*>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
                text = Regex.Replace(text, @"[ \t\r\f]+", " ");
                return Regex.Replace(text, @" ?\n\s*", "\n").Trim() + "\n";
            }

            private void ReadPdf(string path)
            {
                using (PdfDocument pdf = PdfDocument.Open(path, new ParsingOptions { Password = Password }))
                {
                    foreach (var page in pdf.GetPages())
                    {
                        Pages.Add(ContentOrderTextExtractor.GetText(page));
                    }
                    var first = pdf.GetPage(1);
                    PageSize = new Size(first.Width, first.Height);

                    if (pdf.Information.Title != null)
                    {
                        Metadata["DC.title"] = pdf.Information.Title;
                    }
                    if (pdf.Information.Author != null)
                    {
                        Metadata["DC.creator"] = pdf.Information.Author;
                    }

                    Bookmarks bookmarks;
                    if (pdf.TryGetBookmarks(out bookmarks))
                    {
                        ReadOutline(bookmarks.Roots, Toc);
                    }
                }
            }

            private void ReadOutline(IEnumerable<BookmarkNode> nodes, TocEntry parent)
            {
                foreach (BookmarkNode node in nodes)
                {
                    var entry = new TocEntry { Book = this, Title = node.Title, Page = node is DocumentBookmarkNode ? ((DocumentBookmarkNode)node).PageNumber - 1 : -1 };
                    parent.Children.Add(entry);
                    ReadOutline(node.Children, entry);
                }
            }
        }
    }
}
