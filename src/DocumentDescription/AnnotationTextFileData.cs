/*
 * Exports a book's annotations to a plain-text file. Each instance precomputes the text of one
 * annotation: a detail line, a flattened excerpt and any note text. The static
 * GenerateAnnotationTextFile writes a book header followed by one block per instance, using
 * localized separator and header strings loaded once. Excerpts are written only while the
 * permission set allows, and each excerpt written consumes one excerpt permission.
 */
using System.IO;
using TormeRa.Infractructure;
using TormeRa.Pages;
using TormeRa.Settings;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    public class AnnotationTextFileData
    {
        private static readonly string s_noExcerptPermissionLine;
        private static readonly string s_noteSeparator;
        private static readonly string s_excerptHeader;
        private static readonly string s_noteHeader;

        private readonly string m_detailLine;
        private readonly string m_noteLine;
        private readonly string m_excerpt;

        static AnnotationTextFileData()
        {
            s_noExcerptPermissionLine = App.GetString(("ExportAnnotationNoExcerptPermission"));
            s_noteSeparator = App.GetString("ExportAnnotationNoteSeparator");
            s_excerptHeader = App.GetString("ExportAnnotationExcerptHeader");
            s_noteHeader = App.GetString("ExportAnnotationNoteHeader");
        }

        public AnnotationTextFileData(Annotation annotation, ViewModelDoc viewModelDoc)
        {
            // Dates are shown in local time. An annotation without a date leaves the date slot of
            // the detail mask empty.
            string date = annotation.Date.HasValue ? AppSettings.ConvertDateTimeToFormattedString(annotation.Date.Value.ToLocalTime()) : string.Empty;
            m_detailLine = string.Format(App.GetString("ExportAnnotationDetailMask"), annotation.GetHumanReadablePageNumber(viewModelDoc), date);
            // Only note annotations carry their own text. Other types get an empty note line,
            // which suppresses the note block when writing.
            m_noteLine = annotation.Type == AnnotationType.Note ? annotation.Content : string.Empty;

            var content = annotation.GetName(viewModelDoc);
            // Line feeds become spaces; for example, "first\nsecond" is exported as "first
            // second".
            m_excerpt = content.Replace('\n', ' ');
        }

        public string GenerateExcerptLine(PermissionSet permissions)
        {
            // A null permission set means no limit. Otherwise each excerpt written uses up one
            // excerpt permission, so with two permitted and three annotations the third gets the
            // no-permission line instead.
            if (permissions == null || permissions.IsPermissionAvailable(PermissionType.Excerpt))
            {
                if (permissions != null)
                {
                    permissions.ConsumePermission(PermissionType.Excerpt);
                }

                return m_excerpt;
            }

            return s_noExcerptPermissionLine;
        }

        /// <summary>
        /// Overwrites any existing file. Annotations are written in array order, and that order
        /// also decides which ones keep their excerpt when permissions run out.
        /// </summary>
        public static void GenerateAnnotationTextFile(string filename, DocumentLibraryItem libraryItem,
                                               AnnotationTextFileData[] annotationData, PermissionSet permissions)
        {
            using (var writer = new StreamWriter(filename, false))
            {
                writer.WriteLine(libraryItem.Name);
                writer.WriteLine(libraryItem.Author);
                writer.WriteLine(libraryItem.ContentRecord.Metadata.Publisher);
                writer.WriteLine();

                foreach (AnnotationTextFileData data in annotationData)
                {
                    writer.WriteLine();
                    writer.WriteLine(s_noteSeparator);
                    writer.WriteLine();
                    writer.WriteLine(data.m_detailLine);
                    writer.WriteLine();
                    writer.WriteLine(s_excerptHeader);
                    writer.WriteLine(data.GenerateExcerptLine(permissions));
                    // The note block is skipped when the note text is null or empty, even for a
                    // note annotation.
                    if (!string.IsNullOrEmpty(data.m_noteLine))
                    {
                        writer.WriteLine();
                        writer.WriteLine(s_noteHeader);
                        writer.WriteLine(data.m_noteLine);
                    }
                }
            }
        }
    }
}
