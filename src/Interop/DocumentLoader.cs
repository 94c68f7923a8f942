using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

using TormeRa.Controls;
using TormeRa.DocumentDescription;
using TormeRa.Pages;
using TormeRa.Reader;
using NLog;

namespace TormeRa.Interop
{
    /// <summary>
    /// This class loads documents according to the desired specifications.
    /// You call the <see cref="Load" /> method to run the load,  and
    /// after load, you may read <see cref="Password" /> to see whether a 
    /// password was supplied or derived (so you can store it for future loads),
    /// as well as read <see cref="Result" /> to see whether the load was
    /// 'successful' or not, and if not, what reason is likely to be the
    /// cause.
    /// </summary>
    public class DocumentLoader
    {
        
        // A quick comment on the following two constants: They are ad-hoc and it's
        // no guarantee that they mean what they look like... See the
        // NativeDocCommandDocumentLoader.cpp/.h on specifics.
        private const int c_passHashNoChange = 1;
        private const int c_passHashAccepted = 2;

        /// <summary>
        /// This encapsulates the actions to be taken when various
        /// load errors are encountered.
        /// </summary>
        private readonly DocLoadErrorActionDictionary m_errorActionDictionary;

        /// <summary>
        /// Encapsulates the load callback method that will be called
        /// when the load state changes.
        /// </summary>
        private readonly NativeCommandExecutor.LoadStateCallback m_loadStateCallback;

        /// <summary>
        /// Encapsulates the callback method that will be called
        /// when the RMSDK has load errors to report.
        /// </summary>
        private readonly NativeCommandExecutor.ErrorCallback m_loadErrorCallback;

        /// <summary>
        /// Encapsulates the callback method that will be called
        /// when the RMSDK signals that a password is needed to load
        /// the document.
        /// </summary>
        private readonly NativeCommandExecutor.PasswordRequiredCallback m_passwordRequiredCallback;

        /// <summary>
        /// Encapsulates the callback method that will be called
        /// when an interrupt is sent from the RMSDK to our code.
        /// Normally this is signalled when a password is required.
        /// </summary>
        // ReSharper disable NotAccessedField.Local
        private readonly NativeCommandExecutor.ErrorListChangeCallback m_errorListChangeCallback;
        // ReSharper restore NotAccessedField.Local

        /// <summary>
        /// The URI for the document being loaded. Probably something
        /// like file:///C:/D%3A/Book.epub
        /// </summary>
        private readonly string m_uri;

        /// <summary>
        /// The mime type of the document being loaded.
        /// </summary>
        private readonly string m_mimeType;

        /// <summary>
        /// May be NULL. Used to pass error messages to happen instead
        /// of showing a message box in case of an error, when set.
        /// </summary>
        private readonly Action<string> m_errorHandler;

        /// <summary>
        /// True when the load is 'silent', i.e. without message boxes
        /// and without password dialog asking etc (in which case failure
        /// means just failure).
        /// </summary>
        private readonly bool m_isSilentMode;

        /// <summary>
        /// True when a critical failure has already happened
        /// and the load has basically failed.
        /// </summary>
        private bool m_criticalFailureHappened;

        /// <summary>
        /// True when the number or struture or content of errors means
        /// we should load the file again (i.e. call the Rmsdk CreateDocument
        /// once more).
        /// </summary>
        private bool m_loadAgain;

        /// <summary>
        /// Is the latest error the RMS saw. We store this so that
        /// we can react differently if the error is repeated, i.e.
        /// we took an action for this error already.
        /// </summary>
        private RmsdkErrorAction<DocLoadError> m_currentLoadError;

        // ReSharper disable NotAccessedField.Local
        private bool m_passErrorsThrough;
        // ReSharper restore NotAccessedField.Local

        /// <summary>
        /// Fulfils loans, during a document load.
        /// </summary>
        private LoanUpdater m_loanUpdater;

