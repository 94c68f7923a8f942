/*
 * Main navigation window of the app. On construction it restores the size, position and maximized
 * state saved in application settings, and on closing it writes them back and saves them. Key
 * presses are first offered to the current page when that page implements IKeyProcessor.
 */
using NLog;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using TormeRa.Reader;
using TormeRa.Properties;

namespace TormeRa.Pages
{
    using Settings = TormeRa.Properties.Settings;

    public partial class MainWindow : NavigationWindow
    {
        protected static Logger log = LogManager.GetCurrentClassLogger();

        public MainWindow()
        {
            log.Debug("MainWindow() ctor");
            InitializeComponent();
            App.ResetWindowTitleBar();
            RestoreWindowPosition();
        }

        private void RestoreWindowPosition()
        {
            // A width above zero is taken as the sign that bounds were saved earlier; otherwise
            // the window opens centred on screen.
            if (Settings.Default.WindowPositionWidth > 0)
            {
                this.Top = Settings.Default.WindowPositionTop;
                this.Left = Settings.Default.WindowPositionLeft;
                this.Height = Settings.Default.WindowPositionHeight;
                this.Width = Settings.Default.WindowPositionWidth;

                // Bounds are applied before maximizing, so leaving the maximized state later
                // returns the window to the saved normal-size rectangle.
                if (Settings.Default.IsWindowsMaximized)
                {
                    this.WindowState = System.Windows.WindowState.Maximized;
                }
            }
            else
            {
                this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only the page currently shown gets the key; a page without IKeyProcessor leaves the
            // event untouched.
            var keyHandler = NavigationService.Content as IKeyProcessor;
            if (keyHandler != null)
            {
                if (keyHandler.ProcessKey(e.Key))
                {
                    e.Handled = true;
                }
            }
                
            // Base handling still runs even when the page claimed the key; Handled only tells
            // later handlers that it was consumed.
            base.OnKeyDown(e);
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // The two states save from different sources so the next launch can restore both the
            // normal bounds and the maximized flag.
            if (WindowState == WindowState.Maximized)
            {
                // Use the RestoreBounds as the current values will be 0, 0 and the size of the screen  
                Settings.Default.WindowPositionTop = RestoreBounds.Top;
                Settings.Default.WindowPositionLeft = RestoreBounds.Left;
                Settings.Default.WindowPositionHeight = RestoreBounds.Height;
                Settings.Default.WindowPositionWidth = RestoreBounds.Width;
                Settings.Default.IsWindowsMaximized = true;
            }
            else
            {
                Settings.Default.WindowPositionTop = Top;
                Settings.Default.WindowPositionLeft = Left;
                Settings.Default.WindowPositionHeight = Height;
                Settings.Default.WindowPositionWidth = Width;
                Settings.Default.IsWindowsMaximized = false;
            }
            // Without Save the new values would stay in memory and be lost when the process exits.
            Settings.Default.Save();
        }
    }
}
