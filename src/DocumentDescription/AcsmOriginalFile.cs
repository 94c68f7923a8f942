/*
 * Turns an ACSM file into a library book. AddOriginalFile checks that the file exists and makes
 * sure the app is activated, showing the authorization dialog through TryToActivate if it is not.
 * It then runs fulfillment, reads the newly fulfilled item from the library, and deletes the file
 * if it was temporary. TryToActivate depends on the two activation handlers writing
 * m_activationResult while the dialog is shown. OpenOriginalFile only opens the item stored by a
 * successful AddOriginalFile, so it must be called after it.
 */
using System;
using System.Windows;
using NLog;
using TormeRa.Infractructure;
using TormeRa.Interop;
using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.ViewModels;

namespace TormeRa.DocumentDescription
{
    public class AcsmOriginalFile : OriginalFile
    {
        /// <summary>
        /// Taken from Library.LastFulfilledItem after fulfillment. It stays null if the library had
        /// no such item, and OpenOriginalFile then does nothing.
        /// </summary>
        private LibraryItem m_fulfilledItem;
        /// <summary>
        /// Written by ActivationSucceededHandler or ActivationFailedHandler while the dialog is
        /// shown, then read back by TryToActivate.
        /// </summary>
        private bool m_activationResult;

        public AcsmOriginalFile(string filename, LibraryViewModel viewModel, bool isTemporaryFile, bool isInternalDownload)
            : base(filename, viewModel, isTemporaryFile, isInternalDownload)
        { }

        public override bool AddOriginalFile()
        {
            // Step 0: Perform basic file existence checks
            if (!FileInfo.Exists)
            {
                return false;
            }

            // Fulfillment needs an activated app, so a failed or cancelled activation stops here
            // with false.
            if (!App.Instance.Activator.IsActivated())
            {
                if (!TryToActivate())
                {
                    return false;
                }
            }

            // Step 1: Perform the content fulfillment
            AcquisitionMethodType acquisitionMethodType = AcquisitionMethodType.Sideload;
            // Non-temporary files count as sideloaded. Temporary ones came from a download and
            // count as Store when internal and Web otherwise; for example, IsTemporaryFile true
            // with IsInternalDownload false gives Web.
            if (IsTemporaryFile)
            {
                acquisitionMethodType = IsInternalDownload ? AcquisitionMethodType.Store : AcquisitionMethodType.Web;
            }

            if (!App.Instance.Fulfiller.FulfillFile(FileInfo.FullName, acquisitionMethodType, ViewModel.ProgressBar))
            {
                // Cleared on failure as well, so no book from this attempt stays marked as the
                // current fulfillment.
                App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = null;
                return false;
            }

            // Step 3: Grab the resultant lanvovex book
            // This force the Dispatcher to process all pending msg (especially the msg of the Application.Start and drawing msg).
            // Because ShowNewContentFromFulfillment must be called before the next line.
            log.Debug("Forcing Dispatcher to process all pending msgs - should get ShowNewContent to run immediately:");
            // Invoking an empty delegate at Render priority returns only after queued work of that
            // priority or higher has run. That lets the library record the new item before
            // LastFulfilledItem is read below.
            App.Instance.Dispatcher.Invoke(delegate { }, System.Windows.Threading.DispatcherPriority.Render); // Process pending drawings
            log.Debug("Getting Library.LastFulfilledItem - if ShowNewContent didn't run first we are in trouble");
            m_fulfilledItem = App.Instance.Library.LastFulfilledItem;
            // Cleared only after the item has been read, and whether or not an item was found.
            App.Instance.Fulfiller.CurrentFulfillmentLanvovexBook = null;
            if (m_fulfilledItem == null)
            {
                log.Debug("LastFulfilledItem is currently null :<");
            }
            else
            {
                log.Debug("Assigned LastFulfilledItem: " + m_fulfilledItem.Name);
            }

            // Step 4: Clean up temporary location
            if (!IsTemporaryFile)
            {
                // A file the user opened from disk is kept; only downloaded copies are removed.
                log.Debug("Not a temporary file, so we leave it");
                return true;
            }

            // A failed delete is only logged. The book was already fulfilled, so the method still
            // reports success.
            try
            {
                FileInfo.Delete();
            }
            catch (Exception e)
            {
                log.Error(e, "Exception while trying to delete the downloaded ACSM file.");
            }

            return true;
        }

        public override void OpenOriginalFile()
        {
            if (m_fulfilledItem != null)
            {
                OpenFile(m_fulfilledItem);
            }
        }

        private bool TryToActivate()
        {
            log.Info("TryToActivate()");

            // Reset first so that a result from an earlier attempt cannot be returned.
            m_activationResult = false;

            // Prepare the dialog
            var dialogFactory = new SimpleAuthorizationDialogBoxFactory(Application.Current.MainWindow);
            var completionHandler = new ActivationCompletionHandler(ActivationSucceededHandler, ActivationFailedHandler);
            var dialogController = new AuthorizationDialogController(dialogFactory, completionHandler);

            // Open the dialog and wait for its result
            dialogController.DisplayDialog(false);

            // Cancellation is checked before m_activationResult and always yields false, with its
            // own message.
            if (dialogController.ActivationCancelled)
            {
                App.DisplaySimpleMessage("ActivationForFulfillmentDeniedTitle", "ActivationForFulfillmentDeniedMessage");
                return false;
            }

            return m_activationResult;
        }

        private void ActivationSucceededHandler()
        {
            log.Info("AcsmOriginalFile ActivationSucceededHandler()");

            m_activationResult = true;
        }

        private void ActivationFailedHandler(RmsdkErrorInformation<ActivationError> error)
        {
            log.Info("AcsmOriginalFile ActivationFailedHandler() - Error: " + error.Error + ": " + error.Message);

            // The user sees a failure message here, and TryToActivate then returns false.
            App.DisplaySimpleMessage("ActivationForFulfillmentFailedTitle", "ActivationForFulfillmentFailedMessage");
            m_activationResult = false;
        }
    }
}
