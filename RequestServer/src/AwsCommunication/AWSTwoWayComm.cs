/*
 * Wraps the native messaging library's C entry points behind the ITwoWayComm and ICertInfo
 * interfaces, turning each native response code into a RequestResult and logging any code that is
 * not the expected success value. Initialize or InitializeFromFile must run first. They store the
 * caller's reconnect and resubscribe callbacks and hand the native side managed wrappers for them,
 * so later native reconnect and resubscribe events come back through AWSReconnectCB and
 * AWSResubscribeCB, which translate the code and forward it. The disconnect and subscribe
 * callbacks go to the native side unchanged. Connect, the subscribe calls, Publish, Disconnect and
 * Terminate then act on the native state set up by initialization, while RequestAPI and
 * ResponseAPI only build the topic strings for notifications and job updates.
 */
using System.Runtime.InteropServices;
using NLog;

namespace RequestServer.AwsCommunication
{
    /// <summary>
    /// All native imports are static, so every instance drives the same process-wide library state;
    /// only the logger and the callback fields belong to an instance.
    /// </summary>
    public class AwsTwoWayComm : ITwoWayComm, ICertInfo
    {
        #region AWS API

        /// <summary>
        /// Cdecl with LPStr marshals each string as a null-terminated ANSI copy, and each delegate
        /// is marshalled as a function pointer the native side can call later, so managed code must
        /// keep those delegate objects referenced for as long as the library may call them.
        /// </summary>
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode InitializeAWS(
            [MarshalAs(UnmanagedType.LPStr)] string connectInfo,
            [MarshalAs(UnmanagedType.LPStr)] string certInfo,
            [MarshalAs(UnmanagedType.LPStr)] string identifiedNo,
            [MarshalAs(UnmanagedType.FunctionPtr)] DisconnectCallback disconnectCB,
            [MarshalAs(UnmanagedType.FunctionPtr)] AWSReconnectCallback reconnectCB,
            [MarshalAs(UnmanagedType.FunctionPtr)] AWSResubscribeCallback resubscribeCB,
            [MarshalAs(UnmanagedType.FunctionPtr)] SubscribeCallback subscribeCB);
        [DllImport("AWSIoTSDK.dll", EntryPoint = "InitializeFromFile", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode InitializeAWSFromFile(
            [MarshalAs(UnmanagedType.LPStr)] string filePath,
            [MarshalAs(UnmanagedType.LPStr)] string identifiedNo,
            [MarshalAs(UnmanagedType.FunctionPtr)] DisconnectCallback disconnectCB,
            [MarshalAs(UnmanagedType.FunctionPtr)] AWSReconnectCallback reconnectCB,
            [MarshalAs(UnmanagedType.FunctionPtr)] AWSResubscribeCallback resubscribeCB,
            [MarshalAs(UnmanagedType.FunctionPtr)] SubscribeCallback subscribeCB);
        /// <summary>
        /// Its success value is AWSRC_MQTT_CONNACK_CONNECTION_ACCEPTED rather than AWSRC_SUCCESS;
        /// Connect below checks for that code.
        /// </summary>
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Connect", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode ConnectAWS(
            [MarshalAs(UnmanagedType.LPStr)] string certInfo);
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Disconnect", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode DisconnectAWS();
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Publish", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode PublishAWS(
            [MarshalAs(UnmanagedType.LPStr)] string topic,
            [MarshalAs(UnmanagedType.LPStr)] string payload);
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Subscribe", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode SubscribeAWS(
            [MarshalAs(UnmanagedType.LPStr)] string topic);
        /// <summary>
        /// Takes both topics in one native call, and the wrapper treats only AWSRC_SUCCESS as
        /// success for the pair.
        /// </summary>
        [DllImport("AWSIoTSDK.dll", EntryPoint = "SubscribeShadow", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode SubscribeShadowAWS(
            [MarshalAs(UnmanagedType.LPStr)] string ptopic,
            [MarshalAs(UnmanagedType.LPStr)] string sdtopic);
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Unsubscribe", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode UnsubscribeAWS(
            [MarshalAs(UnmanagedType.LPStr)] string topic);
        [DllImport("AWSIoTSDK.dll", EntryPoint = "Terminate", CallingConvention = CallingConvention.Cdecl)]
        private static extern AwsResponseCode TerminateAWS();

        /// <summary>
        /// Private signatures for the native reconnect and resubscribe events, which carry a raw
        /// response code; AWSReconnectCB and AWSResubscribeCB turn that code into a RequestResult
        /// for the public ReconnectCallback and ResubscribeCallback.
        /// </summary>
        private delegate void AWSReconnectCallback(AwsResponseCode response);
        private delegate void AWSResubscribeCallback(AwsResponseCode response);

        /// <summary>
        /// Mirrors the native int return codes: zero is success, positive values are status codes
        /// such as connection accepted or reconnected, and negatives are errors grouped by
        /// subsystem in blocks of hundreds. The int is cast directly, so the values must match the
        /// native side exactly; a code missing here still converts, but ToString then logs only the
        /// number.
        /// </summary>
        private enum AwsResponseCode : int
        {
            AWSRC_DISCOVER_ACTION_NO_INFORMATION_PRESENT = 401,
            AWSRC_DISCOVER_ACTION_SUCCESS = 400,
            AWSRC_SHADOW_RECEIVED_DELTA = 301,
            AWSRC_SHADOW_REQUEST_ACCEPTED = 300,
            AWSRC_NETWORK_PHYSICAL_LAYER_CONNECTED = 203,
            AWSRC_NETWORK_MANUALLY_DISCONNECTED = 202,
            AWSRC_NETWORK_ATTEMPTING_RECONNECT = 201,
            AWSRC_NETWORK_RECONNECTED = 200,
            AWSRC_MQTT_NOTHING_TO_READ = 101,
            AWSRC_MQTT_CONNACK_CONNECTION_ACCEPTED = 100,
            AWSRC_SUCCESS = 0,
            AWSRC_FAILURE = -1,
            AWSRC_NULL_VALUE_ERROR = -2,
            AWSRC_FILE_OPEN_ERROR = -100,
            AWSRC_FILE_NAME_INVALID = -101,
            AWSRC_MUTEX_INIT_ERROR = -200,
            AWSRC_MUTEX_LOCK_ERROR = -201,
            AWSRC_MUTEX_UNLOCK_ERROR = -202,
            AWSRC_MUTEX_DESTROY_ERROR = -203,
            AWSRC_THREAD_EXITING = -204,
            AWSRC_NETWORK_TCP_CONNECT_ERROR = -300,
            AWSRC_NETWORK_TCP_SETUP_ERROR = -301,
            AWSRC_NETWORK_TCP_UNKNOWN_HOST = -302,
            AWSRC_NETWORK_TCP_NO_ENDPOINT_SPECIFIED = -303,
            AWSRC_NETWORK_PROXY_CONNECT_ERROR = -350,
            AWSRC_NETWORK_PROXY_AUTHORIZATION_ERROR = -357,
            AWSRC_NETWORK_PROXY_NOT_IMPLEMENTED = -360,
            AWSRC_NETWORK_SSL_INIT_ERROR = -400,
            AWSRC_NETWORK_SSL_ROOT_CRT_PARSE_ERROR = -401,
            AWSRC_NETWORK_SSL_DEVICE_CRT_PARSE_ERROR = -402,
            AWSRC_NETWORK_SSL_KEY_PARSE_ERROR = -403,
            AWSRC_NETWORK_SSL_TLS_HANDSHAKE_ERROR = -404,
            AWSRC_NETWORK_SSL_CONNECT_ERROR = -405,
            AWSRC_NETWORK_SSL_CONNECT_TIMEOUT_ERROR = -406,
            AWSRC_NETWORK_SSL_CONNECTION_CLOSED_ERROR = -407,
            AWSRC_NETWORK_SSL_WRITE_ERROR = -408,
            AWSRC_NETWORK_SSL_WRITE_TIMEOUT_ERROR = -409,
            AWSRC_NETWORK_SSL_READ_ERROR = -410,
            AWSRC_NETWORK_SSL_READ_TIMEOUT_ERROR = -411,
            AWSRC_NETWORK_SSL_NOTHING_TO_READ = -412,
            AWSRC_NETWORK_SSL_UNKNOWN_ERROR = -413,
            AWSRC_NETWORK_SSL_SERVER_VERIFICATION_ERROR = -414,
            AWSRC_NETWORK_DISCONNECTED_ERROR = -500,
            AWSRC_NETWORK_RECONNECT_TIMED_OUT_ERROR = -501,
            AWSRC_NETWORK_ALREADY_CONNECTED_ERROR = -502,
            AWSRC_NETWORK_PHYSICAL_LAYER_DISCONNECTED = -503,
            AWSRC_NETWORK_NOTHING_TO_WRITE_ERROR = -504,
            AWSRC_ACTION_NOT_REGISTERED_ERROR = -601,
            AWSRC_ACTION_QUEUE_FULL = -602,
            AWSRC_ACTION_CREATE_FAILED = -603,
            AWSRC_MQTT_CONNECTION_ERROR = -701,
            AWSRC_MQTT_CONNECT_TIMEOUT_ERROR = -702,
            AWSRC_MQTT_REQUEST_TIMEOUT_ERROR = -703,
            AWSRC_MQTT_UNEXPECTED_CLIENT_STATE_ERROR = -704,
            AWSRC_MQTT_CLIENT_NOT_IDLE_ERROR = -705,
            AWSRC_MQTT_RX_MESSAGE_PACKET_TYPE_INVALID_ERROR = -706,
            AWSRC_MQTT_MAX_SUBSCRIPTIONS_REACHED_ERROR = -707,
            AWSRC_MQTT_DECODE_REMAINING_LENGTH_ERROR = -708,
            AWSRC_MQTT_CONNACK_UNKNOWN_ERROR = -709,
            AWSRC_MQTT_CONNACK_UNACCEPTABLE_PROTOCOL_VERSION_ERROR = -710,
            AWSRC_MQTT_CONNACK_IDENTIFIER_REJECTED_ERROR = -711,
            AWSRC_MQTT_CONNACK_SERVER_UNAVAILABLE_ERROR = -712,
            AWSRC_MQTT_CONNACK_BAD_USERDATA_ERROR = -713,
            AWSRC_MQTT_CONNACK_NOT_AUTHORIZED_ERROR = -714,
            AWSRC_MQTT_NO_SUBSCRIPTION_FOUND = -715,
            AWSRC_MQTT_SUBSCRIPTION_NOT_ACTIVE = -716,
            AWSRC_MQTT_UNEXPECTED_PACKET_FORMAT_ERROR = -717,
            AWSRC_MQTT_TOO_MANY_SUBSCRIPTIONS_IN_REQUEST = -718,
            AWSRC_MQTT_INVALID_DATA_ERROR = -719,
            AWSRC_MQTT_SUBSCRIBE_PARTIALLY_FAILED = -720,
            AWSRC_MQTT_SUBSCRIBE_FAILED = -721,
            AWSRC_JSON_PARSE_KEY_NOT_FOUND_ERROR = -800,
            AWSRC_JSON_PARSE_KEY_UNEXPECTED_TYPE_ERROR = -801,
            AWSRC_JSON_PARSING_ERROR = -802,
            AWSRC_JSON_MERGE_FAILED = -803,
            AWSRC_JSON_DIFF_FAILED = -804,
            AWSRC_SHADOW_WAIT_FOR_PUBLISH = -900,
            AWSRC_SHADOW_JSON_BUFFER_TRUNCATED = -901,
            AWSRC_SHADOW_JSON_ERROR = -902,
            AWSRC_SHADOW_JSON_EMPTY_ERROR = -903,
            AWSRC_SHADOW_REQUEST_MAP_EMPTY = -904,
            AWSRC_SHADOW_MQTT_DISCONNECTED_ERROR = -905,
            AWSRC_SHADOW_UNEXPECTED_RESPONSE_TYPE = -906,
            AWSRC_SHADOW_UNEXPECTED_RESPONSE_TOPIC = -907,
            AWSRC_SHADOW_REQUEST_REJECTED = -908,
            AWSRC_SHADOW_MQTT_CLIENT_NOT_SET_ERROR = -909,
            AWSRC_SHADOW_NOTHING_TO_UPDATE = -910,
            AWSRC_SHADOW_UNEXPECTED_RESPONSE_PAYLOAD = -911,
            AWSRC_SHADOW_RECEIVED_OLD_VERSION_UPDATE = -912,
            AWSRC_WEBSOCKET_SIGN_URL_NO_MEM = -1000,
            AWSRC_WEBSOCKET_GEN_CLIENT_KEY_ERROR = -1001,
            AWSRC_WEBSOCKET_HANDSHAKE_ERROR = -1002,
            AWSRC_WEBSOCKET_HANDSHAKE_WRITE = -1003,
            AWSRC_WEBSOCKET_HANDSHAKE_READ = -1004,
            AWSRC_WEBSOCKET_HANDSHAKE_VERIFY_ERROR = -1005,
            AWSRC_WEBSOCKET_WSLAY_CONTEXT_INIT_ERROR = -1006,
            AWSRC_WEBSOCKET_FRAME_RECEIVE_ERROR = -1007,
            AWSRC_WEBSOCKET_FRAME_TRANSMIT_ERROR = -1008,
            AWSRC_WEBSOCKET_PROTOCOL_VIOLATION = -1009,
            AWSRC_WEBSOCKET_MAX_LIFETIME_REACHED = -1010,
            AWSRC_WEBSOCKET_DISCONNECT_ERROR = -1011,
            AWSRC_WEBSOCKET_GET_UTC_TIME_FAILED = -1012,
            AWSRC_DISCOVER_ACTION_REQUEST_FAILED_ERROR = -1100,
            AWSRC_DISCOVER_ACTION_REQUEST_TIMED_OUT_ERROR = -1101,
            AWSRC_DISCOVER_ACTION_UNAUTHORIZED = -1102,
            AWSRC_DISCOVER_ACTION_SERVER_ERROR = -1103,
            AWSRC_DISCOVER_ACTION_REQUEST_OVERLOAD = -1104,
            AWSRC_DISCOVER_RESPONSE_UNEXPECTED_JSON_STRUCTURE_ERROR = -1200,
            AWSRC_JOBS_INVALID_TOPIC_ERROR = -1300,
        }
        #endregion

        /// <summary>
        /// Assigned on the first Initialize or InitializeFromFile call and reused by every later
        /// call on this instance.
        /// </summary>
        private NLog.Logger logger;

        /// <summary>
        /// Format strings filled by RequestAPI and ResponseAPI, where {0} is the identifier number
        /// and {1} is the job id.
        /// </summary>
        private const string REQUEST = "mivolix/things/{0}/jobs/notify";
        private const string RESPONSE = "mivolix/things/{0}/jobs/{1}/update";
        /// <summary>
        /// The caller's callbacks, replaced on every initialization; the wrappers call them, so
        /// they must be set before the native side can report a reconnect or resubscribe.
        /// </summary>
        private ReconnectCallback reConnectCBPointer;
        private ResubscribeCallback reSubscribeCBPointer;
        /// <summary>
        /// Managed delegates given to native code as function pointers; holding them in fields
        /// keeps them from being garbage collected while the library still holds the pointers.
        /// </summary>
        private AWSReconnectCallback awsReconnectCB;
        private AWSResubscribeCallback awsResubscribeCB;

        /// <summary>
        /// Fixed values exposed through ICertInfo: a file name, the display name of the expected
        /// root certificate, and the URL used to check that root over HTTPS.
        /// </summary>
        public string CRYPTO_FILE_NAME
        {
            get { return "TWCInfo.dat"; }
        }

        public string ROOT
        {
            get { return "Amazon Root CA 1"; }
        }

        public string ROOT_URL
        {
            get { return "https://good.sca1a.amazontrust.com/"; }
        }

        /// <summary>
        /// Stores the caller's callbacks, makes sure the wrapper delegates exist, then calls the
        /// native Initialize; any result other than AWSRC_SUCCESS is logged by name and reported as
        /// FAILURE_INITIALIZE.
        /// </summary>
        public RequestResult Initialize(string connectInfo, string certInfo, string identifiedNo, DisconnectCallback disconnectCB, ReconnectCallback reconnectCB, ResubscribeCallback resubscribeCB, SubscribeCallback subscribeCB)
        {
            if (logger == null)
            {
                logger = NLog.LogManager.GetCurrentClassLogger();
            }
            RequestResult ret = RequestResult.SUCCESS;
            reConnectCBPointer = reconnectCB;
            reSubscribeCBPointer = resubscribeCB;

            // The wrappers are created only once, so a delegate the native side may already point
            // to is never swapped for a new object on a second initialization.
            if (awsReconnectCB == null)
            {
                awsReconnectCB = new AWSReconnectCallback(AWSReconnectCB);
            }
            if (awsResubscribeCB == null)
            {
                awsResubscribeCB = new AWSResubscribeCallback(AWSResubscribeCB);
            }

            // disconnectCB and subscribeCB go to native code with no wrapper and no field holding
            // them, so the caller must keep those delegates alive itself.
            AwsResponseCode response = InitializeAWS(connectInfo, certInfo, identifiedNo, disconnectCB, awsReconnectCB, awsResubscribeCB, subscribeCB);
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());
                ret = RequestResult.FAILURE_INITIALIZE;
            }

