/*
 * Outcome codes for the messaging calls. SUCCESS is 0, and failures count up from 1
 * (FAILURE_INITIALIZE) to 11 (FAILURE_CONNECT_HTTP).
 */
namespace RequestServer.AwsCommunication
{
    public enum RequestResult
    {
        SUCCESS = 0,

        FAILURE_INITIALIZE,
        FAILURE_CONNECT_PROXY,
        FAILURE_CONNECT_TCP,
        FAILURE_CONNECT_SSL,
        FAILURE_CONNECT_TIMEOUT,
        FAILURE_CONNECT_OTHER,
        FAILURE_CERT_PARSE,
        FAILURE_GETCERT_INCORRECTPW,
        FAILURE_GETCERT_OTHER,
        FAILURE_CONNECT_MQTT,
        FAILURE_CONNECT_HTTP,
    }
}
