/*
 * Declares two result enums for MQTT actions, one for why an action failed and one for how a
 * request was answered, each with fixed numeric values.
 */

namespace RequestServer.AwsCommunication
{
    public enum ActionErrorReason
    {
        NONE = 0,
        TIMEOUT = 1,
        BUSY = 2,
        DISCONNECTED = 3,
        OTHER = 99
    };
    public enum ActionResponse
    {
        ACCEPTED = 0,
        BUSY = 1,
        UNSUPPORTED = 2,
        NOSUCHDEVICE = 3,
        DISCONNECTED = 4,
        DUPLICATE = 5,
        SUCCESS = 6,
        FAILURE = 7
    };
}
