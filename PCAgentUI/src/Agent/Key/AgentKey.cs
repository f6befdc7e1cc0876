/*
 * Decodes a registration key into its fields after an external verifier accepts it. ParseAgentKey
 * first calls VerifyAgentKey, which screens the text with IsBase64Text and then runs
 * KeyVerifier.exe. Only when that exits with code 0 does it Base64-decode the key and read the
 * fields in order from a fixed layout. Any failure in verifying or decoding returns null instead
 * of throwing.
 */
using NLog;
using PCAgentUI.View;
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Permissions;
using System.Text;

namespace PCAgentUI.Agent.Key
{
    public class AgentKey
    {
        /// <summary>
        /// ParseAgentKey copies the remote maintenance byte as it is and does not check it against
        /// these values.
        /// </summary>
        public static readonly string REMOTE_MAINTE_ENABLE = "Y";
        public static readonly string REMOTE_MAINTE_DISABLE = "N";


        /// <summary>
        /// Decoded layout is a 64-byte signature, then the URL ending in a zero byte, then the
        /// fixed-size fields below in declaration order.
        /// </summary>
        private const int DIGITAL_SIGN_SIZE        = 64;
        private const int USER_ID_SIZE             = 32;
        private const int REMOTE_MAINTENANCE_SIZE  = 1;
        private const int SIGN_SERVER_ID_SIZE      = 16;
        private const int SIGN_SERVER_PASSWORD_SIZE = 16;


        // ゲートウェイサーバURL
        public string gatherServerURL { get; set; }
        // ユーザ識別コード(32byte)
        public string userCode { get; set; }
        // リモートメンテ利用可否(1byte) "Y"(許可) or "N"
        public string remoteMaintenance { get; set; }
        // 署名サーバ識別ID(16byte)
        public string signServerID { get; set; }
        // 署名サーバパスワード(16byte)
        public string signServerPassword { get; set; }


        /// <summary>
        /// Every field starts empty, so unset fields are never null.
        /// </summary>
        public AgentKey()
        {
            gatherServerURL = string.Empty;
            userCode = string.Empty;
            remoteMaintenance = string.Empty;
            signServerID = string.Empty;
            signServerPassword = string.Empty;
        }

        public static AgentKey ParseAgentKey(string agentKeyText)
        {
            MainWindow.logger.Info("=== ParseAgentKey Start ===");

            MainWindow.logger.Debug("AgentKey length: " + (agentKeyText == null ? 0 : agentKeyText.Length));

            AgentKey ret = new AgentKey();
            try
            {
                // Verification runs before decoding, so a key the verifier rejects is never
                // parsed.
                if(string.IsNullOrEmpty(agentKeyText) || !VerifyAgentKey(agentKeyText))
                {
                    MainWindow.logger.Error("Verify failed.");
                    return null;
                }

                byte[] tmp = Convert.FromBase64String(agentKeyText);

                int idx = DIGITAL_SIGN_SIZE;

                ret.gatherServerURL = Encoding.UTF8.GetString(tmp.Skip(idx).TakeWhile(i => i != 0).ToArray());
                // Example: a 20-character URL fills bytes 64 to 83 with its zero byte at 84, so
                // idx becomes 85, the user code spans 85 to 116, the flag is 117, the ID spans 118
                // to 133 and the password spans 134 to 149.
                idx += ret.gatherServerURL.Length + 1;
                MainWindow.logger.Debug("gatherServerURL: " + ret.gatherServerURL);

                // Take returns fewer bytes when the data runs short, and Skip past the end returns
                // none, so a truncated key gives short or empty fields rather than an error.
                ret.userCode = Encoding.UTF8.GetString(tmp.Skip(idx).Take(USER_ID_SIZE).ToArray());
                idx += ret.userCode.Length;
                MainWindow.logger.Debug("userCode: " + ret.userCode);


                ret.remoteMaintenance = Encoding.UTF8.GetString(tmp.Skip(idx).Take(REMOTE_MAINTENANCE_SIZE).ToArray());
                idx += ret.remoteMaintenance.Length;
                MainWindow.logger.Debug("remoteMaintenance: " + ret.remoteMaintenance);

                ret.signServerID = Encoding.UTF8.GetString(tmp.Skip(idx).Take(SIGN_SERVER_ID_SIZE).ToArray());
                idx += ret.signServerID.Length;
                MainWindow.logger.Debug("signServerID: " + ret.signServerID);

                ret.signServerPassword = Encoding.UTF8.GetString(tmp.Skip(idx).Take(SIGN_SERVER_PASSWORD_SIZE).ToArray());
                MainWindow.logger.Debug("signServerPassword: ********");
            }
            catch
            {
                // A key with bad Base64 length or padding makes FromBase64String throw, and that
                // ends up here.
                MainWindow.logger.Error("Parse failed.");
                return null;
            }

            MainWindow.logger.Info("=== ParseAgentKey Success ===");
            return ret;
        }


        /// <summary>
        /// Runs the verifier synchronously with the key as its only argument. Exit code 0 means
        /// accepted, and any other code or a failure to start the process gives false.
        /// </summary>
        private static bool VerifyAgentKey(string agentKey)
        {
            // Base64以外の文字を含むキーはコマンドラインに渡さない
            if (!IsBase64Text(agentKey))
            {
                return false;
            }

            //KeyVerifier.exeを実行(同期実行)
            using (Process KeyProcess = new Process())
            {
                KeyProcess.StartInfo = new ProcessStartInfo();
                KeyProcess.StartInfo.FileName = "KeyVerifier.exe";
                KeyProcess.StartInfo.Arguments = agentKey;
                KeyProcess.StartInfo.CreateNoWindow = false;

                try
                {
                    KeyProcess.Start();
                    KeyProcess.WaitForExit();
                    return KeyProcess.ExitCode == 0;
                }
                catch
                {
                    return false;
                }
            }

        }

        private static bool IsBase64Text(string text)
        {
            // Only Base64 letters, digits, '+', '/' and '=' pass, so spaces and quotes are
            // rejected. Where the '=' padding sits is not checked.
            return text != null && text.All(c =>
                (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') ||
                c == '+' || c == '/' || c == '=');
        }
    }
}
