/*
 * Runs the application's update check. MessageCenter.CheckMessages starts a background task that
 * throttles automatic checks, fetches JSON from a URL built from a configured format string, and
 * deserializes it into WinAppVersionResponse. For a manual check, a failed or empty result queues
 * an error, no-updates or up-to-date message onto the UI dispatcher. A found update becomes a
 * ClientCommand, which opens the update dialog on the UI thread. The last-check time lives in
 * PersistentSettings and is shared by every check, and a lock on the MessageCenter instance makes
 * the throttle test, timestamp write and request run one at a time.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using System.Windows;
using System.Windows.Threading;
using TormeRa.Pages;
using TormeRa.Settings;
using NLog;
using System.Threading.Tasks;

namespace TormeRa.NetMessaging
{
    /// <summary>
    /// Maps a message record whose JSON keys differ from the property names, so each DataMember
    /// names its key; Timestamp is kept as the raw long that was sent, with no conversion done
    /// here.
    /// </summary>
    [DataContract]
    public class ServerMessage
    {
        [DataMember(Name = "id")]
        public long Id { get; set; }
    
        [DataMember(Name = "versionNumber")]
        public string Version { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "date")]
        public long Timestamp { get; set; }

        [DataMember(Name = "installerUrl")]
        public string InstallerUrl { get; set; }

        [DataMember(Name = "assemblyVersion")]
        public string AssemblyVersion { get; set; }
    }

    /// <summary>
    /// Body of the update-check reply. Under DataContract opt-in only DataMember properties are
    /// mapped, and with no Name given the JSON keys are the property names. A missing NewVersion is
    /// treated by the caller the same as UpdateAvailable being false.
    /// </summary>
    [DataContract]
    public class WinAppVersionResponse
    {
        [DataMember]
        public Boolean UpdateAvailable { get; set; }

        [DataMember]
        public String SummaryMessage { get; set; }

        [DataMember]
        public WinAppVersion NewVersion { get; set; }

        [DataMember]
        public int Priority { get; set; }

        /// <summary>
        /// NewVersion is not a parameter here, so it stays null unless it is set through its
        /// property.
        /// </summary>
        public WinAppVersionResponse(bool haveUpdate, string message, int priority = 0)
        {
            UpdateAvailable = haveUpdate;
            SummaryMessage = message;
            Priority = priority;
        }
    }

    /// <summary>
    /// Describes the offered release; this file reads only Version, for logging, and hands the
    /// whole object to UpdateAvailableDialogBox.
    /// </summary>
    [DataContract]
    public class WinAppVersion
    {
        [DataMember]
        public String Name { get; set; }

        [DataMember]
        public String Version { get; set; }
        [DataMember]
        public DateTime ReleaseDate { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public String ChangeLog { get; set; }
        [DataMember]
        public String Description { get; set; }
        [DataMember]
        public String Message { get; set; }
        [DataMember]
        public String Summary { get; set; }
        [DataMember]
        public int VersionValue { get; set; }
    }

    /// <summary>
    /// Base for work that must touch the UI. A subclass supplies ExecuteUITask, and callers run it
    /// through Execute, which defers it to a dispatcher so it can be triggered from the background
    /// update task.
    /// </summary>
    public abstract class ClientCommand
    {
        private readonly LibraryPage m_libraryPage;

        public abstract ClientCommandType Type { get; }

        protected LibraryPage LibraryPage { get { return m_libraryPage; } }

        protected ClientCommand(LibraryPage libraryPage)
        {
            m_libraryPage = libraryPage;
        }

        /// <summary>
        /// Factory for the command to run once an update is found; it always yields an
        /// UpdateLinkCommand, whatever the version data holds.
        /// </summary>
        public static ClientCommand CreateCommand(WinAppVersion newVersion, LibraryPage libraryPage)
        {
            return new UpdateLinkCommand(newVersion, libraryPage);
        }

        public void Execute(Dispatcher dispatcher)
        {
            // BeginInvoke queues the task and returns at once, so the calling thread does not wait
            // for the dialog, and exceptions from ExecuteUITask surface on the dispatcher thread
            // rather than here.
            dispatcher.BeginInvoke((Action)ExecuteUITask);
        }

        protected abstract void ExecuteUITask();
    }

    public class MessageCenter
    {
        private NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Automatic checks closer together than this many minutes are skipped; manual checks
        /// ignore the window.
        /// </summary>
        private const int c_minimalCheckWindow = 60; // Minutes

        /// <summary>
        /// Used as a composite format string where {0} receives the host and {1} the app version in
        /// CheckForUpdate; when null or empty, checking is disabled.
        /// </summary>
        private readonly String m_messageServer;
        private readonly String m_host;
        private readonly Dispatcher m_uiDispatcher;
        private readonly LibraryPage m_libraryPage;

        public MessageCenter(Dispatcher dispatcher, LibraryPage libraryPage)
        {
            m_uiDispatcher = dispatcher;
            m_libraryPage = libraryPage;
            m_messageServer = App.GetString("MessageServerUrl");
            m_host = App.LanvovexHost;
        }

        public void CheckMessages(bool isManualCheck)
        {
            // Without a configured server nothing is scheduled, and only a user-requested check is
            // told why.
            if (String.IsNullOrEmpty(m_messageServer))
            {
                if (isManualCheck)
                {
                    App.DisplaySimpleMessage("UpdateServerUnavailableTitle", "UpdateServerUnavailableMessage");
                }
                return;
            }

            // The flag travels as the task's state object because InnerCheckMessages takes an
            // Object; the network call then stays off the caller's thread.
            Task task = new Task(InnerCheckMessages, isManualCheck);
            task.Start();
        }

        public void InnerCheckMessages(Object isManualCheckObj)
        {
            Boolean isManualCheck = Convert.ToBoolean(isManualCheckObj);
            WinAppVersionResponse response = null;

            // Throttle checks for the update
            lock (this)
            {
                if (!isManualCheck)
                {
                    if (PersistentSettings.Instance.LastServerMessageCheck.HasValue)
                    {
                        // Example: last check at 10:00 UTC. An automatic check at 10:30 computes
                        // 09:30, which is earlier, so it returns; at 11:05 it computes 10:05, not
                        // earlier, so it proceeds.
                        if (DateTime.UtcNow.Subtract(new TimeSpan(0, c_minimalCheckWindow, 0)) < PersistentSettings.Instance.LastServerMessageCheck.Value)
                        {
                            return;
                        }
                    }
                }
                // Stamped before the request, so a failed or unparsable check still counts toward
                // the throttle window.
                PersistentSettings.Instance.LastServerMessageCheck = DateTime.UtcNow;

                // Issue version update query
                Boolean networkError;
                // Runs inside the lock, so a check started meanwhile waits and then sees the fresh
                // timestamp; if it is automatic, it returns early.
                response = CheckForUpdate(out networkError);
                if (response == null)
                {
                    log.Warn("Null response / error back from CheckForUpdate");
                    if (isManualCheck)
                    {
                        // networkError is true only when the request itself threw; a reply that
                        // failed to parse lands in the else branch and is reported as no updates.
                        if (networkError)
                        {
                            m_uiDispatcher.BeginInvoke((Action)this.DisplayNetworkErrorMessage);
                        }
                        else
                        {
                            m_uiDispatcher.BeginInvoke((Action)this.DisplayNoUpdatesAvailableMessage);                            
                        }
                    }
                    return;
                }

                // Check version
                if (response.UpdateAvailable == false || response.NewVersion == null)
                {
                    log.Debug("Already up to date");
                    if (isManualCheck)
                    {
                        m_uiDispatcher.BeginInvoke((Action)this.DisplayAppIsUpToDateMessage);
                    }
                    return;
                }

                log.Debug("New updated prescribed: {0}", response.NewVersion.Version);
            }

            // Push UI Update
            ClientCommand command = ClientCommand.CreateCommand(response.NewVersion, m_libraryPage);
            // Runs after the lock is released, so showing the dialog never holds up another check;
            // response is non-null here because every null path returned inside the lock.
            command.Execute(m_uiDispatcher);
        }

        private WinAppVersionResponse CheckForUpdate(out bool networkError)
        {
            networkError = false;
            // Fills the server format with host and app version, and the full result is logged
            // before the request.
            String messageUrl = String.Format(m_messageServer, m_host, App.AppVersion);
            log.Info("Checking for updates: " + messageUrl);
            var webRequest = WebRequest.Create(messageUrl) as HttpWebRequest;
            HttpWebResponse webResponse;
            try
            {
                // Any exception here, including the WebException HttpWebRequest raises for
                // non-success status codes, is reported as a network error.
                webResponse = webRequest.GetResponse() as HttpWebResponse;
            }
            catch(Exception e)
            {
                log.Error(e, "Exception trying to perform update check");
                networkError = true;
                return null;
            }

            // Parse Response
            try
            {
                // Parse failures return null without setting networkError, which lets the caller
                // tell them apart from connection failures.
                return VersionResponseFromStream(webResponse.GetResponseStream());
            }
            catch (Exception e)
            {
                log.Error(e, "Exception trying to deserialize update response");
                return null;
            }
        }

        /// <summary>
        /// Streams the body straight into Json.NET instead of reading it into a string first;
        /// disposing the readers also closes the response stream.
        /// </summary>
        private static WinAppVersionResponse VersionResponseFromStream(Stream stream)
        {
            JsonSerializer serializer = new JsonSerializer();
            using (StreamReader streamReader = new StreamReader(stream))
            using (JsonTextReader jsonReader = new JsonTextReader(streamReader))
            {
                return serializer.Deserialize<WinAppVersionResponse>(jsonReader);
            }
        }

        /// <summary>
        /// Shown for a manual check when the server replied but nothing usable came back.
        /// </summary>
        private void DisplayNoUpdatesAvailableMessage()
        {
            App.DisplaySimpleMessage("UpdateQueryEmptyTitle", "UpdateQueryEmptyMessage");
        }

        private void DisplayAppIsUpToDateMessage()
        {
            App.DisplaySimpleMessage("UpdateAppIsUpToDateTitle", "UpdateAppIsUpToDateMessage");
        }
        
        private void DisplayNetworkErrorMessage()
        {
            App.DisplaySimpleMessage("UpdateServerErrorTitle", "UpdateServerErrorMessage");
        }
    }

    public class UpdateLinkCommand : ClientCommand
    {
        private readonly WinAppVersion m_version;

        public override ClientCommandType Type
        {
            get { return ClientCommandType.UpdateLink; }
        }

        public UpdateLinkCommand(WinAppVersion newVersion, LibraryPage libraryPage)
            : base(libraryPage)
        {
            m_version = newVersion;
        }

        /// <summary>
        /// Runs on the dispatcher thread via Execute, and ShowDialog blocks there until the user
        /// closes the dialog.
        /// </summary>
        protected override void ExecuteUITask()
        {
            UpdateAvailableDialogBox dialog = new UpdateAvailableDialogBox(m_version);
            // The library page's Parent is cast directly to Window, so the page must sit directly
            // in a Window for the owner to be set.
            dialog.Owner = (Window)LibraryPage.Parent;
            dialog.ShowDialog();
        }
    }
}
