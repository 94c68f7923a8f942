using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using TormeRa.DocumentDescription;
using TormeRa.Interop;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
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

        private string WriteEpub(params KeyValuePair<string, string>[] extraFiles)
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
                foreach (var file in extraFiles)
                {
                    files[file.Key] = file.Value;
                }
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
            var builder = new PdfDocumentBuilder();
            builder.DocumentInformation.Title = "A Paper (draft)";
            builder.DocumentInformation.Author = "Bo Writer";
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            builder.AddPage(PageSize.A4).AddText("The first page tells of cats.", 12, new PdfPoint(50, 700), font);
            builder.AddPage(PageSize.A4).AddText("The second page tells of dogs.", 12, new PdfPoint(50, 700), font);
            File.WriteAllBytes(path, builder.Build());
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
        [InlineData("pdf", "A Paper (draft)", "Bo Writer", "", 2)]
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
        public void PdfGivesEachPagesTextToSearch()
        {
            IntPtr document = Load(WritePdf(), "application/pdf");
            NativeCommandExecutor engine = NativeCommandExecutor.Instance;

            Range hit;
            using (Location beginning = engine.GetBeginning(document))
            using (Location end = engine.GetEnd(document))
            {
                Assert.True(engine.FindText(document, beginning, end, SearchFlags.None, "DOGS", out hit));
                var text = new StringBuilder(engine.GetTextSize(document, beginning, hit.Beginning) + 2);
                engine.GetText(document, beginning, hit.Beginning, text, text.Capacity);
                Assert.Contains("The first page tells of cats.", text.ToString());
            }
            Assert.Equal(1, (int)hit.Beginning.Page);
            hit.Dispose();
            engine.DisposeDocument(document);
        }

        private class EngineLoad
        {
            public IntPtr Document;
            public int State;
            public int PasswordRequests;
            public readonly List<string> Errors = new List<string>();
        }

        /// <summary>
        /// Loads through the engine with callbacks as DocumentLoader's, whose password and licence
        /// handlers reach WPF (no test loads them under Mono): each password request is answered
        /// with the next of the passwords, then with null, which gives the load up.
        /// </summary>
        private static EngineLoad LoadThroughEngine(string path, string mimeType, params string[] passwords)
        {
            NativeCommandExecutor engine = NativeCommandExecutor.Instance;
            var load = new EngineLoad();
            bool exceptionHappened;
            load.Document = engine.CreateDocument(new Uri(path).ToString(), mimeType, state => load.State = state,
                (error, document) => load.Errors.Add(Marshal.PtrToStringAnsi(error)),
                document => engine.SetDocumentPassword(document, ++load.PasswordRequests <= passwords.Length ? passwords[load.PasswordRequests - 1] : null),
                document =>
                {
                    int last = engine.GetNumErrors(document) - 1;
                    var error = new StringBuilder(engine.GetErrorAtSize(document, last) + 2);
                    engine.GetErrorAt(document, last, error, error.Capacity);
                    load.Errors.Add(error.ToString());
                },
                out exceptionHappened);
            return load;
        }

        /// <summary>
        /// The error DocumentLoader's own error actions take the engine's error message for.
        /// </summary>
        private static DocLoadError? LoaderErrorFor(string message)
        {
            var loader = new DocumentLoader("file:///book.epub", "application/epub+zip", true);
            var actions = (DocLoadErrorActionDictionary)typeof(DocumentLoader)
                .GetField("m_errorActionDictionary", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(loader);
            return actions.GetErrorAction(message)?.Error;
        }

        [Fact]
        public void PdfWithAUserPasswordIsAskedForItAndOpensWithTheRightOne()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "locked.pdf");

            foreach (var refused in new[] { new string[0], new[] { "wrong" } })
            {
                EngineLoad load = LoadThroughEngine(path, "application/pdf", refused);
                Assert.Equal(refused.Length + 1, load.PasswordRequests);
                Assert.Equal(3, load.State);
                Assert.Equal(DocLoadError.PasswordRequired, LoaderErrorFor(load.Errors.Single()));
                NativeCommandExecutor.Instance.DisposeDocument(load.Document);
            }

            EngineLoad opened = LoadThroughEngine(path, "application/pdf", "wrong", "secret");
            Assert.Equal(new[] { 2, 2 }, new[] { opened.PasswordRequests, opened.State });
            Assert.Empty(opened.Errors);
            Assert.Equal(1, new DocumentPrivateData(opened.Document, new FileInfo(path), null).PageCount);
            NativeCommandExecutor.Instance.DisposeDocument(opened.Document);
        }

        [Theory]
        [InlineData("META-INF/rights.xml", "<rights/>")]
        [InlineData("META-INF/encryption.xml", "<encryption xmlns='urn:oasis:names:tc:opendocument:xmlns:container'>"
            + "<EncryptedData xmlns='http://www.w3.org/2001/04/xmlenc#'><CipherData><CipherReference URI='OEBPS/text/two.xhtml'/>"
            + "</CipherData></EncryptedData></encryption>")]
        public void ProtectedEpubGetsTheLicenceErrorAndShowsNoText(string name, string content)
        {
            EngineLoad load = LoadThroughEngine(WriteEpub(new KeyValuePair<string, string>(name, content)), "application/epub+zip");

            Assert.Equal(3, load.State);
            Assert.Equal(DocLoadError.AddAccountRequired, LoaderErrorFor(load.Errors.Single()));
            Assert.Equal(0, NativeCommandExecutor.Instance.GetPageCount(load.Document));
            NativeCommandExecutor.Instance.DisposeDocument(load.Document);
        }

        [Fact]
        public void SelectedRangeHasTheBoxThatHitTestMapsBackIntoIt()
        {
            IntPtr document = Load(WriteEpub(), "application/epub+zip");
            NativeCommandExecutor engine = NativeCommandExecutor.Instance;
            IntPtr renderer = engine.CreateRenderer(document, null, null);
            engine.SetViewport(renderer, 400, 600);

            Range hit;
            using (Location beginning = engine.GetBeginning(document))
            using (Location end = engine.GetEnd(document))
            {
                Assert.True(engine.FindText(document, beginning, end, SearchFlags.None, "dog ran", out hit));
            }
            IntPtr rangeInfo = engine.GetRangeInfo(renderer, hit.Beginning, hit.End);
            Assert.Equal(1, engine.GetBoxNum(rangeInfo));
            NativeCommandExecutor.RECT box = engine.GetBox(rangeInfo, 0).Value;
            engine.ReleaseRangeInfo(rangeInfo);

            using (Location inside = engine.HitTest(renderer, box.left + 1, (box.top + box.bottom) / 2.0))
            {
                Assert.True(engine.CompareLocations(hit.Beginning, inside) <= 0 && engine.CompareLocations(inside, hit.End) <= 0);
            }
            engine.NextScreen(renderer);
            rangeInfo = engine.GetRangeInfo(renderer, hit.Beginning, hit.End);
            Assert.Equal(0, engine.GetBoxNum(rangeInfo));
            engine.ReleaseRangeInfo(rangeInfo);
            hit.Dispose();
            engine.DisposeRenderer(renderer);
            engine.DisposeDocument(document);
        }

        [Fact]
        public void HighlightIsRemovedUnderTheIndexTheProgramGaveIt()
        {
            IntPtr document = Load(WriteEpub(), "application/epub+zip");
            NativeCommandExecutor engine = NativeCommandExecutor.Instance;
            IntPtr renderer = engine.CreateRenderer(document, null, null);
            var annotation = new Range(engine.GetBeginning(document), engine.GetEnd(document)) { HighlightType = HighlightType.Annotation, Index = 0 };
            var selection = new Range(engine.GetBeginning(document), engine.GetEnd(document)) { HighlightType = HighlightType.Selection };

            engine.AddHighlight(renderer, annotation);
            engine.AddHighlight(renderer, selection);
            engine.RemoveHighlight(renderer, annotation);

            Assert.Equal(0, annotation.Index);
            Assert.Throws<KeyNotFoundException>(() => engine.NavigateToHighlight(renderer, annotation));
            engine.NavigateToHighlight(renderer, selection);
            engine.DisposeRenderer(renderer);
            engine.DisposeDocument(document);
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
