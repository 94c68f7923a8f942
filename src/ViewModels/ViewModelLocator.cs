using System;
using System.Windows;
using TormeRa.DocumentDescription;

namespace TormeRa.ViewModels
{
    /// <summary>
    /// The application resource "viewModelLocator". Each view model is made on first use, on the
    /// application's thread: LibraryViewModel reads App.LibraryPage, which exists only once the
    /// library page has been made, and the network timer may ask first from another thread.
    /// </summary>
    public class ViewModelLocator
    {
        private LibraryViewModel m_libraryViewModel;
        private ReaderViewModel m_readerViewModel;
        private GraphApi m_graphApiViewModel;

        public LibraryViewModel LibraryViewModel
        {
            get { return m_libraryViewModel ?? (m_libraryViewModel = OnApplicationThread(() => m_libraryViewModel ?? new LibraryViewModel(this))); }
        }

        public ReaderViewModel ReaderViewModel
        {
            get { return m_readerViewModel ?? (m_readerViewModel = OnApplicationThread(() => m_readerViewModel ?? new ReaderViewModel(new Document(), this))); }
        }

        public GraphApi GraphApiViewModel
        {
            get { return m_graphApiViewModel ?? (m_graphApiViewModel = OnApplicationThread(() => m_graphApiViewModel ?? new GraphApi(this))); }
        }

        private static T OnApplicationThread<T>(Func<T> create)
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? create() : dispatcher.Invoke(create);
        }
    }
}
