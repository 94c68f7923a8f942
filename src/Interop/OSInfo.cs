using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TormeRa.Interop
{
    /// <summary>
    /// Names the operating system for the log and the crash report.
    /// </summary>
    public static class OSInfo
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public short wServicePackMajor;
            public short wServicePackMinor;
            public short wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        [DllImport("ntdll.dll", CharSet = CharSet.Unicode)]
        private static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// The product name Windows gives itself, e.g. "Windows 10 Pro".
        /// </summary>
        public static string GetOSNameString()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                return key?.GetValue("ProductName") as string ?? "Windows";
            }
        }

        /// <summary>
        /// Workstation, Server or Domain Controller.
        /// </summary>
        public static string GetOSProductType()
        {
            var versionInfo = new OSVERSIONINFOEX { dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX)) };
            if (RtlGetVersion(ref versionInfo) != 0)
            {
                return string.Empty;
            }

            switch (versionInfo.wProductType)
            {
                case 1:
                    return "Workstation";
                case 2:
                    return "Domain Controller";
                case 3:
                    return "Server";
                default:
                    return string.Empty;
            }
        }
    }
}
