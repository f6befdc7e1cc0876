/*
 * Wraps a native MQTT library behind ITwoWayComm: each public method forwards to one exported
 * function and turns the returned AliStateCode into a RequestResult, logging the code whenever it
 * is not a success. Initialize or InitializeFromFile runs first, since they create the logger the
 * other methods write to and hand the callbacks to the native side. Connect then starts a
 * dispatcher timer that calls the native yield every five seconds, and Disconnect stops it. Two
 * helpers build job notify and update topic strings from a device identifier.
 */
using System;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace RequestServer.AwsCommunication
{
    /// <summary>
    /// The imported functions are static and take no handle, so nothing here ties a native call to
    /// a particular instance; per-instance state is only the logger, the wrapped callbacks and the
    /// yield timer.
    /// </summary>
    public class AliCloudTwoWayComm : ITwoWayComm, ICertInfo
    {
        private Logger logger;
        /// <summary>
        /// Native-facing callback shapes that receive the library's status code; Initialize adapts
        /// the caller's ReconnectCallback and ResubscribeCallback to them.
        /// </summary>
        public delegate void AliReconnectCallback(AliStateCode response);
        public delegate void AliResubscribeCallback(AliStateCode response);
        /// <summary>
        /// Created on the first successful Connect and reused after that; it stays null until then,
        /// which Disconnect checks.
        /// </summary>
        private DispatcherTimer m_yieldTimer;

        /// <summary>
        /// The wrappers are kept in fields so they stay reachable after Initialize returns, because
        /// a delegate marshaled as a function pointer must not be collected while native code may
        /// still call it.
        /// </summary>
        private AliReconnectCallback aliReconnectCB = null;
        private AliResubscribeCallback aliResubscribeCB = null;


        /// <summary>
        /// Every import uses stdcall and the DllImport default of ANSI string marshaling, and
        /// returns an AliStateCode that the wrappers test with AliStateCodeUtil.IsSucceed.
        /// </summary>
        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode InitializeAli(string connectInfo, string certInfo, string identifiedNo, [MarshalAs(UnmanagedType.FunctionPtr)] DisconnectCallback disconnectCB, [MarshalAs(UnmanagedType.FunctionPtr)] AliReconnectCallback reconnectCB, [MarshalAs(UnmanagedType.FunctionPtr)] AliResubscribeCallback resubscribeCB, [MarshalAs(UnmanagedType.FunctionPtr)] SubscribeCallback subscribeCB);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode InitializeAliFromFile(string filePath, string identifiedNo, [MarshalAs(UnmanagedType.FunctionPtr)] DisconnectCallback disconnectCB, [MarshalAs(UnmanagedType.FunctionPtr)] AliReconnectCallback reconnectCB, [MarshalAs(UnmanagedType.FunctionPtr)] AliResubscribeCallback resubscribeCB, [MarshalAs(UnmanagedType.FunctionPtr)] SubscribeCallback subscribeCB);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode ConnectAli(string certInfo);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode DisconnectAli();

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode PublishAli(string topic, string payload);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode SubscribeAli(string topic);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode SubscribeShadowAli(string ptopic, string sdtopic);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode UnsubscribeAli(string topic);

        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode TerminateAli();

        /// <summary>
        /// Called only from Yield, with the millisecond value chosen by the timer tick.
        /// </summary>
        [DllImport("AliMqttLib.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern AliStateCode YieldAli(int millisec);

        /// <summary>
        /// Fixed values supplied for ICertInfo; nothing in this class reads them.
        /// </summary>
        public string CRYPTO_FILE_NAME
        {
            get
            {
                return "TWCInfo.dat";
            }
        }

        public string ROOT
        {
            get
            {
                return "GlobalSign Root CA";
            }
        }

        public string ROOT_URL
        {
            get
            {
                return "https://valid.r3.roots.globalsign.com";
            }
        }


        /// <summary>
        /// Builds fresh wrappers on every call and replaces any from an earlier call, so a later
        /// Initialize with a null reconnectCB clears the previous one. Returns SUCCESS unless the
        /// native call reports a non-success code, which is logged and mapped.
        /// </summary>
        public RequestResult Initialize(string connectInfo, string certInfo, string identifiedNo, DisconnectCallback disconnectCB, ReconnectCallback reconnectCB, ResubscribeCallback resubscribeCB, SubscribeCallback subscribeCB)
        {
            if (logger == null)
            {
                logger = LogManager.GetCurrentClassLogger();
            }

            RequestResult requestResult = RequestResult.SUCCESS;

            if (reconnectCB != null)
            {
                // The conversion runs when the library fires the callback, so the caller only ever
                // sees RequestResult values, never raw state codes.
                aliReconnectCB = (AliStateCode aliStateCode) =>
                {
                    reconnectCB.Invoke(AliStateCodeUtil.ToRequestResult(aliStateCode));
                };
            }
            else
            {
                aliReconnectCB = null;
            }

            if (resubscribeCB != null)
            {
                aliResubscribeCB = (AliStateCode aliStateCode) =>
                {
                    resubscribeCB.Invoke(AliStateCodeUtil.ToRequestResult(aliStateCode));
                };
            }
            else
            {
                aliResubscribeCB = null;
            }

            // disconnectCB and subscribeCB are passed through unchanged because their types
            // already match the import's parameters; only reconnect and resubscribe need adapting.
            var resultCode = InitializeAli(connectInfo, certInfo, identifiedNo, disconnectCB, aliReconnectCB, aliResubscribeCB, subscribeCB);
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        /// <summary>
        /// Same flow as Initialize, but passes filePath to the native side in place of the
        /// connectInfo and certInfo strings.
        /// </summary>
        public RequestResult InitializeFromFile(string filePath, string identifiedNo, DisconnectCallback disconnectCB, ReconnectCallback reconnectCB, ResubscribeCallback resubscribeCB, SubscribeCallback subscribeCB)
        {
            if (logger == null)
            {
                logger = LogManager.GetCurrentClassLogger();
            }

            RequestResult requestResult = RequestResult.SUCCESS;

            if (reconnectCB != null)
            {
                aliReconnectCB = (AliStateCode aliStateCode) =>
                {
                    reconnectCB.Invoke(AliStateCodeUtil.ToRequestResult(aliStateCode));
                };
            }
            else
            {
                aliReconnectCB = null;
            }

            if (resubscribeCB != null)
            {
                aliResubscribeCB = (AliStateCode aliStateCode) =>
                {
                    resubscribeCB.Invoke(AliStateCodeUtil.ToRequestResult(aliStateCode));
                };
            }
            else
            {
                aliResubscribeCB = null;
            }

            var resultCode = InitializeAliFromFile(filePath, identifiedNo, disconnectCB, aliReconnectCB, aliResubscribeCB, subscribeCB);
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }
        /// <summary>
        /// The timer starts only after a successful native connect. A DispatcherTimer ticks on the
        /// dispatcher of the thread that creates it, so the first Connect must run on a thread with
        /// a running dispatcher, such as the WPF UI thread.
        /// </summary>
        public RequestResult Connect(string certInfo)
        {
            RequestResult requestResult = RequestResult.SUCCESS;
            var resultCode = ConnectAli(certInfo);
            if (AliStateCodeUtil.IsSucceed(resultCode))
            {
                // Creating the timer once means the Tick handler is attached once, so repeated
                // Connect calls do not stack extra yield calls per tick.
                if (m_yieldTimer == null)
                {
                    m_yieldTimer = new DispatcherTimer();
                    // The 5000 ms passed to Yield matches the five-second interval. The lambda
                    // discards Yield's result, which is why Yield logs failures itself.
                    m_yieldTimer.Tick += (sender, e) => { this.Yield(5000); };
                    m_yieldTimer.Interval = new TimeSpan(0, 0, 5);
                }
                m_yieldTimer.Start();
            }
            else
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        /// <summary>
        /// If the native disconnect reports failure the timer is left running, so yield calls keep
        /// coming every five seconds.
        /// </summary>
        public RequestResult Disconnect()
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            var resultCode = DisconnectAli();
            if (AliStateCodeUtil.IsSucceed(resultCode))
            {
                if (m_yieldTimer != null)
                {
                    m_yieldTimer.Stop();
                }
            }
            else
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        /// <summary>
        /// Publish, Subscribe, SubscribeShadow, Unsubscribe and Terminate share one pattern:
        /// default to SUCCESS, and only a non-success code is logged and converted.
        /// </summary>
        public RequestResult Publish(string topic, string payload)
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            var resultCode = PublishAli(topic, payload);
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        public RequestResult Subscribe(string topic)
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            var resultCode = SubscribeAli(topic);
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        public RequestResult SubscribeShadow(string ptopic, string sdtopic)
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            // Both topics go to one native call, so a single state code covers the pair.
            var resultCode = SubscribeShadowAli(ptopic, sdtopic);
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        public RequestResult Unsubscribe(string topic)
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            var resultCode = UnsubscribeAli(topic);
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        /// <summary>
        /// Leaves the yield timer as it is; only Disconnect stops it.
        /// </summary>
        public RequestResult Terminate()
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            var resultCode = TerminateAli();
            if (!AliStateCodeUtil.IsSucceed(resultCode))
            {
                logger.Error(resultCode.ToString());

                requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
            }

            return requestResult;
        }

        /// <summary>
        /// string.Format replaces only {0} and copies the rest literally, %s included; for
        /// identifiedNo "D1" RequestAPI returns "/%s/D1/jobs/notify".
        /// </summary>
        private const string REQUEST = "/%s/{0}/jobs/notify";

        public string RequestAPI(string identifiedNo)
        {
            return string.Format(REQUEST, identifiedNo);
        }

        private const string RESPONSE = "/%s/{0}/jobs/update";

        public string ResponseAPI(string identifiedNo, string jobID)
        {
            // Formats RESPONSE with identifiedNo only; for "D1" the result is
            // "/%s/D1/jobs/update".
            return string.Format(RESPONSE, identifiedNo);
        }

        /// <summary>
        /// Runs on every timer tick. Any exception, for example from loading or calling the native
        /// export, is caught and mapped to FAILURE_CONNECT_OTHER so it does not escape into the
        /// dispatcher from the Tick handler.
        /// </summary>
        private RequestResult Yield(int millisec)
        {
            RequestResult requestResult = RequestResult.SUCCESS;

            try
            {
                var resultCode = YieldAli(millisec);
                if (!AliStateCodeUtil.IsSucceed(resultCode))
                {
                    logger.Error(resultCode.ToString());

                    requestResult = AliStateCodeUtil.ToRequestResult(resultCode);
                }
            }
            catch (Exception e)
            {
                requestResult = RequestResult.FAILURE_CONNECT_OTHER;
                logger.Error(e.Message);
            }

            return requestResult;
        }
    }
}
