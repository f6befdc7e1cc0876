/*
 * Extension methods that classify a cloud SDK status code by its integer value. IsSucceed and
 * ToRequestResult share the same success rule (zero or positive), so they agree on every code.
 */
namespace RequestServer.AwsCommunication
{
    /// <summary>
    /// AliStateCodeを操作するメソッド集
    /// </summary>
    public static class AliStateCodeUtil
    {

        #region メソッド

        /// <summary>
        /// ステータスを<see cref="RequestResult"/>に変換します。
        /// </summary>
        /// <param name="rc">ステータスコード</param>
        /// <returns><see cref="RequestResult"/></returns>
        public static RequestResult ToRequestResult(this AliStateCode rc)
        {
            if (0 <= (int)rc) return RequestResult.SUCCESS;
            // Specific codes are tested before the ranges, so each keeps its own result whatever
            // range its value falls in. Moving these checks below a range test would change their
            // mapping.
            if (rc == AliStateCode.STATE_USER_INPUT_HTTP_TIMEOUT  //user input
                || rc == AliStateCode.STATE_SYS_DEPEND_NWK_TIMEOUT //sys depend
                || rc == AliStateCode.STATE_MQTT_SYNC_SUB_TIMEOUT ) {
                    return RequestResult.FAILURE_CONNECT_TIMEOUT;
            }

            //.NET側で発生するエラー
            if (-511 <= (int)rc && (int)rc <= -256) return RequestResult.FAILURE_INITIALIZE;

            //底層Cで発生するもの。ネットワークに繋がっていない状態
            if (rc == AliStateCode.STATE_SYS_DEPEND_NWK_CLOSE  //sys depend
                || rc == AliStateCode.STATE_SYS_DEPEND_NWK_INVALID_HANDLE
                || rc == AliStateCode.STATE_SYS_DEPEND_NWK_READ_ERROR
            ) {
                // These network-state codes are tested only after the -511..-256 range, so a code
                // whose value lies in that range yields FAILURE_INITIALIZE instead.
                return RequestResult.FAILURE_CONNECT_TCP;
            }


            if (-767 <= (int)rc && (int)rc <= -512) return RequestResult.FAILURE_CONNECT_OTHER; //coap client
            // Each range spans 256 values. For example, a code of -900 that is none of the codes
            // named above falls in -1023..-768 and maps to FAILURE_CONNECT_MQTT.
            if (-1023 <= (int)rc && (int)rc <= -768) return RequestResult.FAILURE_CONNECT_MQTT; //mqtt client

            if (-1279 <= (int)rc && (int)rc <= -1024) return RequestResult.FAILURE_CONNECT_OTHER; //coap server
            if (-1535 <= (int)rc && (int)rc <= -1280) return RequestResult.FAILURE_CONNECT_OTHER; //http client

            if (-1791 <= (int)rc && (int)rc <= -1536) return RequestResult.FAILURE_CONNECT_HTTP; //http server
            if (-2047 <= (int)rc && (int)rc <= -1792) return RequestResult.FAILURE_CONNECT_OTHER; //smatch ssl client
            if (-2303 <= (int)rc && (int)rc <= -2048) return RequestResult.FAILURE_CONNECT_OTHER; //smatch ssl server
            // By this point every value from -2303 upward has been handled, so this catches
            // -2559..-2304. Values below -2559 reach the final line, which gives the same result.
            if (-2559 <= (int)rc ) return RequestResult.FAILURE_CONNECT_OTHER; //user input
            return RequestResult.FAILURE_CONNECT_OTHER;//restはこちらに統合する

        }

        /// <summary>
        /// ステータスが成功かどうかを取得します。
        /// </summary>
        /// <param name="rc">ステータスコード</param>
        /// <returns>成功の場合はtrue、それ以外はfalse</returns>
        public static bool IsSucceed(this AliStateCode rc)
        {
            return (0 <= (int)rc) ;
        }

        #endregion
    }
}
