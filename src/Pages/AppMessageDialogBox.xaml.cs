/*
 * A modal message with a given title and text and a single OK button that closes it. While
 * closing, the owner window, when set, is activated and focused again.
 */
using System.ComponentModel;
using System.Windows;
using TormeRa.Controls;

namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for AppMessageDialogBox.xaml
    /// </summary>
    public partial class AppMessageDialogBox : ReaderDialog
    {
        public AppMessageDialogBox(string title, string message)
        {
            InitializeComponent();
            MessageTitle.Text = title;
            MessageTextBlock.Text = message;
            
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Skipped when no Owner was assigned before the dialog was shown.
        /// </summary>
        private void ReaderDialog_Closing(object sender, CancelEventArgs e)
        {
            if (Owner != null)
            {
                Owner.Activate();
                Owner.Focus();
            }
        }
    }
}
