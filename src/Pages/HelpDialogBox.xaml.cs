/*
 * Shows a link to the help page, whose address comes from the application resource
 * "HelpDialogURL", and an OK button that closes the dialog. Clicking the link hands its URI to the
 * shell, which opens it in the default browser.
 */
using TormeRa.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for HelpDialogBox.xaml
    /// </summary>
    public partial class HelpDialogBox : ReaderDialog
    {
        public HelpDialogBox()
        {
            InitializeComponent();

            // The weak manager keeps the hyperlink from holding this dialog alive through its
            // handler.
            WeakEventManager<Hyperlink, RequestNavigateEventArgs>.AddHandler(Hyperlink, "RequestNavigate", Hyperlink_RequestNavigate);
            // A missing resource, or text that is not an absolute URI, makes the constructor
            // throw.
            Hyperlink.NavigateUri = new Uri((Application.Current.Resources["HelpDialogURL"]).ToString());
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Starting a URI as a process lets the shell open it with the default browser. Handled
            // stops further routing of the event.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
