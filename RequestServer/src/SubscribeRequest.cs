namespace RequestServer
{
    /// <summary>
    /// サブスクライブ要求クラス
    /// </summary>
    public class SubscribeRequest
    {
        /// <summary>
        /// ジョブ番号
        /// </summary>
        public string JobId { get; set; }
        /// <summary>
        /// シリアル番号
        /// </summary>
        public string SerialNo { get; set; }
        /// <summary>
        /// リクエスト種別
        /// </summary>
        public long Type { get; set; }
        
    }
}
