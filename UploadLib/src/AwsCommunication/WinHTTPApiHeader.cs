/*
 * Declares the WinHTTP constants, structure layouts and native entry points used for proxy lookup
 * through P/Invoke. WinHttpOpen yields a session handle, which WinHttpGetProxyForUrl needs and
 * WinHttpCloseHandle releases, while WinHttpGetDefaultProxyConfiguration works without a session.
 */
using System;
using System.Runtime.InteropServices;

namespace UploadLib.AwsCommunication
{

    public class WinHTTPApiHeader
    {
        /// <summary>
        /// Access types passed to WinHttpOpen and reported in WINHTTP_PROXY_INFO.dwAccessType: 0
        /// uses the WinHTTP default configuration, 1 connects directly, 3 uses a named proxy.
        /// </summary>
        public const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        public const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
        public const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;

        /// <summary>
        /// Flags for WINHTTP_AUTOPROXY_OPTIONS.dwFlags; auto-detection and a configuration script
        /// URL can be combined with OR, e.g. 0x1 | 0x2 = 0x3.
        /// </summary>
        public const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x1;
        public const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x2;
        public const int WINHTTP_AUTOPROXY_RUN_INPROCESS = 0x10000;
        public const int WINHTTP_AUTOPROXY_RUN_OUTPROCESS_ONLY = 0x20000;

        /// <summary>
        /// Discovery methods for dwAutoDetectFlags, used only when the auto-detect flag is set; OR
        /// both (0x3) to try DHCP and DNS.
        /// </summary>
        public const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        public const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;

        /// <summary>
        /// Sequential layout keeps the native field order, and the Unicode charset marshals the
        /// strings as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwFlags;
            [MarshalAs(UnmanagedType.U4)]
            public int dwAutoDetectFlags;
            public string lpszAutoConfigUrl;
            public IntPtr lpvReserved;
            [MarshalAs(UnmanagedType.U4)]
            public int dwReserved;
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, matching the native field
            /// size.
            /// </summary>
            public bool fAutoLoginIfChallenged;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_PROXY_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwAccessType;
            public string lpszProxy;
            public string lpszProxyBypass;
        }

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool
            WinHttpGetProxyForUrl(
            IntPtr hSession,
            string lpcwszUrl,
            ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions,
            ref WINHTTP_PROXY_INFO pProxyInfo);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr
            WinHttpOpen(
              string pwszUserAgent,
              int dwAccessType,
              IntPtr pwszProxyName,
              IntPtr pwszProxyBypass,
              int dwFlags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool
          WinHttpCloseHandle(IntPtr hInternet);


        [DllImport("kernel32.dll")]
        internal static extern int GetLastError();

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool
            WinHttpGetDefaultProxyConfiguration(
            ref WINHTTP_PROXY_INFO pProxyInfo);


    }

}
