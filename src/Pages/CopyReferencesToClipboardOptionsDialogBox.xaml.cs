/*
 * Modal dialog that asks which parts of the selected references to copy. The three read-only
 * properties report the checkboxes, and DialogResult tells the caller whether OK or Cancel was
 * clicked.
 */
using System.Windows;
using TormeRa.Controls;

namespace TormeRa.Pages
{
    public partial class CopyReferencesToClipboardOptionsDialogBox : ReaderDialog
    {
        public CopyReferencesToClipboardOptionsDialogBox()
        {
            InitializeComponent();
        }

        public bool AreReferencesSelected
        {
            // An indeterminate (null) checkbox counts as not selected.
            get { return CheckBoxReferences.IsChecked != null && CheckBoxReferences.IsChecked.Value; }
        }
        public bool AreCitationsSelected
        {
            get { return CheckBoxCitations.IsChecked != null && CheckBoxCitations.IsChecked.Value; }
        }

        public bool AreExcerptsSelected
        {
            get { return CheckBoxExcerpts.IsChecked != null && CheckBoxExcerpts.IsChecked.Value; }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            // The caller copies only when DialogResult is true.
            DialogResult = true;
            Close();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
