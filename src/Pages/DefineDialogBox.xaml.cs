using System;
using System.Windows;

namespace TormeRa.Pages
{
    public partial class DefineDialogBox
    {
        /// <summary>
        /// Kept so the Loaded handler can build the search query after construction.
        /// </summary>
        readonly string m_defineTerm;

        public DefineDialogBox(string defineTerm)
        {
            InitializeComponent();

            m_defineTerm = defineTerm;
            // The title comes from a resource format string with the term filled into its
            // placeholder.
            TitleTextBox.Text = string.Format(App.GetString("DefineDialogTitleMask"),
                m_defineTerm);
        }

        private void OnDefineDialogLoaded(object sender, RoutedEventArgs e)
        {
            // A null term becomes an empty query, and escaping keeps spaces or '&' in the term
            // from breaking the URL.
            BrowserPanel.Navigate("http://www.google.com/search?btnG=Google+Search&q=define:" + Uri.EscapeDataString(m_defineTerm ?? string.Empty));
        }
    }
}
