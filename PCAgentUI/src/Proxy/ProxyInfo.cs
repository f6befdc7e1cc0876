/*
 * Detects the proxy needed to reach the collection server and keeps its host, port and credentials
 * in static properties for other code to read. GetProxy builds an HTTPS URL for the server's
 * device status path and checks that the server answers. Only on an OK reply does it ask
 * WebService.UsableProxy which proxy that URL would go through. If the proxy resolves to the
 * server itself, the stored values are left as they were. Failures are logged and swallowed, so
 * callers then see the defaults: an empty name and port -1.
 */
using System;
using System.Net;
using PCAgentUI.View;
using static UploadLib.AwsCommunication.DCAWebServiceHelper;

namespace PCAgentUI.Proxy
{
    public static class ProxyInfo
    {
        public static string ProxyName { get; set; } = String.Empty;
        /// <summary>
        /// -1 means no proxy port has been found; it stays -1 when the server is reached directly
        /// or detection fails.
        /// </summary>
        public static int ProxyPort { get; set; } = -1;
        public static string ProxyID { get; set; } = String.Empty;
        public static string ProxyPW { get; set; } = String.Empty;

        public static void GetProxy(string gatherServerURL)
        {
            MainWindow.logger.Info("=== GetProxy Start ===");

            try
            {
                string URLForWebService = "https://" + gatherServerURL + "/s/devices/statuses";

                Uri uri = new Uri(URLForWebService);

                if (WebService.Echo(uri) == HttpStatusCode.OK)
                {
                    IWebProxy proxy = WebService.UsableProxy;

                    if (proxy != null)
                    {
                        var proxyUri = proxy.GetProxy(uri);

                        MainWindow.logger.Debug("DnsSafeHost: " + proxyUri.DnsSafeHost + ", Port: " + proxyUri.Port);

                        // IWebProxy.GetProxy returns the destination URI itself when the
                        // destination bypasses the proxy, so a matching host means a direct
                        // connection and nothing is stored.
                        if (uri.DnsSafeHost.Equals(proxyUri.DnsSafeHost))
                        {
                            return;
                        }

                        ProxyName = proxyUri.DnsSafeHost;
                        ProxyPort = proxyUri.Port;

                        if (proxy.Credentials != null)
                        {
                            // Credentials are stored only when the proxy has them for this URI;
                            // otherwise ProxyID and ProxyPW keep their earlier values.
                            var creds = proxy.Credentials.GetCredential(uri, null);

                            if (creds != null)
                            {
                                ProxyID = creds.UserName;
                                ProxyPW = creds.Password;
                                MainWindow.logger.Debug("UserName: " + creds.UserName);
                            }
                            else
                            {
                                MainWindow.logger.Debug("credentials is null.");
                            }
                        }
                        else
                        {
                            MainWindow.logger.Debug("proxy.Credentials is null.");
                        }
                    }
                    else
                    {
                        MainWindow.logger.Debug("proxy is null.");
                    }
                }
            }
            catch (Exception e)
            {
                MainWindow.logger.Error("=== GetProxy NG ===");
                MainWindow.logger.Error(e);
            }

            MainWindow.logger.Info("=== GetProxy End ===");
        }
    }
}
