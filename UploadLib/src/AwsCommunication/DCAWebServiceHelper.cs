/*
 * Keeps one process-wide IDCAWebService instance and creates it on first access to WebService from
 * the current WebRequest.DefaultWebProxy. Update can be called again with a new proxy. It installs
 * that proxy as the default and replaces the instance with a fresh DCAWebServiceProxy that has a
 * 60-second timeout. Errors during an update are logged, not thrown, so a failed creation leaves
 * the previous instance in place.
 */
using System;
using System.Net;

namespace UploadLib.AwsCommunication
{
    /// <summary>
    /// The helper object to access DCAWebService.
    /// </summary>
    public static class DCAWebServiceHelper
    {
        #region Instance variables
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Serialises only the assignment in CreateWebServiceProxy; the WebService getter reads the
        /// field without taking this lock.
        /// </summary>
        private static readonly object s_Lock = new object();
        #endregion Instance variables

        #region Properties
        private static IDCAWebService s_WebService;

        /// <summary>
        /// Accessor of DCAWebService object.
        /// </summary>
        public static IDCAWebService WebService
        {
            get
            {
                // Lazy creation: when the default proxy is null, nothing is created and the getter
                // returns null, so callers must handle a null service.
                if (Argument.IsNull(s_WebService))
                {
                    IWebProxy proxy = WebRequest.DefaultWebProxy;
                    if (Argument.IsNotNull(proxy))
                    {
                        // Passing the current default proxy back in re-registers the same value
                        // and then builds the instance.
                        Update(proxy);
                    }
                }
                return s_WebService;
            }
        }

        private static IWebProxy s_InitialWebProxy = null;
        /// <summary>
        /// Default Proxy.
        /// </summary>
        public static IWebProxy InitialWebProxy
        {
            get { return s_InitialWebProxy; }
            set { s_InitialWebProxy = value; }
        }
        #endregion Properties

        #region Public methods
        /// <summary>
        /// Create WebService instance (DCAWebServiceProxy).
        /// </summary>
        /// <param name="proxy">new proxy</param>
        public static void Update(IWebProxy proxy)
        {
            try
            {
                RegisterProxy(proxy);
                CreateWebServiceProxy();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        #endregion Public methods

        #region Private methods
        private static void CreateWebServiceProxy()
        {
            logger.Debug("Creating web service instance...");

            lock (s_Lock)
            {
                // 60 * 1000 is the request timeout in milliseconds, so 60 seconds; any earlier
                // instance in the field is replaced.
                s_WebService = new DCAWebServiceProxy(60 * 1000);
            }

            logger.Debug("Web service instance created.");
        }

        private static void RegisterProxy(IWebProxy proxy)
        {
            logger.Debug("Registering proxy...");

            // A null proxy leaves the current default untouched, but Update still goes on to
            // create a new service instance.
            if (Argument.IsNotNull(proxy))
            {
                WebRequest.DefaultWebProxy = proxy;
            }

            logger.Debug("Proxy registered.");
        }
        #endregion Private methods
    }
}
