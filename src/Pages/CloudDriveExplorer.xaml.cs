/*
 * Browses a cloud drive through a GraphApi object and opens a chosen file in the reader. The
 * dialog itself holds no listing. Folder changes, back and root requests go to graphApi, which
 * reconfigures the view. Before each request, BlurDialog sets graphApi.IsLoading to true. Double
 * clicking a file fetches its download URL, hands it to graphApi to load, and closes the dialog.
 * SetPathText lets the current path be shown in the toolbar.
 */
using TormeRa.Controls;
using TormeRa.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using NLog;


namespace TormeRa.Pages
{
    public partial class CloudDriveExplorer : ReaderDialog
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared with the caller; all navigation and loading state lives here.
        /// </summary>
        private GraphApi graphApi;

        public CloudDriveExplorer(GraphApi gph)
        {
            InitializeComponent();
            graphApi = gph;
            DataContext = graphApi;
        }

        /// <summary>
        /// Double clicking on an element will either open a folder or a file, if possible and permitted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Get the selected item from the DirListBox
            var theItem = (sender as ListBox).SelectedItem as GraphApiDriveEntry;

            if (theItem == null)
                return;

            // Blur the dialog view to confirm a change in the selection 
            BlurDialog(true);

            if (!theItem.IsFolder)
            {   // Receive an URL to download a files content
                // The URL comes from the entry's Id and is passed on unchanged to
                // LoadFromDirectUrl.
                string downloadUrl = graphApi.GetDownloadUrl(theItem.Id);

                // Load document
                log.Debug("Received URL {0} - try loading it",  downloadUrl); 
                graphApi.LoadFromDirectUrl(downloadUrl);
                
                // Close the dialog box after the load.
                Close();
            }
            else
            {
                // ChangeToFolder(string id, string name) - triggers re-configuration of the view:
                log.Info("Changing folder to '{0}' ({1})",  theItem.Id, theItem.Name);
                // A folder entry does not close the dialog; only the shown folder changes.
                graphApi.ChangeToFolder(theItem.Id, theItem.Name);
            }
        }

        /// <summary>
        /// Visual blur booster for several implications.
        /// </summary>
        /// <param name="blurOn"></param>
        /// <param name="seconds"></param>
        public void BlurDialog(bool blurOn, double seconds = 1)
        {
            // Leaves IsLoading equal to blurOn. If it already matches, nothing happens; otherwise
            // it is flipped. Example: with IsLoading false, BlurDialog(true) flips it to true, and
            // a second BlurDialog(true) returns at once.
            if (graphApi.IsLoading == blurOn)
                return;

            graphApi.IsLoading = !graphApi.IsLoading;
        }

        /// <summary>
        /// Sets the path which is displayed in the GUI.
        /// Used if you're entering a new folder.
        /// </summary>
        /// <param name="path">New path</param>
        public void SetPathText(string path)
        {
            // A null path shows as an empty toolbar text.
            toolbarPathText.Text = path ?? string.Empty;
        }

        /// <summary>
        /// Back to parent folder in OneDrive folder.
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Routed arguments</param>
        private void ExploreBackButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Debug("Back button - BackToLastFolder"); 
            // The loading flag is set before the request, so it is already on while graphApi
            // changes folder.
            BlurDialog(true);
            graphApi.BackToLastFolder();
        }

        /// <summary>
        /// Change to root (i.e. clear history in OneDrive folder)
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Routed arguments</param>
        private void ExploreRootButton_OnClick(object sender, RoutedEventArgs e)
        {
            log.Debug("Root button - ChangeToRoot");
            BlurDialog(true);
            graphApi.ChangeToRoot();
        }
    }
}
