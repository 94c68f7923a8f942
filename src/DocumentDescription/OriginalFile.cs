namespace TormeRa.DocumentDescription
{
    using global::TormeRa.Pages;
    using global::TormeRa.ViewModels;
    using System;
    using System.IO;

    /// <summary>
    /// This class represents 
    ///  - an ACSm file if it is not downloaded
    ///  - an EPub or PDF file if it is not downloaded
    /// And 
    ///  - a DocumentLibraryItem if it is downloaded
    ///  - an UnloadedDocumentLibraryItem if it is no downloaded
    /// 
    /// </summary>       
    public abstract class OriginalFile
    {
        /// <summary>
        /// An array containing all the OriginalFileFactory classes that can create OriginalFile classes
        /// </summary>
        private static readonly OriginalFileFactory[] s_originalFileFactories;

        private readonly LibraryViewModel m_viewModel;

        private readonly FileInfo m_fileInfo;

        /// <summary>
        /// This value should be true if this item concerns the temp (download) folder
        /// </summary>
        private readonly bool m_isTemporaryFile;

        /// <summary>
        /// Is this the item belongs to an internal download
        /// (for a Lanvovex bookshelf access) or an external one
        /// </summary>
        private readonly bool m_isInternalDownload;

        /// <summary>
        /// Static constructor
        /// </summary>
        static OriginalFile()
        {
            s_originalFileFactories = new OriginalFileFactory[]
            {
                new DocumentOriginalFileFactory(),
                new AcsmOriginalFileFactory(),
            };
        }

        protected NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        ///  Protected constructor
        /// </summary>
        protected OriginalFile(string filename, LibraryViewModel viewModel, bool isTemporaryFile, bool isInternalDownload)
        {
            log.Debug("OriginalFile ctor: '{0}' isTemp:{1} isInternalDownload:{2}", filename,isTemporaryFile, isInternalDownload);
            this.m_viewModel = viewModel;
            this.m_fileInfo = new FileInfo(filename);
            this.m_isTemporaryFile = isTemporaryFile;
            this.m_isInternalDownload = isInternalDownload;
        }

        /*
         * Properties 
         */

        protected LibraryViewModel ViewModel
        {
            get { return this.m_viewModel; }
        }

        protected FileInfo FileInfo
        {
            get { return this.m_fileInfo; }
        }

        public string Filename
        {
            get { return this.m_fileInfo.FullName; }
        }

        protected bool IsTemporaryFile
        {
            get { return this.m_isTemporaryFile; }
        }

        protected bool IsInternalDownload
        {
            get { return this.m_isInternalDownload; }
        }

        /*
         * Static methods
         */

        public static OriginalFile CreateOriginalFile(Uri uri, String contentType, LibraryViewModel viewModel, bool isInternalDownload, String forceFilename = null)
        {
            // We use forceFilename for downloads where
            // the extension of the LocalPath is not ok
            string fname = forceFilename ?? Path.GetFileName(uri.LocalPath);
            string filename = Path.Combine(Settings.AppSettings.TemporaryPath, fname);
          
            // find a OriginalFileFactory that matches the mime type
            foreach (OriginalFileFactory factory in s_originalFileFactories)
            {
                if (factory.MatchMimeType(contentType))
                {
                    filename = factory.AddExtension(filename, contentType);
                    return factory.CreateInstance(filename, viewModel, true, isInternalDownload);
                }
            }

            // return null to say that we have no match
            return null;
        }   
        
        public static OriginalFile CreateOriginalFile(Uri uri, LibraryViewModel viewModel, bool isInternalDownload)
        {
            return CreateOriginalFile(Path.Combine(Settings.AppSettings.TemporaryPath, Path.GetFileName(uri.LocalPath)), viewModel, true, isInternalDownload);
        }
        /// <summary>
        /// This method uses the OriginalFileFactory classes to create an OriginalFile class
        /// The factory is selected on the basis of the file's extension
        /// </summary>
        /// <param name="filename">The filename pointed by the given node</param>
        /// <returns>The OriginalFile object</returns>
        public static OriginalFile CreateOriginalFile(string filename, LibraryViewModel viewModel, bool isTemporaryFile, bool isInternalDownload)
        {
            // find a OriginalFileFactory that matches the filename
            foreach (OriginalFileFactory factory in s_originalFileFactories)
            {
                if (factory.MatchExtension(filename))
                {
                    return factory.CreateInstance(filename, viewModel, isTemporaryFile, isInternalDownload);
                }
            }

            // return null to say that we have no match
            return null;
        }

        /*
         * Public methods
         */

        public abstract bool AddOriginalFile();

        public abstract void OpenOriginalFile();
        
        /*
         * Protected methods
         */

        protected async void OpenFile(LibraryItem itemToOpen)
        {
            log.Info("OriginalFile.OpenFile");
            bool canReadDocument;

            var document = ViewModel.GetDocumentLibraryItem(itemToOpen);
            canReadDocument = (document != null);
            
            if (canReadDocument)
            {
                canReadDocument = await App.Instance.DocumentPage.OpenLibraryItem(document);
            }
            if (canReadDocument)
            {
                ViewModel.NowReadingItem = document;
                ((System.Windows.Navigation.NavigationWindow)App.Instance.MainWindow).NavigationService.Navigate(App.Instance.DocumentPage);
            }
        }

    }
}
