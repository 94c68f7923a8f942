/*
 * Runs the activation sign-in dialog in a loop. Each pass builds a fresh dialog, shows it, and
 * passes the entered vendor, login and password to the app's activator, along with a completion
 * handler that points back at this controller. The private handlers set the shared status field,
 * and DisplayDialog reads that field after the activation call to stop, reopen the dialog or store
 * settings. When a caller supplies its own completion handler, it replaces the default success
 * message and the default message for failures other than authentication errors.
 */
using System;
using TormeRa.Controls;
using TormeRa.Interop;
using TormeRa.Pages;

namespace TormeRa.Reader
{
    // Controls AuthorizationDialog and its interaction with Activator - similar to MVC controller @ smallish scale

    public class AuthorizationDialogController
    {
        /// <summary>
        /// The status is Initialized until DisplayDialog runs. The loop continues only while the
        /// status is DisplayingDialog, so Cancelled, Succeeded and Failed are its exit states.
        /// </summary>
        public enum AuthorizationStatus {Initialized, DisplayingDialog, AuthorizationCancelled, AuthorizationSucceeded, AuthorizationFailed};

        private readonly AuthorizationDialogBoxFactory m_authorizationDialogBoxFactory;
        private readonly ActivationCompletionHandler m_externalActivationCompletionHandler;
        private AuthorizationStatus m_status;

        /// <summary>
        /// Both properties read the status left by the last DisplayDialog call, so they are false
        /// before that call and after an AuthorizationFailed result.
        /// </summary>
        public bool ActivationCancelled { get { return m_status == AuthorizationStatus.AuthorizationCancelled; } }
        public bool ActivationSucceeded { get { return m_status == AuthorizationStatus.AuthorizationSucceeded; } }

        NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// activationCompletionHandler may be null; a null handler selects the default message
        /// boxes in the two handlers below.
        /// </summary>
        public AuthorizationDialogController(AuthorizationDialogBoxFactory authorizationDialogBoxFactory, ActivationCompletionHandler activationCompletionHandler)
        {
            log.Info("AuthorizationDialogController ctor - " + (activationCompletionHandler == null ? "with default completion handling" : "passing custom completion handler"));
            m_authorizationDialogBoxFactory = authorizationDialogBoxFactory;
            m_externalActivationCompletionHandler = activationCompletionHandler;
            m_status = AuthorizationStatus.Initialized;
        }

        public AuthorizationStatus DisplayDialog(bool isCreateAccountHidden = false)
        {
            log.Info("DisplayDialog()");
            log.Debug("Debug show lanvovexUserId: " + Settings.PersistentSettings.Instance.LanvovexUserId);
            m_status = AuthorizationStatus.DisplayingDialog;
            while (m_status == AuthorizationStatus.DisplayingDialog)
            {
                // A new dialog is built on every pass, so a retry after an authentication error
                // starts from a fresh instance.
                var dialog = m_authorizationDialogBoxFactory.CreateNewInstance(isCreateAccountHidden);
                dialog.ShowDialog();

                if (dialog.IsAuthenticatedCancelled)
                {
                    m_status = AuthorizationStatus.AuthorizationCancelled;
                    return m_status;
                }

                var activationHandler = new ActivationCompletionHandler(ActivationSucceededHandler, ActivationFailedHandler);
                log.Debug("Calling ActivateForAuthority: vendorId:{0} login:{1}", dialog.VendorId, dialog.LoginId);
                // The check below reads whatever status a handler has set by the time this call
                // returns. If neither handler has run, the status is still DisplayingDialog and
                // the loop shows the dialog again.
                App.Instance.Activator.ActivateForAuthority(dialog.VendorId, dialog.LoginId, dialog.Password, activationHandler);

                if (m_status == AuthorizationStatus.AuthorizationSucceeded)
                {
                    log.Info("Successful activation");
                    Settings.PersistentSettings.Instance.SyncEnabled = true;
                    // Credentials are stored and the library is refreshed only for vendor IDs with
                    // this prefix. For any other vendor, success just enables sync and ends the
                    // loop.
                    if (dialog.VendorId.StartsWith("Lanvovex"))
                    {
                        log.Debug("Storing Lanvovex credentials in protected storage..");
                        Settings.PersistentSettings.Instance.LanvovexUserId = dialog.LoginId;
                        Settings.PersistentSettings.Instance.LanvovexPassword = dialog.Password;
                        log.Debug(".. done. Refresh library viewmodel:");
                        ViewModels.ViewModelLocator viewModelLocator = (ViewModels.ViewModelLocator)App.Instance.FindResource("viewModelLocator");
                        Lanvovex.DeviceApi.SetOrientedFlag();
                        viewModelLocator.LibraryViewModel.RefreshItems(true);
                    }

                }
            }
            return m_status;
        }

        private void ActivationSucceededHandler()
        {
            log.Debug("ActivationSucceededHandler - set status, show message");
            // Setting Succeeded here is what lets DisplayDialog leave its loop. The external
            // success callback, when present, runs instead of the default message, not in addition
            // to it.
            m_status = AuthorizationStatus.AuthorizationSucceeded;
            if (m_externalActivationCompletionHandler != null)
            {
                log.Debug("Calling registered externalActivationCompletionHandler");
                m_externalActivationCompletionHandler.SuccessHandler.Invoke();
            }
            else
            {
                App.DisplaySimpleMessage("SuccessfulActivationTitle", "SuccessfulActivationMessage");
            }
        }

        private void ActivationFailedHandler(RmsdkErrorInformation<ActivationError> error)
        {
            log.Warn("ActivationFailedHandler - Error: " + error.Error + ": " + error.Message);
            // Authentication errors always show the error message and keep the loop going, even
            // when an external handler exists. That handler only receives the other errors, which
            // end the loop as AuthorizationFailed.
            if (error.Error == ActivationError.AuthError)
            {
                // revert status so the authentication dialog will reopen
                m_status = AuthorizationStatus.DisplayingDialog;
                DisplayErrorMessage(error);
            }
            else
            {
                m_status = AuthorizationStatus.AuthorizationFailed;
                if (m_externalActivationCompletionHandler != null)
                {
                    log.Debug("Calling registered externalActivationCompletionHandler");
                    m_externalActivationCompletionHandler.FailureHandler.Invoke(error);
                }
                else
                {
                    DisplayErrorMessage(error);
                }
            }
        }

        private void DisplayErrorMessage(RmsdkErrorInformation<ActivationError> error)
        {
            // The localized ActivationErrorMask string is used as a format string, with the
            // error's message as its single argument.
            string message = string.Format(App.GetString("ActivationErrorMask"), error.Message);
            ErrorHandler.Instance.ShowActivationErrorMessage(message, error.Error, false);
        }

    }
}
