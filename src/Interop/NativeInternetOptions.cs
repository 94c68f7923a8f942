using System;
using System.Runtime.InteropServices;

namespace TormeRa.Interop
{
    /// <summary>
    /// The WinINet calls the program makes: the connection state, and the option that keeps the
    /// cookies of the process's web browser controls for the session only.
    /// </summary>
    public static class NativeInternetOptions
    {
        private const int INTERNET_OPTION_SUPPRESS_BEHAVIOR = 81;
        private const int INTERNET_SUPPRESS_COOKIE_PERSIST = 3;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetGetConnectedState(out int flags, int reserved);

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int option, ref int buffer, int bufferLength);

        public static bool IsInternetAvailable()
        {
            int flags;
            return InternetGetConnectedState(out flags, 0);
        }

        /// <summary>
        /// Cookies set from now on are not written to disk, so they end with the browser control.
        /// </summary>
        public static void SetCookiesToDieWithControl()
        {
            int option = INTERNET_SUPPRESS_COOKIE_PERSIST;
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SUPPRESS_BEHAVIOR, ref option, sizeof(int));
        }
    }
}
