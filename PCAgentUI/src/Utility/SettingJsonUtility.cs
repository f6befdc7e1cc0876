/*
 * Keeps the agent's settings in a JSON file in the data directory. Reading first creates the file
 * with defaults when it is missing, and writing serializes indented JSON and reports success as a
 * bool. The upgrade routine rebuilds a file that has no version from defaults, keeping only
 * agentCode and devices. A file that has a version is patched step by step and stamped with the
 * current version. All values pass as dynamic, so field names are not checked at compile time.
 */
using System;
using System.IO;

using Newtonsoft.Json;

using PCAgentUI.View;

namespace PCAgentUI.Utility
{
    /// <summary>
    /// Setting.jsonの固定値
    /// </summary>
    public static class SettingJsonUtility
    {
        /// <summary>
        /// Settingファイルのパス
        /// </summary>
        private static readonly string SETTING_JSON_PATH = string.Concat(DirectoryUtility.GetDataDirectoryPath(), "\\setting.json");

        /// <summary>
        /// 設定ファイルのバージョン：実行時はCreateSettingJson()時の最新バージョンで生成
        /// バージョンアップ時はこの値を変更する
        /// </summary>
        private static readonly int SETTING_JSON_VERSION = 3;

        /// <summary>
        /// setting.jsonの読込み
        /// </summary>
        public static dynamic ReadSettingJson()
        {
            // JSON生成
            if (!ExistsSettingJson())
            {
                // When creation fails, an empty ExpandoObject is returned instead of throwing, and
                // reading any member of it fails at run time.
                if (!CreateSettingJson())
                {
                    // 設定JSON作成エラー
                    MainWindow.logger.Error("setting.json create failed.");
                    return new System.Dynamic.ExpandoObject();
                }
            }

            // Deserializing without a target type yields a JObject, read through dynamic access; a
            // read failure or invalid JSON throws here because nothing catches it.
            return JsonConvert.DeserializeObject(File.ReadAllText(SETTING_JSON_PATH));
        }

        /// <summary>
        /// setting.jsonの書き込み
        /// </summary>
        /// <param name="in_json">JSONオブジェクト</param>
        /// <returns>正常終了：True、異常終了：False</returns>
        public static bool WriteSettingJson(dynamic in_json)
        {
            // Any serialization or file exception is swallowed and logged, so callers learn of it
            // only through the false result.
            try
            {
                // TypeNameHandling.None keeps .NET type names out of the written file.
                var body = JsonConvert.SerializeObject(in_json, Formatting.Indented, new JsonSerializerSettings() { TypeNameHandling = TypeNameHandling.None });
                File.WriteAllText(SETTING_JSON_PATH, body);
                return true;
            }
            catch
            {
                // 設定JSON書き込みエラー
                MainWindow.logger.Error("setting.json write failed.");
                return false;
            }
        }

        /// <summary>
        /// ダウンロードパッケージ処理用の設定JSONファイル作成
        /// </summary>
        /// <returns>正常終了：True、エラー終了：False</returns>
        private static bool CreateSettingJson()
        {
            MainWindow.logger.Info("=== CreateSettingJson Start ===");

            dynamic json = new System.Dynamic.ExpandoObject();

            json.accept = false;                                                    // クライアント使用規約の許諾
            // The "N" format gives 32 hex digits without hyphens; this id is carried over by
            // UpdateSettingJson.
            json.agentCode = Guid.NewGuid().ToString("N");                          // クライアントPC識別用UUID
            json.database = "database.db";                                          // データベースファイル名
            // An empty JArray is written as [] and later holds the device id list.
            json.devices = new Newtonsoft.Json.Linq.JArray();                       // デバイスIDリスト
            json.storage = "storage";                                               // クライアントPC設定記録ファイル名
            json.agentKey = "";                                                     // 認証キー
            json.workingPath = DirectoryUtility.GetDataDirectoryPath() + "\\data";  // ワーキングパス
            json.databasePath = DirectoryUtility.GetDBsPath();                      // データベースファイルパス
            json.gatherServerURL = "";                                              // エビデンス回収サーバURL
            json.userCode = "";                      
            json.remoteMaintenance = "";
            json.signServerID = "";
            json.signServerPassword = "";
            json.uploadJobName = false;
            json.proxy = "";
            json.proxy_port = "";
            json.proxy_user_name = "";
            json.proxy_password = "";

            // Stamping the current version here lets UpdateSettingJson treat a freshly created
            // file as already current.
            json.version = SETTING_JSON_VERSION;
            json.searchIP = "";
            json.cloud = "aws";
            bool result = WriteSettingJson(json);

            MainWindow.logger.Info("=== CreateSettingJson End ===");
            return result;
        }

        /// <summary>
        /// setting.jsonの更新(アップデート時のみ)
        /// </summary>
        public static void UpdateSettingJson()
        {
            MainWindow.logger.Info("=== UpdateSettingJson Start ===");
            if (ExistsSettingJson())
            {
                // 既存JSONファイルが存在する場合

                // JSONファイルの読込み
                var json = ReadSettingJson();
                dynamic new_json;

                // Dynamic access on a JObject returns null for an absent property, so a file
                // without "version" takes this path.
                if (json.version == null)
                {
                    // バージョン情報なしの場合

                    // 設定ファイル作成
                    MainWindow.logger.Debug("old version: old type, new version: " + SETTING_JSON_VERSION);
                    // This overwrites the old file, so the old values survive only in json in
                    // memory; the result is not checked, so the read below takes whatever is on
                    // disk.
                    CreateSettingJson();

                    // 新規作成の設定ファイルを読み込む
                    new_json = JsonConvert.DeserializeObject(File.ReadAllText(SETTING_JSON_PATH));

                    // 旧設定⇒新設定
                    new_json.agentCode = json.agentCode;
                    // Only agentCode and devices are carried over, and every other old setting
                    // falls back to its default.
                    new_json.devices = json.devices;
                }
                else
                {
                    MainWindow.logger.Debug("old version: " + json.version + ", new version: " + SETTING_JSON_VERSION);
                    new_json = json;

                    // バージョンアップに伴いファイル移動した場合にはパスの変更が必要
                    switch ((int)json.version)
                    {
                        case 1:
                            new_json.workingPath = DirectoryUtility.GetDataDirectoryPath() + "\\data";
                            new_json.databasePath = DirectoryUtility.GetDBsPath();

                            goto case 2;
                        case 2:
                            new_json.cloud = "aws";

                            break;

                        default:

                            break;
                    }

                    // With SETTING_JSON_VERSION at 3, a file of version 1 or 2 is written back as
                    // version 3.
                    new_json.version = SETTING_JSON_VERSION;
                }

                // The write result is not checked; a failure is only logged inside
                // WriteSettingJson.
                WriteSettingJson(new_json);
            }
            else
            {
                // 既存JSONファイルが存在しない場合
                MainWindow.logger.Debug("setting.json is not exist.");
            }

            MainWindow.logger.Info("=== UpdateSettingJson End ===");
        }

        /// <summary>
        /// setting.jsonの存在確認
        /// </summary>
        /// <returns>true/false</returns>
        public static bool ExistsSettingJson()
        {
            return File.Exists(SETTING_JSON_PATH);
        }
    }
}