        /// <summary>
        /// True means this is the second call to PassHashLoadingCallback
        /// so authentication against account/pass (which are now understood
        /// to be a username and password) have failed so we do not retry.
        /// </summary>
        private bool m_passHashAlreadyFailed;

        // We expect the load state value from the native code to range
        // between these values:
        // ReSharper disable UnusedMember.Local
        private enum LoadState
        {
            LS_INITIAL,

            LS_INCOMPLETE,

            LS_COMPLETE,

            LS_ERROR
        };
        // ReSharper restore UnusedMember.Local

        /// <summary>
        /// The password or credentials supplied or obtained for the load;
        /// null when none is known.
        /// </summary>
        public DocumentPassword Password { get; private set; }

        /// <summary>
        /// The outcome of the latest load.
        /// </summary>
        public DocLoadResult Result { get; private set; }

        private NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Construct a loader.
        /// </summary>
        /// <param name="uri">The (URI) of the document to load.</param>
        /// <param name="mimeType">The mime type of the document to load</param>
        /// <param name="isSilentMode">Whether to avoid showing message boxes.</param>
        public DocumentLoader(string uri, string mimeType, bool isSilentMode) 
            : this(uri, mimeType, isSilentMode, null, null)
        {
        }
        
        /// <summary>
        /// Construct a loader.
        /// </summary>
        /// <param name="uri">The (URI) of the document to load.</param>
        /// <param name="mimeType">The mime type of the document to load</param>
        /// <param name="isSilentMode">Whether to avoid showing message boxes.</param>
        /// <param name="password">Null or contains easy-to-apply password</param>
        /// <param name="errorHandler">Null or catches errors instead of msg box</param>
        // ReSharper disable NotNullMemberIsNotInitialized
        public DocumentLoader(string uri, string mimeType, bool isSilentMode, DocumentPassword password, Action<string> errorHandler)
        {
            log.Debug("DocumentLoader ctor: uri:{0} mineType:{1} silentMode:{2}", uri, mimeType, isSilentMode);
            m_uri = MakeUriValid(uri);
            m_mimeType = mimeType;
            m_errorHandler = errorHandler;
            Password = password;
            Result = DocLoadResult.NotLoadedYet;
            m_isSilentMode = isSilentMode;

            m_loadStateCallback = LoadStateCallback;        // loadState events
            m_loadErrorCallback = ErrorCallback;            // loadError events
            m_passwordRequiredCallback = PasswordRequiredCallback;  // wants a password
            m_errorListChangeCallback = ErrorListChangeCallback;    // something of nature of interrupt
            m_errorActionDictionary = new DocLoadErrorActionDictionary();   // enc of errors and handlers

            // Add the handlers for the various errors that might be encountered
            HandleHashRequired();
            HandlePasswordRequired();
            HandleUnlicensed();
            HandleLicenseExpired();
            HandleTokenless();
            HandleTokenNotFound();
            HandleNotOnRecord();
            HandleAddAccount();
            HandleUnimplementedEpubStuff();
            HandleMissingAttribute();
        }
        // ReSharper restore NotNullMemberIsNotInitialized

        private string MakeUriValid(string uri)
        {
            // The RMSDK doesn't like plus signs, so we make them always into %2b instead. We need those
            // for starters because book filenames may contain plus signs. We need to take
            // care that (1) this function is now idempotent - i.e. we shouldn't call it
            // way too many times... and also (2) that the code that displays the uri
            // nicely also has a part that only shows it in a nice way, which does NOT
            // include bonus %2B's etc in place of plusses.
            uri = uri.Replace("+", "%2B");
            uri = uri.Replace("!", "%21");
            uri = uri.Replace("\"", "%22");
            uri = uri.Replace("$", "%24");
            uri = uri.Replace("&", "%26");
            uri = uri.Replace("'", "%27");
            uri = uri.Replace("(", "%28");
            uri = uri.Replace(")", "%29");
            uri = uri.Replace("*", "%2A");
            uri = uri.Replace(",", "%2C");
            uri = uri.Replace("<", "%3C");
            uri = uri.Replace(">", "%3E");
            uri = uri.Replace("@", "%40");
            uri = uri.Replace("[", "%5B");
            uri = uri.Replace("\\", "%5C");
            uri = uri.Replace("]", "%5D");
            uri = uri.Replace("^", "%5E");
            uri = uri.Replace("`", "%60");
            uri = uri.Replace("{", "%7B");
            uri = uri.Replace("|", "%7C");
            uri = uri.Replace("}", "%7D");
            return uri;
        }
        


