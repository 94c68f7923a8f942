/*
 * Sets up the About window before it is shown. The window is owned by the main window, and the
 * powered-by line and the support mail link are collapsed depending on two app strings. The two
 * link handlers open the configured mail address and web address with the system's default
 * handlers.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TormeRa.Controls;
using System.Diagnostics;

namespace TormeRa.Pages
{
  /// <summary>
  /// The 'About' window.
  /// Interaction logic for AboutDialogBox.xaml
  /// </summary>
  public partial class AboutDialogBox : ReaderDialog
  {
    const string c_placeholderEmail = "[placeholder]";
    const string c_suppressFennovanPoweredValue = "true";

    public AboutDialogBox()
    {
      InitializeComponent();

      Owner = App.Current.MainWindow;

      string suppress = App.GetString("AboutSuppressFennovanPowered");
      // Only the exact lowercase text true hides the line; values such as True or yes leave it
      // shown.
      if (string.IsNullOrEmpty(suppress) == false && suppress == c_suppressFennovanPoweredValue)
      {
        FennovanPoweredTextBox.Visibility = Visibility.Collapsed;
      }

      if (App.GetString("AboutEmailAddress") == c_placeholderEmail)
      {
          SupportMailTextBox.Visibility = Visibility.Collapsed;
      }

      this.TextBlockBuildInfo.Text = "Release build";
      
    }
    
    private void OnEmailClick(object sender, RoutedEventArgs e)
    {
        Process.Start("mailto:" + App.GetString("AboutEmailAddress"));
    }

    private void OnLinkClick(object sender, RoutedEventArgs e)
    {
        Process.Start(App.GetString("AboutLinkAddress"));
    }
  }
}
