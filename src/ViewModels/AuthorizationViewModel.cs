/*
 * Backs the sign-in dialog: it loads the list of e-book vendors from a remote XML service, exposes
 * their names for display and handles account creation. PopulateSignInDescriptors starts a
 * background task that downloads and parses the list into m_signInDescriptors, then raises change
 * notices for Vendors and AreSignInDescriptorsLoaded on the UI dispatcher. If the download fails or
 * its list can't be read, the task instead shows a not-connected message through
 * AuthorizationDialogBox and closes the dialog. CheckExternalActivation sets the guest-skip option
 * and the prompt text from how the app was started. CreateAccountCommand checks the entered fields,
 * runs account creation off the UI thread, and then either raises AccountCreate or shows an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;

using NLog;
using TormeRa.Pages;
using TormeRa.Reader;
using TormeRa.Lanvovex;
using TormeRa.Interop;
using TormeRa.Controls;

namespace TormeRa.ViewModels
{
    public class AuthorizationViewModel : ViewModelBase
    {
        #region Members
        /// <summary>
        /// Written by the background task in RetrieveVendorList and read on the UI thread; bindings
        /// learn of new contents only through UpdateVendorList.
        /// </summary>
        private readonly List<SignInMethodDescriptor> m_signInDescriptors = new List<SignInMethodDescriptor>();
        private readonly Logger log = LogManager.GetCurrentClassLogger();
        #endregion

        #region Public Properties
        /// <summary>
        /// This is false while the list is loading, and also when the service returned no vendors
        /// or every vendor was hidden, because only the count is checked.
        /// </summary>
        public bool AreSignInDescriptorsLoaded
        {
            get
            {
                return m_signInDescriptors.Count > 0;
            }
        }

        /// <summary>
        /// Names keep list order, so index i here matches GetSignInMethodDescriptor(i); a new array
        /// is built on every read.
        /// </summary>
        public string[] Vendors
        {
            get
            {
                return (from SignInMethodDescriptor s in m_signInDescriptors
                        select s.Name).ToArray();
            }
        }

        #region CanShowSkip

        private bool _canShowSkip;

        public bool CanShowSkip
        {
            get { return _canShowSkip; }
            set { this.SetProperty(ref _canShowSkip, value); }
        }
        #endregion CanShowSkip

        #region HasMessage

        private bool _hasMessage;

        public bool HasMessage
        {
            get { return _hasMessage; }
            set { this.SetProperty(ref _hasMessage, value); }
        }
        #endregion HasMessage

        #region Message

        private string _message;

        public string Message
        {
            get { return _message; }
            set { this.SetProperty(ref _message, value); }
        }
        #endregion Message

        #region CreateAccountFullName

        private string _createAccountFullName;

        public string CreateAccountFullName
        {
            get { return _createAccountFullName; }
            set { this.SetProperty(ref _createAccountFullName, value); }
        }
        #endregion CreateAccountFullName

        #region CreateAccountEmail

        private string _createAccountEmail;

        public string CreateAccountEmail
        {
            get { return _createAccountEmail; }
            set { this.SetProperty(ref _createAccountEmail, value); }
        }
        #endregion CreateAccountEmail

        #region CreateAccountPassword

        private string _createAccountPassword;

        public string CreateAccountPassword
        {
            get { return _createAccountPassword; }
            set { this.SetProperty(ref _createAccountPassword, value); }
        }
        #endregion CreateAccountPassword

        #region CreateAccountRepeatPassword

        private string _createAccountRepeatPassword;

        public string CreateAccountRepeatPassword
        {
            get { return _createAccountRepeatPassword; }
            set { this.SetProperty(ref _createAccountRepeatPassword, value); }
        }
        #endregion CreateAccountRepeatPassword

        #region IsCreateAccountHidden

        private bool _isCreateAccountHidden;

        public bool IsCreateAccountHidden
        {
            get { return _isCreateAccountHidden; }
            set { this.SetProperty(ref _isCreateAccountHidden, value); }
        }
        #endregion IsCreateAccountHidden

        #region IsCreating

        private bool _isCreating;

        public bool IsCreating
        {
            get { return _isCreating; }
            set { this.SetProperty(ref _isCreating, value); }
        }
        #endregion IsCreating

        #region HasErrorMessage

        private bool _hasErrorMessage;

        public bool HasErrorMessage
        {
            get { return _hasErrorMessage; }
            set { this.SetProperty(ref _hasErrorMessage, value); }
        }
        #endregion HasErrorMessage

        #region ErrorMessage

        private string _errorMessage;

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { this.SetProperty(ref _errorMessage, value); }
        }
        #endregion ErrorMessage

        #region CreateAccountCommand
        public ICommand CreateAccountCommand { get; set; }
        #endregion CreateAccountCommand        
        #endregion Public Properties

        #region Members
        private const string c_vendorListUrl = "http://adeactivate.adobe.com/adept/AuthenticationServiceInfo";
        /// <summary>
        /// The vendor XML puts its elements in this namespace, so names passed to Element and
        /// Elements must be qualified with it or nothing matches.
        /// </summary>
        private static readonly XNamespace s_adeptNamespace = "http://ns.adobe.com/adept";
        #endregion

        #region "View Model" lifecycle
        public AuthorizationViewModel(ViewModelLocator locator) : base(locator)
        {            
            // The can-execute delegate always returns true, so the command is never disabled and
            // all validation happens in CreateAccountCommandBehavior.
            CreateAccountCommand = new RelayCommand(CreateAccountCommandBehavior, () => { return true; });
        }

        /// <summary>
        /// Returns at once. The dispatcher, normally the UI one, is passed to the task as its state
        /// and is later used to run UpdateVendorList or the not-connected dialog on that thread.
        /// </summary>
        public void PopulateSignInDescriptors(Dispatcher dispatcher)
        {
            m_signInDescriptors.Clear();

            Task t = new Task(new Action<object>(RetrieveVendorList), dispatcher);
            t.Start();
        }

        public SignInMethodDescriptor GetSignInMethodDescriptor(int index)
        {
            // Any out-of-range index, including every index before the list has loaded, returns
            // null instead of throwing.
            if (index < 0 || index >= m_signInDescriptors.Count)
            {
                return null;
            }

            return m_signInDescriptors[index];
        }

        /// <summary>
        /// Reset any specific part of the authorisation dialog
        /// </summary>
        public void Reset()
        {
            // Clears progress, name, email and error state, but leaves the prompt set by
            // CheckExternalActivation as it is.
            IsCreating = false;

            CreateAccountFullName = string.Empty;
            CreateAccountEmail = string.Empty;
            HasErrorMessage = false;
            ErrorMessage = string.Empty;
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Runs on the task started by PopulateSignInDescriptors, so all UI work goes through
        /// dispatcher.Invoke, which blocks until the UI thread has run the action.
        /// </summary>
        private void RetrieveVendorList(object dispatcherObj)
        {
            log.Info("RetrieveVendorList(): Get list of vendors from http://adeactivate.adobe.com/adept/AuthenticationServiceInfo");

            Dispatcher dispatcher = dispatcherObj as System.Windows.Threading.Dispatcher;
            // Without a dispatcher the UI thread can't be reached, so the task stops with an
            // ArgumentException before making any request.
            if (dispatcher == null)
            {
                log.Error("dispatcherObj passed is null");
                throw new ArgumentException("The parameter 'dispatcherObj' must point to a valid Dispatcher object.");
            }

            try
            {
                m_signInDescriptors.Clear();

                HttpWebRequest vendorListRequest = WebRequest.Create(c_vendorListUrl) as HttpWebRequest;
                // The request uses the operating system's proxy settings.
                vendorListRequest.Proxy = WebRequest.GetSystemWebProxy();
                HttpWebResponse httpWebResponse = null;

                try
                {
                    // GetResponse throws WebException for error statuses, which the catch handles,
                    // and the StatusCode check covers any other non-OK answer. Both paths show the
                    // not-connected message and return without any change notice.
                    httpWebResponse = vendorListRequest.GetResponse() as HttpWebResponse;
                    if (httpWebResponse.StatusCode != HttpStatusCode.OK)
                    {
                        httpWebResponse.Close();
                        dispatcher.Invoke(new Action(DisplayNotConnectedDialogBox));
                        return;
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Exception while tyring to retrieve the list of Vendor IDs.");
                    (ex as WebException)?.Response?.Close();
                    dispatcher.Invoke(new Action(DisplayNotConnectedDialogBox));
                    return;
                }

                // DTDs are skipped and no resolver is set, so the parser fetches nothing external
                // while it reads the response.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                XElement xmlSignInMethods;
                using (httpWebResponse)
                using (XmlReader reader = XmlReader.Create(httpWebResponse.GetResponseStream(), readerSettings))
                {
                    xmlSignInMethods = XDocument.Load(reader).Root.Element(s_adeptNamespace + "signInMethods");
                }

                // If the response has no signInMethods element, the list stays empty and the task
                // shows the not-connected message, as for a failed download.
                if (xmlSignInMethods == null)
                {
                    dispatcher.Invoke(new Action(DisplayNotConnectedDialogBox));
                    return;
                }

                foreach (XElement xmlSignInMethod in xmlSignInMethods.Elements(s_adeptNamespace + "signInMethod"))
                {
                    if (xmlSignInMethod != null)
                    {
                        SignInMethodDescriptor method = new SignInMethodDescriptor(xmlSignInMethod);
                        // Entries flagged Hide are dropped, so they never appear in Vendors or
                        // take an index position.
                        if (!method.Hide)
                        {
                            m_signInDescriptors.Add(method);
                        }
                    }
                }

                // Bindings are told to re-read the list only after all of it has been built.
                dispatcher.Invoke(new Action(UpdateVendorList));
            }
            catch (Exception ex)
            {
                // Parse failures show the not-connected message, as a failed download does.
                log.Error(ex, "Exception while parsing the XML response from Adobe about eBook vendors.");
                dispatcher.Invoke(new Action(DisplayNotConnectedDialogBox));
            }
        }

        private void UpdateVendorList()
        {
            NotifyPropertyChanged("Vendors");
            NotifyPropertyChanged("AreSignInDescriptorsLoaded");
        }

        private void DisplayNotConnectedDialogBox()
        {
            // AuthorizationDialogBox must be set before a download failure, because both calls go
            // through it.
            log.Debug("Displaying not-connected dialog due to failure");
            AuthorizationDialogBox.DisplayNoInternetConnection();
            AuthorizationDialogBox.CloseDialog();
        }

        public event EventHandler AccountCreate;

        /// <summary>
        /// With a private getter, outside code can only inject the dialog, for example a test
        /// double.
        /// </summary>
        public IAuthorizationDialogBox AuthorizationDialogBox
        {
            private get;
            set; // for mocking purpose
        }

        /// <summary>
        /// Handles three cases: starting from an ExternalActivationUrl allows continuing as guest,
        /// any other external activation requires sign-in with no skip, and no activation hides the
        /// message.
        /// </summary>
        public void CheckExternalActivation()
        {
            App app = (App)Application.Current;
            if (app.ExternalActivation != null)
            {
                if (app.ExternalActivation is TormeRa.Infractructure.ExternalActivation.ExternalActivationUrl)
                {
                    this.CanShowSkip = true;
                    Message = App.GetString("Login_SignInNeededOrContinueAsGuest");
                    HasMessage = true;
                }
                else
                {
                    this.CanShowSkip = false;
                    Message = App.GetString("Login_SignInNeeded");
                    HasMessage = true;
                }
            }
            else
            {
                this.CanShowSkip = false;
                Message = "";
                HasMessage = false;
            }
        }

        /// <summary>
        /// Runs as async void from the command on the UI thread, and code after the await resumes
        /// there. Checks run in order (internet, empty fields, matching passwords), and the first
        /// failure shows its localized message.
        /// </summary>
        private async void CreateAccountCommandBehavior()
        {
            if (NativeInternetOptions.IsInternetAvailable())
            {
                if (AreAllFieldsNonEmpty())
                {
                    if (CreateAccountPassword == CreateAccountRepeatPassword)
                    {
                        IsCreating = true;
                        HasErrorMessage = false;
                        ErrorMessage = string.Empty;

                        // Execute the registration process in the background
                        System.Tuple<Infractructure.CreateAccountResult, string> result = null;
                        // The creation call runs on a thread-pool thread, so the dialog stays
                        // responsive while IsCreating is true; the result pairs a status with
                        // message text.
                        await Task.Run(() => { result = DeviceApi.CreateAccount(CreateAccountFullName, CreateAccountEmail, CreateAccountPassword); });

                        if (result.Item1 == Infractructure.CreateAccountResult.Success)
                        {
                            AccountCreate?.Invoke(this, EventArgs.Empty);
                            IsCreating = false;
                        }
                        else
                        {
                            IsCreating = false;
                            // Item2 is already display text rather than a resource key, hence isId
                            // is false.
                            SetErrorMessage(result.Item2, false);
                        }

                    }
                    else
                    {
                        IsCreating = false;
                        SetErrorMessage("CreateAccount_PasswordsDifferent");
                    }
                }
                else
                {
                    IsCreating = false;
                    SetErrorMessage("CreateAccount_EmptyFields");
                }
            }
            else
            {
                SetErrorMessage("CreateAccount_NoInternet");
            }
        }

        /// <summary>
        /// IsNullOrEmpty counts a field of only spaces as filled in.
        /// </summary>
        private bool AreAllFieldsNonEmpty()
        {
            return !string.IsNullOrEmpty(CreateAccountFullName) &&
                !string.IsNullOrEmpty(CreateAccountEmail) &&
                !string.IsNullOrEmpty(CreateAccountPassword) &&
                !string.IsNullOrEmpty(CreateAccountRepeatPassword);
        }

        /// <summary>
        /// When isId is true, the argument is a resource key resolved by App.GetString; otherwise
        /// it is shown as given.
        /// </summary>
        private void SetErrorMessage(string id, bool isId = true)
        {
            ErrorMessage = isId ? App.GetString(id) : id;
            HasErrorMessage = true;
        }
        #endregion
    }
}