        /// <summary>
        /// Runs the document load.
        /// You should check the Password property after load if it's
        /// unknown whether to expect one to be set.
        /// </summary>
        /// <returns>
        /// Returns null in case of failure, a RMSDK document (exception aside)
        /// so this may take up to several seconds to complete; you should call
        /// this not from the UI thread at least, or take other measures to
        /// keep the UI responsive.
        /// </returns>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public IntPtr Load()
        {
            log.Debug("DocumentLoader.Load()");
            m_loadAgain = false;
            m_criticalFailureHappened = false;
            m_currentLoadError = null;
            m_passErrorsThrough = false;
            m_passHashAlreadyFailed = false;

            // Even when a critical failure happens, we nevertheless create the
            // Rmsdk Document. This allows it to be disposed by our code instead
            // of only in the event of success - simpler inner logic this way.

            var rmsdkDocument = IntPtr.Zero;

            // This could happen if you load a document and then fail at the
            // password event - if that happens, later loads would be affected
            // by the latest load's failure.

            if (m_loanUpdater != null)
            {
                m_loanUpdater.Dispose();
                m_loanUpdater = null;
            }

            while (true)    // we may try the load many times if needed...
            {
                var exceptionHappened = false; 

                try
                {
                    rmsdkDocument = NativeCommandExecutor.Instance.CreateDocument(
                        m_uri, m_mimeType,
                        m_loadStateCallback, m_loadErrorCallback,         
                        m_passwordRequiredCallback, m_errorListChangeCallback,
                        out exceptionHappened);                // reports exception
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Exception trying to load document");
                    // This has been seen to happen for corrupt / invalid content / wrongly encrypted files.
                    // See item 1 in this issue: DD-861
                    DisplayMessage("RmsdkLoadExceptionTitle", "RmsdkLoadExceptionMessage");
                    m_loadAgain = false;
                    m_criticalFailureHappened = true;
                    Result = DocLoadResult.LoadError;
                }

                if (exceptionHappened)
                {
                    log.Error("CreateDocument returned exceptionHappened=true");
                    DisplayMessage("RmsdkLoadExceptionTitle", "RmsdkLoadExceptionMessage");
                    m_loadAgain = false;
                    m_criticalFailureHappened = true;
                    Result = DocLoadResult.LoadError;
                }

                // Possibly load again, if a critical error has not occurred,
                // but an issue that needs a retry was encountered.

                if (!m_loadAgain)
                    break;

                if (rmsdkDocument != IntPtr.Zero)    // test to see if they behave fine w. this
                    NativeCommandExecutor.Instance.DisposeDocument(rmsdkDocument);
                m_loadAgain = false;  // The next load requested by us might be caught in another call
                                      // to ExecuteErrorAction, so that function should never be
                                      // called with intention to cause reload when the reload is done.
            }


            // If we had a critical failure, we nevertheless have already
            // created an RMSDK document, so we must remember to dispose it,
            // and as a defensive measure, return null to show that this
            // document load is unusable.

            if (m_criticalFailureHappened)
            {
                if (rmsdkDocument != IntPtr.Zero)
                {
                    NativeCommandExecutor.Instance.DisposeDocument(rmsdkDocument);
                    rmsdkDocument = IntPtr.Zero;
                }
            }
            else
            {
                Result = DocLoadResult.SuccessfullyLoaded;
            }

            // Don't ever reload after this.
            m_passErrorsThrough = true;

            return rmsdkDocument;
        }


