/*
 * Removes a WPF window's title-bar close button by clearing the system-menu bit in its native
 * style, and logs a warning if that fails.
 */
using NLog;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace TormeRa.Controls
{
	public static class NativeWindowHelper
	{
		private static Logger log = LogManager.GetCurrentClassLogger();

		private const int GWL_STYLE = -16;

		private const int WS_SYSMENU = 524288;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

		public static void SuppressCloseButton(Window wind)
		{
			try
			{
				IntPtr handle = new WindowInteropHelper(wind).Handle;
				// The mask ~WS_SYSMENU keeps every style bit except WS_SYSMENU. The handle is zero
				// until the window's native source exists, so this must be called after that
				// point.
				NativeWindowHelper.SetWindowLong(handle, GWL_STYLE, NativeWindowHelper.GetWindowLong(handle, GWL_STYLE) & ~WS_SYSMENU);
			}
			catch (Exception ex)
			{
				NativeWindowHelper.log.Warn(ex, "Failed to get native window handle: " + ex.Message, new object[0]);
			}
		}
	}
}
