/*
 * Sends JSON records and files to a web service through the DCAWebServiceHelper.WebService helper
 * and returns either the HTTP status code or one of two fixed error codes. SetLog and SetJson are
 * meant to run first: they set the NLog path variable, the cloud flag, the proxy and the JobName
 * masking flag that the later calls read. PostData stamps a send time into the record's Header
 * before posting it. PutFile first posts the file's key to get back a JSON body holding a url,
 * then puts the file to that address. LockFiles keeps one named Mutex per file name in a
 * process-wide cache for cross-process locking.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using NLog;
using UploadLib.AwsCommunication;
using System.Runtime.InteropServices;

namespace UploadLib
{
    [Guid("E00E59FD-83FF-4870-A984-CC437CAB0B8E")]
    public static class Upload
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Returned when the data or response cannot be read as the expected JSON, so callers can
        /// tell it apart from HTTP codes and from transport failures.
        /// </summary>
        private static readonly int _notJsonkey = 1001;
        /// <summary>
        /// Returned when the web service call itself throws.
        /// </summary>
        private static readonly int _postError = 1002;
        /// <summary>
        /// Set only by SetJson; when true, PostData masks JobName values in its debug log, while
        /// the posted content keeps them.
        /// </summary>
        private static bool _uploadJobName = false;
        /// <summary>
        /// Format this with a key name to get a regex matching that key's string value; with
        /// "JobName", {"JobName":"abc"} becomes {"JobName":"?"}, and the lazy .+? stops at the
        /// first closing quote.
        /// </summary>
        public const string REPLACE_STRING = "(?<=\"{0}\":\").+?(?=\")";

        /// <summary>
        /// Loggerパスの設定
        /// </summary>
        /// <param name="logPath"></param>
        public static void SetLog(string logPath)
        {
            // Sets the logPath variable of the NLog configuration, and reconfiguring makes
            // existing loggers, including this class's static one, pick it up.
            logger.Factory.Configuration.Variables["logPath"] = logPath;
            logger.Factory.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Setting.jsonから設定を取得して反映
        /// </summary>
        public static void SetJson(string settingJsonPath)
        {
            logger.Info("===== SetJson Start =====");
            // Every exception is caught here, so a bad key or value stops the remaining settings
            // silently; the ali flag is applied before proxy parsing and survives such a failure.
            try
            {
                dynamic jsonData;
                using (StreamReader sr = new StreamReader(settingJsonPath))
                {
                    jsonData = JsonConvert.DeserializeObject(sr.ReadToEnd());
                }

                if ((string)jsonData.cloud == "ali")
                {
                    DCAWebServiceHelper.WebService.UsableAli = true;
                }

                var proxy = (string)jsonData.proxy;
                var proxy_port = (int)jsonData.proxy_port;
                var proxy_user_name = (string)jsonData.proxy_user_name;
                // Names and passwords are stored Base64 encoded and decoded as ASCII, so an
                // invalid Base64 string aborts the rest of SetJson.
                proxy_user_name = Encoding.ASCII.GetString(Convert.FromBase64String(proxy_user_name));
                var proxy_password = (string)jsonData.proxy_password;
                proxy_password = Encoding.ASCII.GetString(Convert.FromBase64String(proxy_password));

                // A port of -1 or an empty host leaves no proxy set; an empty decoded user name
                // means the proxy is used without credentials.
                if (!string.IsNullOrEmpty(proxy) && proxy_port != -1)
                {
                    var proxyUrl = proxy + ":" + proxy_port;
                    logger.Debug("Proxy=" + proxyUrl);

                    IWebProxy webProxy = new WebProxy(proxyUrl);
                    if (!string.IsNullOrEmpty(proxy_user_name))
                    {
                        logger.Debug("use Credentials");
                        webProxy.Credentials = new NetworkCredential(proxy_user_name, proxy_password);
                    }
                    DCAWebServiceHelper.WebService.UsableProxy = webProxy;
                }

                _uploadJobName = jsonData.uploadJobName;

                logger.Info("===== SetJson End =====");
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                logger.Info("===== NG End =====");
            }
        }

        /// <summary>
        /// データをサーバーにアップロード
        /// </summary>
        /// <param name="requestUrl">リクエストURL</param>
        /// <param name="data"></param>
        public static int PostData(string requestUrl, string data)
        {
            logger.Info("===== PostData Start =====");
            logger.Debug(requestUrl);

            // Masking only changes what is logged; the original data is still what gets posted.
            if (_uploadJobName && data.Contains("JobName") == true)
            {
                var dataEdit = Regex.Replace(data, string.Format(REPLACE_STRING, "JobName"), "?");
                logger.Debug(dataEdit);
            }
            else
            {
                logger.Debug(data);
            }

            HttpStatusCode result;

            try
            {
                // Throws, and ends in the _notJsonkey return, if the data is not JSON or has no
                // Header object.
                var jsonData = JsonConvert.DeserializeObject<dynamic>(data);
                // Format gives eight date digits, a literal T, six time digits and a literal Z, in
                // UTC.
                jsonData.Header.SendDateTime = DateTime.UtcNow.ToString("yyyyMMdd\\THHmmss\\Z");

                logger.Debug(jsonData.Header.SendDateTime);
                string postContent = jsonData.ToString();
                // The inner catch separates transport failures (_postError) from JSON failures,
                // which the outer catch turns into _notJsonkey.
                try
                {
                    (result, _) = DCAWebServiceHelper.WebService.PostJson(new Uri(requestUrl), postContent);
                    logger.Debug((int)result);
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                    logger.Info("===== NG End =====");
                    return _postError;
                }

                if (result != HttpStatusCode.OK)
                {
                    logger.Info("===== Post NG End =====");
                    return (int)result;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                logger.Info("===== NG End =====");
                return _notJsonkey;
            }

            logger.Info("===== PostData End =====");
            return (int)result;
        }

        /// <summary>
        /// ファイルをサーバーにアップロード
        /// </summary>
        /// <param name="file">ファイルパス</param>
        /// <param name="requestUrl">リクエストURL</param>
        /// <param name="prefix">プレフィックス</param>
        public static int PutFile(string requestUrl, string file, string prefix = "")
        {
            logger.Info("===== PutFile Start =====");
            logger.Debug(requestUrl);
            logger.Debug(file);

            var fileName = Path.GetFileName(file);
            // With file C:\data\a.csv and prefix logs, the key becomes logs/a.csv; with the
            // default empty prefix it is just a.csv.
            if (prefix != string.Empty)
            {
                fileName = prefix + "/" + fileName;
            }
            var jsonData = JsonConvert.SerializeObject(new { Key = fileName });
            logger.Debug(jsonData);

            HttpStatusCode result;
            string responseContent;
            try
            {
                (result, responseContent) = DCAWebServiceHelper.WebService.PostJson(new Uri(requestUrl), jsonData);
                logger.Debug((int)result);

                if (result != HttpStatusCode.OK)
                {
                    logger.Info("===== Presigned NG End =====");
                    return (int)result;
                }

                logger.Debug(responseContent);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                logger.Info("===== NG End =====");
                return _postError;
            }

            Uri uri;
            try
            {
                var responseJsonData = JsonConvert.DeserializeObject<dynamic>(responseContent);
                // Throws, giving _notJsonkey, if the response is not JSON, lacks url, or url is
                // not an absolute URI.
                string url = responseJsonData.url.ToString();
                logger.Debug(url);
                uri = new Uri(url);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                logger.Info("===== NG End =====");
                return _notJsonkey;   //戻り値に差異を出す
            }

            try
            {
                (result, responseContent) = DCAWebServiceHelper.WebService.PutFile(uri, file);
                logger.Debug((int)result);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                logger.Info("===== NG End =====");
                return _postError;
            }

            // Any status other than OK is still returned as its numeric code, after a different
            // log line.
            logger.Info(result == HttpStatusCode.OK ? "===== PutFile End =====" : "===== PutFile NG End =====");
            return (int)result;
        }
        #region "ロック API（使用中ファイル防止）"

        /// <summary>
        /// ファイルの疑似長期的ロック
        /// Winodws 仕様
        /// </summary>
        public static class LockFiles
        {
            /// <summary>
            /// Keyed by file name without extension, so files that differ only in folder or
            /// extension share one lock; entries are never removed.
            /// </summary>
            static private ConcurrentDictionary<string, Mutex> _locks = new ConcurrentDictionary<string, Mutex>();
            /// <summary>
            /// ファイルのロック
            /// </summary>
            /// <param name="file">ロックするファイルのパス</param>
            /// <param name="timeout">タイムアウト秒</param>
            /// <returns>true:ロック完了 / false:失敗</returns>
            public static bool LockFile(string file, int timeout)
            {
                logger.Debug("===== LockFile Start =====");
                logger.Debug(file);

                var locked = false;
                try
                {
                    var key = Path.GetFileNameWithoutExtension(file);
                    // The factory runs only when the key is new in this process; it then creates
                    // the named mutex asking for initial ownership, which is granted, and the lock
                    // taken without waiting, only when no other process holds that name.
                    Mutex mutex = _locks.GetOrAdd(key, str =>
                    {
                        return new Mutex(true, str, out locked);
                    });
                    if (!locked)
                    {
                        // Timeout is in seconds and converted to milliseconds; for a key already
                        // cached, or a name another process holds, the call waits on that mutex.
                        locked = mutex.WaitOne(timeout * 1000, false);  //取れてない場合すみやかにタイムアウト
                    }
                }
                catch (AbandonedMutexException)
                {
                    // WaitOne throws this when the previous owner ended without releasing, yet
                    // ownership passes to this thread, so it counts as locked.
                    locked = true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }

                logger.Debug(locked ? "===== LockFile End =====" : "===== LockFile NG End =====");
                return locked;
            }

            /// <summary>
            /// ロック解除
            /// </summary>
            /// <param name="file">ファイル名</param>
            public static bool UnLockFile(string file)
            {
                logger.Debug("===== UnLockFile Start =====");
                logger.Debug(file);

                var key = Path.GetFileNameWithoutExtension(file);
                // Only a mutex cached by LockFile in this process can be released; unknown keys
                // are skipped and the method still returns true.
                if (_locks.TryGetValue(key, out var mutex))
                {
                    mutex.ReleaseMutex();
                }

                logger.Debug("===== UnLockFile End =====");
                return true;
            }
        }

        #endregion
    }
}