        /// <summary>
        /// This function executes the action required for the specified error and makes sure the subsequent
        /// load attempts work properly.
        /// </summary>
        /// <param name="errorAction">The error action itself containing the method to execute and other details</param>
        /// <param name="fullErrorMsg">
        /// The message representing the error.
        /// Not necessarily identical to what is in errorAction.ErrorMessage; see other function code for details.
        /// </param>
        /// <param name="document"> </param>
        private void ExecuteErrorAction(RmsdkErrorAction<DocLoadError> errorAction, string fullErrorMsg, IntPtr document)
        {
            log.Error("ExecuteErrorAction: Error:{0} Message:{1}", errorAction != null ? errorAction.Error.ToString() : "null", fullErrorMsg);

            
            if (m_passErrorsThrough && m_errorHandler != null)
            {
                log.Debug("Passthrough=true and error handler set - passing through");
                m_errorHandler.Invoke(fullErrorMsg);
                return;
            }


            // Supposed to have already told the user that something major happened,
            // so the current status here not terribly exciting to handle
            if (m_criticalFailureHappened)
            {
                log.Debug("- Critical failure - presumed already handled / communicated to user, ignoring here.");
                return;
            }
            

            // This is a no-info case, for which we don't even have detection of a known
            // error 'E_...' or 'W_...' from RMSDK. Depending on the message, we might
            // silently ignore the issue and let it fail on its own, or show a message.

            if (errorAction == null)
            {
                // We cheat if the message matches a warning from the RMSDK
                // so that the user sees a non-sensical error message about
                // a happily used mechanism, such as the embedded password.
                if (ErrorHandler.IsRmsdkWarningMessage(fullErrorMsg))
                {
                    log.Debug("- is a known RMSDK warning message and can be ignored");
                    return;
                }

                HandleNoKnownError();
                m_criticalFailureHappened = true;
                m_loadAgain = false;
                return;
            }


            // The particular kind of error is considered ignorable, so we just
            // ignore it - doesn't bother us, end of story.
            
            if (errorAction.IsIgnorable)
            {
                log.Debug("- Error is considered IsIgnorable despite being an RMSDK E_ error; ignoring");
                return;
            }

            // either doesn't have a corresponding action, or can't be repeated and was already handled
            // Save in controlled fashion if given go-ahead, otherwise mark as problematic.

            if (!errorAction.IsThereErrorAction
                || (m_currentLoadError != null && errorAction.Error == m_currentLoadError.Error &&
                    !errorAction.RepeatableErrorAction))
            {
                if (!errorAction.PerformErrorActionFailed())
                {
                    m_criticalFailureHappened = true;
                    m_loadAgain = false;
                }
                return;
            }


            // Perform the action that needs to happen for this error.

            m_currentLoadError = errorAction;
            errorAction.PerformErrorAction(fullErrorMsg, document);
       }


        /// <summary>
        /// This method displays a message box (unless silent mode is on)
        /// using the specified title and message.
        /// Needs to be in a non-static because it references control classes needed for UI thread.
        /// </summary>
        /// <param name="titleResourceId"></param>
        /// <param name="messageResourceId"></param>
        private void DisplayMessage(string titleResourceId, string messageResourceId)
        {
            if (!m_isSilentMode)
            {
                App.DisplaySimpleMessage(titleResourceId, messageResourceId);
            }
        }

        /// <summary>
        /// This callback method is called whenever load progress is made.
        /// </summary>
        /// <param name="state"></param>
        void LoadStateCallback(int state)
        {
            log.Debug("Change in load state. New state: " + state);
        }

        /// <summary>
        /// This method is the callback to deal with cases where errors have been sent to the UI
        /// by the native document load.
        /// </summary>
        /// <param name="errorPtr">The error message to deal with.</param>
        /// <param name="document"> </param>
        void ErrorCallback(IntPtr errorPtr, IntPtr document)
        {
            var error = Marshal.PtrToStringAnsi(errorPtr);
            log.Error("Document load error: "+error);
            ExecuteErrorAction(m_errorActionDictionary.GetErrorAction(error), error, document);
        }

