using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using TormeRa.Pages;

namespace TormeRa.Controls
{
    /// <summary>
    /// Flashes the application's main window in the task bar to draw the user's attention.
    /// </summary>
    public class FlashWindowHelper
    {
        private const uint FLASHW_ALL = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO flashInfo);

        private readonly App m_app;

        public FlashWindowHelper(App app)
        {
            m_app = app;
        }

        /// <summary>
        /// Flashes the caption and task bar button of the main window the given number of times.
        /// </summary>
        public void FlashApplicationWindow(int count)
        {
            if (m_app.MainWindow == null)
            {
                return;
            }

            var flashInfo = new FLASHWINFO
                {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = new WindowInteropHelper(m_app.MainWindow).Handle,
                    dwFlags = FLASHW_ALL,
                    uCount = (uint)count,
                    dwTimeout = 0
                };
            FlashWindowEx(ref flashInfo);
        }
    }
}
