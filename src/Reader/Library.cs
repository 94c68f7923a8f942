/*
 * Connects the native library object to the app's library view. It creates the native library,
 * registers five callbacks and, whenever a content record is added or changed, adds the book file
 * behind that record to the library view model. The acquisition method set by
 * SetAcquisitionMethodType is applied to such books until ResetAcquisitionMethodType clears it;
 * the fulfiller sets it around each fulfillment. The book added last in this way is exposed as
 * LastFulfilledItem.
 */
using System;
using System.Text;
using TormeRa.Interop;
using System.IO;
using System.Windows;
using TormeRa.ViewModels;
using TormeRa.DocumentDescription;
using TormeRa.Pages;
using TormeRa.Infractructure;

namespace TormeRa.Reader
{
    /// <summary>
    /// Wrapper for the RMS SDK's library object.
    /// </summary>
    public class Library
    {
        private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The callbacks are held in fields so they stay reachable while native code can call them.
        /// </summary>
        private readonly NativeCommandExecutor.LibraryLoaded m_libraryLoaded;
        private readonly NativeCommandExecutor.ContentRecordAdded m_contentRecordAdded;
        private readonly NativeCommandExecutor.ContentRecordChanged m_contentRecordChanged;
        private readonly NativeCommandExecutor.ContentRecordRemoved m_contentRecordRemoved;
        private readonly NativeCommandExecutor.ThumbnailChanged m_thumbnailChanged;

        private readonly IntPtr m_library;

        /// <summary>
        /// Null when the last added or changed record had no existing file or its file could not be
        /// accessed.
        /// </summary>
        private LibraryItem m_lastFulfilledLibraryItem;
        public LibraryItem LastFulfilledItem
        {
            get
            {
                return m_lastFulfilledLibraryItem;
            }
        }

        public Library()
        {
            m_library = NativeCommandExecutor.Instance.CreateLibrary();
            m_libraryLoaded = LibraryLoaded;
            m_contentRecordAdded = ContentRecordAdded;
            m_contentRecordChanged = ContentRecordChanged;
            m_contentRecordRemoved = ContentRecordRemoved;
            m_thumbnailChanged = ThumbnailChanged;
            NativeCommandExecutor.Instance.SetDelegateForLibrary(m_library, m_libraryLoaded, m_contentRecordAdded, m_contentRecordChanged, m_contentRecordRemoved, m_thumbnailChanged);
        }

        private Nullable<AcquisitionMethodType> m_acquistionMethodType;

        public void SetAcquisitionMethodType(AcquisitionMethodType acquistionMethodType)
        {
            m_acquistionMethodType = acquistionMethodType;
        }

        public void ResetAcquisitionMethodType()
        {
            m_acquistionMethodType = null;
        }

        private void ShowNewContent(IntPtr contentRecord)
        {
            // Cleared first, so an early return below leaves no item from an earlier record.
            m_lastFulfilledLibraryItem = null;

            // The native call fills a buffer of 1024 characters and is given that capacity as its
            // limit.
            StringBuilder uri = new StringBuilder(1024);
            NativeCommandExecutor.Instance.GetContentUrl(contentRecord, uri, uri.Capacity);
            // Parsing happens before the try below, so a URL that is not a valid absolute URI
            // propagates to the callback's caller.
            Uri documentUri = new Uri(uri.ToString());
            log.Info("ShowNewContent() - for " + documentUri);

            FileInfo fi = null;
            try
            {
                // LocalPath turns a file URI into a path on disk.
                fi = new FileInfo(documentUri.LocalPath);
                if (!fi.Exists)
                {
                    log.Warn("  File doesn't exist - nothing to do");
                    return;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "Exception while trying to access the newly acquired file.");
                return;
            }

            ViewModelLocator viewModelLocator = (ViewModelLocator)App.Instance.FindResource("viewModelLocator");
            
            // Without a set acquisition type, the book is recorded as CutAndDrop.
            m_lastFulfilledLibraryItem = viewModelLocator.LibraryViewModel.AddNewBook(documentUri, fi, 
                (m_acquistionMethodType != null) ? (AcquisitionMethodType)m_acquistionMethodType:AcquisitionMethodType.CutAndDrop, true);
        }

        private void LibraryLoaded(IntPtr library)
        {
        }

        private void ContentRecordAdded(IntPtr contentRecord, IntPtr library)
        {
            log.Debug("RMS event -> ContentRecordAdded (Library) - ShowNewContent() for content record");
            ShowNewContent(contentRecord);
        }

        private void ContentRecordChanged(IntPtr contentRecord, IntPtr library)
        {
            log.Debug("RMS event -> ContentRecordChanged (Library) - ShowNewContent() for content record");
            // A changed record goes through the same path as an added one.
            ShowNewContent(contentRecord);
        }

        private void ContentRecordRemoved(IntPtr contentRecord, IntPtr library)
        {
        }

        private void ThumbnailChanged(IntPtr contentRecord, IntPtr library)
        {
        }
    }
}