        /// <summary>
        /// This method is the callback to deal with the case where the list of errors in a
        /// document has changed. This would seem to only occur with password-needing PDF
        /// files. If so, and we only get called once per failed load, we can test here
        /// and should only get called once per failed load - since if we get a new
        /// list, we reload.
        /// </summary>
        /// <param name="document">The document that doesn't load right now.</param>
        void ErrorListChangeCallback(IntPtr document)
        {
            log.Debug("In ErrorListChangeCallback");
            NativeCommandExecutor.Instance.UpdateErrorList(document);
            var numErrors = NativeCommandExecutor.Instance.GetNumErrors(document);

            // We store the error messages from RMSDK in this list so we can
            // test the LAST one as being a known error.

            var errorsFromRmsdk = new System.Collections.Generic.List<string>();

            for (var i = 0; i < numErrors; i++)
            {
                var bufferSize = NativeCommandExecutor.Instance.GetErrorAtSize(document, i) + 2;
                var errorMsg = new System.Text.StringBuilder(bufferSize);
                NativeCommandExecutor.Instance.GetErrorAt(document, i, errorMsg, errorMsg.Capacity);
                var errorMsgString = errorMsg.ToString();

                // Only add valid error messages to the list. We can see some empty
                // error messages sometimes from the RMSDK, and probably could
                // ignore them as being in fact non-errors. We may find reason to
                // add diagnostic code later.

                if (!string.IsNullOrEmpty(errorMsgString))
                {
                    errorsFromRmsdk.Add(errorMsgString);
                }
            }
            var errorAction = m_errorActionDictionary.GetErrorAction(errorsFromRmsdk.Last());
            ExecuteErrorAction(errorAction, errorsFromRmsdk.Last(), document);
        }

        /// <summary>
        /// This method is the callback to deal with the case normally resulting from PDF files
        /// where a password is permanently chewed into the file by the encryption process. If so,
        /// then we will get this once per load, unless we actually send a non-null password.
        /// We only do this if the password event has failed to load with the (non-null) password
        /// that we already have, since otherwise there'll be an ugly hang that won't resolve.
        /// If it needs a password, we ask the user for one. If we get one, then we give it to
        /// RMSDK, and RMSDK soon calls ErrorListChangeCallback so that we can load again.
        /// This could mean that the order of the callbacks is sometimes slightly jumbled
        /// though I don't believe we seen that yet.
        /// </summary>
        /// <param name="document"></param>
        void PasswordRequiredCallback(IntPtr document)
        {
            log.Debug("RMS event -> PasswordRequiredCallback");

            if (m_currentLoadError != null
                && m_currentLoadError.Error == DocLoadError.PasswordRequired)
            {
                log.Debug("CurrentLoadError is PasswordRequired, so we already asked user for the password but it failed - telling RMSDK to give up loading this file by setting pw null");
                NativeCommandExecutor.Instance.SetDocumentPassword(document, null);
                return;
            }

            var password = string.Empty;

            if (Password != null && Password.IsSet && Password is DocumentSimplePassword)
            {
                password = (Password as DocumentSimplePassword).Text;
            }
            else
            {
                m_currentLoadError = m_errorActionDictionary.GetErrorAction(DocLoadError.PasswordRequired);
                if (m_currentLoadError == null)
                {
                    string message = "The ErrorActionDictionary should always have an error action for \"password required\".";
                    throw new System.IO.InvalidDataException(message);
                }

                if (m_isSilentMode)
                {
                    log.Debug("We are in silent mode, so we just set result to LockedFile and give up");
                    Result = DocLoadResult.LockedFile;
                    m_criticalFailureHappened = true;
                    m_loadAgain = false;
                    return;
                }
                
                log.Debug("Showing PasswordDialogBox for password entry");
                var passwordDialog = new PasswordDialogBox();
                var app = App.Current as App;
                passwordDialog.Owner = (System.Windows.Window)app.LibraryPage.Parent;
                var result = passwordDialog.ShowDialog();
                if (result != true)
                {
                    log.Debug("No response, failing");
                    Result = DocLoadResult.LockedFile;
                    m_criticalFailureHappened = true;
                    m_loadAgain = false;
                    return;
                }
                password = passwordDialog.Password;
                Password = new DocumentSimplePassword(password);
            }

            NativeCommandExecutor.Instance.SetDocumentPassword(document, password);
            
        }

