/*
 * Handles one subscribed job request from start to finish. Run checks the request type and
 * publishes an ACCEPTED acknowledgement for the three supported types or an UNSUPPORTED reply for
 * any other, then dispatches to a handler. The handlers either start the configured executor
 * program and wait up to three minutes for it, or pack files into zip archives and upload them
 * over HTTPS through UploadLib. Every handler ends in MqttResponseSend, which serializes a
 * PublishAck or PublishResponse and hands it to the TwoWayCommHandler under the job id.
 * AgentStatus is the only state that changes during a run: it moves from Init to ProcessingNvram
 * for device dump jobs and is set to Finished when Run leaves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using NLog;
using RequestServer.AwsCommunication;

namespace RequestServer
{
    public class MqttResponder
    {
        private static readonly string URL_HTTPS = "https://";
        private static readonly string URL_P_PRESIGNED = "/s/nvram/presigned";
        private static readonly string URL_V_PRESIGNED = "/s/presigned";
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();   //ロガー
        /// <summary>
        /// Used only to publish the acknowledgement and the final reply; errors from it are caught
        /// in AwsPublishSend.
        /// </summary>
        private readonly TwoWayCommHandler _twc;
        /// <summary>
        /// The subscribed job. Its JobId and SerialNo are echoed in every published message, and
        /// its Type picks the handler.
        /// </summary>
        private readonly SubscribeRequest _request;

        /// <summary>
        /// Starts as Init and becomes ProcessingNvram while a device dump is being taken. It is set
        /// to Finished when Run leaves, whatever the outcome.
        /// </summary>
        public ServerStatus AgentStatus { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="twc">TwoWayCommHandlerのインスタンス</param>
        /// <param name="request">Subscribeしたリクエスト</param>
        public MqttResponder(TwoWayCommHandler twc, SubscribeRequest request)
        {
            _twc = twc;
            _request = request;
            AgentStatus = ServerStatus.Init;
        }
            

        /// <summary>
        /// For a supported type, sends two messages: ACCEPTED first, then the handler's result. For
        /// any other type, sends one UNSUPPORTED message and returns without dispatching.
        /// </summary>
        public void Run()
        {
            try
            {
                // Type is a long cast to the enum, so a value with no matching member also lands
                // in the default branch and is answered UNSUPPORTED.
                switch ((TwcRequestType) _request.Type)
                {
                    case TwcRequestType.GetStatus:
                    case TwcRequestType.GetNVRAM:
                    case TwcRequestType.GetAgentLog:
                        _logger.Debug("Type:SUPPORTED");
                        var jsonAck = JsonConvert.SerializeObject(new PublishAck()
                        {
                            JobId = _request.JobId,
                            SerialNo = _request.SerialNo,
                            Status = PublishStatus.ACCEPTED.ToString()
                        });
                        _logger.Debug("jsonAck:" + jsonAck);
                        AwsPublishSend(_request.JobId, jsonAck);
                        break;

                    case TwcRequestType.CheckAlive:
                    case TwcRequestType.SetMedia:
                    case TwcRequestType.DownloadFiles:
                    case TwcRequestType.JobCommand:
                    default:
                        _logger.Debug("Type:UNSUPPORTED");
                        MqttResponseSend(PublishStatus.UNSUPPORTED);
                        return;
                }

                // Only the three types acknowledged above reach this switch, and each handler
                // publishes its own final status.
                switch ((TwcRequestType) _request.Type)
                {
                    case TwcRequestType.GetStatus:
                        AgentStatus = ServerStatus.ProcessingNvram;
                        GetNVRAM();
                        break;

                    case TwcRequestType.GetNVRAM:
                        AgentStatus = ServerStatus.ProcessingNvram;
                        GetNVRAM4Parcer();
                        break;

                    case TwcRequestType.GetAgentLog:
                        GetLog();
                        break;

                    case TwcRequestType.CheckAlive:
                    case TwcRequestType.SetMedia:
                    case TwcRequestType.DownloadFiles:
                    case TwcRequestType.JobCommand:
                    default:
                        RunDefaultRequest();
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception that escapes a handler is logged and answered FAILURE, so the
                // requester still gets a final status; it is not rethrown to the caller of Run.
                _logger.Error(ex);
                MqttResponseSend(PublishStatus.FAILURE);
            }
            finally
            {
                // Runs on every path, including the early UNSUPPORTED return, so AgentStatus never
                // stays Init or ProcessingNvram after Run.
                AgentStatus = ServerStatus.Finished;
            }
        }

        /// <summary>
        /// Handles GetStatus. Passes the numeric type and the quoted serial number to the executor,
        /// and reports SUCCESS only if the process exits within the limit with exit code 0; no file
        /// is uploaded.
        /// </summary>
        private void GetNVRAM()
        {
            _logger.Debug("Type1:START");
            // _executor
            var cmdArgument = string.Format("{0} {1}", _request.Type, QuoteArgument(_request.SerialNo));
            using (var proc = new Process())
            {
                ExecutorProcessStartInfo(proc, cmdArgument);
                proc.Start();
                var output = proc.StandardOutput.ReadToEndAsync();

                // limit time
                var finish = proc.WaitForExit(3 * 60 * 1000);
                // The wait is 3 * 60 * 1000 = 180000 ms, three minutes, and WaitForExit returns
                // false when that runs out.
                if (finish)
                {
                    _logger.Debug(string.Format("{0}\n{1}", proc.ExitCode, output.Result));
                }
                else
                {
                    _logger.Debug(string.Format("Timeout status:{0} => IDLE Change", AgentStatus));
                }
                // finish is tested first, so ExitCode is never read from a process that is still
                // running, which would throw.
                if (finish && 0 == proc.ExitCode)
                {
                    MqttResponseSend(PublishStatus.SUCCESS);
                }
                else
                {
                    MqttResponseSend(PublishStatus.FAILURE);
                }
            }
            _logger.Debug("Type1:END");
        }

        /// <summary>
        /// Handles GetNVRAM. Finds the device's driver in the settings and has the executor produce
        /// a dump named after serial, time and driver. It then zips and uploads the dump and
        /// reports the stored path.
        /// </summary>
        private void GetNVRAM4Parcer()
        {
            _logger.Debug("Type4:START");

            var driver = string.Empty;
            // The first device whose serial matches wins. If none matches, driver stays empty and
            // the request is answered FAILURE without starting the executor.
            foreach (var device in SettingJson.devices)
            {
                if (device.serial == _request.SerialNo)
                {
                    driver = device.driver;
                    break;
                }
            }

            if (driver != string.Empty)
            {
                var dtStr = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                // Example: serial ABC, driver D1 and a 14-digit UTC timestamp T give
                // ABC_T_D1_ERMS_NVRAM.bin.
                var nvramName = _request.SerialNo + "_" + dtStr + "_" + driver + "_ERMS_NVRAM.bin";

                // Arguments are the type, the serial and the dump file name in quotes. PutNVRAM
                // later reads that exact name from StorageDir under a folder named after the
                // serial.
                var cmdArgument = string.Format("{0} {1} \"{2}\"", _request.Type, _request.SerialNo, nvramName);
                using (var proc = new Process())
                {
                    ExecutorProcessStartInfo(proc, cmdArgument);

                    proc.Start();
                    var output = proc.StandardOutput.ReadToEndAsync();

                    // limit time
                    var finish = proc.WaitForExit(3 * 60 * 1000);
                    if (finish)
                    {
                        _logger.Debug(string.Format("{0}\n{1}", proc.ExitCode, output.Result));
                    }
                    else
                    {
                        _logger.Debug(string.Format("Timeout status:{0} => IDLE Change", AgentStatus));
                    }
                    if (finish && 0 == proc.ExitCode)
                    {
                        // Runs only after a timely exit with code 0. PutNVRAM returns the uploaded
                        // zip name, or an empty string if zipping or uploading failed, which is
                        // answered FAILURE.
                        var nvramFilePath = PutNVRAM(_request, nvramName);
                        if (nvramFilePath == string.Empty)
                        {
                            MqttResponseSend(PublishStatus.FAILURE);
                        }
                        else
                        {
                            // FilePath is the serial, a slash and the zip name, e.g.
                            // ABC/ABC_T_D1_ERMS_NVRAM.zip.
                            var responseParam = new PublishResponseParam() {FilePath = _request.SerialNo + "/" + nvramFilePath};
                            MqttResponseSend(PublishStatus.SUCCESS, responseParam);
                        }
                    }
                    else
                    {
                        MqttResponseSend(PublishStatus.FAILURE);
                    }
                }
            }
            else
            {
                MqttResponseSend(PublishStatus.FAILURE);
            }
            _logger.Debug("Type4:END");
        }

        /// <summary>
        /// Handles GetAgentLog. Copies the log directory, zips the copy and uploads it without a
        /// prefix. It deletes both the zip and the copy before answering.
        /// </summary>
        private void GetLog()
        {
            _logger.Debug("Type7:START");

            //ログファイルをコピー
            var dtStr = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            // One timestamp names both the temporary copy under DataDir and the archive under
            // StorageDir, so the pair can be found and removed together.
            var logDataDir = Path.Combine(RequestServerConst.DataDir, dtStr);
            var logZip = Path.Combine(RequestServerConst.StorageDir, dtStr + "_log.pca");

            // The archive is built from this copy rather than from LogDir. Passing true copies the
            // whole tree and overwrites same-named files in the target.
            DirectoryCopy(RequestServerConst.LogDir, logDataDir, true);

            //LOGをZIP
            ZipFile.CreateFromDirectory(logDataDir, logZip);

            //ZIPをPUT
            int re = PutFile(logZip);

            //いらないものを削除
            File.Delete(logZip);

            // The recursive delete removes the whole copied tree. Both clean-ups run before the
            // status is sent, whether or not the upload succeeded.
            DirectoryInfo di = new DirectoryInfo(logDataDir);
            di.Delete(true);

            // PutFile returns the HTTP status, or 0 if it threw, so any value other than 200
            // becomes FAILURE.
            if (200 == re)
            {
                MqttResponseSend(PublishStatus.SUCCESS);
            }
            else
            {
                MqttResponseSend(PublishStatus.FAILURE);
            }
            _logger.Debug("Type7:END");
        }

        /// <summary>
        /// Runs the executor with the type and the quoted serial. A timely exit with code 0 maps to
        /// SUCCESS; anything else, including the three-minute timeout, maps to FAILURE.
        /// </summary>
        private void RunDefaultRequest()
        {
            _logger.Debug("Type default:START");
            // _executor
            var cmdArgument = string.Format("{0} {1}", _request.Type, QuoteArgument(_request.SerialNo));
            using (var proc = new Process())
            {
                ExecutorProcessStartInfo(proc, cmdArgument);
                proc.Start();
                var output = proc.StandardOutput.ReadToEndAsync();

                // limit time
                var finish = proc.WaitForExit(3 * 60 * 1000);
                if (finish)
                {
                    _logger.Debug(string.Format("{0}\n{1}", proc.ExitCode, output.Result));
                }
                else
                {
                    _logger.Debug(string.Format("Timeout status:{0} => IDLE Change", AgentStatus));
                }
                if (finish && 0 == proc.ExitCode)
                {
                    MqttResponseSend(PublishStatus.SUCCESS);
                }
                else
                {
                    MqttResponseSend(PublishStatus.FAILURE);
                }
            }
            _logger.Debug("Type default:END");
        }

        /// <summary>
        /// コマンド引数を一つの引数として扱えるように囲む
        /// </summary>
        /// <param name="value">引数</param>
        /// <returns>囲んだ引数</returns>
        private static string QuoteArgument(string value)
        {
            // Strips every double quote and any trailing backslashes before wrapping the value.
            // This keeps the value from closing the quotes early or escaping the closing quote
            // under Windows argument parsing. For example, ab"c\ becomes "abc", and null becomes
            // "".
            return "\"" + (value ?? string.Empty).Replace("\"", string.Empty).TrimEnd('\\') + "\"";
        }

        private void ExecutorProcessStartInfo(Process executorProcess, string arg)
        {
            _logger.Debug("_executor:" + ExecutorInfo.Executor);
            // Redirecting standard output requires UseShellExecute to be false. The captured text
            // is read while the executor runs, so a full pipe never stalls it, and goes to the
            // debug log after a timely exit.
            executorProcess.StartInfo.UseShellExecute = false;
            executorProcess.StartInfo.RedirectStandardOutput = true;
            executorProcess.StartInfo.FileName = ExecutorInfo.Executor;
            executorProcess.StartInfo.Arguments = arg;
        }

        /// <summary>
        /// Mqttレスポンス
        /// </summary>
        /// <param name="status">結果</param>
        /// <param name="param">パラメータ</param>
        public void MqttResponseSend(PublishStatus status, PublishResponseParam param = null)
        {
            _logger.Info("Start");
            string jsonResp;
            // Without a parameter, the reply is a PublishAck with no Params key. With one, it is a
            // PublishResponse carrying it, such as the NVRAM FilePath. Status is the enum member
            // name, e.g. SUCCESS.
            if (param == null)
            {
                jsonResp = JsonConvert.SerializeObject(new PublishAck()
                {
                    SerialNo = _request.SerialNo,
                    Status = status.ToString(),
                    JobId = _request.JobId
                });
            }
            else
            {
                jsonResp = JsonConvert.SerializeObject(new PublishResponse()
                {
                    SerialNo = _request.SerialNo, 
                    Status = status.ToString(),
                    Params = param,
                    JobId = _request.JobId
                });
            }
            _logger.Debug("jsonResp:" + jsonResp);

            // AwsPublishSend logs and swallows any publish error, so a failed send does not stop
            // the handler or Run.
            AwsPublishSend(_request.JobId, jsonResp);
            _logger.Debug("MQTT responded!!");
        }

        /// <summary>
        /// レスポンスを送る
        /// </summary>
        /// <param name="jobID">JobID</param>
        /// <param name="resp">レスポンス</param>
        private void AwsPublishSend(string jobID, string resp)
        {
            _logger.Info("Start");
            try
            {
                _twc.CallResponsePublish(jobID, resp);
            }
            catch (Exception e)
            {
                // The error is logged at Error level and dropped, and the method returns normally.
                _logger.Error(e);
            }
            _logger.Info("End");
        }

        /// <summary>
        /// httpsのS3にファイルを格納する
        /// </summary>
        /// <param name="request">PublishRequest</param>
        /// <param name="nvramName">NVRAMファイル名</param>
        /// <returns></returns>
        private string PutNVRAM(SubscribeRequest request, string nvramName)
        {
            //P=>圧縮ファイル名取得
            var zipName = Path.GetFileNameWithoutExtension(nvramName) + ".zip";

            try
            {
                // The dump is read from StorageDir/serial/nvramName, and the zip is written beside
                // it with the same base name: X_ERMS_NVRAM.bin becomes X_ERMS_NVRAM.zip.
                var srcFile = Path.Combine(RequestServerConst.StorageDir, request.SerialNo);
                srcFile = Path.Combine(srcFile, nvramName);

                //P=>NVRAM格納先ファイル名作成
                var dstFile = Path.Combine(RequestServerConst.StorageDir, request.SerialNo);
                dstFile = Path.Combine(dstFile, zipName);

                //P=>NVRAMをZIPにしてからPUT
                //P=>ZIPファイル名取得
                using (ZipArchive archive = ZipFile.Open(dstFile, ZipArchiveMode.Update))
                {
                    //P=>ファイル追加
                    archive.CreateEntryFromFile(srcFile, nvramName);

                    //P=>NVRAMファイル削除
                    File.Delete(srcFile);
                }

                //P=>PUT
                var re = PutFile(dstFile, request.SerialNo);

                //P=>NVRAMファイルが正常にデータストアに保存されなかった場合
                if (200 != re)
                {
                    //P=>PUTファイルのファイル名は空にしておく
                    zipName = string.Empty;
                }

                //P=>ZIPファイル削除
                File.Delete(dstFile);
            }
            catch (Exception e)
            {
                // A failure in zipping, deleting or uploading ends here, and the empty name tells
                // the caller that nothing was stored.
                _logger.Error(e);

                //ZIPファイル名は空にしておく
                zipName = string.Empty;
            }

            // Returns an empty string if the dump was not stored; otherwise the name of the zip
            // uploaded under the serial prefix.
            return zipName;
        }

        /// <summary>
        /// ファイルをPUTする
        /// </summary>
        /// <param name="putFilePath">PUTしたいファイルパス</param>
        /// <param name="prefix">変数URLのときに使用する</param>
        /// <returns>webRequest</returns>
        private int PutFile(string putFilePath, string prefix = "")
        {
            // Stays 0 if the upload throws, which callers treat like any status other than 200.
            var response = 0;
            try
            {
                _logger.Debug(putFilePath);
                // A non-empty prefix, the serial for NVRAM zips, selects the /s/presigned path and
                // is passed on. An empty prefix, as from GetLog, selects /s/nvram/presigned.
                if (prefix != string.Empty)
                {
                    response = UploadLib.Upload.PutFile(URL_HTTPS + SettingJson.url + URL_V_PRESIGNED, putFilePath, prefix);
                }
                else
                {
                    response = UploadLib.Upload.PutFile(URL_HTTPS + SettingJson.url + URL_P_PRESIGNED, putFilePath, "");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
            return response;
        }

        /// <summary>
        /// Copies the files of srcDirName into dstDirName, then recurses into each subdirectory
        /// when copySubDirs is set.
        /// </summary>
        private void DirectoryCopy(string srcDirName, string dstDirName, bool copySubDirs)
        {
            // A missing source returns at once, without creating the target.
            if (!Directory.Exists(srcDirName)) return;
            if (!Directory.Exists(dstDirName)) Directory.CreateDirectory(dstDirName);

            DirectoryInfo dinfo = new DirectoryInfo(srcDirName);
            foreach (FileInfo file in dinfo.GetFiles())
            {
                var temppath = Path.Combine(dstDirName, file.Name);
                // The true flag overwrites an existing file of the same name instead of throwing.
                file.CopyTo(temppath, true);
            }

            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dinfo.GetDirectories())
                {
                    var temppath = Path.Combine(dstDirName, subdir.Name);
                    // Each subdirectory maps to a same-named folder under the target, which the
                    // recursive call creates.
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
