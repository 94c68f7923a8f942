using System.Text;
using System.Windows;

namespace TormeRa.Utilities
{
    /// <summary>
    /// Puts one piece of content on the clipboard in both HTML and plain text formats.
    /// </summary>
    public static class ClipboardHelper
    {
        private const string c_htmlHeader = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
        private const string c_htmlPrefix = "<html><body>\r\n<!--StartFragment-->";
        private const string c_htmlSuffix = "<!--EndFragment-->\r\n</body></html>";

        public static void CopyToClipboard(string htmlContent, string textContent)
        {
            var dataObject = new DataObject();
            dataObject.SetData(DataFormats.Html, ToHtmlClipboardFormat(htmlContent));
            dataObject.SetData(DataFormats.UnicodeText, textContent);
            Clipboard.SetDataObject(dataObject, true);
        }

        /// <summary>
        /// Wraps an HTML fragment in the clipboard's HTML format, whose header gives the byte offsets
        /// of the document and of the fragment in the UTF-8 text that WPF writes for it.
        /// </summary>
        private static string ToHtmlClipboardFormat(string htmlFragment)
        {
            int startHtml = Encoding.UTF8.GetByteCount(string.Format(c_htmlHeader, 0, 0, 0, 0));
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(c_htmlPrefix);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(c_htmlSuffix);

            return string.Format(c_htmlHeader, startHtml, endHtml, startFragment, endFragment) + c_htmlPrefix + htmlFragment + c_htmlSuffix;
        }
    }
}
