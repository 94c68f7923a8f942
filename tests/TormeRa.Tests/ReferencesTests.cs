using System;
using System.Linq;
using TormeRa.Infractructure.References;
using Xunit;

namespace TormeRa.Tests
{
    public class ReferencesTests
    {
        private const string c_url = "https://app.bookshelf.example/read/7";

        /// <summary>
        /// A reference as AddReferenceViewModel makes it: the title with its subtitle, the authors
        /// through AuthorProcessor, the outputs from the chosen style's renderer.
        /// </summary>
        private static Reference CreateReference(ReferenceStyle style, string authors, string year, string title, string subtitle, double page = 1)
        {
            var reference = new Reference(7, style, authors, year, string.IsNullOrEmpty(subtitle) ? title : title + ": " + subtitle, subtitle,
                                          "An excerpt", new DateTime(2026, 3, 5), c_url);
            var authorsList = AuthorProcessor.ProcessAuthors(authors);
            reference.HaveAuthors = authorsList != null && authorsList.Any();
            if (style == ReferenceStyle.APA)
            {
                reference.SetOutputs(APARenderer.RenderReference(reference, authorsList), APARenderer.RenderCitation(reference, authorsList));
            }
            else
            {
                reference.SetOutputs(HarvardRenderer.RenderReference(reference, authorsList), HarvardRenderer.RenderCitation(reference, authorsList));
            }
            reference.SetLocations(page, page.ToString(), "start", "end");
            return reference;
        }

        [Theory]
        [InlineData(ReferenceStyle.APA,
                    "Smith, J. P., Doe, J., & Brown, A. B. (n.d.). The Art of Things: A Guide. Retrieved from " + c_url,
                    "(Smith, Doe & Brown, n.d.)")]
        [InlineData(ReferenceStyle.Harvard,
                    "Smith, J.P., Doe, J. and Brown, A.B. (n.d.) The Art of Things: A Guide. Available at: " + c_url + " (Accessed: 5 March 2026).",
                    "(Smith, Doe and Brown, n.d.)")]
        public void CitationOfSeveralAuthorsWithoutYearIsRenderedInTheChosenStyle(ReferenceStyle style, string expectedReference, string expectedCitation)
        {
            var reference = CreateReference(style, "Smith, John Paul / Doe, Jane / Brown, A. B.", "", "The Art of Things", "A Guide");

            Assert.Equal(expectedReference, reference.ReferenceOutputNoTag);
            Assert.Equal(expectedCitation, reference.CitationOutputNoTag);
            Assert.Contains("<i>The Art of Things: A Guide</i>", reference.ReferenceOutputWithHtmlTag);
        }

        [Theory]
        [InlineData("Smith, J. P.", "J P")]
        [InlineData("Smith, JP", "J P")]
        public void EachInitialOfTheGivenNamesIsKept(string authors, string expectedInitials)
        {
            Assert.Equal(expectedInitials, string.Join(" ", AuthorProcessor.ProcessAuthors(authors)[0].Initials));
        }

        [Fact]
        public void ReferencesAreKeptInOrderOfAuthorOrTitleThenYearThenPage()
        {
            var viewModel = new ReferencesViewModel();
            foreach (var reference in new[]
                {
                    CreateReference(ReferenceStyle.APA, "Smith, John", "2010", "Late", null, 5),
                    CreateReference(ReferenceStyle.APA, "Adams, Ann", "2015", "First", null, 9),
                    CreateReference(ReferenceStyle.APA, "Smith, John", "2004", "Early", null, 8),
                    CreateReference(ReferenceStyle.APA, null, "1999", "Beta", null, 2),
                    CreateReference(ReferenceStyle.APA, "Smith, John", "2010", "Late", null, 3),
                })
            {
                viewModel.References.Add(new ReferenceViewModel(reference));
            }

            Assert.Equal(new[] { "First 9", "Beta 2", "Early 8", "Late 3", "Late 5" },
                         viewModel.References.Select(r => r.Reference.Title + " " + r.Reference.Page));
        }

        [Theory]
        [InlineData(ReferenceClipboardOptions.None, "", "<p></p>")]
        [InlineData(ReferenceClipboardOptions.Excerts, "x < y", "<p>x &lt; y</p>")]
        [InlineData(ReferenceClipboardOptions.Citations, "(Doe, 2001)", "<p>(Doe, 2001)</p>")]
        [InlineData(ReferenceClipboardOptions.References, "Doe, J. (2001). A & B.", "<p>Doe, J. (2001). <i>A &amp; B</i>.</p>")]
        [InlineData(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.Citations,
                    "x < y|(Doe, 2001)", "<p>x &lt; y<br><br>(Doe, 2001)</p>")]
        [InlineData(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.References,
                    "x < y|Doe, J. (2001). A & B.", "<p>x &lt; y<br><br>Doe, J. (2001). <i>A &amp; B</i>.</p>")]
        [InlineData(ReferenceClipboardOptions.Citations | ReferenceClipboardOptions.References,
                    "Doe, J. (2001). A & B.|(Doe, 2001)", "<p>Doe, J. (2001). <i>A &amp; B</i>.<br><br>(Doe, 2001)</p>")]
        [InlineData(ReferenceClipboardOptions.Excerts | ReferenceClipboardOptions.Citations | ReferenceClipboardOptions.References,
                    "x < y|Doe, J. (2001). A & B.|(Doe, 2001)", "<p>x &lt; y<br><br>Doe, J. (2001). <i>A &amp; B</i>.<br><br>(Doe, 2001)</p>")]
        public void ClipboardTextAndHtmlHoldTheChosenParts(ReferenceClipboardOptions options, string expectedText, string expectedHtml)
        {
            var reference = new Reference(7, ReferenceStyle.APA, "Doe, Jane", "2001", "A & B", null, "x < y", new DateTime(2026, 3, 5), c_url);
            reference.SetOutputs(string.Format("Doe, J. (2001). {0}A & B{1}.", Reference.ItalicStartTag, Reference.ItalicEndTag), "(Doe, 2001)");
            var viewModel = new ReferenceViewModel(reference);

            string separator = Environment.NewLine + Environment.NewLine;
            Assert.Equal(expectedText.Replace("|", separator), viewModel.GetClipboardTextContent(options));
            Assert.Equal(expectedHtml, viewModel.GetClipboardHtmlContent(options));
        }
    }
}
