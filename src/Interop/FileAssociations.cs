using Microsoft.Win32;

namespace TormeRa.Interop
{
    /// <summary>
    /// Looks up what Windows opens a registered class or URL scheme with.
    /// </summary>
    public static class FileAssociations
    {
        /// <summary>
        /// The open command registered for a class or URL scheme (e.g. "onenote"), or null when
        /// none is.
        /// </summary>
        public static string GetHandler(string className)
        {
            using (var commandKey = Registry.ClassesRoot.OpenSubKey(className + @"\shell\open\command"))
            {
                var command = commandKey?.GetValue(string.Empty) as string;
                return string.IsNullOrEmpty(command) ? null : command;
            }
        }
    }
}
