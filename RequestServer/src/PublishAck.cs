using RequestServer.AwsCommunication;
using System;
using Newtonsoft.Json;

namespace RequestServer
{
    /// <summary>
    /// 処理確認を知らせるJson
    /// </summary>
    [Serializable]
    public class PublishAck
    {
        /// <summary>
        /// シリアル番号
        /// </summary>
        [JsonProperty("SerialNo")]
        public string SerialNo { get; set; }

        /// <summary>
        /// レスポンス種類
        /// </summary>
        [JsonProperty("Status")]
        public string Status { get; set; }


        /// <summary>
        /// JobID
        /// </summary>
        [JsonProperty("JobId")]
        public string JobId { get; set; }
    }

    /// <summary>
    /// レスポンスを送る
    /// </summary>
    [Serializable]
    public class PublishResponse
    {
        /// <summary>
        /// シリアル番号
        /// </summary>
        [JsonProperty("SerialNo")]
        public string SerialNo { get; set; }

        /// <summary>
        /// レスポンス種類
        /// </summary>
        [JsonProperty("Status")]
        public string Status { get; set; }

        /// <summary>
        /// 返却用情報
        /// </summary>
        [JsonProperty("Params")]
        public PublishResponseParam Params { get; set; }

        /// <summary>
        /// JobID
        /// </summary>
        [JsonProperty("JobId")]
        public string JobId { get; set; }
    }

    /// <summary>
    /// Publishで返す情報
    /// </summary>
    [Serializable]
    public class PublishResponseParam
    {
        /// <summary>
        /// NVRAMのファイルパス、NVRAM取得時は必須
        /// </summary>
        [JsonProperty("FilePath")]
        public string FilePath { get; set; }
    }
}
