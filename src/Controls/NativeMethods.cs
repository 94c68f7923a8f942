/*
 * Wraps the shell's command-line splitter, turning a raw command string into an array of managed
 * argument strings and freeing the native buffer afterwards.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace TormeRa.Controls
{
	[SuppressUnmanagedCodeSecurity]
	internal static class NativeMethods
	{
		public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

		[DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
		private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

		[DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
		private static extern IntPtr _LocalFree(IntPtr hMem);

		public static string[] CommandLineToArgvW(string cmdLine)
		{
			IntPtr argv = IntPtr.Zero;
			string[] result;
			try
			{
				int numArgs = 0;
				argv = NativeMethods._CommandLineToArgvW(cmdLine, out numArgs);
				if (argv == IntPtr.Zero)
				{
					throw new Win32Exception();
				}
				string[] args = new string[numArgs];
				for (int i = 0; i < numArgs; i++)
				{
					// The native result is one block of string pointers; entry i sits at i times
					// the pointer size, so entries are 8 bytes apart in a 64-bit process.
					IntPtr ptr = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
					args[i] = Marshal.PtrToStringUni(ptr);
				}
				result = args;
			}
			finally
			{
				// Runs on success and on failure alike, so the block is always passed to
				// LocalFree.
				NativeMethods._LocalFree(argv);
			}
			return result;
		}
	}
}
