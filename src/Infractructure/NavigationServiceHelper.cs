/*
 * Navigates the main window to the given target; does nothing unless it is a NavigationWindow.
 */
using System.Windows;
using System.Windows.Navigation;

namespace TormeRa.Infractructure
{
    public static class NavigationServiceHelper
    {
        public static void Navigate(object path)
        {
            (Application.Current.MainWindow as NavigationWindow)?.Navigate(path);
        }
    }
}
