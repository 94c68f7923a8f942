/*
 * Shows one of a fixed set of localized confirmation prompts, chosen by a ConfirmationDialogs
 * value. A static table, built once, maps each value's integer to its title, message and
 * confirm-button text, read from string resources. Confirm sets DialogResult to true, which closes
 * a modal dialog. The markup's Cancel button gives false through IsCancel.
 */
using System.Windows;
using TormeRa.Controls;

namespace TormeRa.Pages
{
    /// <summary>
    /// Class for containing the parameters of a dialog message.
    /// </summary>
    internal class ConfirmationDialogText
    {
        private readonly string m_title;
        private readonly string m_message;
        private readonly string m_confirm;

        public string Title { get { return m_title; } }

        public string Message { get { return m_message; } }

        public string Confirm { get { return m_confirm; } }

        /// <summary>
        /// Each argument is a resource key; the strings are looked up once, when the table is
        /// built.
        /// </summary>
        public ConfirmationDialogText(string titleResourceId, string messageResourceId, string confirmResourceId) 
        {
            m_title = App.GetString(titleResourceId);
            m_message = App.GetString(messageResourceId);
            m_confirm = App.GetString(confirmResourceId);
        }
    }

    /// <summary>
    /// Interaction logic for ConfirmationDialogBox.xaml
    /// </summary>
    public partial class ConfirmationDialogBox : ReaderDialog
    {
        /// <summary>
        /// Indexed by the integer of a ConfirmationDialogs value, so a value with no entry here
        /// fails when the dialog is constructed.
        /// </summary>
        private static readonly ConfirmationDialogText[] s_dialogTexts;

        static ConfirmationDialogBox() 
        {
            // If you add a ConfirmationDialog enum elements (see ConfirmationDialogs.cs), you will need to add the matching Text here
            s_dialogTexts = new ConfirmationDialogText[2];
            // The table has length 2, so Delete and Return must cast to 0 or 1, or
            // the type initializer throws.
            s_dialogTexts[(int)ConfirmationDialogs.Delete] = new ConfirmationDialogText("DeleteConfirmationTitle", "DeleteConfirmationMessage", "DeleteConfirmationDelete");
            s_dialogTexts[(int)ConfirmationDialogs.Return] = new ConfirmationDialogText("ReturnConfirmationTitle", "ReturnConfirmationMessage", "ReturnConfirmationReturn");
        }

        public ConfirmationDialogBox(ConfirmationDialogs dialog)
        {
            InitializeComponent();
            TitleTextBox.Text = s_dialogTexts[(int)dialog].Title;
            MessageTextBox.Text = s_dialogTexts[(int)dialog].Message;
            ConfirmButton.Content = s_dialogTexts[(int) dialog].Confirm;
        }

        private void OnConfirmClick(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a dialog shown with ShowDialog, and ShowDialog returns
            // true.
            DialogResult = true;
        }
    }
}
