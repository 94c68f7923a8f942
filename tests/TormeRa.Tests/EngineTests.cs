using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using TormeRa.DocumentDescription;
using TormeRa.Interop;
using Xunit;

namespace TormeRa.Tests
{
    /// <summary>
    /// The document jobs on the engine stand-in, with small books written to a temp folder.
    /// </summary>
    public class EngineTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "TormeRaEngineTests-" + Guid.NewGuid());

        public EngineTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        private string WriteEpub()
        {
            string path = Path.Combine(m_folder, "book.epub");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var files = new Dictionary<string, string>
                {
                    ["mimetype"] = "application/epub+zip",
                    ["META-INF/container.xml"] = "<container xmlns='urn:oasis:names:tc:opendocument:xmlns:container' version='1.0'><rootfiles>"
                        + "<rootfile full-path='OEBPS/content.opf' media-type='application/oebps-package+xml'/></rootfiles></container>",
                    ["OEBPS/content.opf"] = "<package xmlns='http://www.idpf.org/2007/opf' version='3.0'><metadata xmlns:dc='http://purl.org/dc/elements/1.1/'>"
                        + "<dc:identifier>urn:uuid:1234</dc:identifier><dc:title>The Cat Book</dc:title><dc:creator>Ann Author</dc:creator>"
                        + "<dc:publisher>Small Press</dc:publisher></metadata><manifest>"
                        + "<item id='nav' href='nav.xhtml' media-type='application/xhtml+xml' properties='nav'/>"
                        + "<item id='c1' href='text/one.xhtml' media-type='application/xhtml+xml'/>"
                        + "<item id='c2' href='text/two.xhtml' media-type='application/xhtml+xml'/></manifest>"
                        + "<spine><itemref idref='c1'/><itemref idref='c2'/></spine></package>",
                    ["OEBPS/nav.xhtml"] = "<html xmlns='http://www.w3.org/1999/xhtml' xmlns:epub='http://www.idpf.org/2007/ops'><body><nav epub:type='toc'><ol>"
                        + "<li><a href='text/one.xhtml'>One</a></li><li><a href='text/two.xhtml#s'>Two</a></li></ol></nav></body></html>",
                    ["OEBPS/text/one.xhtml"] = "<html xmlns='http://www.w3.org/1999/xhtml'><head><title>One</title></head><body>"
                        + "<p>The cat sat on the mat.</p><p>A dog ran&#160;past the CAT.</p></body></html>",
                    ["OEBPS/text/two.xhtml"] = "<html xmlns='http://www.w3.org/1999/xhtml'><body><h1>Two</h1><p>No more felines here, only a concatenation.</p></body></html>",
                };
                foreach (var file in files)
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open()))
                    {
                        writer.Write(file.Value);
                    }
                }
            }
            return path;
        }

        private string WritePdf()
        {
            string path = Path.Combine(m_folder, "paper.pdf");
            File.WriteAllText(path, "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n"
                + "2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R 5 0 R] /Count 3 >> endobj\n"
                + "3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >> endobj\n"
                + "4 0 obj << /Type /Page /Parent 2 0 R >> endobj\n5 0 obj << /Type/Page /Parent 2 0 R >> endobj\n"
                + "6 0 obj << /Title (A Paper \\(draft\\)) /Author (Bo Writer) >> endobj\n"
                + "trailer << /Root 1 0 R /Info 6 0 R >>\n%%EOF\n", Encoding.ASCII);
            return path;
        }

        private static IntPtr Load(string path, string mimeType)
        {
            var loader = new DocumentLoader(new Uri(path).ToString(), mimeType, true);
            IntPtr document = loader.Load();
            Assert.Equal(DocLoadResult.SuccessfullyLoaded, loader.Result);
            return document;
        }

        [Theory]
        [InlineData("epub", "The Cat Book", "Ann Author", "Small Press", 2)]
        [InlineData("pdf", "A Paper (draft)", "Bo Writer", "", 3)]
        public void ImportedBookGivesItsMetadataAndPageCount(string type, string title, string author, string publisher, long pages)
        {
            string path = type == "epub" ? WriteEpub() : WritePdf();
            IntPtr document = Load(path, type == "epub" ? "application/epub+zip" : "application/pdf");

            var metadata = new DocumentMetadata(document);
            var privateData = new DocumentPrivateData(document, new FileInfo(path), null);

            Assert.Equal(new[] { title, author, publisher }, new[] { metadata.Title, metadata.Author, metadata.Publisher });
            Assert.Equal(pages, privateData.PageCount);
            Assert.Null(privateData.LoanId);
            NativeCommandExecutor.Instance.DisposeDocument(document);
        }

        [Fact]
        public void BookmarkTakenAtALocationLeadsBackToIt()
        {
            IntPtr document = Load(WriteEpub(), "application/epub+zip");

            using (Location end = NativeCommandExecutor.Instance.GetEnd(document))
            using (Location back = NativeCommandExecutor.Instance.GetLocationFromBookmark(document, end.ToString()))
            {
                Assert.Equal(0, NativeCommandExecutor.Instance.CompareLocations(end, back));
                Assert.Equal(end.Page, back.Page);
            }
        }

        [Fact]
        public void PasswordActionIsFoundByItsKind()
        {
            var dictionary = new DocLoadErrorActionDictionary();
            var password = new RmsdkErrorAction<DocLoadError>("W_PDF_STD_SECURITY_PASSWORD", DocLoadError.PasswordRequired, null);
            dictionary.AddErrorAction(new RmsdkErrorAction<DocLoadError>("W_ADEPT_CORE_EXPIRED", DocLoadError.LoanExpired, null));
            dictionary.AddErrorAction(password);

            Assert.Same(password, dictionary.GetErrorAction(DocLoadError.PasswordRequired));
            Assert.Null(dictionary.GetErrorAction(DocLoadError.NoLicensePresent));
        }
    }
}
