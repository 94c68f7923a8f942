using System;
using Microsoft.Win32;

namespace TormeRa.Utilities
{
    /// <summary>
    /// Tells whether the program runs on Windows 10 or later. Environment.OSVersion reports 6.2 to a
    /// program whose manifest does not name Windows 10, so the version is read from the registry.
    /// </summary>
    public static class Windows10Detector
    {
        public static bool IsWindows10()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                var majorVersion = key?.GetValue("CurrentMajorVersionNumber");
                return majorVersion is int && (int)majorVersion >= 10;
            }
        }
    }
}
