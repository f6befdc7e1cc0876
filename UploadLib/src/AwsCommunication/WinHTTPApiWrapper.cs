using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net;

namespace UploadLib.AwsCommunication
{
    public static class WinHTTPApiWrapper
    {
        /// <summary>
        /// This path starts with a backslash because it is appended directly to each HKEY_USERS
        /// subkey name, giving keyName\Software\...\Internet Settings.
        /// </summary>
        private const string REGISTRY_PATH = @"\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        private const string AUTOCONFIGURL = "AutoConfigURL";
        private const string PROXYENABLE = "ProxyEnable";
        private const string PROXYSERVER = "ProxyServer";
        private const string HTTP = "http://";


        public static IWebProxy getWinHTTPDefaultProxy()
        {
            try
            {
                var proxyInfo = default(WinHTTPApiHeader.WINHTTP_PROXY_INFO);
                if (WinHTTPApiHeader.WinHttpGetDefaultProxyConfiguration(ref proxyInfo))
                {
                    return new WebProxy(HTTP + proxyInfo.lpszProxy);
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        // This function targets "HKEY_USERS\\<Please find individual user's number>\" key in registry.
        /// <param name="destinationUrl">example "http://defaultssl.amazonaws.com/example-bucket/test"</param>
        /// <returns> proxy list by users </returns>
        public static List<IWebProxy> getUserProxySettingList(string destinationUrl)
        {
            List<IWebProxy> proxyList = new List<IWebProxy>();  // null returned when list is empty. 

            // Each loaded user hive is one subkey here, so the result can hold up to one proxy per
            // profile.
            foreach (string keyName in Registry.Users.GetSubKeyNames())
            {
                IWebProxy adapter = null;
                using RegistryKey key = Registry.Users.OpenSubKey(keyName + REGISTRY_PATH);
                if (key != null)
                {
                    string autoConfigUrl = (string)key.GetValue(AUTOCONFIGURL);
                    // A configuration script takes precedence; the manual settings are read only
                    // when no AutoConfigURL value exists for this profile.
                    if (autoConfigUrl != null)    // AutoConfigURL, Proxy Setup Script by Auto Configuration 
                    {
                        IntPtr sessionHandle = IntPtr.Zero;
                        try
                        {
                            // The finally block closes the handle whenever it is non-zero,
                            // including when resolution throws.
                            sessionHandle = WinHTTPApiHeader.WinHttpOpen("User", WinHTTPApiHeader.WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, IntPtr.Zero, IntPtr.Zero, 0);

                            var autoProxyOptions = default(WinHTTPApiHeader.WINHTTP_AUTOPROXY_OPTIONS);
                            autoProxyOptions.dwFlags = WinHTTPApiHeader.WINHTTP_AUTOPROXY_CONFIG_URL;
                            autoProxyOptions.dwAutoDetectFlags = WinHTTPApiHeader.WINHTTP_AUTO_DETECT_TYPE_DNS_A | WinHTTPApiHeader.WINHTTP_AUTO_DETECT_TYPE_DHCP;
                            autoProxyOptions.lpszAutoConfigUrl = autoConfigUrl;

                            var proxyInfo = default(WinHTTPApiHeader.WINHTTP_PROXY_INFO);
                            // If the script cannot be resolved for this URL, adapter stays null
                            // and this profile adds nothing to the list.
                            if (WinHTTPApiHeader.WinHttpGetProxyForUrl(sessionHandle, destinationUrl, ref autoProxyOptions, ref proxyInfo))
                            {
                                try
                                {   // lpszProxy is NULL  if config script deny
                                    adapter = new WebProxy(HTTP + proxyInfo.lpszProxy);
                                }
                                catch
                                {
                                    adapter = null;
                                }
                            }

                        }
                        catch
                        {
                            adapter = null;
                        }
                        finally
                        {
                            if (sessionHandle != IntPtr.Zero)
                            {
                                WinHTTPApiHeader.WinHttpCloseHandle(sessionHandle);
                            }
                        }
                    }
                    else
                    {
                        // A missing ProxyEnable value counts as disabled, and only the value 1
                        // turns on the manual proxy.
                        int proxyEnable = 0;
                        object obj = key.GetValue(PROXYENABLE);     // REG_DWORD (int)
                        if (obj != null)
                        {
                            proxyEnable = (int)obj;
                        }

                        if (proxyEnable == 1)
                        {
                            string proxyServer = (string)key.GetValue(PROXYSERVER);     // REG_SZ (string)
                            try
                            {
                                adapter = new WebProxy(HTTP + proxyServer);
                            }
                            catch
                            {
                                adapter = null;
                            }
                        }
                    }

                    // Profiles without a usable proxy are skipped, so list positions do not line
                    // up with HKEY_USERS subkeys.
                    if (adapter != null)
                    {
                        proxyList.Add(adapter);
                    }
                }
            }

            if (proxyList.Count == 0)
            {
                proxyList = null;
            }

            return proxyList;
        }


    }

}