        private void RequestPassHash(string[] requestArgs, IntPtr document)
        {
            // The request args don't seem to be used much if at all.

            log.Debug("RequestPassHash");
            var username = string.Empty;
            var password = string.Empty;

            if (Password != null && Password.IsSet && Password is DocumentPassHashCredentials)
            {
                var credentials = Password as DocumentPassHashCredentials;
                username = credentials.Username;
                password = credentials.Password;
            }
            else
            {
                if (m_isSilentMode)
                {
                    Result = DocLoadResult.LockedFile;
                    m_criticalFailureHappened = true;
                    m_loadAgain = false;
                    return;
                }
                var dialog = new PassHashDialogBox();
                var app = App.Current as App;
                dialog.Owner = (System.Windows.Window)app.LibraryPage.Parent;
                var result = dialog.ShowDialog();
                if (result != true)
                {
                    Result = DocLoadResult.LockedFile;
                    m_criticalFailureHappened = true;
                    m_loadAgain = false;
                    return;
                }
                username = dialog.Username;
                password = dialog.Password;
                Password = new DocumentPassHashCredentials(username, password);
            }

            var parser = NativeCommandExecutor.Instance.CreatePassHashProcessor(username, password);
            if (parser == IntPtr.Zero)
            {
                Result = DocLoadResult.LockedFile;
                m_criticalFailureHappened = true;
                m_loadAgain = false;
                return;
            }

            NativeCommandExecutor.Instance.SetDelegateForPassHash(
                parser, EmptyDrmProcessorClient.Instance.WorkflowsDone, EmptyDrmProcessorClient.Instance.ReportWorkflowProgress,
                EmptyDrmProcessorClient.Instance.ReportWorkflowError, EmptyDrmProcessorClient.Instance.RequestPassHash,
                EmptyDrmProcessorClient.Instance.ReportFollowUpUrl);

            // The second call apparently results in a return value of c_passHashNoChange
            // which is a little confusing since this is PassHash - I'd think the RMS
            // would like to replace it since... well, it doesn't describe our activation info,
            // but the values they want. Point being, we just exit with success in this case.

            // The first call apparently results in a return value of c_passHashAccepted
            // which is the value we want for it to work correctly.

            var addPassHashResult = NativeCommandExecutor.Instance.AddPassHash(parser, requestArgs[0]);
            if (addPassHashResult != c_passHashAccepted
                && addPassHashResult != c_passHashNoChange)
            {
                // NOTE this is accepted to fail in cases where the user information
                // seems accurate, just because an application layer is missing.
                Result = DocLoadResult.LockedFile;
                m_criticalFailureHappened = true;
                m_loadAgain = false;
                return;
            }

            NativeCommandExecutor.Instance.DisposePassHashProcessor(parser);

            // Report success (more or less) for the load since this is
            // a permanent change to the behaviour - passhash is now usable.

            m_criticalFailureHappened = false;
            m_loadAgain = true;
        }

