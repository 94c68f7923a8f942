using TormeRa.Pages;
using TormeRa.Interop;
using TormeRa.Lanvovex;
using TormeRa.Controls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TormeRa.ViewModels
{
    // Our ViewModel/DataContext thing for browsing cloud-based
    // document sources.
    public class GraphApi : ViewModelBase
    {
        private List<GraphApiDriveEntry> dirEntries = new List<GraphApiDriveEntry>();
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private CloudDriveExplorer filesDialog = null;

        // Bit of crappy MVVM but fine for the moment
        private string curFolder = null;
        private string curFolderName = null;
        private Stack<Tuple<string, string>> backStack = new Stack<Tuple<string, string>>();
        private static Regex clientUrlRegex = new Regex(".+\\/([^&#]+).one#([^&]+).+&");

        public class AuthErrors
        {
            public const string NoDeviceSession = "noDeviceSession";
            public const string GraphAuthException = "graphAuthException";
        }

        public List<GraphApiDriveEntry> DirEntries {
            get {
                return dirEntries;  // we'll handle order elsewhere
            }
            set {
                SetProperty(ref dirEntries, value);
            }
        }

        public const string RootFolderAlias = "__root__";
        private TormeRa.Pages.ShareStatusDialogBox shareProgress = null;

        private bool isLoading = false;
        private bool m_isAuthenticated = false;
        private DateTime? m_authenticationExpiry = null;
        public bool IsLoading
        {
            get { return isLoading; }
            set { isLoading = value; NotifyPropertyChanged("IsLoading"); }
        }

        public bool IsAuthenticated
        {
            get { return m_isAuthenticated; }
        }

        public DateTime? AuthenticationExpiry
        {
            get { return m_authenticationExpiry; }
            set { m_authenticationExpiry = value; }
        }

        // app ID we use to check which methods to allow on KELS
        private const string appIdentifierFragment = "KRWIN";
        // get our own app version for sending on calls
        private static readonly string appVersion = App.AppVersion;

        public GraphApi(ViewModelLocator locator) : base(locator) {
            log.Debug("GraphApi instantiation");
        }

        /// <summary>
        /// Public method to trigger a display of OneDrive file browser dialog
        /// with the current client identifier, of the current user, as the current root.
        /// </summary>
        public void ShowOneDriveFiles()
        {
            InvokeOneDriveDialog();
        }

        /** 
         * Internal method - ensure that we've got an active KELS session, that's logged
         * because we won't be able to use any of the Graph API stuff if we can't log ourselves
         * into Office365 as part of that.
         * Once that's done, then request the initial listing (of root) and invoke the
         * dialog to provide the list of documents.
         */
        private void InvokeOneDriveDialog()
        {
            try
            {
                if (!DoAuthentication())
                {
                    log.Warn("Some kind of problem authenticating? not proceeding to show OneDrive dialog");
                    App.DisplaySimpleMessage("GraphApiFailedAuthTitle", "GraphApiFailedAuthText");
                    return;
                }

                // After login, we do the initial listing event driven on the WebClient;
                // the listing call also raises the Cloud Drive Explorer dialog.

                // 1. fire off first listing call for root of OneDrive
                DoDirectoryRequest();
            }
            catch (Exception ex)
            {
                log.Error(ex, "Error invoking OneDrive or authenticating?: " + ex.Message);
            }
        }

        public void SendNoteToOneNote(GraphNoteInfo noteInfo)
        {
            // Try to send a note thru to OneNote given the text in the DocPageInfo,
            // using Graph API's method for doing this (the call carries a reference
            // back to our SID, indicating that it is a KEL user).

            try
            {
                if (!DoAuthentication())
                {
                    log.Warn("Some kind of problem authenticating? not proceeding to export note.");
                    App.DisplaySimpleMessage("GraphApiFailedAuthTitle", "GraphApiFailedAuthText");
                    return;
                }

                DoNotesRequest(noteInfo);

            }
            catch (Exception ex)
            {
                log.Error(ex, "Error invoking OneNote request or authenticating?: " + ex.Message);
            }
        }

        public void LoadFromDirectUrl(string url)
        {
            // A proxy to the public method on LibraryViewModel, so that
            // we can hand back the selected URL from our file browser.

            this.Locator.LibraryViewModel.OpenFileFromUrl(url);
        }

        public void ChangeToFolder(string folderId, string folderName = null)
        {
            // user has selected a sub-folder - make the request, which will flip and change the dir entries
            // in this object, so that the UI can respond and re-render.

            DoDirectoryRequest(folderId, folderName);
        }

        public void BackToLastFolder()
        {
            // Pop the "back to" listing from the stack
            if (backStack.Count > 1 )
            {
                Tuple<string, string> isActuallyCurrentDir = backStack.Pop();
                log.Debug("Pop from backstack: {0} - '{1}' - will ignore", isActuallyCurrentDir.Item1, isActuallyCurrentDir.Item2);

                Tuple<string, string> newListingFolder = backStack.Pop();
                log.Debug("Pop from backstack: {0} - '{1}' - will request", newListingFolder.Item1, newListingFolder.Item2);

                DoDirectoryRequest(newListingFolder.Item1, newListingFolder.Item2);

            }
            else
            {
                DoDirectoryRequest();
            }
            
        }

        public void ChangeToRoot()
        {
            DoDirectoryRequest();
        }

        private void DumpCookies(String header) {
            // On MacOS, cookies stick around much longer.  Under Windows, we want to delete these
            // on log off.  This isn't particularly useful though.

            log.Info("O365DBG: Try fetching cookies - " + header);
            List<String> urlSpaces = new List<string>();

            urlSpaces.Add("https://login.microsoft.com");
            urlSpaces.Add("http://login.microsoft.com");
            urlSpaces.Add("https://login.microsoftonline.com");
            urlSpaces.Add("http://login.microsoftonline.com");

            foreach (string url in urlSpaces) {
                try {
                    string cookieVal = System.Windows.Application.GetCookie(new Uri(url));
                    log.Debug("O365DBG: GetCookie '{0}' : {1}", url, String.IsNullOrEmpty(cookieVal) ? "-none-" : cookieVal);
                }
                catch (System.ComponentModel.Win32Exception ex) {
                    log.Warn("O365DBG: Error on GetCookie '{0}': {1} - {2} - {3}", url, ex.Message, ex.ErrorCode, ex.NativeErrorCode);
                }
            }
        }

        private void DeletePersistCookie() {
            NativeInternetOptions.SetCookiesToDieWithControl();
        }

        /// <summary>
        /// Perform the so-called "Graph API" request to send note data (mainly an HTML page and image) to
        /// the user's OneNote.
        /// 
        /// Note: Must be authenticated beforehand, which if not, then this function should give up and/or try re-authenticating.
        /// 
        /// </summary>
        public void DoNotesRequest(GraphNoteInfo noteInfo)
        {
            string createNoteUrl = String.Format("https://{0}{1}?sid={2}", App.LanvovexHost,
                App.GetString("CloudDriveExplorerGraphApiCreateNoteCall"), DeviceApi.CurrentSessionId);

            string jsonNoteInfo = JsonConvert.SerializeObject(noteInfo);

            log.Debug("Note creation URL: {0}", createNoteUrl);

            using (WebClient wc = new WebClient()) {

                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers["appId"] = GraphApi.appIdentifierFragment;
                wc.Headers["appVersion"] = GraphApi.appVersion;

                shareProgress = new ShareStatusDialogBox(wc);

                // clunkyish - owner handling re-centring is different for standard NGO windows style?
                shareProgress.Owner = App.Instance.MainWindow;

                // Event handlers on that dialog for updating status of the upload
                wc.UploadProgressChanged += new UploadProgressChangedEventHandler(shareProgress.OnUploadProgress);

                try {
                    wc.UploadStringCompleted += new UploadStringCompletedEventHandler((sender, e) =>
                    {
                        if ((e.Error as WebException) != null) {
                            // Reauth if required, abort back out and stop trying o upload
                            HttpWebResponse resp = ((e.Error as WebException).Response) as HttpWebResponse;
                            if (resp != null && resp.StatusCode == HttpStatusCode.Forbidden) {
                                // user not allowed to export to OneNote - no license?
                                log.Info("Got forbidden result for createLanvovexPage call - user doesn't have OneNote license?");

                                App.Instance.Dispatcher.Invoke(new Action(() =>
                                {
                                    App.DisplaySimpleMessage("GraphApiForbiddenOneNoteTitle", "GraphApiForbiddenOneNoteText");
                                    shareProgress.Close();      // ugh state shared across dialog in some nasty way atm
                                }));            // jump back to UI thread/syncr before invoking dialog

                                return;         // got forbidden, nothing more to do
                            }
                            else if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized) {
                                // 401 on the createLanvovexPage call - sign in again and try re-sending.
                                // To be completely correct, would really want to track "number of tries" and stop if re-auth fails.
                                m_isAuthenticated = false;                  // new
                                log.Debug("Got unauthorized response from createLanvovexPage call; re-authing -");
                                App.Instance.Dispatcher.Invoke(new Action(() =>
                                {
                                    log.Debug("-> Invoked: DoAuthentication");
                                    if (!DoAuthentication()) {
                                        log.Warn("Some kind of problem authenticating? Returning an error");
                                        App.DisplaySimpleMessage("GraphApiFailedAuthTitle", "GraphApiFailedAuthText");
                                        shareProgress.Close();      // ugh state
                                        return;     // exit from the anon func, not from the handler
                                    }
                                    else {
                                        log.Info("Successfully re-authenticated");
                                    }
                                }));
                                log.Debug("Repeating createLanvovexPage call after re-authentication:");
                                wc.UploadStringAsync(new Uri(createNoteUrl), "POST", jsonNoteInfo);       // repeat yourself.
                                log.Debug("- second request initiated.");
                                return;                 // 2nd/reentrant call - might work, might not.
                            }
                        }
                        else if (e.Error == null) {
                            // MS Graph runs through on the request, we've got back our result JSON from the call to the
                            // document creation API. We need to parse the JSON and retrieve the client link to the created
                            // OneNote page - that's important so that we can display the
                            // "open it in OneNote" link.

                            string content = e.Result;
                            log.Info("Return from createLanvovexPage:{0}{1}", Environment.NewLine, content);

                            // Parse the raw JSON returned from Graph API's request for creating a page, pick
                            // out the link to OneNote's client and the web-based view.

                            JObject respJson = JObject.Parse(content);
                            string onlineClientUrl = (string)respJson["links"]["oneNoteClientUrl"]["href"];
                            string onenoteWebUrl = (string)respJson["links"]["oneNoteWebUrl"]["href"];

                            // Do a regex match on the embedded desktop link, pulling out the notebook and
                            // note (section origin pin may simply be empty):
                            //   onenote:https://d.docs.live.net/tenancyid/NotebookLibrary/Notebook%20Name/SectionName.one#PageName&section-id={A3BEFBC1-61C2-45D8-A3BE-66A9ECF111D1}&page-id={CA632341-B235-4F9C-AFB8-6C7CD174FCC2}&end&base-path=https://d.docs.live.net/tenancyid/NotebookLibrary
                            // for test purposes that's the same as target Lanvovex notebook, with page 'PageName'

                            Match m = clientUrlRegex.Match(onlineClientUrl);
                            if (!m.Success || m.Groups.Count < 3) {
                                log.Warn("No match on clientUrl?");
                                return;
                            }

                            string nbName = WebUtility.UrlDecode(m.Groups[1].Value);    // notebook name
                            string notebookPage = WebUtility.UrlDecode(m.Groups[2].Value);  // note decoded. FYI =page name pre-URL encode
                            String ourPath = String.Format("/{0}/{1}", nbName, notebookPage);
                            log.Info("Created in OneNote as {0}", ourPath);

                            if (FileAssociations.GetHandler("onenote") == null) {
                                log.Debug("No local handler is registered for OneNote, not sending client URL through to share dialog.");
                                onlineClientUrl = null;
                            }

                            shareProgress.IsCompleted(ourPath, onlineClientUrl, onenoteWebUrl);

                        }
                    });

                    log.Debug("Doing initial request - jsonNoteInfo: " + jsonNoteInfo);

                    wc.Encoding = System.Text.Encoding.UTF8;

                    wc.UploadStringAsync(new Uri(createNoteUrl), "POST", jsonNoteInfo);

                    // Status dialog must be "raised" from the caller (in this case, the UI thread).
                    log.Debug("Raise share status dialog");
                    shareProgress.ShowDialog();
                }
                catch (Exception ex) {
                    log.Error(ex, "Error on DoNotesRequest request: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Perform the actual request to the underlying Graph API server to fetch a list of
        /// available files in the given directory. The current user requesting the listing must have been "authenticated".
        /// </summary>
        /// <param name="dir">Directory, or null to access root of the drive</param>
        private void DoDirectoryRequest(string dir = null, string dirname = null)
        {
            string getFilesUrl = String.Format("https://{0}{1}{2}?sid={3}",
                    App.LanvovexHost, App.GetString("CloudDriveExplorerGraphApiListingCall"), String.IsNullOrEmpty(dir) ? "" : "/" + dir,
                    DeviceApi.CurrentSessionId);

            int failures = 0;   // keeping track of how many fails we run though; we might handle this better

            curFolder = dir ?? RootFolderAlias;
            curFolderName = dirname ?? (curFolder == RootFolderAlias ? "[root]" : null);

            // Add new dir to backstack
            backStack.Push(Tuple.Create<string, string>(dir, curFolderName));
            log.Debug("Push to backstack: {0} - '{1}'", dir, curFolderName);

            using (WebClient wc = new WebClient()) {

                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                wc.Headers["appId"] = GraphApi.appIdentifierFragment;
                wc.Headers["appVersion"] = GraphApi.appVersion;

                try {
                    wc.DownloadStringCompleted += new DownloadStringCompletedEventHandler((sender, e) =>
                    {
                        if (e.Error != null  && (e.Error as WebException) != null) {
                            WebException ex = e.Error as WebException;
                            HttpWebResponse resp = ex.Response as HttpWebResponse;
                            if (resp != null && resp.StatusCode == HttpStatusCode.Unauthorized) {
                                // 401 on the proxied listing call - sign in again and try re-sending,
                                // giving up if this happens more than once.

                                failures++;
                                if (failures > 1) {
                                    App.DisplaySimpleMessage("GraphApiFailedAuthTitle", "GraphApiFailedAuthText");
                                    filesDialog.Close();
                                    return;
                                }

                                m_isAuthenticated = false;
                                log.Debug("Got unauthorized response from getFilesCall; re-authing -");
                                App.Instance.Dispatcher.Invoke(new Action(() =>
                                {
                                    log.Debug("-> Invoked: DoAuthentication");
                                    if (!DoAuthentication()) {
                                        log.Warn("Some kind of problem authenticating? not proceeding to show OneDrive dialog");
                                        return;     // this is where this call breaks from the web client's async callback anyway.
                                    }
                                    else {
                                        log.Info("Successfully re-authenticated");
                                    }
                                }));
                                log.Debug("Assuming that invoke was sync and that we are authenticated now: repeating DownloadAsync with self as handler");
                                log.Info("This might already be disposed - unclear on using scope inre: async?");
                                wc.DownloadStringAsync(new Uri(getFilesUrl));       // repeat yourself.
                                log.Debug("Fired off second download");
                                return;                 // 2nd/reentrant call - might work, might not.
                            }

                            // Some other web error (other than 401 unauthorized) - log it, burn it.
                            log.Warn(ex,
                                "Exception/error on DoDirectoryRequest: {0} - {1} ({2})",
                                ex.Status, resp != null ? (object)resp.StatusCode : null, resp != null ? resp.StatusDescription : null);

                            string errorContent = null;
                            try {
                                if (resp != null) {
                                    using (System.IO.StreamReader reader = new System.IO.StreamReader(resp.GetResponseStream())) {
                                        errorContent = reader.ReadToEnd();
                                    }
                                }
                            }
                            catch (Exception readEx) {
                                log.Debug("Could not read response content: {0}", readEx.Message);
                            }

                            if (!String.IsNullOrEmpty(errorContent)) {
                                log.Debug("Response content from server:{0}{1}", Environment.NewLine, errorContent);
                            }
                            App.DisplaySimpleMessage("GraphApiFailedDirectoryCallTitle", "GraphApiFailedDirectoryCallText");
                            filesDialog.Close();
                            return;

                        } else {
                            // UI stuff
                            App.Instance.Dispatcher.Invoke(new Action(() =>
                            {
                                filesDialog.SetPathText(curFolderName);
                            }));
                        }

                        filesDialog.Closed += (sd, argz) => {
                            log.Debug("Cloud file dialog closing - null out reference");
                            filesDialog = null;
                        };

                        // Just parse down the result as-returned;
                        // the binding will hold it up for us on the UI side.
                        List<GraphApiDriveEntry> results = GetGraphApiDriveEntries(e.Result);
                        log.Debug("Replacing GraphApi.DirEntries with new list of {0} entries", results.Count);

                        // Folders first, before handing the list over to the binding.
                        results = (from f in results orderby f.IsFolder descending select f).ToList();

                        this.DirEntries = results;
                        
                        App.Instance.Dispatcher.Invoke(new Action(() =>
                        {
                            filesDialog.BlurDialog(false, 0.2d);
                        }));
                    });

                    if (filesDialog == null) {
                        filesDialog = new CloudDriveExplorer(this);
                    } else {
                        // re-use existing dialog, and show it blurred and busy cursor over rest of the UI since we don't get called back until
                        // the call is completely done.
                        filesDialog.BlurDialog(true, 1.0d);
                    }

                    // Actually fire off the call.  Since we wait to get "WIndow_loaded" before displaying the dialog
                    // in the front, the async call should be timed to happen after that. Otherwise, we'll
                    // fetch the response into the model but not display it in anything.

                    wc.DownloadStringAsync(new Uri(getFilesUrl));

                    if (!filesDialog.IsVisible) {
                        filesDialog.ShowDialog();
                    }
                }
                catch (Exception ex) {
                    log.Error(ex, "Error on DoDirectoryRequest request: " + ex.Message);
                }
            }
        }

        private List<GraphApiDriveEntry> GetGraphApiDriveEntries(String jsonStr)
        {
            // parse the passed-in JSON and give us a of GraphApiDriveEntries corresponding to the items in the JSON
            // AKA 'drive items'

            List<GraphApiDriveEntry> entries = new List<GraphApiDriveEntry>();
            dynamic r = JObject.Parse(jsonStr);

            foreach (dynamic item in r.value) {
                dynamic driveItem = GraphApiDriveEntry.FromJsonItem(item);

                // keep folders and book files only
                if (driveItem.IsFolder || this.isBookName(driveItem)) {
                    entries.Add(driveItem);
                } else {
                    log.Debug("-- Skip direntry file {0}", driveItem.Name);
                }
            }

            return entries;
        }

        private bool isBookName (GraphApiDriveEntry de)
        {
            if (de.Name.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase) ||
                de.Name.EndsWith(".epub", StringComparison.InvariantCultureIgnoreCase))
                return true;
            else
                return false;
        }

        private bool DoAuthentication()
        {
            // Since we are probably going to need this anyway all the time, it seems
            // more convenient to actually package this up as part of loading the
            // files in the first place rather than a separate action.

            if (this.IsAuthenticated) {
                return true;
            }

            log.Debug("DoAuthentication: Check internet availability - ");
            if (!NativeInternetOptions.IsInternetAvailable()) {
                log.Debug("No internet connection, returning false from DoAuthentication");
                return false;
            }
                        
            bool ok = true;
            // Check if the Lanvovex bits are connected yet, if not * and we have local credentials *
            // then lets try to log on first.

            if (!DeviceApi.IsConnected) {
                ok = false;     // assume, until we verify otherwise
                if (DeviceApi.HaveCredentials) {
                    log.Debug("Trying to force DeviceApi login before MS/graph auth");
                    ok = DeviceApi.Login();
                }
            }

            if (!ok) {
                log.Warn("Problem with DeviceAPI login or no Lanvovex credentials available; returning error rather than doing MS/graph auth");
                App.DisplaySimpleMessage("GraphApiAuthWithLanvovexTitle", "GraphApiAuthWithLanvovexWarnText");
                return false;
            }

            OAuthBrowserDialog dlg = new OAuthBrowserDialog();
            bool? result = dlg.ShowDialog();

            if (result == null || result == false) {
                m_isAuthenticated = false;
                return false;
            }
            else {
                m_isAuthenticated = true;
            }

            log.Debug("GraphAPI: We appear to have gotten a successful auth result from the OAuthBrowserDialog - can proceed with calls");

            // Check the result from the auth - status might be also "Unauthenticated" here for some more fine-grained
            // user guidance?
            string checkURL = String.Format(
                "https://{0}{1}?sid={2}",
                App.LanvovexHost, App.GetString("OAuthCheckAuth"), DeviceApi.CurrentSessionId);

            WebClient wc = new WebClient();
            wc.Headers["appId"] = GraphApi.appIdentifierFragment;
            wc.Headers["appVersion"] = GraphApi.appVersion;
            wc.DownloadStringCompleted += (sender, e) =>
            {
                if (e.Error != null) {
                    if (e.Error as WebException != null) {
                        var res = (e.Error as WebException).Response as HttpWebResponse;
                        
                        log.Error(e.Error, "Bad response: {0} - {1} - {2}", res.StatusCode, res.StatusDescription, e.Error.Message);
                    }
                    else {
                        log.Error(e.Error, "Unknown exception trying to call checkAuth after authentication: " + e.Error.Message);
                    }
                } else {
                    // Happy, result is in e.result which lets us deserialize the auth result...
                    string resultJson = e.Result;
                    try {
                        GraphAuthResult resJson = JsonConvert.DeserializeObject<GraphAuthResult>(resultJson);
                        if (resJson != null) {
                            log.Debug("Received CheckAuth response: " + resJson.ToString());
                            return;
                        }
                    } catch (Exception ex) {
                        log.Error(ex, "Problem deserializing checkAuth result: {0}  JSON: {1}", ex.Message, resultJson);
                    }

                    log.Info("No AuthResult from JSON '{0}'?", resultJson);
                }
            };

            wc.DownloadStringAsync(new Uri(checkURL));

            return true;
        }

        public string GetDownloadUrl(string fileId)
        {
            if (String.IsNullOrEmpty(fileId)) {
                return null;
            }

            string downloadApiUrl = String.Format(
            "https://{0}{1}/{2}?sid={3}",
            App.LanvovexHost, App.GetString("CloudDriveExplorerGraphApiDownloadCall"), fileId,
                DeviceApi.CurrentSessionId);

            using (WebClient wc = new WebClient())
            {
                wc.Headers["appId"] = GraphApi.appIdentifierFragment;
                wc.Headers["appVersion"] = GraphApi.appVersion;
                wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                try
                {
                    log.Debug("Calling {0} for download link", downloadApiUrl);

                    string results = wc.DownloadString(downloadApiUrl);
                    if (String.IsNullOrEmpty(results)) {
                        log.Warn("Null or empty response from getDownloadUrl!");
                        return null;
                    }

                    if (results.StartsWith("\"")) {
                        results = results.Trim(new char[] { '"' });     // JSON string plain literal, single liner returned as "https://link.to.download#something"
                    }
                    log.Debug("Download link for {0}: {1}", fileId, results);
                    return results;

                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error trying to fetch getDownloadUrl JSON: " + ex.Message);
                }
            }

            return null;
        }


        internal void DropAuth()
        {
            // Silly little method to clear the current (graph?) state and
            // reset the session authentication.

            string downloadApiUrl = String.Format(
            "https://{0}{1}?sid={2}&killSession={3}",
            App.LanvovexHost, "/graphapi/dropAuth",        // for the moment, localized within same-ish method as other calls
             DeviceApi.CurrentSessionId, false);

            using (WebClient wc = new WebClient()) {
                wc.Headers["appId"] = GraphApi.appIdentifierFragment;
                wc.Headers["appVersion"] = GraphApi.appVersion;
                
                try {
                    log.Debug("Get dropAuth: {0}", downloadApiUrl);
                    string results = wc.DownloadString(downloadApiUrl);
                    log.Debug("= '{0}'", results);
                    dynamic respJson = JObject.Parse(results);
                    string message = respJson.message;
                    DeletePersistCookie();

                    m_isAuthenticated = false;

                    AppMessageDialogBox inform = new AppMessageDialogBox("Logged out of Office365", "Successfully logged out");
                    inform.Owner = System.Windows.Application.Current.MainWindow;
                    inform.ShowDialog();
                }
                catch (Exception ex) {
                    log.Error(ex, "Problem calling dropAuth: " + ex.Message);
                }
            }

        }
    }
}
