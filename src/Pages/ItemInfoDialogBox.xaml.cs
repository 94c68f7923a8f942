/*
 * Shows the details of one library item in a dialog and connects its buttons to actions on the
 * library page and view model. The constructor chooses which fields and buttons appear from the
 * item's runtime type. Local documents get full metadata. Cloud items show only Download among the
 * actions. Unloaded items lose the publisher and last-read rows. Any other type throws. Read,
 * Return and Delete close the dialog before acting, and Return and Delete first need a confirming
 * answer from a modal confirmation dialog that shares this dialog's owner.
 */
using System;
using System.Windows;
using TormeRa.Controls;
using TormeRa.DocumentDescription;
using TormeRa.Interop;
using TormeRa.Lanvovex;
using TormeRa.Settings;
using TormeRa.ViewModels;

namespace TormeRa.Pages
{
    public partial class ItemInfoDialogBox : ReaderDialog
    {
        /// <summary>
        /// Set once in the constructor; every click handler acts on these same instances.
        /// </summary>
        private readonly LibraryItem m_libraryItem;
        private readonly ILibraryPage m_libraryPage;
        private readonly LibraryViewModel m_viewModel;

        public ItemInfoDialogBox(LibraryItem libraryItem, ILibraryPage libraryPage, LibraryViewModel viewModel)
        {
            InitializeComponent();

            m_libraryItem = libraryItem;
            m_libraryPage = libraryPage;
            m_viewModel = viewModel;

            TitleTextBox.Text = m_libraryItem.Name;
            FormatTextBox.Text = m_libraryItem.TypeCharacteristics.TypeName;

            // The stored add date is converted to local time before formatting.
            AddedDateTextBox.Text = AppSettings.ConvertDateTimeToFormattedString(m_libraryItem.AddDate.ToLocalTime());
            // Return appears only for items with a loan expiration date, and the cloud branch
            // below hides it again.
            ReturnButton.Visibility = m_libraryItem.LoanExpirationDate != null ? Visibility.Visible : Visibility.Collapsed;
            DownloadButton.Visibility = m_libraryItem is LanvovexCloudLibraryItem ? Visibility.Visible : Visibility.Collapsed;

            if (m_libraryItem is DocumentLibraryItem)
            {
                FillFieldsForValidDocument(m_libraryItem as DocumentLibraryItem);
            }
            else if (m_libraryItem is LanvovexCloudLibraryItem)
            {
                // Hides the actions that need a local document; the return handler reads the loan
                // id through a DocumentLibraryItem.
                ReadButton.Visibility = Visibility.Collapsed;
                DeleteButton.Visibility = Visibility.Collapsed;
                ReturnButton.Visibility = Visibility.Collapsed;
                FillFieldsForCloudDocument(m_libraryItem as LanvovexCloudLibraryItem);
            }
            else if (m_libraryItem is UnloadedDocumentLibraryItem)
            {
                RemoveFieldsForUnloadedDocument();
            }
            else
            {
                // A null item never reaches this line, because the constructor already read its
                // Name above.
                throw new ArgumentException("The \"libraryItem\" parameter is not of a type that ItemInfoDialogBox can deal with.");
            }
        }

        private void FillFieldsForValidDocument(DocumentLibraryItem docItem)
        {
            AuthorTextBox.Text = docItem.Author;
            PublisherRun.Text = docItem.ContentRecord.Metadata.Publisher;
            LoanRemainingDaysTextBox.Text = docItem.GetLoanExpirationTime(false);

            // Without a loan, the expiration row stays empty.
            if (docItem.LoanExpirationDate != null)
            {
                DateTime expirationDate = docItem.LoanExpirationDate.Value;
                // The localized mask receives the formatted date; unlike the added and last-read
                // dates, this date is not converted to local time.
                LoanExpirationDateTextBox.Text = String.Format(App.GetString("ExpirationDateMask"), AppSettings.ConvertDateTimeToFormattedString(expirationDate));
            }

            if (docItem.ContentRecord.LastRead != null)
            {
                LastReadDateTextBox.Text = AppSettings.ConvertDateTimeToFormattedString(docItem.ContentRecord.LastRead.Date.ToLocalTime());
            }
        }

        private void FillFieldsForCloudDocument(LanvovexCloudLibraryItem lanvovexCloudLibraryItem)
        {
            LanvovexBook lanvovexBook = lanvovexCloudLibraryItem.LanvovexBook;
            // Without a book, author, publisher and loan text stay blank, while title, format and
            // added date remain set by the constructor.
            if (lanvovexBook == null)
            {
                return;
            }
            LoanRemainingDaysTextBox.Text = lanvovexCloudLibraryItem.GetLoanExpirationTime(false);
            AuthorTextBox.Text = lanvovexBook.creator;
            PublisherRun.Text = lanvovexBook.publisher;
        }

        private void RemoveFieldsForUnloadedDocument()
        {
            // Collapsing the TextBlock also hides its PublisherRun; author and loan text are
            // simply left unset.
            PublisherTextBox.Visibility = Visibility.Collapsed;
            LastReadDateLabel.Visibility = Visibility.Collapsed;
            LastReadDateTextBox.Visibility = Visibility.Collapsed;
        }

        private void OnReadClick(object sender, RoutedEventArgs e)
        {
            // The dialog closes before the page opens the book.
            Close();
            m_libraryPage.OpenBook(m_libraryItem);
        }

        private void OnReturnClick(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns a nullable result, and both null and false count as a refusal.
            bool? wantsToReturnLoan = new ConfirmationDialogBox(ConfirmationDialogs.Return) {Owner = Owner}.ShowDialog();

            if (wantsToReturnLoan == null || wantsToReturnLoan == false)
            {
                return;
            }

            // The dialog is already closed when the outcome message appears.
            Close();

            // The LoanReturner is disposed after a single return attempt.
            using (LoanReturner loanReturner = new LoanReturner((m_libraryItem as DocumentLibraryItem).ContentRecord.PrivateData.LoanId))
            {
                if (loanReturner.ReturnLoan())
                {
                    App.DisplaySimpleMessage("LoanedBookMessageTitle", "LoanedBookSuccessfullyReturned");
                    // The item leaves the view model only when the return succeeds; on failure it
                    // stays in the library.
                    m_viewModel.DeleteBook(m_libraryItem);
                }
                else
                {
                    App.DisplaySimpleMessage("LoanedBookMessageTitle", "FailedToReturnLoanedBook");
                }
            }
        }

        private void OnDeleteClick(object sender, RoutedEventArgs e)
        {
            bool? wantsToDelete = new ConfirmationDialogBox(ConfirmationDialogs.Delete) {Owner = Owner}.ShowDialog();

            // This uses the same rule: only an explicit true deletes.
            if (wantsToDelete != null && (bool) wantsToDelete)
            {
                Close();
                m_viewModel.DeleteBook(m_libraryItem);
            }
        }

        private void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            // Repeats the constructor's rule that Download applies only to cloud items.
            if (!(m_libraryItem is LanvovexCloudLibraryItem)) {
                return;
            }
            m_viewModel.FulfillCloudItem(m_libraryItem as LanvovexCloudLibraryItem);
            // Unlike the other actions, this dialog closes only after fulfilment has been
            // requested.
            Close();
        }
    }
}
