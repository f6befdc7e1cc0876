/*
 * Declares the contract for a two-way messaging link: status flags, the callbacks for disconnect,
 * reconnect, resubscribe and incoming messages, and the ITwoWayComm operations. Initialize or
 * InitializeFromFile takes all four delegates. Connect, publish, subscribe and terminate each
 * report through RequestResult, and the reconnect and resubscribe callbacks also receive one.
 */
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace RequestServer.AwsCommunication
{
    /// <summary>
    /// Each value is a distinct bit, so states can be OR-ed: Connected | Subscribed is 0b0110,
    /// which is 6. Without a Flags attribute, ToString on such a combination prints the number.
    /// </summary>
    public enum CommStatus
    { 
        Connecting  = 0b_0001,
        Connected   = 0b_0010,
        Subscribed  = 0b_0100
    }

    public delegate void DisconnectCallback();
    public delegate void ReconnectCallback(RequestResult response);
    public delegate void ResubscribeCallback(RequestResult response);
    public delegate void SubscribeCallback(string topic, string payload);

    public interface IMqttCallback
    {
        void DisconnectCallback();
        void ReconnectCallback(RequestResult response);
        Task ResubscribeCallbackAsync(RequestResult response);
        void SubscribeCallbackAsync(string topic, string requestJson);
    }

    internal interface ICertInfo
    {
        string CRYPTO_FILE_NAME { get; }
        string ROOT { get; }
        string ROOT_URL { get; }
    }

    internal interface ITwoWayComm : ICertInfo
    {
        RequestResult Initialize(
            string      connectInfo,
            string      certInfo,
            string      identifiedNo,
            DisconnectCallback   disconnectCB,
            ReconnectCallback    reconnectCB,
            ResubscribeCallback  resubscribeCB,
            SubscribeCallback    subscribeCB);

        RequestResult InitializeFromFile(
            string      filePath,
            string      identifiedNo,
            DisconnectCallback   disconnectCB,
            ReconnectCallback    reconnectCB,
            ResubscribeCallback  resubscribeCB,
            SubscribeCallback    subscribeCB);

        RequestResult Connect(string certInfo);
        RequestResult Disconnect();

        RequestResult Publish(string topic, string payload);
        RequestResult Subscribe(string topic);
        RequestResult SubscribeShadow(string ptopic, string sdtopic);
        RequestResult Unsubscribe(string topic);

        RequestResult Terminate();

        string RequestAPI(string identifiedNo);
        string ResponseAPI(string identifiedNo, string jobID);
    }
}
