/*
 * Runs the request side of the agent. It connects to the broker on a UI-thread DispatcherTimer
 * whose interval doubles after each failed attempt, and it receives job requests through the
 * IMqttCallback methods. It keeps one MqttResponder per printer serial in _responders, so a second
 * request for a busy serial gets a BUSY reply. After a successful resubscribe it launches the
 * executor once per configured device. Exit, called from the console-close handler, fails any
 * NVRAM transfer still in progress and then disconnects.
 */
using NLog;
using RequestServer.AwsCommunication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using System.Windows.Threading;
using Newtonsoft.Json;

namespace RequestServer
{
    internal static class ExecutorInfo
    {
        // Executor
        public static readonly string Executor = "DC Agent for PELRETEC Executor.exe";
    }

    public class RequestServer : IMqttCallback
    {
        private readonly Logger _logger;
        private readonly TwoWayCommHandler _twc;
        /// <summary>
        /// Holds the active responder per serial number; every read and write is done under a lock
        /// on the dictionary itself.
        /// </summary>
        private Dictionary<String, MqttResponder> _responders;
        private bool _mqttConnected;
        /// <summary>
        /// True until the first Exit call, so Exit runs its shutdown steps only once.
        /// </summary>
        private bool _exitFlg = true;
        private readonly DispatcherTimer _intTimer = new DispatcherTimer();
        private readonly DispatcherTimer _connectMqttTimer = new DispatcherTimer();

        public RequestServer()
        {
            _logger = LogManager.GetCurrentClassLogger();
            UploadLib.Upload.SetLog(RequestServerConst.OutputDir);

            if (SettingJson.cloud == CloudType.Ali)
            {
                UploadLib.AwsCommunication.DCAWebServiceHelper.WebService.UsableAli = true;
            }
            
            //プロキシ設定情報を設定
            String proxy = SettingJson.Proxy;
            int port = SettingJson.Proxy_port;
            // SettingJson has already decoded the Base64 proxy user name and password.
            String pUser = SettingJson.Proxy_user_name;
            String pPass = SettingJson.Proxy_password;
            // A proxy is set only when a host is given and the port is not -1. Credentials are
            // added only when a user name is present.
            if (!String.IsNullOrEmpty(proxy) && port != -1)
            {
                String prox = proxy + ":" + port;
                _logger.Debug("Proxy=" + prox);
                IWebProxy webProxy = new WebProxy(prox);
                if (!String.IsNullOrEmpty(pUser))
                {
                    _logger.Debug("use Credentials");
                    webProxy.Credentials = new NetworkCredential(pUser, pPass);
                }
                UploadLib.AwsCommunication.DCAWebServiceHelper.WebService.UsableProxy = webProxy;
            }

            //バージョン・プロセスID表示
            var ver = ((AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).First()).InformationalVersion;
            _logger.Info("Version=" + ver);
            var p = System.Diagnostics.Process.GetCurrentProcess();
            _logger.Info("Process=" + p.Id);

            //mqttクラス初期化
            _twc = TwoWayCommHandler.GetInstance(this);
            _mqttConnected = false;
            
            _responders = new Dictionary<String, MqttResponder>();
        }

        /// <summary>
        /// Only schedules connection attempts and returns before any attempt is made, so true does
        /// not mean the broker is connected. It should run once, since each ConnectMqtt call adds
        /// another Tick handler.
        /// </summary>
        public bool ProcStart()
        {
            ConnectMqtt();
            _logger.Debug("Request Server Initialize OK!");
            return true;
        }
        
