/*
 * Fetches the device certificate from a web service and checks the trusted root certificate over
 * HTTPS, both through an optional authenticated proxy and with retries. Get serializes
 * GetCertRequest to JSON as its POST body and returns the response body as unparsed text.
 * GetCertResponse marks PrivateKey, Certification and EndPoint as Required.Always, so
 * deserializing text without one of them fails. GetRootCert records the server's certificate chain
 * during TLS validation, and GetCertChainElement reads it afterwards. Both network methods block
 * the calling thread, for up to eight minutes in the worst case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RequestServer.AwsCommunication
{
    /// <summary>
    /// JSON body of the POST in Get; JsonProperty fixes the wire names, so renaming the C#
    /// properties does not change the request.
    /// </summary>
    [Serializable]
    public class GetCertRequest
    {
        /// <summary>
        /// ユーザーID
        /// </summary>
        [JsonProperty("Id", Required = Required.Always)]
        public string ID { get; set; }

        /// <summary>
        /// パスワード
        /// </summary>
        [JsonProperty("Password", Required = Required.Always)]
        public string Password { get; set; }

        /// <summary>
        /// シリアル番号
        /// </summary>
        [JsonProperty("SerialNo", Required = Required.Always)]
        public string SerialNo { get; set; }


        /// <summary>
        /// Has no Required setting and is never set by Get, so NullValueHandling.Ignore leaves it
        /// out of the body.
        /// </summary>
        [JsonProperty("ThingGroupName")]
        public List<string> ThingGroupName { get; set; }
    }

    /// <summary>
    /// The JsonProperty names and Required.Always flags define which response fields must be
    /// present when this type is deserialized.
    /// </summary>
    [Serializable]
    public class GetCertResponse
    {
        /// <summary>
        /// 秘密鍵
        /// </summary>
        [JsonProperty("PrivateKey", Required = Required.Always)]
        public string PrivateKey { get; set; }

        /// <summary>
        /// 証明書
        /// </summary>
        [JsonProperty("Certification", Required = Required.Always)]
        public string Certification { get; set; }

        /// <summary>
        /// 接続先エンドポイント
        /// </summary>
        [JsonProperty("EndPoint", Required = Required.Always)]
        public string EndPoint { get; set; }
    }


    public class CertificateDownloader
    {
        /// <summary>
        /// Empty string and -1 mean "not set". A proxy is used only when both the name and the port
        /// are set, and credentials are added only when m_ProxyID is non-empty.
        /// </summary>
        private string m_AgentID = string.Empty;
        private string m_CertID = string.Empty;
        private string m_CertPW = string.Empty;
        private string m_CertURL = string.Empty;
        private string m_ProxyID = string.Empty;
        private string m_ProxyName = string.Empty;
        private int m_ProxyPort = -1;
        private string m_ProxyPW = string.Empty;
        /// <summary>
        /// Written by the validation callback in GetRootCert, read by GetCertChainElement, and
        /// reset to null by both SetParams overloads.
        /// </summary>
        private X509ChainElementCollection m_ChainElementCollection;

        /// <summary>
        /// Proxy-only settings; the certificate fields are cleared, so only GetRootCert has what it
        /// needs.
        /// </summary>
        private void SetParams(string proxyName, int proxyPort, string proxyID, string proxyPW)
        {
            this.m_ProxyName = proxyName;
            this.m_ProxyPort = proxyPort;
            this.m_ProxyID = proxyID;
            this.m_ProxyPW = proxyPW;
            this.m_AgentID = string.Empty;
            this.m_CertID = string.Empty;
            this.m_CertPW = string.Empty;
            this.m_CertURL = string.Empty;
            this.m_ChainElementCollection = null;
        }

        private void SetParams(string agentID, string proxyName, int proxyPort, string proxyID, string proxyPW, string certID, string certPW, string certUrl)
        {
            this.m_AgentID = agentID;
            this.m_ProxyName = proxyName;
            this.m_ProxyPort = proxyPort;
            this.m_ProxyID = proxyID;
            this.m_ProxyPW = proxyPW;
            this.m_CertID = certID;
            this.m_CertPW = certPW;
            this.m_CertURL = certUrl;
            this.m_ChainElementCollection = null;
        }

        /// <summary>
        /// Each loop makes up to DEFAULT_MAX_RETRY_COUNT + 1 = 6 attempts, sleeping between
        /// attempts but not after the last.
        /// </summary>
        private const int DEFAULT_MAX_RETRY_COUNT = 5;

        public CertificateDownloader(string proxyName, int proxyPort, string proxyID, string proxyPW)
        {
            SetParams(proxyName, proxyPort, proxyID, proxyPW);
            // SecurityProtocol is process-wide, so this setting affects every later
            // ServicePointManager-based connection in the process, not only this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        public CertificateDownloader(string agentID, string proxyName, int proxyPort, string proxyID, string proxyPW, string certID, string certPW, string certUrl)
        {
            SetParams(agentID, proxyName, proxyPort, proxyID, proxyPW, certID, certPW, certUrl);
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Returns the last HTTP status seen and, on 200, the raw body in certInfo. If every
        /// attempt throws, status stays NotFound and certInfo stays empty, so NotFound also covers
        /// network failure. Non-200 responses are retried too.
        /// </summary>
        public HttpStatusCode Get(out string certInfo)
        {
            HttpStatusCode status = HttpStatusCode.NotFound;
            certInfo = string.Empty;

            // One minute between attempts and a 30-second request timeout, converted to
            // milliseconds (60000 and 30000). The worst case is 6 × 30 s + 5 × 60 s = 8 minutes.
            int retrySpan = 1;
            int timeout = 30;
            retrySpan *= 1000 * 60;
            timeout *= 1000;

            GetCertRequest certRequest = new GetCertRequest() { ID = m_CertID, Password = m_CertPW, SerialNo = m_AgentID };
            // Json.NET throws when a Required.Always property is null during serialization, and
            // this call is outside the try, so a null ID, password or serial number ends Get with
            // an exception.
            string request = JsonConvert.SerializeObject(certRequest, new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            for (int i = 0; i <= DEFAULT_MAX_RETRY_COUNT; i++)
            {
                try
                {
                    // A new handler and client are built for each attempt, with ConnectionClose
                    // set, so every retry opens a fresh connection.
                    using (HttpClientHandler handler = new HttpClientHandler())
                    {
                        if (m_ProxyName != string.Empty && m_ProxyPort != -1)
                        {
                            string proxy = m_ProxyName + ":" + m_ProxyPort.ToString();
                            handler.Proxy = new WebProxy(proxy);
                            handler.UseProxy = true;

                            if (m_ProxyID != string.Empty)
                            {
                                handler.Proxy.Credentials = new NetworkCredential(m_ProxyID, m_ProxyPW);
                            }

                        }

                        using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) })
                        {
                            client.DefaultRequestHeaders.ConnectionClose = true;
                            using (var content = new StringContent(request, Encoding.UTF8, "application/json"))
                            {
                                using (Task<HttpResponseMessage> response = client.PostAsync(m_CertURL, content))
                                {
                                    // Blocks the calling thread until the POST completes; a failed
                                    // or timed-out request throws, is caught below, and uses up
                                    // one attempt.
                                    response.Wait();
                                    if (response.IsFaulted)
                                    {
                                        throw response.Exception;
                                    }
                                    status = response.Result.StatusCode;
                                    if (status == HttpStatusCode.OK)
                                    {
                                        // Only a 200 response ends the loop early; the body is
                                        // returned as text without parsing.
                                        certInfo = response.Result.Content.ReadAsStringAsync().Result;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    for (Exception inner = e; inner != null; inner = inner.InnerException)
                    {
                    }
                }

                if (i < DEFAULT_MAX_RETRY_COUNT)
                {
                    System.Threading.Thread.Sleep(retrySpan);
                }
            }

            return status;
        }

        /// <summary>
        /// Returns true as soon as one GET of url yields a non-empty body over a TLS connection
        /// whose certificate passes validation; a validation error makes the request throw, which
        /// counts as a failed attempt.
        /// </summary>
        public bool GetRootCert(string url)
        {
            bool result = false;

            int retrySpan = 1;
            int timeout = 30;
            retrySpan *= 1000 * 60;
            timeout *= 1000;

            using (HttpClientHandler handler = new HttpClientHandler())
            {
                if (m_ProxyName != string.Empty && m_ProxyPort != -1)
                {
                    string proxy = m_ProxyName + ":" + m_ProxyPort.ToString();
                    handler.Proxy = new WebProxy(proxy);
                    handler.UseProxy = true;

                    if (m_ProxyID != string.Empty)
                    {
                        handler.Proxy.Credentials = new NetworkCredential(m_ProxyID, m_ProxyPW);
                    }
                }

                // ServerCertificateValidationCallback is process-wide, so while this method runs
                // it applies to every ServicePointManager-based HTTPS connection in the process.
                // It stores the chain on each handshake, even one that fails validation, so
                // m_ChainElementCollection holds the chain from the latest handshake.
                ServicePointManager.ServerCertificateValidationCallback = (message, cert, chain, errors) =>
                {
                    if (chain != null)
                    {
                        m_ChainElementCollection = chain.ChainElements;
                    }
                    return errors == SslPolicyErrors.None;
                };

                // Unlike Get, a single client and handler are reused for all attempts.
                using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) })
                {
                    for (int i = 0; i <= DEFAULT_MAX_RETRY_COUNT; i++)
                    {
                        try
                        {
                            using (Task<string> response = client.GetStringAsync(url))
                            {
                                response.Wait();
                                if (response.IsFaulted)
                                {
                                    throw response.Exception;
                                }
                                // An empty body counts as a failed attempt and is retried.
                                if (response.Result != string.Empty)
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            for (Exception inner = e; inner != null; inner = inner.InnerException)
                            {
                            }
                        }

                        if (i < DEFAULT_MAX_RETRY_COUNT)
                        {
                            System.Threading.Thread.Sleep(retrySpan);
                        }
                    }
                }

                // Clearing the callback returns later connections to default validation.
                ServicePointManager.ServerCertificateValidationCallback = null;
            }

            return result;
        }

        /// <summary>
        /// An X509Chain lists elements from the leaf to the root, so the last index is the root
        /// end. For example, a chain of leaf, intermediate and root gives index 2. Returns null if
        /// GetRootCert has not run, saw no chain, or the collection is empty.
        /// </summary>
        public X509ChainElement GetCertChainElement()
        {
            X509ChainElement cert = null;

            if (m_ChainElementCollection != null && 0 < m_ChainElementCollection.Count)
            {
                int lastIndex = m_ChainElementCollection.Count - 1;
                cert = m_ChainElementCollection[lastIndex];
            }

            return cert;
        }
    }
}
