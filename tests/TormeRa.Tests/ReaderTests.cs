using System;
using System.Collections.Generic;
using TormeRa.DocumentDescription;
using TormeRa.Infractructure;
using Xunit;

namespace TormeRa.Tests
{
    /// <summary>
    /// Browse annotations: the notes list filters on Annotation.Type and sorts by date with
    /// AnnotationDateComparer. The rest of the reader page's jobs (the location order, the export
    /// file, the read-aloud buttons) run through Document, ReaderViewModel or App, whose types do not
    /// load under Mono.
    /// </summary>
    public class ReaderTests
    {
        private static Annotation CreateAnnotation(string excerpt, string note, DateTime date)
        {
            return new Annotation("id", "#FFC400", "start", "end", null, excerpt, note, "1", date);
        }

        [Theory]
        [InlineData("a passage", "Bookmark", AnnotationType.Bookmark)]
        [InlineData(null, "bookmark", AnnotationType.Bookmark)]
        [InlineData("a passage", "my note", AnnotationType.Note)]
        [InlineData("a passage", null, AnnotationType.Highlight)]
        [InlineData(null, null, AnnotationType.Bookmark)]
        public void TheNoteTypeFilterFollowsContentAndExcerpt(string excerpt, string note, AnnotationType expected)
        {
            Assert.Equal(expected, CreateAnnotation(excerpt, note, DateTime.UtcNow).Type);
        }

        [Fact]
        public void NotesOrderedByDateStartWithUndatedOnesThenOldestFirst()
        {
            var newer = CreateAnnotation("b", null, new DateTime(2020, 5, 2));
            var older = CreateAnnotation("a", null, new DateTime(2019, 1, 1));
            var undated = CreateAnnotation("c", null, DateTime.UtcNow);
            undated.Date = null;

            var notes = new List<Annotation> { newer, undated, older };
            notes.Sort(new AnnotationDateComparer());

            Assert.Equal(new[] { undated, older, newer }, notes.ToArray());
        }
    }
}
