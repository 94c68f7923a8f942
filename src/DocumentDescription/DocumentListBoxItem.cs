/*
 * Builds the read-only display values for one library entry in a list: cover, title, author, type,
 * date added, delete button and loan badge. All values are copied from the LibraryItem once in the
 * constructor. A later change to the item shows only when a new DocumentListBoxItem is built.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TormeRa.Pages;

namespace TormeRa.DocumentDescription
{
    public class DocumentListBoxItem
    {
        /// <summary>
        /// Localized expired-loan text, loaded once for all instances.
        /// </summary>
        private static readonly string s_loanExpiredText;

        private readonly ImageSource m_thumbnailSource;
        private readonly string m_title;
        private readonly string m_author;
        private readonly string m_docType;
        private readonly string m_docTypeAndDateAdded;
        private readonly Visibility m_deleteButtonVisibility;

        private readonly Visibility m_loanInfoVisibility;
        private readonly string m_loanInfoText;
        private readonly string m_loanRemainingDays;
        private readonly Brush m_loanInfoBackground;
        private readonly Brush m_loanInfoForeground;

        private readonly LibraryItem m_libraryItem;

        private readonly bool m_isCloudItem;

        public ImageSource ThumbnailSource { get { return m_thumbnailSource; } }
        public string Title { get { return m_title; } }

        public bool IsCloudItem {
            get { return m_isCloudItem; }
        }
        public string Author { get { return m_author; } }
        public string DocType { get { return m_docType; } }
        public string DocTypeAndDateAdded { get { return m_docTypeAndDateAdded; } }
        public Visibility DeleteButtonVisibility { get { return m_deleteButtonVisibility; } }

        public Visibility LoanInfoVisibility { get { return m_loanInfoVisibility; } }
        public string LoanInfoText { get { return m_loanInfoText; } }
        public string LoanRemainingDays { get { return m_loanRemainingDays; } }
        public Brush LoanInfoBackground { get { return m_loanInfoBackground; } }
        public Brush LoanInfoForeground { get { return m_loanInfoForeground; } }

        public LibraryItem LibraryItem { get { return m_libraryItem; } }

        static DocumentListBoxItem()
        {
            s_loanExpiredText = App.GetString("ExpiredLoanText");
        }

        public DocumentListBoxItem(LibraryItem libraryItem, bool showDeleteButton)
        {
            m_libraryItem = libraryItem;
            m_thumbnailSource = libraryItem.CoverImage;
            m_title = libraryItem.Name;
            m_author = libraryItem.Author;
            m_docType = libraryItem.TypeCharacteristics.TypeName;
            // The add date uses the current culture's short date format and is filled into the
            // localized mask together with the type name.
            m_docTypeAndDateAdded = String.Format(App.GetString("DocTypeAndDateAdded"), m_docType, libraryItem.AddDate.ToShortDateString());
            // Hidden, unlike Collapsed in WPF, keeps the button's space in the layout when it is
            // not shown.
            m_deleteButtonVisibility = showDeleteButton ? Visibility.Visible : Visibility.Hidden;
            // Computed for every item, whether it is on loan or not. The badge text below uses the
            // other form of GetLoanExpirationTime.
            m_loanRemainingDays = libraryItem.GetLoanExpirationTime(false);
            // True only when the item is a LanvovexCloudLibraryItem.
            m_isCloudItem = libraryItem is LanvovexCloudLibraryItem;

            var loanExpirationDate = libraryItem.LoanExpirationDate;
            if (loanExpirationDate != null)
            {
                m_loanInfoVisibility = Visibility.Visible;
                m_loanInfoText = libraryItem.GetLoanExpirationTime( true );

                // Compared with the local clock. An expiry already past paints both brushes red; a
                // future one uses black and gray.
                if (loanExpirationDate < DateTime.Now) // expired
                {
                    m_loanInfoBackground = Brushes.Firebrick;
                    m_loanInfoForeground = Brushes.Firebrick;
                } else
                {
                    m_loanInfoBackground = Brushes.Black;
                    m_loanInfoForeground = Brushes.Gray;
                }
            } else
            {
                // Items with no loan date hide the badge and leave its text and brushes null.
                m_loanInfoVisibility = Visibility.Hidden;
            }
        }
    }
}
