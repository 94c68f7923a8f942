/*
 * Shows the licence agreement, read from an RTF file in the common-files folder, with buttons to
 * accept or decline. The answer is returned through DialogResult, true for yes and false for no.
 * The caller must therefore open the window with ShowDialog, because WPF accepts DialogResult only
 * on a window shown that way.
 */
using TormeRa.Controls;
using TormeRa.Settings;
using System.IO;
using System.Security.AccessControl;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace TormeRa.Pages
{
    /// <summary>
    /// Interaction logic for EulaDialogBox.xaml
    /// </summary>
    public partial class EulaDialogBox : ReaderDialog
    {
        private const string c_eulaFilename = "eula.rtf";

        public EulaDialogBox() : base()
        {
            InitializeComponent();
            
            // Set text to the prebuilt version in common files
            using (FileStream eulaFile = new FileStream(
                System.IO.Path.Combine(AppSettings.ExtraCommonFilesFolder, c_eulaFilename),
                                 FileMode.Open, FileAccess.Read))
            {
                // Selecting everything first makes Selection.Load replace the box's whole content
                // with the RTF instead of inserting it at the caret.
                EulaTextBox.SelectAll();
                EulaTextBox.Selection.Load(eulaFile, DataFormats.Rtf);
            }
        }

        void OnYesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        void OnNoClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
