using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TormeRa.Controls;
using TormeRa.DocumentDescription;
using TormeRa.Infractructure;
using TormeRa.Infractructure.ExternalActivation;
using TormeRa.Interop;
using TormeRa.Lanvovex;
using TormeRa.Reader;
using TormeRa.Settings;
using TormeRa.ViewModels;
using NLog;
using NLog.Config;
using NLog.Targets;
using Application = System.Windows.Application;

namespace TormeRa.Pages
{
    /// <summary>
    /// Application object. Many other objects refer to the singleton instance of the App object, 
    /// ie fulfiller and library access. 
    /// 
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        private const string c_uniqueAppId = "TormeRa_54B63DD3-5B58-4298-AB1B-97307B0E9DCC";

        /// <summary>
        /// URI scheme for file extension associations.
        /// </summary>
        public const string UriScheme = "tormera";

        private const string FriendlyName = "Lanvovex Protocol";

        // This is the library we are running
        Library m_library;
        // This is the object that ADE requests access to - it fulfills requests from ADE
        // This library access em-bodies the non-UI behavior of the application - it makes our data appear through the 
        // interop interface
        // All other objects refer to the app because this is the instance object 
        Reader.Activator m_activator;
        Fulfiller m_fulfiller;
        
        /// <summary>
        /// This is our page for Document window.
        /// </summary>
        DocumentPage m_documentPage;

        /// <summary>
        /// Dialog service exposed to the application.
        /// </summary>
        DialogService m_dialogService;

        /// <summary>
        /// Service to be able to "flash" the application window. 
        /// </summary>
        private FlashWindowHelper m_flashWindowHelper;

        /// <summary>
        /// Static version of lanvovex analytics.
        /// </summary>
        private static LanvovexAnalytics _lanvovexAnalytics;

        /// <summary>
        /// Timer that periodically checks internet availability.
        /// </summary>
        private static Timer m_netMonitorTimer;

        /// <summary>
        /// Returns whether or not KR believes the device is connected to the internet.
        /// </summary>
        public static bool InternetConnected
        {
            get { return m_lastNetworkState; }
        }

        public static App Instance => Current as App;

        public static LanvovexAnalytics LanvovexAnalytics => _lanvovexAnalytics;

        public Reader.Activator Activator
        {
            get
            {
                if (m_activator == null)
                {
                    log.Debug("App.Instance.Activator getting created by accessor");
                    m_activator = new Reader.Activator();
                }

                return m_activator;
            }
        }

        public Fulfiller Fulfiller
        {
            get
            {
                if (m_fulfiller == null)
                {
                    log.Debug("App.Instance.Fulfiller getting created by accessor");
                    m_fulfiller = new Fulfiller(Activator);
                }

                return m_fulfiller;
            }
        }

        public Reader.Library Library
        {
            get { return m_library; }
        }

        public LibraryPage LibraryPage { get; set; }

        public DocumentPage DocumentPage
        {
            get
            {
                if (m_documentPage == null)
                {
                    m_documentPage = new DocumentPage();
                }
                return m_documentPage;
            }
        }

        private DialogService DialogServiceInternal
        {
            get
            {
                if (m_dialogService == null)
                {
                    m_dialogService = new DialogService();
                }

                return m_dialogService;
            }
        }

        public IDialogService DialogService
        {
            get { return DialogServiceInternal; }
        }

        public ExternalActivationBase ExternalActivation { get; set; }

        public ExternalActivationLocation ExternalActivationLocation { get; set; }

        public App()
        {
            CommandBinding exitBinding = new CommandBinding(GeneralCommands.ExitCommand, PerformExit,
                                                            CanPerformGeneralCommand);
            CommandManager.RegisterClassCommandBinding(typeof (Window), exitBinding);

            CommandBinding helpBinding = new CommandBinding(GeneralCommands.HelpCommand, PerformHelp,
                                                            CanPerformGeneralCommand);
            CommandManager.RegisterClassCommandBinding(typeof (Window), helpBinding);

            CommandBinding aboutBinding = new CommandBinding(GeneralCommands.AboutCommand, PerformAbout,
                                                             CanPerformGeneralCommand);
            CommandManager.RegisterClassCommandBinding(typeof (Window), aboutBinding);
        }