            return ret;
        }

        /// <summary>
        /// Works the same way as Initialize, except that the native side reads its connection and
        /// certificate settings from filePath instead of the two strings.
        /// </summary>
        public RequestResult InitializeFromFile(string filePath, string identifiedNo, DisconnectCallback disconnectCB, ReconnectCallback reconnectCB, ResubscribeCallback resubscribeCB, SubscribeCallback subscribeCB)
        {
            if (logger == null)
            {
                logger = NLog.LogManager.GetCurrentClassLogger();
            }
            RequestResult ret = RequestResult.SUCCESS;

            reConnectCBPointer = reconnectCB;
            reSubscribeCBPointer = resubscribeCB;
            if (awsReconnectCB == null)
            {
                awsReconnectCB = new AWSReconnectCallback(AWSReconnectCB);
            }
            if (awsResubscribeCB == null)
            {
                awsResubscribeCB = new AWSResubscribeCallback(AWSResubscribeCB);
            }

            AwsResponseCode response = InitializeAWSFromFile(filePath, identifiedNo, disconnectCB, awsReconnectCB, awsResubscribeCB, subscribeCB);
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());
                ret = RequestResult.FAILURE_INITIALIZE;
            }

            return ret;
        }

        /// <summary>
        /// Only AWSRC_MQTT_CONNACK_CONNECTION_ACCEPTED (100) counts as success. Every other code,
        /// AWSRC_SUCCESS (0) included, is logged and sorted into a failure kind.
        /// </summary>
        public RequestResult Connect(string certInfo)
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = ConnectAWS(certInfo);
            if (response != AwsResponseCode.AWSRC_MQTT_CONNACK_CONNECTION_ACCEPTED)
            {
                logger.Error(response.ToString());
                // Groups native errors into failure kinds. For example, -300 (TCP connect) or -303
                // (no endpoint) gives FAILURE_CONNECT_TCP, -405 or -406 gives FAILURE_CONNECT_SSL,
                // and -401 to -403 gives FAILURE_CERT_PARSE. Any unlisted code, such as -404 for a
                // TLS handshake or -357 for proxy authorization, falls to FAILURE_CONNECT_OTHER.
                if (response == AwsResponseCode.AWSRC_NETWORK_PROXY_CONNECT_ERROR)
                {
                    ret = RequestResult.FAILURE_CONNECT_PROXY;
                }
                else if (response == AwsResponseCode.AWSRC_NETWORK_TCP_CONNECT_ERROR || response == AwsResponseCode.AWSRC_NETWORK_TCP_NO_ENDPOINT_SPECIFIED)
                {
                    ret = RequestResult.FAILURE_CONNECT_TCP;
                }
                else if (response == AwsResponseCode.AWSRC_NETWORK_SSL_CONNECT_ERROR || response == AwsResponseCode.AWSRC_NETWORK_SSL_CONNECT_TIMEOUT_ERROR)
                {
                    ret = RequestResult.FAILURE_CONNECT_SSL;
                }
                else if (response == AwsResponseCode.AWSRC_NETWORK_SSL_ROOT_CRT_PARSE_ERROR || response == AwsResponseCode.AWSRC_NETWORK_SSL_DEVICE_CRT_PARSE_ERROR || response == AwsResponseCode.AWSRC_NETWORK_SSL_KEY_PARSE_ERROR)
                {
                    ret = RequestResult.FAILURE_CERT_PARSE;
                }
                else
                {
                    ret = RequestResult.FAILURE_CONNECT_OTHER;
                }
            }

            return ret;
        }

        /// <summary>
        /// Any native failure becomes FAILURE_CONNECT_OTHER; the specific code appears only in the
        /// log.
        /// </summary>
        public RequestResult Disconnect()
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = DisconnectAWS();
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());
                ret = RequestResult.FAILURE_CONNECT_OTHER;
            }

            return ret;
        }

        /// <summary>
        /// Makes no distinction between errors: anything other than AWSRC_SUCCESS is logged and
        /// returned as FAILURE_CONNECT_OTHER.
        /// </summary>
        public RequestResult Publish(string topic, string payload)
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = PublishAWS(topic, payload);
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());
                ret = RequestResult.FAILURE_CONNECT_OTHER;
            }

            return ret;
        }

        /// <summary>
        /// Only AWSRC_MQTT_REQUEST_TIMEOUT_ERROR (-703) is reported separately, as
        /// FAILURE_CONNECT_TIMEOUT, so callers can tell a timed-out request from other failures;
        /// SubscribeShadow and Unsubscribe use the same mapping.
        /// </summary>
        public RequestResult Subscribe(string topic)
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = SubscribeAWS(topic);
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());

                if (response == AwsResponseCode.AWSRC_MQTT_REQUEST_TIMEOUT_ERROR) {
                    ret = RequestResult.FAILURE_CONNECT_TIMEOUT;
                }
                else {
                    ret = RequestResult.FAILURE_CONNECT_OTHER;
                }
            }

            return ret;
        }

        public RequestResult SubscribeShadow(string ptopic, string sdtopic)
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = SubscribeShadowAWS(ptopic, sdtopic);
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());

                if (response == AwsResponseCode.AWSRC_MQTT_REQUEST_TIMEOUT_ERROR)
                {
                    ret = RequestResult.FAILURE_CONNECT_TIMEOUT;
                }
                else
                {
                    ret = RequestResult.FAILURE_CONNECT_OTHER;
                }
            }

            return ret;
        }

        public RequestResult Unsubscribe(string topic)
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = UnsubscribeAWS(topic);
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());

                if (response == AwsResponseCode.AWSRC_MQTT_REQUEST_TIMEOUT_ERROR)
                {
                    ret = RequestResult.FAILURE_CONNECT_TIMEOUT;
                }
                else
                {
                    ret = RequestResult.FAILURE_CONNECT_OTHER;
                }
            }

            return ret;
        }

        /// <summary>
        /// Uses the same mapping as Publish: anything other than AWSRC_SUCCESS is logged and
        /// becomes FAILURE_CONNECT_OTHER.
        /// </summary>
        public RequestResult Terminate()
        {
            RequestResult ret = RequestResult.SUCCESS;

            AwsResponseCode response = TerminateAWS();
            if (response != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(response.ToString());
                ret = RequestResult.FAILURE_CONNECT_OTHER;
            }

            return ret;
        }

        /// <summary>
        /// Called from native code with the result of a reconnect. Both AWSRC_SUCCESS and the
        /// connection-accepted code count as success, unlike Connect, which accepts only the
        /// latter; every other code is logged and forwarded as FAILURE_CONNECT_OTHER.
        /// </summary>
        private void AWSReconnectCB(AwsResponseCode awsResponse)
        {
            RequestResult ret = RequestResult.SUCCESS;

            switch (awsResponse)
            {
                case AwsResponseCode.AWSRC_SUCCESS:
                case AwsResponseCode.AWSRC_MQTT_CONNACK_CONNECTION_ACCEPTED:
                    break;
                default:
                    logger.Error(awsResponse.ToString());
                    ret = RequestResult.FAILURE_CONNECT_OTHER;
                    break;
            }
            // The caller's callback saved at initialization runs on success and failure alike, so
            // it always learns the outcome.
            reConnectCBPointer(ret);
        }

        /// <summary>
        /// Forwards the native resubscribe result to the caller; only AWSRC_SUCCESS maps to
        /// SUCCESS.
        /// </summary>
        private void AWSResubscribeCB(AwsResponseCode awsResponse)
        {
            RequestResult ret = RequestResult.SUCCESS;

            if (awsResponse != AwsResponseCode.AWSRC_SUCCESS)
            {
                logger.Error(awsResponse.ToString());
                ret = RequestResult.FAILURE_CONNECT_OTHER;
            }

            reSubscribeCBPointer(ret);
        }

        /// <summary>
        /// Builds the notification topic for one identifier; for example, "A1" gives
        /// "mivolix/things/A1/jobs/notify".
        /// </summary>
        public string RequestAPI(string identifiedNo)
        {
            return string.Format(REQUEST, identifiedNo);
        }

        /// <summary>
        /// For example, "A1" and job "J7" give "mivolix/things/A1/jobs/J7/update"; nothing is
        /// escaped, so a '/' inside either argument adds extra topic levels.
        /// </summary>
        public string ResponseAPI(string identifiedNo, string jobID)
        {
            return string.Format(RESPONSE, identifiedNo, jobID);
        }
    }
}
