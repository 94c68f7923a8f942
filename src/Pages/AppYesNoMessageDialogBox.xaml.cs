/*
 * A modal yes/no prompt with a given title and message. The caller reads IsYes after it closes; it
 * is true only when Yes was clicked. While closing, focus goes back to the owner window.
 */
using System.ComponentModel;
using System.Windows;
using TormeRa.Controls;

namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for AppYesNoMessageDialogBox.xaml
    /// </summary>
    public partial class AppYesNoMessageDialogBox : ReaderDialog
    {
        public AppYesNoMessageDialogBox(string title, string message)
        {
            InitializeComponent();
            MessageTitle.Text = title;
            MessageTextBlock.Text = message;
        }

        /// <summary>
        /// Stays false when the window is closed by No, Escape or the close box.
        /// </summary>
        public bool IsYes { get; private set; }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            IsYes = true;
            Close();
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            IsYes = false;
            Close();
        }

        private void ReaderDialog_Closing(object sender, CancelEventArgs e)
        {
            // Brings the owner window back to the front with keyboard focus, if the dialog has
            // one.
            if (Owner != null)
            {
                Owner.Activate();
                Owner.Focus();
            }
        }
    }
}