        #region Application Entry Point.

        [STAThread]
        public static void Main()
        {
            if (!SingleInstance<TormeRa.Pages.App>.InitializeAsFirstInstance(c_uniqueAppId))
            {
                // Exit application. 
                return;
            }

            var app = new TormeRa.Pages.App();
            app.InitializeComponent();

            SetupLogging();

            DeviceApi.Host = LanvovexHost;
            DeviceApi.LoginStatusChanged += OnDeviceApiLoginStatusChanged;

            app.Run();

            // Allow single instance code to perform cleanup operations.
            SingleInstance<TormeRa.Pages.App>.Cleanup();
        }

        #endregion

        public static string GetCurrentLoggingFile()
        {
            var target = LogManager.Configuration.AllTargets.FirstOrDefault(t => t is FileTarget) as FileTarget;
            if (target == null)
            {
                return null;
            }

            LogManager.Flush();

            var logEvent = new LogEventInfo { TimeStamp = DateTime.Now };
            return target.FileName.Render(logEvent);
        }

        private static bool m_networkMonitorRunning = false;

        public static void StartNetworkMonitoring()
        {
            if (m_networkMonitorRunning)
            {
                return;
            }

            m_netMonitorTimer = new Timer(5*1000);
            m_netMonitorTimer.Elapsed += (s, e) =>
                {
                    try
                    {
                        bool isConnected = NativeInternetOptions.IsInternetAvailable();
                        if (m_lastNetworkState != isConnected)
                        {
                            log.Info("NetworkMonitoring: Internet availability changed to " + isConnected);
                            m_lastNetworkState = isConnected;
                            OnNetworkStateChanged(isConnected);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Warn(ex, "NetworkMonitoring: Problem checking network: " + ex.Message);
                    }
                };
            m_netMonitorTimer.Start();
            m_networkMonitorRunning = true;
            log.Debug("NetworkMonitoring: Started timer");
        }

        /// <summary>
        /// Last knonwn network state.
        /// </summary>
        static bool m_lastNetworkState;

        private static void OnNetworkStateChanged(bool connected)
        {
            log.Info("Network state changed: Internet availability changed to " + connected);

            var viewModelLocator = Current.TryFindResource("viewModelLocator") as ViewModelLocator;
            if (viewModelLocator != null)
            {
                viewModelLocator.LibraryViewModel.SetNetworkStatus(connected);
                viewModelLocator.ReaderViewModel.SetNetworkStatus(connected);
            }

            _lanvovexAnalytics.IsInternetAvailable = connected;
        }

        private static void OnDeviceApiLoginStatusChanged(object sender, bool hasValidCredentials)
        {
            var viewModelLocator = Current.TryFindResource("viewModelLocator") as ViewModelLocator;
            if (viewModelLocator != null)
            {
                viewModelLocator.LibraryViewModel.HasValidCredentials = hasValidCredentials;
            }
        }

        protected static Logger log;

        private static void SetupLogging()
        {
            Trace.WriteLine(@"SetupLogging() start");

            try
            {
                string logFilename = String.Format(@"{0}\${{date:format=yyyy-MM-dd}}_log.txt", AppSettings.LoggingFolderPath);
                var fileTarget = new FileTarget
                    {
                        Layout =
                            @"${date:format=HH\:mm\:ss} ${pad:padding=4:inner=${threadid}} ${pad:padding=65:fixedLength=false:inner=${replace:searchFor=TormeRa.:replaceWith=:inner=${logger:shortName=false}}.${callsite:includeSourcePath=false:className=false}} ${pad:padding=5:inner=${level:uppercase=true}}: ${message} ${exception:format=tostring}",
                        FileName = logFilename,
                        CreateDirs = true
                    };

                var ddebugTarget = new OutputDebugStringTarget
                    {
                        Layout =
                            @"${date:format=HH\:mm\:ss} ${threadid} ${callsite:includeSourcePath=false} ${level:uppercase=true}: ${message} ${exception:format=tostring}"
                    };

                var config = new LoggingConfiguration();
                config.AddTarget(@"fileoutput", fileTarget);
                config.LoggingRules.Add(new LoggingRule("*", NLog.LogLevel.Info, fileTarget));

                LogManager.Configuration = config;

                log = LogManager.GetCurrentClassLogger();

                var loggingToFile = fileTarget.FileName.Render(new LogEventInfo {TimeStamp = DateTime.Now});
                Trace.WriteLine(@"TormeRa logging to " + loggingToFile);
                log.Info(@"App startup - logging to " + loggingToFile);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(@"Exception setting up logging: " + ex);
            }

            try
            {
                var os = Environment.OSVersion;
                string osName = OSInfo.GetOSNameString();
                string osProductType = OSInfo.GetOSProductType();
                log.Info(@"Operating system: {0} {1} ({2}) Platform:{3} ({4}) SP:{5}", osName, osProductType, os.VersionString, (int)os.Platform, os.Platform, os.ServicePack == String.Empty ? "(none)" : os.ServicePack);
            }
            catch (Exception ex)
            {
                log.Error(ex, @"Problem gathering OS information: " + ex.Message);
            }

            log.Info(@"Time: {0}  Version: {1}", DateTime.Now, Assembly.GetEntryAssembly().GetName().Version);

            try
            {
                DoDirectoriesCheck();
            }
            catch (Exception ex)
            {
                log.Error(ex, @"Exception trying to check directory ACLs: " + ex.Message);
            }
        }

        private static void DoDirectoriesCheck()
        {
            // Various directory locations

            List<string> checkDirectories = new List<string>();
            checkDirectories.Add(@"AppData\Local\Lanvovex\Reader");
            checkDirectories.Add(@"AppData\Roaming\Adobe\Adept");
            checkDirectories.Add(@"AppData\Local\Temp\Digital Editions");
            checkDirectories.Add(@"Documents\My Digital Editions");
            checkDirectories.Add(@"Documents\Lanvovex Documents");

            string userFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            WindowsIdentity appIdentity = WindowsIdentity.GetCurrent();
            if (appIdentity != null)
            {
                log.Debug(@"Current user: {0}  AuthType: {1}", appIdentity.Name, appIdentity.AuthenticationType);
            }
            else
            {
                log.Warn("WindowsIdentity.GetCurrent returned null?");
            }

            foreach (var checkDir in checkDirectories)
            {
                var dirPath = Path.Combine(userFolder, checkDir);

                try
                {
                    if (!Directory.Exists(dirPath))
                    {
                        log.Info(@"  {0} - does not exist", dirPath);
                    }
                    else
                    {
                        DirectorySecurity directorySecurity = null;
                        try
                        {
                            directorySecurity = Directory.GetAccessControl(dirPath);
                        }
                        catch (Exception ex)
                        {
                            log.Info("  {0} - exists but cannot GetAccessControl: {1}", dirPath, ex.Message);
                            continue;
                        }

                        log.Info("  " + dirPath);
                        foreach (var ar in directorySecurity.GetAccessRules(true, true, typeof (NTAccount)))
                        {
                            var dirEntry = ar as FileSystemAccessRule;
                            if (dirEntry != null)
                            {
                                log.Debug(@"    Read:{0} Write:{1} Inherited:{2} Principal:{3}",
                                          dirEntry.FileSystemRights.HasFlag(FileSystemRights.Read),
                                          dirEntry.FileSystemRights.HasFlag(FileSystemRights.Write),
                                          dirEntry.IsInherited,
                                          dirEntry.IdentityReference);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Info(ex, "  -- Problem iterating file system access rights for dir {0}: {1}", dirPath, ex.Message);
                }
            }
        }

        public static string GetString(string stringKey)
        {
            try
            {
                var foundElement = Application.Current.TryFindResource(stringKey);
                return foundElement != null ? foundElement.ToString() : string.Empty;
            }
            catch (Exception ex)
            {
                log.Error(ex, @"Exception while looking for string resource '{0}'", stringKey);
                return string.Empty;
            }
        }

        public static Color? GetColor(string colorKey)
        {
            try
            {
                object foundColor = Application.Current.TryFindResource(colorKey);
                return foundColor != null && foundColor is Color ? new Color?((Color)foundColor) : null;
            }
            catch (Exception ex)
            {
                log.Error(ex, @"Exception while looking for color resource '{0}'", colorKey);
                return null;
            }
        }

        public static SolidColorBrush GetBrush(string brushKey)
        {
            try
            {
                object foundBrush = Application.Current.TryFindResource(brushKey);
                return foundBrush != null ? foundBrush as SolidColorBrush : null;
            }
            catch (Exception ex)
            {
                log.Error(ex, @"Exception while looking for brush resource '{0}'", brushKey);
                return null;
            }
        }

        public static void DisplaySimpleMessage(string titleResourceId, string messageResourceId)
        {
            var title = GetString(titleResourceId);
            var message = GetString(messageResourceId);

            var messageBox = new AppMessageDialogBox(title, message);
            messageBox.Owner = Application.Current.MainWindow;
            messageBox.ShowDialog();
        }

        public static bool DisplaySimpleQuestion(string titleResourceId, string messageResourceId)
        {
            var title = GetString(titleResourceId);
            var message = GetString(messageResourceId);

            var messageBox = new AppYesNoMessageDialogBox(title, message);
            messageBox.Owner = Application.Current.MainWindow;
            messageBox.ShowDialog();

            return messageBox.IsYes;
        }

        public static void SetWindowTitleBar(string titleString)
        {
            string debugString = "";
            if (LanvovexHost.StartsWith("test"))
            {
                debugString = " *** DEBUG ***";
            }
            Application.Current.MainWindow.Title = titleString + debugString;
        }

        public static void ResetWindowTitleBar()
        {
            string debugString = "";
            if (LanvovexHost.StartsWith("test"))
            {
                debugString = " *** DEBUG ***";
            }
            Application.Current.MainWindow.Title = GetString("MainWindowTitle") + debugString;
        }

        /// <summary>
        /// This event handler is fired when the application starts up.  
        /// This is where we typically do a lot of app initialization & system-level setup.
        /// </summary>
        /// <param name="sender"> The sender of the start up event </param>
        /// <param name="e"> A startup event args that contains the list of args that were passed 
        ///                        on the command line</param>

        private async void OnAppStart(object sender, StartupEventArgs e)

        {
            log.Debug(@"OnAppStart");

            Application.Current.DispatcherUnhandledException += AppDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            _lanvovexAnalytics = new LanvovexAnalytics();

            // We await is here to make analytics send at correct gps
            // Otherwise, rot at startup analytics will be dropped
            await _lanvovexAnalytics.Initialize();

            // This is the library we are running
            m_library = new Library();

            // Iterate through the installed font families, populating the FontFamilySetting components
            FontFamilySetting.InitializeFonts();

            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;

            m_flashWindowHelper = new FlashWindowHelper(this);

            RegisterUriScheme();

            // The library view model reads App.LibraryPage when the locator makes it, so the page is set first
            LibraryPage = new LibraryPage();
            LibraryPage.DataContext = LibraryViewModel;
            NavigationServiceHelper.Navigate(LibraryPage);
        }

        /// <summary>
        /// When the user exits the application, save the various settings that the user has set etc. 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>

        private void OnAppExit(object sender, ExitEventArgs e)
        {
            log.Info(@"App is exiting with code " + e.ApplicationExitCode);

            ViewModelLocator viewModelLocator = FindResource("viewModelLocator") as ViewModelLocator;

            try
            {
                log.Debug(@"Saving last read position");
                viewModelLocator.ReaderViewModel.SaveLastReadPosition();
                viewModelLocator.ReaderViewModel.ReferencesService.Close();
            }
            catch (Exception ex)
            {
                log.Warn(ex, @"Failure trying to save last read position of current reader viewmodel: " + ex.Message);
            }

            log.Debug(@"Detach system events and finish");
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }

        /// <summary>
        /// Enter or leave full screen mode.
        /// </summary>
        public void ToggleFullScreen()
        {
            var isAppInFullScreenMode = (MainWindow.WindowStyle == WindowStyle.None);

            log.Info("ToggleFullScreen: Switch to " + (isAppInFullScreenMode ? "Normal mode" : "Fullscreen mode"));

            if (isAppInFullScreenMode)
            {
                // Currently display in full screen mode.
                // Turn off full screen.
                MainWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                MainWindow.WindowState = WindowState.Normal;
                MainWindow.Topmost = false;

                // Notifies both library and reader contents
                // that we have toggled full screen mode
                LibraryPage.ExitFullScreen();
                DocumentPage.ExitFullScreen();
            }
            else
            {
                // Currently display in normal mode.
                // Turn on full screen.
                MainWindow.WindowState = WindowState.Normal;
                MainWindow.WindowStyle = WindowStyle.None;
                MainWindow.WindowState = WindowState.Maximized;
                MainWindow.Topmost = true;

                // Notifies both library and reader contents
                // that we have toggled full screen mode
                LibraryPage.EnterFullScreen();
                DocumentPage.EnterFullScreen();
            }
        }

        /// <summary>
        /// Called to cascade a brush switch from the current colorMode - 
        /// switches from resourceId to relevant newBrushResourceId in Application.Resources
        /// </summary>
        /// <param name="resourceId"></param>
        /// <param name="newBrushResourceId"></param>
        public void SwitchResourceBrush(string resourceId, string newBrushResourceId)
        {
            // Use newBrushResourceId to find the solidColorBrush resource with that key in the application resources
            SolidColorBrush colorBrush = null;
            try
            {
                colorBrush = Application.Current.TryFindResource(newBrushResourceId) as SolidColorBrush;
            }
            catch (Exception)
            {
                colorBrush = null;
            }

            if (colorBrush == null)
            {
                return;
            }

            try
            {
                // Replace the resource - this allows the UI to automatically switch colors when the user switches
                Resources[resourceId] = colorBrush;
            }
            catch (Exception)
            {
                // If we can't switch a key, then cascade does not happen
            }

            // (It would be nice to do this the WPF / MVVM way, so that the bindings all auto switched, but this 
            // approach is faster but sort of brutish)
        }

        #region Command Handler Methods

        private void PerformExit(object sender, ExecutedRoutedEventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                log.Info("Ignoring exit command (alt-f4?) since source is not on dispatcher thread");
                return;
            }

            log.Info("Command> Exit - Shutdown()");
            Shutdown();
        }

        private void PerformHelp(object sender, ExecutedRoutedEventArgs e)
        {
            log.Info(@"Command> Help");

            var helpBox = new HelpDialogBox();
            helpBox.Owner = MainWindow;
            helpBox.ShowDialog();
        }

        public void PerformAbout(object sender, ExecutedRoutedEventArgs e)
        {
            log.Info(@"Command> PerformAbout");

            var aboutBox = new AboutDialogBox();
            aboutBox.Owner = MainWindow;
            aboutBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            aboutBox.ShowDialog();
        }

        private void CanPerformGeneralCommand(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        #endregion Command Handler Methods

        static bool m_fatalErrorHappened = false;

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (m_fatalErrorHappened)
            {
                // Only handle firstone
                return;
            }

            m_fatalErrorHappened = true;

            var ex = e.ExceptionObject as Exception;
            log.Error(ex, @"APPDOMAIN unhandled exception being handled: " + ex.Message);

            DisplayUnhandledExceptionDialog(ex);
        }

        private void AppDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (m_fatalErrorHappened)
            {
                // Only handle firstone
                return;
            }

            m_fatalErrorHappened = true;

            log.Error(e.Exception, @"Unhandled exception being handled: " + e.Exception.Message);

            DisplayUnhandledExceptionDialog(e.Exception);

            e.Handled = true;
        }

        /// <summary>
        /// Brings up the dialog to talk to people about bugs
        /// </summary>

        void DisplayUnhandledExceptionDialog(Exception e)
        {
            log.Debug(@"Displaying exception dialog");

            try
            {
                // The MessageBox is threadIsolated so the MessageBox.Show may be safer
                var unhandledDialogBox = new UnhandledExceptionDialog(e);
                unhandledDialogBox.Owner = Application.Current.MainWindow;
                unhandledDialogBox.ShowDialog();

                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // The dialog could not be shown (e.g. from a background thread): the program still
                // shuts down, on its own thread.
                log.Error(ex, @"Could not display the exception dialog");
                Application.Current.Dispatcher.BeginInvoke(new Action(() => Application.Current.Shutdown()));
            }
        }

        void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            log.Info(@"Power mode changing: " + e.Mode);
            if(e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                log.Debug(@"PowerModes.Suspend...");
            }
            else
            if(e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
                log.Debug(@"Cancel any in-flight uploads that may have been interrupted..");
            }
        }    

        public static void RegisterUriScheme()
        {
            // Register the protocol even if it already exists
            // This is because when the application is upgraded, its path will change and
            // we need to replace the open commands to take this into account

            using (var uriKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\" + UriScheme))
            {
                var applicationPath = typeof (App).Assembly.Location;

                uriKey.SetValue("", @"URL:" + FriendlyName);
                uriKey.SetValue(@"URL Protocol", string.Empty);

                using (var icon = uriKey.CreateSubKey("DefaultIcon"))
                {
                    icon.SetValue("", applicationPath + ",1");
                }

                using (var shell = uriKey.CreateSubKey(@"shell\open\command"))
                {
                    shell.SetValue("", @"""" + applicationPath + @""" ""%1""");
                }
            }
        }

        #region ISingleInstanceApp Members

        /// <summary>
        /// Handles the signalling of the external command line. We have 2 different ways external command line gets here: 
        /// 1. tormera://external.book.activiation?blah,blah - this probably clicked from outlook, and loggin down.
        /// 2. just passed as a "args" - where "ebook.epub" is the one to activate the book into library. 
        /// Other scenarios where this may be used in the future - print and display. 
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>

        public async Task<bool> SignalExternalCommandLineArgs(IList<string> args)
        {
            // Bring window to foreground
            if (MainWindow != null)
            {
                if (MainWindow.WindowState == WindowState.Minimized)
                {
                    MainWindow.WindowState = WindowState.Normal;
                }

                MainWindow.Activate();
            }

            if (args.Count > 1)
            {
                if (DialogServiceInternal.AreThereActiveDialogs())
                {
                    m_flashWindowHelper?.FlashApplicationWindow(6);

                    // NOT safe to do a modal dialog
                }
                else
                {
                    if (args[1].StartsWith("tormera://"))
                    {
                        await HandleProtocolActivation(args[1]);
                    }
                    else
                    {
                        string commandLine = args[1];
                        if (args.Count > 2)
                        {
                            // A file path containing spaces arrives split into several args,
                            // so join the args back up into one string, seperated by spaces

                            log.Debug(@"Receiving command-line arguments:");
                            foreach (string s in args)
                            {
                                log.Debug(@"  '" + s + @"'");
                            }

                            commandLine = String.Join(@" ", args.Skip(1).ToArray());
                            log.Debug(@"Reified as '" + commandLine);
                        }

                        // External ADE activation stream MUST (ideally) always be on the libraryPage
                        LibraryPage.ProcessCommandLineArgument(commandLine);
                    }
                }
            }

            // When this function returns true, the passed parameters
            // are restarted as a new process
            return true;
        }

        #endregion

        #region Protocol

        public async Task HandleProtocolActivation(string protocol)
        {
            ExternalActivation = ExternalActivationParser.Parser(protocol);
            ExternalActivationLocation = ExternalActivation?.ExternalActivationLocation;

            if (ExternalActivation != null)
            {
                // If the book is already open, inform user and ask if he want to close it and continue
                if (PersistentSettings.Instance.LanvovexUserId != null)
                {
                    bool canConintue = await HandleBookWhenBookAlreadyOpened();

                    if (canConintue)
                    {
                        NavigationServiceHelper.Navigate(Instance.LibraryPage);
                        await LibraryViewModel.HandleProtocolActivation();
                    }
                    else
                    {
                        // Cancelling the activation process
                        ExternalActivation = null;
                        ExternalActivationLocation = null;
                    }
                }
                else
                {
                    // Ask user to log in again
                    var authorizationController = new AuthorizationDialogController(new SimpleAuthorizationDialogBoxFactory(MainWindow), null);

                    if (authorizationController.DisplayDialog(false) == AuthorizationDialogController.AuthorizationStatus.AuthorizationSucceeded ||
                        ExternalActivation is ExternalActivationUrl)
                    {
                        NavigationServiceHelper.Navigate(Instance.LibraryPage);
                        await LibraryViewModel.HandleProtocolActivation();
                    }
                    else
                    {
                        ExternalActivation = null;
                        ExternalActivationLocation = null;
                    }
                }
            }
            else
            {
                DisplaySimpleMessage("Library_ExternalLinkInvalidTitle", "Library_ExternalLinkInvalidMessage");
            }
        }

        private LibraryViewModel LibraryViewModel => ((ViewModelLocator)Current.TryFindResource("viewModelLocator")).LibraryViewModel;

        /// <summary>
        /// When book is already open, inform the user and ask if he want to close it and launch a new one.
        /// </summary>
        /// <returns>return true is application can continue opening process</returns>
        private async Task<bool> HandleBookWhenBookAlreadyOpened()
        {
            bool canContinue = true;

            if (LibraryViewModel.NowReadingItem != null)
            {
                bool isTheSameBook = await HandleBookWhenSameBookAlreadyOpened();
                if (isTheSameBook)
                {
                    DocumentPage.ApplyExternalActivationLocation();
                    NavigationServiceHelper.Navigate(DocumentPage);
                }

                // If the book is already opened, there is no need to ask user to continue
                canContinue = !isTheSameBook;

                if (canContinue)
                {
                    canContinue = DisplaySimpleQuestion("Library_AskCloseCurrentBookTitle", "Library_AskCloseCurrentBookMessage");
                }
            }

            return canContinue;
        }

        /// <summary>
        /// When library already has a book open AND the external launch detects that the file pointed to matches the currently
        /// open reader session, then we can just jump to that one.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> HandleBookWhenSameBookAlreadyOpened()
        {
            bool isSameBook = false;

            DocumentLibraryItem swappedBook = null;

            // External activation url doesn't contain any adobe id at invocation.
            var acsm = ExternalActivation as ExternalActivationAcsm;
            if (acsm != null)
            {
                swappedBook =  await HandleExternalActivationAcsmIfSameBookOpen(acsm);
            }

            if (swappedBook == LibraryViewModel.NowReadingItem)
            {
                isSameBook = true;
            }

            return isSameBook;
        }
 
        private async Task<DocumentLibraryItem> HandleExternalActivationAcsmIfSameBookOpen(ExternalActivationAcsm externalActivationAcsm)
        {
            var bookMetaData = await AcsmService.Download(externalActivationAcsm.Url);
            var swappedBook = LibraryViewModel.GetBookFromAdobeId(bookMetaData.Item1, bookMetaData.Item2);

            ExternalActivationLocation = externalActivationAcsm.ExternalActivationLocation;

            return swappedBook;
        }

        #endregion

        public static string AppVersion = "1.4.5.0";

        public static bool IsDebugServer = false;

        /// <summary>
        /// The web service's host: the appSettings key LanvovexHost (host[:port]) where it is given.
        /// </summary>
        public static string LanvovexHost = ConfigurationManager.AppSettings["LanvovexHost"] ??
            (IsDebugServer ? "testapp.bookshelf.example" : "app.bookshelf.example");
    }
}