        /// <summary>
        /// This function handles the loan check situation, where we simply try all our accounts
        /// to see if any of them works (i.e. owns) the loan.
        /// 
        /// The 'any&amp;all' mindset here is bad for testing though since we don't understand
        /// book-to-account ownership relation then, so a future version should do an effort
        /// to improve this.
        /// </summary>
        /// <param name="requestArgs">The error message, contains relevant Adept op args.</param>
        /// <param name="document">The relevant document.</param>
        private void CheckLoanWithMultipleAccounts(string[] requestArgs, IntPtr document)
        {
            log.Debug("CheckLoanWithMultipleAccounts()");

            if (m_loanUpdater != null && !m_loanUpdater.AnyMoreAccountsToTry)
            {
                DisplayMessage("NoLicenseTitle", "NoLicenseMessage");
                Result = DocLoadResult.LockedFile;
                m_criticalFailureHappened = true;
                m_loadAgain = false;
                return;
            }
            try
            {
                if (m_loanUpdater == null)
                {
                    m_loanUpdater = new LoanUpdater(document);
                }
                m_loanUpdater.TryNextAccount();
                m_criticalFailureHappened = false;
                m_loadAgain = true;
            }
            catch (Exception)
            {
                DisplayMessage("NoLicenseTitle", "NoLicenseMessage");
                Result = DocLoadResult.LoadError;
                m_criticalFailureHappened = true;
                m_loadAgain = false;
            }
        }

        private void AddAccount(string[] requestArgs, IntPtr document)
        {
            log.Debug("AddAccount()");

            if (m_isSilentMode)
            {
                Result = DocLoadResult.LockedFile;
                m_criticalFailureHappened = true;
                m_loadAgain = false;
                return;
            }

            AuthorizationDialogBoxFactory factory;
            // NOTE it doesn't make sense for the .IsActivated to be inside a readerapp?
            if (!App.Instance.Activator.IsActivated())
            {
                // use the old one that doesn't say 'add an account...' since no accounts yet
                factory = new SimpleAuthorizationDialogBoxFactory(System.Windows.Application.Current.MainWindow);
            }
            else
            {
                // use the new one that might say 'add another account since accounts preexist
                factory = new AddAccountDialogBoxFactory(System.Windows.Application.Current.MainWindow);
            }

            var authorizationCompletionHandler = new ActivationCompletionHandler(
                AddAccountSucceededHandler, AddAccountFailedHandler);

            var controller = new AuthorizationDialogController(factory, 
                authorizationCompletionHandler);
            
            controller.DisplayDialog(false);

            if (controller.ActivationCancelled)
            {
                DisplayMessage("NoLicenseTitle", "NoLicenseMessage");
                Result = DocLoadResult.LockedFile;
                m_criticalFailureHappened = true;
                m_loadAgain = false;
            }
        }

        /// <summary>
        /// This function is used when adding an account operation is invoked and everything
        /// works out OK; then we want to retry the document and see if it loads.
        /// </summary>
        void AddAccountSucceededHandler()
        {
            log.Info("DocumentLoader AddAccountSucceededHandler() - OK; set loadAgain=true");
            m_criticalFailureHappened = false;
            m_loadAgain = true;
        }

        /// <summary>
        /// This function is used when adding an account operation is invoked but fails somehow.
        /// </summary>
        /// <param name="error">Right now, unused; may be informative for customer on failure?</param>
        void AddAccountFailedHandler(RmsdkErrorInformation<ActivationError> error)
        {
            log.Info("DocumentLoader AddAccountFailedHandler() - Error: " + error.Error + ": " + error.Message);
            App.DisplaySimpleMessage("CredentialsFailedTitle", "CredentialsFailedMessage");
            Result = DocLoadResult.LockedFile;
            m_criticalFailureHappened = true;
            m_loadAgain = false;
        }

        #region Handlers for various types of errors

        private void HandleNoKnownError()
        {
            log.Debug("HandleNoKnownError()");
            DisplayMessage("NoKnownErrorTitle", "NoKnownErrorMessage");
            Result = DocLoadResult.LoadError;
        }

        private bool HandleWrongPassHash()
        {
            log.Debug("HandleWrongPassHash()");

            if (m_passHashAlreadyFailed)
            {
                Password = null;    // clear item so that we don't use it again.
                DisplayMessage("PassHashNotAcceptedTitle", "PassHashNotAcceptedMessage");
                Result = DocLoadResult.LockedFile;
                return false;
            }

            m_passHashAlreadyFailed = true;
            return true;        // Caller should let us reload
        }