        public bool Exit(CtrlTypes ctrlType)
        {

            //既に終了処理済みの場合はreturn
            try
            {
                // A second call, such as a later control event, returns false and does nothing.
                if (_exitFlg == false)
                {
                    return false;
                }

                _logger.Debug("Exit Trigger:" + ctrlType.ToString());
                _exitFlg = false;

                lock (_responders)
                {

                    foreach (KeyValuePair<String, MqttResponder> respond in _responders)
                    {
                        // Responders still sending NVRAM data are told FAILURE, so the requester
                        // gets a final status before the connection closes.
                        if (respond.Value.AgentStatus == ServerStatus.ProcessingNvram)
                        {
                            _logger.Debug("File Send ABORT!!");
                            respond.Value.MqttResponseSend(PublishStatus.FAILURE);
                        }
                    }
                    _responders.Clear();
                }

                _logger.Debug("MQTT Disconnect Start");
                _twc.Disconnect();
                _twc.Terminate();
                _logger.Debug("MQTT Disconnect End");
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            // Returns true even when a step threw, so ProcEndHandler treats the first call as
            // complete.
            return true;
        }

        private void ConnectMqtt()
        {
            _connectMqttTimer.Tick += (sender, e) =>
            {
                try
                {
                    if (MqttConnectProc())
                    {
                        _connectMqttTimer.Stop();
                    }
                    else
                    {
                        // The retry delay doubles after each failure while it is under an hour:
                        // 20, 40, 80 and so on up to 2560 seconds. It then reaches 5120 seconds,
                        // which is not below an hour, and stays fixed from then on.
                        if (_connectMqttTimer.Interval < TimeSpan.FromHours(1))
                        {
                            _connectMqttTimer.Interval += _connectMqttTimer.Interval;
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex);
                }
            };
            // The first attempt happens only after this 20-second interval elapses, not
            // immediately.
            _connectMqttTimer.Interval = new TimeSpan(0, 0, 20);
            _connectMqttTimer.Start();
        }
        
        private bool MqttConnectProc()
        {
            if (_mqttConnected)
            {
                return true;
            }

            try
            {
                _logger.Debug("MQTT Connect Start");
                // Initialize must succeed before Connect is tried. A false from either call or an
                // exception leads to a retry on the next tick.
                if (_twc.Initialize() && _twc.Connect())
                {
                    _logger.Debug("MQTT Connect Complete");
                    _mqttConnected = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
            _logger.Debug("MQTT Connect Error -> Retry");

            return false;
        }

        #region IMqttCallback メンバー
        /// <summary>
        /// リクエストコールバック
        /// </summary>
        /// <param name="topic">トピック名</param>
        /// <param name="requestJson">JSON文字列</param>
        public void SubscribeCallbackAsync(string topic, string requestJson)
        {
            _logger.Debug(topic + "|" + requestJson);
            
            var request = JsonConvert.DeserializeObject<SubscribeRequest>(requestJson);
            // A request without a serial number is filed under the empty string, so all such
            // requests share one slot and block each other.
            if (request.SerialNo == null)
            {
                request.SerialNo = "";
            }

            //同一serialnoで実行中の場合、新規のMqttリクエストは処理できない。
            bool isSerialFine = true;
            // The responder is built before the check so the same object can send the BUSY reply.
            MqttResponder responder = new MqttResponder(_twc, request);
            lock (_responders)
            {
                // A serial counts as busy only if its stored responder has not reached Finished; a
                // finished leftover entry is overwritten.
                if (_responders.TryGetValue(request.SerialNo, out var res) && res.AgentStatus != ServerStatus.Finished)
                {
                    isSerialFine = false; // -> BUSY
                }
                else
                {
                    _responders[request.SerialNo] = responder;
                }
            }

            if (isSerialFine) // not BUSY
            {                
                // The request runs inside this callback, and the serial's slot is freed only after
                // Run returns, and only while it still holds this responder, since a newer request
                // may already have taken over the finished slot.
                responder.Run();
                lock (_responders)
                {
                    if (_responders.TryGetValue(request.SerialNo, out var res) && res == responder)
                    {
                        _responders.Remove(request.SerialNo);
                    }
                }
            }
            else
            {
                responder.MqttResponseSend(PublishStatus.BUSY);
            }
        }

        /// <summary>
        /// 切断リクエストコールバック
        /// </summary>
        public void DisconnectCallback()
        {
        }

        /// <summary>
        /// 再接続リクエストコールバック
        /// </summary>
        public void ReconnectCallback(RequestResult response)
        {
        }

        /// <summary>
        /// 再接続完了待ちリクエストコールバック
        /// </summary>
        public async Task ResubscribeCallbackAsync(RequestResult response)
        {
            // Only a successful resubscribe triggers the refresh, and the fixed 10-second wait
            // comes before any executor is launched.
            if (response == RequestResult.SUCCESS)
            {
                await Task.Delay(10000);
                UpdatePrinterStatus();
            }
        }
#endregion

        /// <summary>
        /// プリンタ状態要求を合成し、executorに送る
        /// </summary>
        private void UpdatePrinterStatus()
        {
            try
            {
                if (SettingJson.devices != null)
                {
                    // One executor process is started per configured device, with its serial as
                    // the second argument. The process is not awaited, and disposing it only
                    // releases the handle while the executor keeps running.
                    foreach (var dev in SettingJson.devices)
                    {
                        _logger.Info("Update status:" + dev.ip);

                        using (Process proc = new Process())
                        {
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.RedirectStandardOutput = false;
                            proc.StartInfo.FileName = ExecutorInfo.Executor;
                            proc.StartInfo.Arguments = string.Format("-1001 {0}", dev.serial);
                            proc.Start();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to launch one executor is caught outside the loop, so the remaining
                // devices in the list are skipped.
                _logger.Error(ex);
            }
        }
    }
}
