/*
 * Hosts an embedded browser that opens the sign-in proxy page once the window has loaded. It then
 * inspects the local path of every navigation for a success or an error marker. On either marker
 * it sets IsAuthenticated and DialogResult and closes the dialog. A "noDeviceSession" error
 * triggers a fresh DeviceApi login and sends the browser back to authUrl, built anew with the new
 * session id.
 */
using TormeRa.Lanvovex;
using NLog;

namespace TormeRa.Pages
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Windows;
    using System.Windows.Navigation;
    using Newtonsoft.Json;
    using Logger = NLog.Logger;
    using Microsoft.Win32;
    using TormeRa.Settings;

    using TormeRa.Lanvovex.RequestStructures;

    /// <summary>
    /// Interaction logic for OAuthBrowserDialog.xaml
    /// </summary>
    public partial class OAuthBrowserDialog
    {
        #region Static Fields

        /// <summary>
        /// The log.
        /// </summary>
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The c_s uccess path.
        /// </summary>
        private static readonly string c_successPath = "/graphAPI/authOK";
        /// <summary>
        /// The c_e rr path.
        /// </summary>
        private static readonly string c_errPath = "/graphAPI/authError";
        /// <summary>
        /// The c_e rr path length.
        /// </summary>
        private static readonly int c_errPathLength = OAuthBrowserDialog.c_errPath.Length;

        #endregion
        #region Fields

        /// <summary>
        /// The auth url.
        /// </summary>
        private string authUrl;

        #endregion



        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="OAuthBrowserDialog"/> class.
        /// </summary>
        public OAuthBrowserDialog()
        {
            this.InitializeComponent();
            // Ties the dialog to the application's main window.
            Owner = System.Windows.Application.Current.MainWindow;

            // The URL is built in Loaded, so it uses the session id current when the dialog is
            // shown, not when it was constructed.
            this.Loaded
                += (sender, args) =>
                    {
                        // Combines host, proxy path and the session id as the sid query parameter.
                        this.authUrl = string.Format("https://{0}{1}?sid={2}", 
                            App.LanvovexHost,
                            App.GetString("OAuthAuthProxyURL"),
                            TormeRa.Lanvovex.DeviceApi.CurrentSessionId);


                        log.Debug("OAuthBrowserDialog opening to {0}", this.authUrl);

                        // Both handlers are attached before the first Navigate, so the very first
                        // navigation is already checked.
                        this.BrowserPanel.Navigating += this.BrowserPanelOnNavigating;
                        this.BrowserPanel.Navigated += this.BrowserPanelOnNavigated;
                        
                        this.BrowserPanel.Navigate(new Uri(this.authUrl));

                    };
        }

        #endregion

        #region Events

        /// <summary>
        /// Gets or sets a value indicating whether we're authenticated thru MS & graph API.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Called after we've navigated to another URL; logs where we ended up.
        /// </summary>
        /// <param name="sender"> The calling object.</param>
        /// <param name="e"> The navigation arguments.</param>
        private void BrowserPanelOnNavigated(object sender, NavigationEventArgs e)
        {
            log.Debug("Browser->NavigatED: Full:{0} LocalPath:{1}", e.Uri, e.Uri.LocalPath);
        }

        /// <summary>
        /// Called before we've navigated to another URL; if it's the success page, we're good, we stop the navigation and close the browser.
        /// </summary>
        /// <param name="sender"> The calling object.</param>
        /// <param name="e"> The navigation arguments.</param>
        private void BrowserPanelOnNavigating(object sender, NavigatingCancelEventArgs e)
        {
            // Only the local path is matched, so host and query string are ignored; IndexOf lets a
            // marker sit anywhere in the path.
            var url = e.Uri.LocalPath;
            log.Debug("Browser->Navigating: Full:{0} LocalPath:{1}", e.Uri, url);

            if (url.IndexOf(c_successPath,StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                log.Info("authOK redirection - we're authenticated thru Lanvovex");
                // This is the one that gets triggered when authed, so stop the navigation + close the dialog
                this.IsAuthenticated = true;
                // Setting DialogResult reports success to the caller of ShowDialog.
                DialogResult = true;
                this.Close();
            }
            // The error check runs on every navigation; pos is where the error marker starts in
            // the path.
            var pos = url.IndexOf(c_errPath, 0, StringComparison.InvariantCultureIgnoreCase);
            if (pos >= 0)
            {
                // An error page...
                var err = "UnknownError";
                // The path must run at least two characters past the marker's end to carry an
                // error code, e.g. "/graphAPI/authError/noDeviceSession/" gives pos 0, the
                // substring starts at 0+19+1=20 and yields "noDeviceSession/", trimmed to
                // "noDeviceSession"; a shorter path keeps "UnknownError".
                if (url.Length > (pos + OAuthBrowserDialog.c_errPathLength + 1))
                {
                    // It's in the form error=message
                    err = url.Substring(pos + c_errPathLength + 1).TrimEnd('/');
                    if (err == "noDeviceSession")
                    {
                        log.Warn(
                            "Got noDeviceSession error on authentication - canceling nav, forcing new DeviceApi login and trying again");
                        // Cancels the move to the error page, so the browser stays put while a new
                        // device login is made.
                        e.Cancel = true;
                        // A failed login ends the dialog as not authenticated, without retrying.
                        if (!DeviceApi.Login())
                        {
                            log.Error("- couldn't get a new DeviceAPI login? Failing");
                            this.IsAuthenticated = false;
                            DialogResult = false;
                            this.Close();
                            return;
                        }
                        // Navigating to authUrl again, with the new session id, starts the flow over;
                        // this handler then checks the new navigations as before.
                        this.authUrl = string.Format("https://{0}{1}?sid={2}", App.LanvovexHost,
                            App.GetString("OAuthAuthProxyURL"), DeviceApi.CurrentSessionId);
                        log.Debug(" - have new DeviceAPI session, sending browser to MS auth again: " + this.authUrl);
                        // This will retrigger a new navigate thru authUrl
                        this.BrowserPanel.Navigate(new Uri(this.authUrl));
                        return;

                    }
                }
                // Any other error code, or a path too short to hold one, ends the dialog as
                // failed.
                log.Warn("authError redirecton - something went wrong: " + err);
                this.IsAuthenticated = false;
                DialogResult = false;
                this.Close();
            }
        }

        /// <summary>
        /// The display warning message and close.
        /// </summary>
        /// <param name="title"> The title.  </param>
        /// <param name="message"> The message.  </param>
        protected void DisplayWarningMessageAndClose(string title, string message)
        {
            // Shows a modal message owned by the main window. ShowDialog blocks, so this dialog
            // closes with false only after the message has been dismissed.
            var dialogBox = new AppMessageDialogBox(title, message)
            {
                Owner = System.Windows.Application.Current.MainWindow
            };

            dialogBox.ShowDialog();
            this.DialogResult = false;
            this.Close();
        }

        #endregion
    }
}
