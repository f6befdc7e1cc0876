using System;
using Newtonsoft.Json;

namespace RequestServer
{
    /// <summary>
    /// Publish用のリクエストデータ
    /// </summary>
    [Serializable]
    public class PublishRequest
    {
        /// <summary>
        /// シリアル番号
        /// </summary>
        [JsonProperty("SerialNo")]
        public string SerialNo { get; set; }

        /// <summary>
        /// サービス(Webと共通とのこと。プログラム的には特に使用はしていない)
        /// </summary>
        [JsonProperty("Service")]
        public string Service { get; set; }

        /// <summary>
        /// TWC Request Type
        /// </summary>
        [JsonProperty("Type")]
        public long Type { get; set; }

        /// <summary>
        /// JobID
        /// </summary>
        [JsonProperty("JobId")]
        public string JobId { get; set; }

        /// <summary>
        /// Params
        /// </summary>
        [JsonProperty("Params")]
        public PublishRequestParams Params { get; set; }

    }

    /// <summary>
    /// Params
    /// </summary>
    [Serializable]
    public class PublishRequestParams
    {
        /// <summary>
        /// ファイル名
        /// </summary>
        [JsonProperty("file_name")]
        public string FileName { get; set; }
    }
}