        private bool HandleWrongPassword()
        {
            log.Debug("HandleWrongPassword()");
            Password = null;    // clear item so that we don't use it again.
            DisplayMessage("PasswordNotAcceptedTitle", "PasswordNotAcceptedMessage");
            Result = DocLoadResult.LockedFile;
            return false;       // Caller should not let us reload
        }

        private bool HandleNoLicense()
        {
            log.Debug("HandleNoLicense()");
            DisplayMessage("NoLicenseTitle", "NoLicenseMessage");
            Result = DocLoadResult.LockedFile;
            return false;       // Caller should not let us reload
        }

        private bool HandleLoanExpired()
        {
            log.Debug("HandleLoanExpired()");
            DisplayMessage("LoanExpiredTitle", "LoanExpiredMessage");
            Result = DocLoadResult.LockedFile;
            return false;       // Caller should not let us reload
        }

        #endregion

        #region Setup for handling errors

        private void HandleHashRequired()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "E_ADEPT_CORE_PASSHASH_NOT_FOUND",
                DocLoadError.PassHashRequired,
                (Action<string[], IntPtr>)RequestPassHash,
                (Func<bool>)HandleWrongPassHash);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandlePasswordRequired()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "W_PDF_STD_SECURITY_PASSWORD",
                DocLoadError.PasswordRequired,
                null,
                (Func<bool>)HandleWrongPassword);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleTokenless()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "W_ADEPT_CORE_NO_LOAN_TOKENS_FOUND",
                DocLoadError.LoanTokensNotPresent,
                (Action<string[], IntPtr>)CheckLoanWithMultipleAccounts);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleTokenNotFound()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "W_ADEPT_CORE_LOAN_TOKEN_NOT_FOUND",
                DocLoadError.LoanTokenNotFound,
                (Action<string[], IntPtr>)CheckLoanWithMultipleAccounts);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleNotOnRecord()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "W_ADEPT_CORE_LOAN_NOT_ON_RECORD",
                DocLoadError.LoanNotOnRecord,
                (Action<string[], IntPtr>)CheckLoanWithMultipleAccounts);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleAddAccount()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "E_ADEPT_CORE_USER_NOT_ACTIVATED",
                DocLoadError.AddAccountRequired,
                (Action<string[], IntPtr>)AddAccount,
                null,
                true);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }
        
        private void HandleUnimplementedEpubStuff()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "E_PKG_BAD_REF",
                DocLoadError.PackageBadReference,
                null,
                null,
                false,
                // This makes the error ignorable, but the book still loads right now even though nothing happens. NOTE this error may be un-needed now?
                isIgnorable: true);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleMissingAttribute()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "E_PKG_MISSING_ATTR",
                DocLoadError.PackageMissingAttribute,
                null,
                null,
                false,
                // This makes the error ignorable, but the book still loads right now even though nothing happens. NOTE this error may be un-needed now?
                isIgnorable: true);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleUnlicensed()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "E_ADEPT_CORE_NO_LICENSE",
                DocLoadError.NoLicensePresent,
                null,
                (Func<bool>)HandleNoLicense);
            m_errorActionDictionary.AddErrorAction(errorAction);

            errorAction = new RmsdkErrorAction<DocLoadError>(
                "E_ADEPT_NO_VALID_LICENSE",
                DocLoadError.NoValidLicense,
                null,
                (Func<bool>)HandleNoLicense);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        private void HandleLicenseExpired()
        {
            var errorAction = new RmsdkErrorAction<DocLoadError>(
                "W_ADEPT_CORE_EXPIRED",
                DocLoadError.LoanExpired,
                null,
                (Func<bool>)HandleLoanExpired);
            m_errorActionDictionary.AddErrorAction(errorAction);
        }

        #endregion
    }
}
