/*
 * Sends HTTP GET, POST with a JSON body and PUT with a file's bytes, blocking until each request
 * finishes, and reports the status code and the response body. The public GET and POST methods
 * walk a chain of proxies. They start with the remembered UsableProxy or the system default, then
 * try the WinHTTP default proxy, then each per-user proxy found for the URI. A fallback that
 * answers 200 is stored in UsableProxy. All requests share one HttpClient, rebuilt under a lock
 * when the proxy changes and dropped after any failed attempt. Only status 200 counts as success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UploadLib.AwsCommunication
{
    /// <summary>
    /// Proxy object to access DCAWebService.
    /// </summary>
    public class DCAWebServiceProxy : IDCAWebService
    {
        #region Instance variables    
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Request timeout in milliseconds, applied to every HttpClient built here; 60000 gives 60
        /// seconds.
        /// </summary>
        private readonly int m_Timeout;

        /// <summary>
        /// Shared client reused across calls while the proxy stays the same; it is null after a
        /// failed request or a failed build, which forces a rebuild on next use.
        /// </summary>
        private HttpClient m_httpClient;

        /// <summary>
        /// The proxy the current client was built with; it is compared by reference to decide
        /// whether a rebuild is needed.
        /// </summary>
        private IWebProxy m_httpClientProxy;

        private readonly object m_lockHttpClient = new object();

        /// <summary>
        /// Lease timeout in milliseconds (60 seconds), set on the ServicePoint for each URI and
        /// proxy a client is built for.
        /// </summary>
        private static readonly int s_connectionLeaseTimeout = 60000;

        #endregion Instance variables

        #region Constructors    

        /// <summary>
        /// Set timeout value to send http data.
        /// </summary>        
        public DCAWebServiceProxy(int timeout)
        {
            m_Timeout = timeout;

            try
            {
                // Sets a process-wide value that affects every connection in the process, not just
                // this instance; if TLS 1.2 cannot be set, the operating system default is used
                // instead.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            }
        }

        /// <summary>
        /// Set default timeout value to send http data.
        /// </summary>        
        public DCAWebServiceProxy()
            : this(60 * 1000)
        {
        }

        #endregion Constructors

        #region Properties    
        /// <summary>
        /// Usable Proxy object.
        /// </summary>
        public IWebProxy UsableProxy { get; set; }

        /// <summary>
        /// Use ali service.
        /// </summary>
        public bool UsableAli { get; set; }

        #endregion Properties

        #region Public methods    
        /// <summary>
        /// Server echo response service.
        /// </summary>
        /// <param name="requestUri">source ip address</param>
        /// <returns>status code</returns>
        public HttpStatusCode Echo(Uri requestUri)
        {
            logger.Debug("POST 'Echo' method starts...");

            HttpStatusCode result;

            // Sends GET, not POST, and returns only the status; GetResponse catches its own
            // errors, so a failure shows up as a non-200 code rather than an exception.
            result = GetResponse(requestUri).Item1;

            logger.Debug("POST 'Echo' method is done.");

            return result;
        }

        /// <summary>
        /// Server save message service.
        /// </summary>
        /// <param name="requestUri">source ip address</param>
        /// <param name="json">json message</param>
        /// <returns>status code</returns>
        public HttpStatusCode Save(Uri requestUri, string json)
        {
            logger.Debug("POST 'Save' method starts...");

            HttpStatusCode result;

            // Unlike Echo, this can throw, because PostJson rethrows the last collected exception
            // when every proxy attempt fails.
            result = PostJson(requestUri, json).Item1;

            logger.Debug("POST 'Save' method is done.");

            return result;
        }

        /// <summary>
        /// get WebException
        /// </summary>
        /// <param name="ex">An object that shows why the httprequest failed.</param>
        /// <returns>An object that shows why the httprequest failed and  http status code the server returned.</returns>
        private (HttpStatusCode, WebException) GetWebException(Exception ex)
        {
            // Default status when no HTTP response is found anywhere in the exception chain, such
            // as for a timeout or a connection that never got a reply.
            HttpStatusCode statusCode = HttpStatusCode.InternalServerError;
            WebException webEx = null;

            while (ex != null)
            {
                // Only inner exceptions are inspected, so a WebException passed in directly is not
                // matched; e.g. AggregateException → HttpRequestException → WebException carrying
                // a 404 response yields (NotFound, that WebException).
                webEx = ex.InnerException as WebException;
                if (webEx != null)
                {
                    HttpWebResponse response = webEx.Response as HttpWebResponse;
                    // A WebException without a response, for example a refused connection, ends
                    // the search with status 500 but still returns that WebException.
                    if (response == null)
                    {
                        break;
                    }
                    statusCode = response.StatusCode;
                    break;
                }
                // Descends one level per pass; if no WebException is found, the loop ends with
                // webEx null.
                ex = ex.InnerException;
            }

            // return web exception
            return (statusCode, webEx);
        }

        /// <summary>
        /// Send HTTP POST method to specified server.
        /// </summary>
        /// <param name="requestUri">source uri</param>
        /// <param name="json">json message</param>
        /// <returns>an object that shows http status code and the content receive from server.</returns>
        public (HttpStatusCode, string) PostJson(Uri requestUri, string json)
        {
            HttpStatusCode statusCode = HttpStatusCode.OK;
            string receiveStream = string.Empty;
            bool isSuccess = false;
            List<Exception> exceptions = new List<Exception>();
            // Start with the proxy that last worked, or the process-wide default proxy when none
            // is remembered.
            IWebProxy sendProxy = UsableProxy != null ? UsableProxy : WebRequest.DefaultWebProxy;

            try
            {
                Exception retEx;

                (statusCode, receiveStream) = PostJson(requestUri, json, sendProxy, out retEx);

                // Only 200 is success: any other status, including 201 or 204, moves on to the
                // fallback proxies.
                if (statusCode == HttpStatusCode.OK)
                {
                    isSuccess = true;
                }
                else
                {
                    logger.Debug("PostJson method failed. (Default WebProxy)");

                    // Exceptions are kept only so the last one can be rethrown if everything
                    // fails; a plain non-200 response adds nothing to the list.
                    if (retEx != null)
                    {
                        exceptions.Add(retEx);
                        retEx = null;
                    }

                    // Retry the exception by replacing the default proxy with WinHTTP proxy
                    IWebProxy winHttpDefaultProxy = WinHTTPApiWrapper.getWinHTTPDefaultProxy();
                    // If WinHTTP reports no default proxy, statusCode keeps the first attempt's
                    // value and the per-user list is tried next.
                    if (winHttpDefaultProxy != null)
                    {
                        (statusCode, receiveStream) = PostJson(requestUri, json, winHttpDefaultProxy, out retEx);
                    }

                    if (statusCode == HttpStatusCode.OK)
                    {
                        // Remember this proxy so later calls start with it instead of repeating
                        // the failed first attempt.
                        UsableProxy = winHttpDefaultProxy;
                        isSuccess = true;
                    }
                    else
                    {
                        logger.Debug("PostJson method failed. (WinHTTPProxy)");

                        if (retEx != null)
                        {
                            exceptions.Add(retEx);
                            retEx = null;
                        }

                        // Retry with every user proxy setting
                        List<IWebProxy> proxies = WinHTTPApiWrapper.getUserProxySettingList(requestUri.AbsoluteUri);

                        if (proxies != null)
                        {
                            // Proxies are tried in list order and the loop stops at the first 200;
                            // otherwise statusCode and the body are those of the last attempt.
                            foreach (IWebProxy proxy in proxies)
                            {
                                (statusCode, receiveStream) = PostJson(requestUri, json, proxy, out retEx);
                                if (statusCode == HttpStatusCode.OK)
                                {
                                    UsableProxy = proxy;
                                    isSuccess = true;
                                    break;
                                }
                                if (retEx != null)
                                {
                                    exceptions.Add(retEx);
                                    retEx = null;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the proxy lookups themselves land here; they are logged but not
                // added to the list, so they are not rethrown.
                logger.Error(ex);
            }

            if (!isSuccess)
            {
                logger.Debug("PostJson method failed. (UserProxy)");
                logger.Error("All POST request failed. Exceptions that occurred are shown below.");
                foreach (Exception ex in exceptions)
                {
                    logger.Error(ex);
                }
                // Forget the remembered proxy so the next call starts again from the default
                // proxy.
                UsableProxy = null;
            }

            // Throws the most recent failure; when every attempt only returned a non-200 status,
            // nothing is thrown and that status is returned.
            if (!isSuccess && exceptions.Count > 0)
            {
                Exception lastException = exceptions[exceptions.Count - 1];
                exceptions.Clear();
                throw lastException;
            }

            return (statusCode, receiveStream);
        }

        /// <summary>
        /// Send HTTP POST method to specified server.
        /// </summary>
        /// <param name="requestUri">source uri</param>
        /// <param name="json">json message</param>    
        /// <param name="proxy">specify for proxy setting</param>
        /// <param name="retEx">An object that shows why thw http request failed.</param>
        /// <returns>an object that shows http status code and the content receive from server.</returns>
        private (HttpStatusCode, string) PostJson(Uri requestUri, string json, IWebProxy proxy, out Exception retEx)
        {
            retEx = null;

            // A null URI fails fast with 400 and no request is sent.
            if (requestUri == null)
            {
                return (HttpStatusCode.BadRequest, string.Empty);
            }

            HttpStatusCode statusCode = HttpStatusCode.OK;
            string receiveStream = string.Empty;

            // The content is built outside the try, so an error while creating it propagates to
            // the caller instead of being reported through retEx.
            using (StringContent postContent = new StringContent(json, Encoding.UTF8, "application/json"))
            {
                try
                {
                    Task<HttpResponseMessage> rm = GetHttpClient(requestUri, proxy).PostAsync(requestUri, postContent);

                    // Blocks the calling thread until the request completes or the client's
                    // timeout elapses.
                    rm.Wait();

                    if (rm.IsFaulted)
                    {
                        throw rm.Exception;
                    }

                    statusCode = rm.Result.StatusCode;
                    // Reads the whole response body as a string, for error statuses as well.
                    receiveStream = rm.Result.Content.ReadAsStringAsync().Result;

                    logger.Trace($"The result of POST method is {rm.Result}.");
                }
                catch (Exception ex)
                {
                    Exception webException;
                    (statusCode, webException) = GetWebException(ex);
                    // Prefer the underlying WebException so callers see the network cause rather
                    // than the wrapping exceptions.
                    retEx = webException ?? ex;

                    // Drop the client so the next attempt, possibly through another proxy, builds
                    // a fresh one.
                    DisposeHttpClient();
                }
            }

            return (statusCode, receiveStream);
        }

        /// <summary>
        /// Send HTTP PUT method to specified server.
        /// </summary>
        /// <param name="requestUri">source uri</param>
        /// <param name="file">absolute path of file</param>
        /// <returns>an object that shows http status code and the content receive from server.</returns>
        public (HttpStatusCode, string) PutFile(Uri requestUri, String file)
        {
            HttpStatusCode statusCode = HttpStatusCode.OK;
            string receiveStream = string.Empty;
            bool isSuccess = false;
            List<Exception> exceptions = new List<Exception>();
            // PUT makes a single attempt: there is no WinHTTP or per-user proxy fallback, and
            // UsableProxy is never given a new value here, only cleared on failure.
            IWebProxy sendProxy = UsableProxy != null ? UsableProxy : WebRequest.DefaultWebProxy;


            try
            {
                Exception retEx;

                (statusCode, receiveStream) = PutFile(requestUri, file, sendProxy, out retEx);

                if (statusCode == HttpStatusCode.OK)
                {
                    isSuccess = true;
                }
                else
                {
                    logger.Debug("PutFile method failed. (Default WebProxy)");

                    if (retEx != null)
                    {
                        exceptions.Add(retEx);
                        retEx = null;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                // Unlike PostJson, errors raised outside the request itself, such as a file that
                // cannot be read, are collected here and rethrown.
                exceptions.Add(ex);
            }

            if (!isSuccess)
            {
                logger.Debug("PutFile method failed. (UserProxy)");
                logger.Error("All POST request failed. Exceptions that occurred are shown below.");
                foreach (Exception ex in exceptions)
                {
                    logger.Error(ex);
                }
                UsableProxy = null;
            }

            // Rethrows whenever any exception was collected; a non-200 status on its own is
            // returned, not thrown.
            if (exceptions.Count > 0)
            {
                Exception lastException = exceptions[exceptions.Count - 1];
                exceptions.Clear();
                throw lastException;
            }

            return (statusCode, receiveStream);
        }


        /// <summary>
        /// Send HTTP PUT method to specified server.
        /// </summary>
        /// <param name="requestUri">source uri</param>
        /// <param name="file">absolute path of file</param>    
        /// <param name="proxy">specify for proxy setting</param>
        /// <param name="retEx">An object that shows why thw http request failed.</param>
        /// <returns>an object that shows http status code and the content receive from server.</returns>
        private (HttpStatusCode, string) PutFile(Uri requestUri, String file, IWebProxy proxy, out Exception retEx)
        {
            retEx = null;

            if (requestUri == null)
            {
                return (HttpStatusCode.BadRequest, string.Empty);
            }

            HttpStatusCode statusCode = HttpStatusCode.OK;
            string receiveStream = string.Empty;

            // The whole file is read into memory before sending; a missing or unreadable file
            // throws here, outside the inner try.
            using (ByteArrayContent postContent = new ByteArrayContent(System.IO.File.ReadAllBytes(file)))
            {
                // With UsableAli set, the body is labelled form-urlencoded; otherwise the content
                // carries no Content-Type.
                if (this.UsableAli)
                {
                    postContent.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                }
                try
                {
                    Task<HttpResponseMessage> rm = GetHttpClient(requestUri, proxy).PutAsync(requestUri, postContent);

                    rm.Wait();

                    if (rm.IsFaulted)
                    {
                        throw rm.Exception;
                    }

                    statusCode = rm.Result.StatusCode;
                    receiveStream = rm.Result.Content.ReadAsStringAsync().Result;

                    logger.Trace($"The result of POST method is {rm.Result}.");
                }
                catch (Exception ex)
                {
                    Exception webException;
                    (statusCode, webException) = GetWebException(ex);
                    retEx = webException ?? ex;

                    DisposeHttpClient();
                }
            }

            return (statusCode, receiveStream);
        }

        /// <summary>
        /// Send HTTP GET method to specified server.
        /// </summary>
        /// <param name="requestUri">source uri</param>
        /// <returns>an object that shows http status code and the content receive from server.</returns>
        public (HttpStatusCode, string) GetResponse(Uri requestUri)
        {
            HttpStatusCode statusCode = HttpStatusCode.OK;
            string receiveStream = string.Empty;
            bool isSuccess = false;
            IWebProxy sendProxy = UsableProxy != null ? UsableProxy : WebRequest.DefaultWebProxy;

            try
            {
                (statusCode, receiveStream) = GetResponse(requestUri, sendProxy);

                if (statusCode == HttpStatusCode.OK)
                {
                    logger.Debug("GetResponse method succeeded.");
                    // Unlike PostJson, a first-try success also stores the proxy, so the system
                    // default becomes the remembered one.
                    UsableProxy = sendProxy;
                    isSuccess = true;
                }
                else
                {
                    logger.Debug("GetResponse method failed. (Default WebProxy)");
                    //Retry the exception by replacing the default proxy with WinHTTP proxy
                    IWebProxy winHttpDefaultProxy = WinHTTPApiWrapper.getWinHTTPDefaultProxy();
                    if (winHttpDefaultProxy != null)
                    {
                        (statusCode, receiveStream) = GetResponse(requestUri, winHttpDefaultProxy);
                    }

                    // If no WinHTTP default proxy exists, this re-tests the first attempt's
                    // status, which was already non-200.
                    if (statusCode == HttpStatusCode.OK)
                    {
                        UsableProxy = winHttpDefaultProxy;
                        isSuccess = true;
                    }
                    else
                    {
                        //Retry with every user proxy setting
                        logger.Debug("GetResponse method failed. (WinHTTPProxy)");

                        List<IWebProxy> proxies = WinHTTPApiWrapper.getUserProxySettingList(requestUri.AbsoluteUri);

                        if (proxies != null)
                        {
                            // Failures here are not collected; GetResponse never rethrows and
                            // reports only the final status, with an empty body when the request
                            // failed.
                            foreach (IWebProxy proxy in proxies)
                            {
                                (statusCode, receiveStream) = GetResponse(requestUri, proxy);
                                if (statusCode == HttpStatusCode.OK)
                                {
                                    UsableProxy = proxy;
                                    isSuccess = true;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            if (!isSuccess)
            {
                logger.Debug("GetResponse method failed. (UserProxy)");
                UsableProxy = null;
            }

            return (statusCode, receiveStream);

        }

        /// <summary>
        ///  Send HTTP GET method to specified server.
        /// </summary>
        /// <param name="requestUri">source uri</param>    
        /// <param name="proxy">specify for proxy setting</param>
        /// <returns>an object that shows http status code and the content receive from server.</returns>
        public (HttpStatusCode, string) GetResponse(Uri requestUri, IWebProxy proxy)
        {
            // Unlike the POST and PUT helpers, a null proxy is rejected with 400, so with no
            // remembered and no default proxy the first attempt fails without sending anything.
            if (requestUri == null || proxy == null)
            {
                return (HttpStatusCode.BadRequest, string.Empty);
            }

            HttpStatusCode statusCode = HttpStatusCode.OK;
            string receiveStream = string.Empty;

            try
            {
                Task<HttpResponseMessage> rm = GetHttpClient(requestUri, proxy).GetAsync(requestUri);

                rm.Wait();

                if (rm.IsFaulted)
                {
                    throw rm.Exception;
                }

                statusCode = rm.Result.StatusCode;
                receiveStream = rm.Result.Content.ReadAsStringAsync().Result;

                logger.Debug(string.Format("The result of Get method is {0}.", rm.Result));
            }
            catch (Exception ex)
            {
                // Only the status is kept; every exception in the chain is logged, from outermost
                // to innermost.
                statusCode = GetWebException(ex).Item1;

                while (ex != null)
                {
                    logger.Error(ex);
                    ex = ex.InnerException;
                }

                DisposeHttpClient();
            }

            return (statusCode, receiveStream);
        }

        private HttpClient GetHttpClient(Uri uri, IWebProxy proxy)
        {
            lock (this.m_lockHttpClient)
            {
                try
                {
                    // A client is made for one proxy; a retry through another proxy gets a new one.
                    if (m_httpClient == null || m_httpClientProxy != proxy)
                    {
                        // The old client is disposed before replacement, which also disposes its
                        // handler and the connections it holds.
                        m_httpClient?.Dispose();
                        m_httpClientProxy = proxy;
                        HttpClientHandler httpClientHandler = new HttpClientHandler()
                        {
                            UseCookies = false,
                            Proxy = proxy
                        };
                        // The timeout covers the whole request; when it elapses the pending task
                        // is cancelled and the caller treats it as a failed attempt.
                        m_httpClient = new HttpClient(httpClientHandler) { Timeout = TimeSpan.FromMilliseconds(m_Timeout) };
                        // Sends Connection: close so each request opens a new connection instead
                        // of reusing a pooled one.
                        m_httpClient.DefaultRequestHeaders.ConnectionClose = true;

                        // ServicePoint settings are kept per URI and proxy, so this applies only
                        // to this destination; the assignment is skipped when the value already
                        // matches.
                        ServicePoint servicePoint = ServicePointManager.FindServicePoint(uri, proxy);
                        if (servicePoint.ConnectionLeaseTimeout != s_connectionLeaseTimeout)
                        {
                            servicePoint.ConnectionLeaseTimeout = s_connectionLeaseTimeout;
                        }
                    }
                }
                catch
                {
                    // On any build error the method returns null; the caller's request call then
                    // throws inside its own try and counts as a failed attempt.
                    m_httpClient = null;
                }
            }
            return m_httpClient;
        }

        private void DisposeHttpClient()
        {
            // Uses the same lock as GetHttpClient; m_httpClientProxy is left as is, but the null
            // client alone forces a rebuild.
            lock (this.m_lockHttpClient)
            {
                if (this.m_httpClient != null)
                {
                    this.m_httpClient.Dispose();
                    this.m_httpClient = null;
                }
            }
        }

        #endregion Public methods
    }
}
