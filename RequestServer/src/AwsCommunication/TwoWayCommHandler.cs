/*
 * Runs a single MQTT link for the agent and passes every operation to a cloud-specific ITwoWayComm
 * backend, chosen from SettingJson.cloud. Initialize reads the proxy settings and finds or
 * downloads the root certificate. It then loads the device certificate from an AES-encrypted file,
 * or downloads and caches it, builds the JSON connection settings and hands both to the backend.
 * Connect then subscribes to the agent's request topic, incoming requests go to the parent on
 * background tasks, and CallResponsePublish sends the answers back. Progress is kept in the
 * m_CommStatus bit mask and the last failing code in m_ErrorStatus, and the backend callbacks
 * update both before they notify the parent.
 */
using NLog;
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace RequestServer.AwsCommunication
{
    /// <summary>
    /// Initialize must run before Connect. Public methods return false on failure and leave the
    /// code in GetErrorStatus instead of throwing, because each one wraps its backend call and logs
    /// every exception in the InnerException chain.
    /// </summary>
    public class TwoWayCommHandler
    {
        /// <summary>
        /// MQTT Communication
        /// 0b000001 Initilaize - true /false : 0x01　　
        /// 0b000010 Connect - true / false : 0x02
        /// 0b000100 Subscribe - true / false : 0x04　
        /// </summary>
        private int m_CommStatus = 0;

        /// <summary>
        /// Holds the device certificate JSON from the server with a RootCA PEM field added by
        /// GetCert. Once it is non-empty, this instance reuses it and never downloads it again.
        /// </summary>
        private string m_CertInfo = string.Empty;
        /// <summary>
        /// Agent code from SettingJson.agentCode. It is used to build topic names and as the
        /// identifier for encrypting and decrypting the cached certificate file.
        /// </summary>
        private string m_IdentifiedNo = string.Empty;
        private string m_CommInfo = string.Empty;
        /// <summary>
        /// Taken from the EndPoint field of the certificate JSON and written into the endpoint
        /// entry of m_CommInfo, so GetCert must run before GetCommInfo.
        /// </summary>
        private string m_EndPoint = string.Empty;

        private string m_ProxyName = string.Empty;
        /// <summary>
        /// -1 means no proxy port is set; GetCommInfo then leaves proxy_port at the template's 0.
        /// </summary>
        private int m_ProxyPort = -1;
        private string m_ProxyID = string.Empty;
        private string m_ProxyPW = string.Empty;

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ITwoWayComm m_Comm = null;
        /// <summary>
        /// Receives the disconnect, reconnect, resubscribe and incoming-request notifications
        /// forwarded by the private callbacks below.
        /// </summary>
        private readonly IMqttCallback m_parent = null;

        // AWS MQTT callbacks
        private DisconnectCallback m_DisconnectCallback;
        private ReconnectCallback m_ReconnectCallback;
        private ResubscribeCallback m_ResubscribeCallback;
        private SubscribeCallback m_SubscribeCallback;

        /// <summary>
        /// Request topic subscribed by CallSub. It is empty while nothing is subscribed, which
        /// turns CallUnsub into a no-op.
        /// </summary>
        private string m_topic = string.Empty;
        /// <summary>
        /// Code of the most recent failure. Successful calls never reset it, so it can still hold
        /// an older code after a later success.
        /// </summary>
        private RequestResult m_ErrorStatus = RequestResult.FAILURE_CONNECT_OTHER;

        private static TwoWayCommHandler s_Singleton = null;
        /// <summary>
        /// Guards only the creation of s_Singleton in GetInstance.
        /// </summary>
        private static readonly object s_Lock = new object();

        private static readonly string URL_HTTPS = "https://";
        private static readonly string URL_CERTIFICATE = "/s/devices/certificate";

        private TwoWayCommHandler(IMqttCallback parent)
        {
            // Any cloud value other than AWS selects the Alibaba backend.
            if (SettingJson.cloud == CloudType.AWS)
            {
                m_Comm = new AwsTwoWayComm();
            }
            else
            {
                m_Comm = new AliCloudTwoWayComm();
            }

            m_parent = parent;
        }

        public static TwoWayCommHandler GetInstance(IMqttCallback parent)
        {
            // Creation is locked so that concurrent first calls build only one instance; the
            // parent passed by any later call is ignored.
            lock (s_Lock)
            {
                if (s_Singleton == null)
                {
                    s_Singleton = new TwoWayCommHandler(parent);
                }
            }
            return s_Singleton;
        }

        public bool Initialize()
        {
            bool result = false;

            // Bit 0x01 marks an initialised link; it is cleared again below if any step fails.
            m_CommStatus |= 0x01;

            try
            {
                m_IdentifiedNo = SettingJson.agentCode;

                // Order matters: the proxy fields are used by the certificate downloads and by
                // GetCommInfo, and GetCert supplies the m_EndPoint that GetCommInfo inserts.
                GetProxy();

                // GetCert is evaluated before the condition, so GetCommInfo still runs when the
                // certificate step fails.
                bool certResult = GetCert();
                if (GetCommInfo() && certResult)
                {
                    // The delegates are held in fields, so the instances handed to m_Comm stay
                    // referenced by this object.
                    m_DisconnectCallback = DisconnectCallback;
                    m_ReconnectCallback = ReconnectCallback;
                    m_ResubscribeCallback = ResubscribeCallback;
                    m_SubscribeCallback = SubscribeCallback;

                    logger.Debug(m_IdentifiedNo);
                    // Logs the settings with the proxy_password value replaced by "***". The
                    // pattern takes everything after "proxy_password": up to the next comma or
                    // line break.
                    logger.Debug(Regex.Replace(m_CommInfo, string.Format(Constants.StrPattern.REPLACE_STRING, Constants.CommInfo.PROXY_PW), "\"***\""));

                    RequestResult rc = m_Comm.Initialize(m_CommInfo, m_CertInfo, m_IdentifiedNo, m_DisconnectCallback, 
                        m_ReconnectCallback, m_ResubscribeCallback, m_SubscribeCallback);
                    logger.Debug("MQTT Initialize:" + rc.ToString());

                    if (rc == RequestResult.SUCCESS)
                    {
                        result = true;
                    }
                    else
                    {
                        m_ErrorStatus = rc;
                    }
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }
            if (result == false)
            {
                // Any failure or exception clears bit 0x01, so the status no longer reports an
                // initialised link.
                m_CommStatus &= ~0x01;
            }

            return result;
        }
        public bool Connect()
        {
            bool result = false;

            try
            {
                RequestResult rc = m_Comm.Connect(string.Empty);
                logger.Debug("MQTT Connect:" + rc.ToString());
                if (rc == RequestResult.SUCCESS)
                {
                    // Bit 0x02 is set before subscribing, so a failed subscription still reads as
                    // connected with 0x04 clear; the method then returns the subscribe outcome.
                    m_CommStatus |= 0x02;
                    result = CallSub();
                }
                else
                {
                    m_ErrorStatus = rc;
                    // An unsuccessful connect returns here and leaves bit 0x01 unchanged.
                    return false;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }
            // Reached after a successful connect or an exception, and either way bit 0x01 is
            // cleared. After Initialize and a successful Connect the status therefore reads 0x06.
            m_CommStatus &= ~0x01;

            return result;
        }
        public bool Disconnect()
        {
            bool result = false;

            try
            {
                // Unsubscribing comes first, while the link is still up. If it fails, the
                // disconnect still goes ahead and m_topic is kept for a later attempt.
                CallUnsub();

                RequestResult rc = m_Comm.Disconnect();
                logger.Debug("MQTT Disconnect:" + rc.ToString());
                if (rc == RequestResult.SUCCESS)
                {
                    // Only the connected bit is cleared here; Unsubscribe clears 0x04.
                    m_CommStatus &= ~0x02;
                    result = true;
                }
                else
                {
                    m_ErrorStatus = rc;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }

            return result;
        }
        /// <summary>
        /// Returns false on a non-success code or an exception, and in the first case leaves that
        /// code in m_ErrorStatus.
        /// </summary>
        private bool Publish(string topic, string payload)
        {
            bool result = false;

            try
            {
                RequestResult rc = m_Comm.Publish(topic, payload);
                logger.Debug("MQTT Publish:" + rc.ToString());
                if (rc == RequestResult.SUCCESS)
                {
                    result = true;
                }
                else
                {
                    m_ErrorStatus = rc;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }

            return result;
        }
        public bool CallResponsePublish(string jobID, string payload)
        {
            // The backend builds the response topic from the agent code and the job ID, so each
            // reply goes to the topic of its own job.
            return Publish(m_Comm.ResponseAPI(m_IdentifiedNo, jobID), payload);
        }
        private bool Subscribe(string topic)
        {
            bool result = false;

            try
            {
                RequestResult rc = m_Comm.Subscribe(topic);
                logger.Debug("MQTT Subscribe:" + rc.ToString());
                if (rc == RequestResult.SUCCESS)
                {
                    // Bit 0x04 marks an active subscription; Unsubscribe and DisconnectCallback
                    // clear it.
                    m_CommStatus |= 0x04;
                    result = true;
                }
                else
                {
                    m_ErrorStatus = rc;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }

            return result;
        }
        private bool Unsubscribe(string topic)
        {
            bool result = false;

            try
            {
                RequestResult rc = m_Comm.Unsubscribe(topic);
                logger.Debug("MQTT Unsubscribe:" + rc.ToString());
                if (rc == RequestResult.SUCCESS)
                {
                    m_CommStatus &= ~0x04;
                    result = true;
                }
                else
                {
                    m_ErrorStatus = rc;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }

            return result;
        }
        public bool Terminate()
        {
            bool result = false;

            try
            {
                // Only the backend is told to shut down; m_CommStatus and m_topic are left as they
                // are.
                RequestResult rc = m_Comm.Terminate();
                logger.Debug("MQTT Terminate:" + rc.ToString());
                if (rc == RequestResult.SUCCESS)
                {
                    result = true;
                }
                else
                {
                    m_ErrorStatus = rc;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }

            return result;
        }
        public int GetCommStatus()
        {
            // Bit mask: 0x01 initialised, 0x02 connected, 0x04 subscribed. For example, it reads
            // 0x06 after Initialize followed by a successful Connect.
            return m_CommStatus;
        }
        public RequestResult GetErrorStatus()
        {
            return m_ErrorStatus;
        }

        /// <summary>
        /// Request subscribe
        /// </summary>
        /// <returns></returns>
        private bool CallSub()
        {
            // The topic comes from the backend's RequestAPI for this agent code. It is cleared on
            // failure so that CallUnsub will not try to unsubscribe from it.
            m_topic = m_Comm.RequestAPI(m_IdentifiedNo);

            bool result = Subscribe(m_topic);

            if (result == false)
            {
                m_topic = string.Empty;
            }

            return result;
        }
        private void CallUnsub()
        {
            if (!string.IsNullOrEmpty(m_topic))
            {
                if (Unsubscribe(m_topic))
                {
                    m_topic = string.Empty;
                }
            }
        }

        private void DisconnectCallback()
        {
            logger.Info("------DisconnectCallback-------");
            // Clearing 0x07 drops all three bits, because losing the link also ends the
            // subscription.
            m_CommStatus &= ~0x07;

            m_parent.DisconnectCallback();
        }
        private void ReconnectCallback(RequestResult response)
        {
            logger.Info("------ReconnectCallback-------");
            if (response == RequestResult.SUCCESS)
            {
                // Only the connected bit is restored here; ResubscribeCallback sets 0x04 later.
                m_CommStatus |= 0x02;
            }
            else
            {
                m_ErrorStatus = response;
            }

            m_parent.ReconnectCallback(response);
        }
        private void SubscribeCallback(string topic, string request)
        {
            logger.Info("topic:" + topic);
            logger.Info("request:" + request);

            // The parent's handler runs on a thread-pool task so this callback returns to the MQTT
            // backend at once; exceptions raised in the task are not observed here.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                m_parent.SubscribeCallbackAsync(topic, request);
            });
        }
        private void ResubscribeCallback(RequestResult response)
        {
            logger.Info("------ResubscribeCallback-------");

            if (response == RequestResult.SUCCESS)
            {
                // A successful resubscribe sets 0x04 and clears 0x01, which matches the state
                // after Connect.
                m_CommStatus |= 0x04;
                m_CommStatus &= ~0x01;
            }

            // The task returned by ResubscribeCallbackAsync is not awaited, so neither its result
            // nor its errors are seen here.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                return m_parent.ResubscribeCallbackAsync(response);
            });
        }

        private bool GetCert()
        {
            bool result = false;
            string certPart = string.Empty;

            // Root cert
            X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            try
            {
                // Opens the current user's Root store read-write; the finally block closes it even
                // on failure.
                store.Open(OpenFlags.ReadWrite);

                // validOnly is true, so only certificates that pass chain validation count as
                // found.
                X509Certificate2Collection root_cert_bundle = store.Certificates.Find(X509FindType.FindBySubjectName, m_Comm.ROOT, true);
                X509Certificate cert = null;
                // Not found, download it!
                if (root_cert_bundle.Count == 0)
                {
                    CertificateDownloader certDownloader = new CertificateDownloader(m_ProxyName, m_ProxyPort, m_ProxyID, m_ProxyPW);
                    // The download may install the certificate, so the store is searched again
                    // before falling back to the downloader's chain element.
                    if (certDownloader.GetRootCert(m_Comm.ROOT_URL))
                    {
                        root_cert_bundle = store.Certificates.Find(X509FindType.FindBySubjectName, m_Comm.ROOT, true);
                        if (root_cert_bundle.Count == 0)
                        {
                            // Only download cert not installed, use it now.
                            X509ChainElement certChainElement = certDownloader.GetCertChainElement();
                            if (certChainElement != null)
                            {
                                cert = certChainElement.Certificate;
                            }
                        }
                        else
                        {
                            // When root cert is installed by Agent itself(this code) or another Agent and other apps use it
                            cert = root_cert_bundle[0];
                        }
                    }
                }
                else
                {
                    // The root cert was downloaded before.
                    cert = root_cert_bundle[0];
                }

                if (cert != null)
                {
                    string enc64 = Convert.ToBase64String(cert.GetRawCertData());

                    // The DER bytes become Base64 split into 64-character lines. For example, 130
                    // characters give count 2 and chunks of 64, 64 and 2. When the length is an
                    // exact multiple of 64, the last pass takes an empty remainder and adds only
                    // another line break.
                    int count = enc64.Length / 64;
                    int pos = 0;
                    System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                    for (; count >= 0; count--)
                    {
                        string tmp = (count == 0 ? enc64.Substring(pos) : enc64.Substring(pos, 64));

                        strBuilder.Append(tmp);
                        // This is a literal backslash-n, the JSON escape for a newline, because
                        // the PEM text is placed inside a JSON string.
                        strBuilder.Append("\\n");

                        pos += 64;
                    }

                    // certPart first closes the last string value of the certificate JSON, then
                    // adds a RootCA field holding the PEM text and closes the object.
                    certPart = "\",\"RootCA\": \"-----BEGIN CERTIFICATE-----\\n" + strBuilder.ToString() + "-----END CERTIFICATE-----\\n\"}";
                    result = true;
                }
            }
            catch (Exception e)
            {
                for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                {
                    logger.Error(tmp);
                }
            }
            finally
            {
                store.Close();
            }

            // Certificate
            if (result && m_CertInfo == string.Empty)
            {
                // The device certificate is fetched only when the root certificate was found and
                // no earlier call has filled m_CertInfo. Otherwise the root-certificate result is
                // returned unchanged.
                result = false;

                try
                {
                    // Get from encrypted file
                    string filePath = System.IO.Path.Combine(RequestServerConst.DataDir, m_Comm.CRYPTO_FILE_NAME);
                    string response = string.Empty;
                    if (System.IO.File.Exists(filePath))
                    {
                        // The cache file is decrypted with AES using the agent code, the same
                        // identifier used when it is written below.
                        response = CryptoFile.DecryptFileData(CryptoEngine.AlgorithmType.AES, m_IdentifiedNo, filePath);
                        dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject(response);
                        m_EndPoint = obj.EndPoint;
                    }
                    else
                    {
                        // Get from Server
                        string authUrl = URL_HTTPS + SettingJson.url + URL_CERTIFICATE;
                        string CertID = SettingJson.certID;
                        string CertPw = SettingJson.certPW;

                        // The settings' certificate ID and password authenticate the download, and
                        // the proxy fields route it.
                        CertificateDownloader certDownloader = new CertificateDownloader(
                            m_IdentifiedNo, m_ProxyName, m_ProxyPort, m_ProxyID, m_ProxyPW, CertID, CertPw, authUrl);

                        HttpStatusCode getResult = certDownloader.Get(out response);
                        logger.Debug("Certificate.Get():" + ((int)getResult).ToString());

                        if (getResult == HttpStatusCode.OK)
                        {
                            dynamic obj = Newtonsoft.Json.JsonConvert.DeserializeObject(response);
                            // After reading EndPoint, the response is saved encrypted, so later
                            // runs read the file instead of contacting the server.
                            m_EndPoint = obj.EndPoint;

                            // Save encrypted file
                            CryptoFile.OutputEncryptedFile(
                                CryptoFile.EncryptData(CryptoEngine.AlgorithmType.AES, m_IdentifiedNo, response), filePath);
                        }
                        else if (getResult == HttpStatusCode.Unauthorized)
                        {
                            // HTTP 401 maps to the wrong-password code; every other non-OK status
                            // maps to FAILURE_GETCERT_OTHER.
                            m_ErrorStatus = RequestResult.FAILURE_GETCERT_INCORRECTPW;
                        }
                        else
                        {
                            m_ErrorStatus = RequestResult.FAILURE_GETCERT_OTHER;
                        }
                    }

                    if (response != string.Empty)
                    {
                        // The response must end with a string value. For example, {"Cert":"abc"}
                        // is trimmed to {"Cert":"abc and then becomes {"Cert":"abc","RootCA":
                        // "-----BEGIN CERTIFICATE-----... once certPart is appended.
                        m_CertInfo = response.TrimEnd('"', '}') + certPart;
                        result = true;
                    }
                }
                catch (Exception e)
                {
                    for (Exception tmp = e; tmp != null; tmp = tmp.InnerException)
                    {
                        logger.Error(tmp);
                    }
                }
            }

            return result;
        }
        private bool GetCommInfo()
        {
            bool result = false;

            try
            {
                // Communication
                m_CommInfo = Constants.CommInfo.DEFAULT_AWS;
                // Each replacement targets the text after "key": up to the next comma or line
                // break. For example, the endpoint line becomes "endpoint":"" followed by the
                // value of m_EndPoint inside the quotes.
                m_CommInfo = Regex.Replace(m_CommInfo, string.Format(Constants.StrPattern.REPLACE_STRING, Constants.CommInfo.ENDPOINT), "\"" + m_EndPoint + "\"");
                // The lookbehind needs "proxy": exactly, so this line does not touch proxy_port,
                // proxy_user_name or proxy_password.
                m_CommInfo = Regex.Replace(m_CommInfo, string.Format(Constants.StrPattern.REPLACE_STRING, Constants.CommInfo.PROXY_NAME), "\"" + m_ProxyName + "\"");
                // Port -1 means no proxy port is set, so the template's 0 stays.
                if (!(m_ProxyPort.ToString().Equals("-1")))
                {
                    m_CommInfo = Regex.Replace(m_CommInfo, string.Format(Constants.StrPattern.REPLACE_STRING, Constants.CommInfo.PROXY_PORT), m_ProxyPort.ToString());
                }
                // The credentials are written as JSON strings, escaped, and through an evaluator,
                // so a quote, backslash or dollar sign in them reaches the backend unchanged.
                m_CommInfo = Regex.Replace(m_CommInfo, string.Format(Constants.StrPattern.REPLACE_STRING, Constants.CommInfo.PROXY_ID), m => Newtonsoft.Json.JsonConvert.ToString(m_ProxyID));
                m_CommInfo = Regex.Replace(m_CommInfo, string.Format(Constants.StrPattern.REPLACE_STRING, Constants.CommInfo.PROXY_PW), m => Newtonsoft.Json.JsonConvert.ToString(m_ProxyPW));

                result = true;
            }
            catch
            {
                // On any exception the settings are emptied and false is returned, which makes
                // Initialize skip the backend call.
                m_CommInfo = string.Empty;
            }

            return result;
        }
        private void GetProxy()
        {
            // A proxy is used only when both host and port are set, and credentials only when a
            // user name is also given; otherwise the proxy fields keep their defaults.
            if (!string.IsNullOrEmpty(SettingJson.Proxy) && SettingJson.Proxy_port != -1)
            {
                m_ProxyName = SettingJson.Proxy;
                m_ProxyPort = SettingJson.Proxy_port;

                logger.Debug("Proxy=" + m_ProxyName + ":" + m_ProxyPort.ToString());

                if (!string.IsNullOrEmpty(SettingJson.Proxy_user_name))
                {
                    logger.Debug("use Credentials");
                    m_ProxyID = SettingJson.Proxy_user_name;
                    m_ProxyPW = SettingJson.Proxy_password;
                }
            }
        }
    }
}
