/*
 * Edits one reference for an annotation through an AddReferenceViewModel. It listens for changes
 * to the reference and citation output strings and renders each into its rich text box. Link
 * markers are removed, and the text between the first italic start and end markers is set in
 * italics. The handler is attached when the window loads and detached when it closes through OK or
 * Cancel.
 */
using TormeRa.Infractructure.References;
using System.Windows;
using TormeRa.DocumentDescription;
using TormeRa.ViewModels;
using System;

namespace TormeRa.Pages
{
    public partial class ReferenceDialogBox : Controls.ReaderDialog
    {
        private AddReferenceViewModel AddReferenceViewModel {
            get { return (AddReferenceViewModel)DataContext; }
        }

        public ReferenceDialogBox(ReaderViewModel readerViewModel, Annotation annotation)
        {
            InitializeComponent();
            DataContext = new AddReferenceViewModel(readerViewModel, annotation);
        }

        protected virtual void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The handler is attached before Initialize, so outputs raised during initialization
            // are rendered too.
            AddReferenceViewModel.PropertyChanged += OnAddReferenceViewModelPropertyChanged;
            AddReferenceViewModel.Initialize();
        }

        void OnAddReferenceViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "ReferenceOutput":
                    RefreshRichEditBox(RichTextBoxReference, AddReferenceViewModel.ReferenceOutput);
                    break;

                case "CitationOutput":
                    RefreshRichEditBox(RichTextBoxCitation, AddReferenceViewModel.CitationOutput);
                    break;
            }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Unload();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Unload();
        }

        private void Unload()
        {
            // Detaching the handler stops the view model from calling back into this closed
            // window.
            AddReferenceViewModel.PropertyChanged -= OnAddReferenceViewModelPropertyChanged;
            Close();
        }

        private static void RefreshRichEditBox(System.Windows.Controls.RichTextBox richTextBox, string content)
        {
            // Link markers are dropped, but their inner text is kept as ordinary text.
            var removeLinks = "START_LINK_LANVOVEX";
            content = content.Replace(removeLinks, "");
            removeLinks = "END_LINK_LANVOVEX";
            content = content.Replace(removeLinks, "");

            var plainText = content;
            // Only the first italic pair is formatted; any later markers stay in the text. For
            // example, "A START_ITALIC_LANVOVEXTitleEND_ITALIC_LANVOVEX p. 5" becomes "A ", italic
            // "Title", then " p. 5".
            if (content.Contains("START_ITALIC_LANVOVEX"))
            {
                var italicText = ExtractString(content, "START_ITALIC_LANVOVEX", "END_ITALIC_LANVOVEX");

                plainText = content.Substring(0, content.IndexOf("START_ITALIC_LANVOVEX", StringComparison.Ordinal));
                var end = content.IndexOf("END_ITALIC_LANVOVEX", StringComparison.Ordinal);
                // Length of the text after the end marker. With content of length 40, the end
                // marker at 20 and a marker length of 19, this gives 1 character.
                var endCont = content.Length - end - "END_ITALIC_LANVOVEX".Length;
                var aftertext = content.Substring(content.IndexOf("END_ITALIC_LANVOVEX", StringComparison.Ordinal) + "END_ITALIC_LANVOVEX".Length, endCont);

                // The document is rebuilt as one paragraph holding the three inlines.
                richTextBox.Document.Blocks.Clear();
                var paragraph = new System.Windows.Documents.Paragraph();
                paragraph.Inlines.Add(plainText);
                paragraph.Inlines.Add(new System.Windows.Documents.Italic(new System.Windows.Documents.Run(italicText)));
                paragraph.Inlines.Add(aftertext);

                richTextBox.Document.Blocks.Add(paragraph);
            }
            else
            {
                // Without italics, the document is rebuilt as one paragraph holding the text.
                richTextBox.Document.Blocks.Clear();
                richTextBox.Document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(plainText)));
            }
        }
        private static string ExtractString(string text, string startTag, string endTag)
        {
            // Takes the text between the first start tag and the first end tag after it. If the
            // end tag is missing, IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            int startPos = text.IndexOf(startTag) + startTag.Length;
            int endPos = text.IndexOf(endTag, startPos);

            return text.Substring(startPos, endPos - startPos);
        }
    }
}
