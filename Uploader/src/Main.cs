/*
 * Uploads each device's stored monitoring rows to the gather server every five minutes, and zips
 * and uploads files listed in manifest files dropped into the storage folder. Startup runs from
 * App.Main to UploaderMain.OnStartup to Uploader.ProcStart, which arms a one-shot timer and a
 * FileSystemWatcher. On each timer tick, the device list is read from the settings JSON. For each
 * device the database is pruned, its rows are uploaded, and it is pruned again; the executor is
 * started for that device when anything was sent. The _datetime map carries the newest uploaded
 * timestamp per database from upload to delete, so a failed delete is retried on the next tick.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Timers;
using System.Data.SQLite;
using System.IO.Compression;
using System.Collections.Generic;
using NLog;
using Newtonsoft.Json;
using System.Reflection;
using System.Threading;


/// <summary>
/// Uploader
/// </summary>

namespace Uploader
{
    public static class App
    {
        /// <summary>
        /// WPF requires the entry thread to be single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            try
            {
                // Run blocks until the WPF application shuts down; all real work starts from
                // OnStartup.
                UploaderMain app = new UploaderMain();
                app.Run();
            }
            catch (Exception) {}
        }
    }

    /// <summary>
    /// WPF application whose startup hands control to Uploader and ends the process with exit code
    /// 1 when ProcStart reports failure.
    /// </summary>
    public class UploaderMain : System.Windows.Application
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            base.OnStartup(e);
            Uploader uploader = new Uploader();
            if (!uploader.ProcStart())
            {
                Environment.Exit(1);
            }
        }
    }

    /// <summary>
    /// Keeps suspend disabled for as long as an instance lives: the constructor calls
    /// DisableSuspend, and Dispose or the finalizer calls EnableSuspend.
    /// </summary>
    public class SuspendDisabler : IDisposable
    {
        public SuspendDisabler()
        {
            ExecutionState.DisableSuspend();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {}
            ExecutionState.EnableSuspend();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Suppressing finalization after an explicit Dispose keeps EnableSuspend from running
            // a second time from the finalizer.
            GC.SuppressFinalize(this);
        }

        ~SuspendDisabler()
        {
            this.Dispose(false);
        }
    }

    public class Uploader
    {
        private static readonly string URL_HTTPS = "https://";
        private static readonly string URL_EVENT = "/s/devices/statuses/event";
        private static readonly string URL_PRESIGNED = "/s/nvram/presigned";
        private static readonly string EXECUTOR = "DC Agent for PELRETEC Executor.exe";

        private readonly Logger _logger;
        private readonly string _dbFilePath;
        private readonly string _folderPath;
        private readonly string _uploaderURL;
        private readonly string _presignedURL;
        /// <summary>
        /// Keyed by database file path, this holds the datetime of the newest row confirmed
        /// uploaded; DateTime.MinValue means no uploaded rows are waiting to be deleted.
        /// </summary>
        private readonly Dictionary<string, DateTime> _datetime;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Held in a field so that the watcher is not collected once ProcStart has set it up.
        /// </summary>
        private FileSystemWatcher _fsw;
        /// <summary>
        /// Watcher events come on pool threads; one handler at a time goes through the manifests.
        /// </summary>
        private readonly object _nvramLock = new object();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Uploader()
        {
            // Logger
            _logger = LogManager.GetCurrentClassLogger();
            UploadLib.Upload.SetLog(UploaderConst.OutputDir);
            UploadLib.Upload.SetJson(UploaderConst.UploaderConfig);

            // Parameter
            _dbFilePath = Path.Combine(UploaderSetting.WorkingPath, UploaderSetting.DatabasePath);
            _folderPath = Path.Combine(UploaderSetting.WorkingPath, UploaderSetting.Storage);
            // The host is placed between the scheme and the path with no separator added, so
            // GatherServerURL has to be a bare host with no scheme or trailing slash.
            _uploaderURL = URL_HTTPS + UploaderSetting.GatherServerURL + URL_EVENT;
            _presignedURL = URL_HTTPS + UploaderSetting.GatherServerURL + URL_PRESIGNED;
            _datetime = new Dictionary<string, DateTime>();

            // Version
            Assembly assm = Assembly.GetExecutingAssembly();
            AssemblyInformationalVersionAttribute ver = (AssemblyInformationalVersionAttribute)Attribute.GetCustomAttributes(assm, typeof(AssemblyInformationalVersionAttribute)).First();
            _logger.Debug("Version=" + ver.InformationalVersion);

            // Process
            Process ps = Process.GetCurrentProcess();
            _logger.Info("Process=" + ps.Id.ToString());

            // Debug output
            _logger.Debug(UploaderConst.OutputDir);
            _logger.Debug(_dbFilePath);
            _logger.Debug(_folderPath);
            _logger.Debug(_uploaderURL);
            _logger.Debug(_presignedURL);
        }

        /// <summary>
        /// 開始処理
        /// </summary>
        /// <returns>開始結果</returns>
        public bool ProcStart()
        {
            // Suspend stays disabled only until Console.ReadLine returns; it is re-enabled as the
            // using block exits, before ProcStart returns.
            using (new SuspendDisabler())
            {
                // Timer
                _logger.Info("===== Timer Start =====");
                _timer = new System.Timers.Timer
                {
                    Interval = 300000, // 5min
                };
                _timer.Elapsed += Timer_HistoryUpload;
                // With AutoReset off, the timer fires once; Timer_HistoryUpload restarts it in its
                // finally block, so each run starts five minutes after the previous one ends and
                // runs never overlap.
                _timer.AutoReset = false;
                _timer.Start();

                _logger.Info("===== FileSystemWatcher Start =====");
                // FileSystemWatcher
                _fsw = new FileSystemWatcher
                {
                    Path = _folderPath,
                    Filter = "*.files",
                    NotifyFilter = NotifyFilters.FileName,
                };
                // Only the creation of a matching file raises the handler; the handler then
                // processes every manifest in the folder, not just the new one.
                _fsw.Created += Fsw_NvramUpload;
                _fsw.EnableRaisingEvents = true;

                // Blocks the startup thread until a line is read from standard input.
                Console.ReadLine();
            }
            return true;
        }

        /// <summary>
        /// Timer History Upload
        /// </summary>
        /// <param name="sender">イベントソース</param>
        /// <param name="e">イベントデータ</param>
        public void Timer_HistoryUpload(Object sender, EventArgs e)
        {
            _logger.Info("===== Timer_HistoryUpload Start =====");
            try
            {
                // get json data
                dynamic data = JsonConvert.DeserializeObject(File.ReadAllText(UploaderConst.SettingJson));
                // The settings JSON is read as dynamic, so each device entry is expected to have
                // ip and serial members; if devices is missing, the tick does nothing.
                if (data.devices != null)
                {
                    foreach (var d in data.devices)
                    {
                        // Each device has its own database file named by its ip, so an ip value X
                        // maps to database_X.db under the database folder.
                        string file = Path.Combine(_dbFilePath, String.Format("database_{0}.db", d.ip));
                        _logger.Trace(file);
                        bool ret = Read_HistoryUpload(file);

                        // The executor is started only for devices where at least one row got a
                        // 200 response on this tick.
                        if (ret == true)
                        {
                            try
                            {
                                // Process execution
                                using (var process = new Process())
                                {
                                    process.StartInfo.UseShellExecute = false;
                                    process.StartInfo.RedirectStandardOutput = false;
                                    process.StartInfo.FileName = EXECUTOR;
                                    // The fixed option comes first, followed by the device serial.
                                    process.StartInfo.Arguments = "-1001 " + d.serial;
                                    process.Start();
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.Error(ex);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
            }
            finally
            {
                _logger.Info("===== _timer.Start =====");
                // The restart sits in finally so that a failed tick, including an unreadable
                // settings file, still schedules the next one.
                _timer.Start();
            }
            _logger.Info("===== Timer_HistoryUpload End =====");
        }

        /// <summary>
        /// History Upload
        /// </summary>
        /// <param name="dbFile">DBファイル</param>
        /// <returns></returns>
        bool Read_HistoryUpload(string dbFile)
        {
            _logger.Trace("===== Read_HistoryUpload Start =====");
            bool ret = false;

            try
            {
                // Dictionary
                if (!_datetime.ContainsKey(dbFile))
                {
                    _datetime[dbFile] = DateTime.MinValue;
                }

                // Old data is deleted in advance
                Delete_History10days(dbFile);
                Delete_HistoryUpload(dbFile);

                // Connect Builder
                SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder
                {
                    DataSource = dbFile,
                    ReadOnly = true,
                };

                // DB Open
                using (var db = new SQLiteConnection(sb.ToString()))
                {
                    db.Open();
                    _logger.Trace("===== DB READ OPEN =====");
                    using (var command = new SQLiteCommand(db))
                    {
                        // Select
                        command.CommandText = "SELECT * FROM monitoring ORDER BY datetime";
                        using (var result = command.ExecuteReader())
                        {
                            while (result.Read())
                            {
                                _logger.Debug((DateTime)result["datetime"]);

                                // Upload
                                int ret_http = UploadLib.Upload.PostData(_uploaderURL, result["data"].ToString());

                                // The first non-200 response ends the loop. For example, if rows
                                // at 10:00 and 10:05 return 200 and the 10:10 row gets 500,
                                // _datetime holds 10:05 and the 10:10 row and later ones stay for
                                // the next tick.
                                if (ret_http != 200)
                                {
                                    break;
                                }
                                else
                                {
                                    _datetime[dbFile] = (DateTime)result["datetime"];
                                    ret = true;
                                }
                            }
                        }
                    }
                    _logger.Trace("===== DB READ END =====");
                }

                // Uploaded data is deleted
                Delete_HistoryUpload(dbFile);
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
            }

            _logger.Trace("===== Read_HistoryUpload End =====");
            return ret;
        }

        /// <summary>
        /// Delete History Upload
        /// </summary>
        /// <param name="dbFile">DBファイル</param>
        void Delete_HistoryUpload(string dbFile)
        {
            try
            {
                _logger.Trace(_datetime[dbFile]);
                // Short-circuit evaluation means the lock is requested only when something is
                // waiting to be deleted; if LockFile returns false, the stored datetime is kept
                // for a retry on the next tick.
                if ((_datetime[dbFile] != DateTime.MinValue)
                    && (UploadLib.Upload.LockFiles.LockFile(dbFile, 5)))
                {
                    // Connect Builder
                    SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder
                    {
                        DataSource = dbFile,
                    };

                    // DB Open
                    using (var db = new SQLiteConnection(sb.ToString()))
                    {
                        db.Open();
                        _logger.Trace("===== DB DELETE OPEN =====");
                        using (var command = new SQLiteCommand(db))
                        {
                            // Delete
                            command.CommandText = "DELETE FROM monitoring WHERE datetime <= @PARAM1";
                            // The boundary is passed as text in yyyy-MM-dd HH:mm:ss.fff form and
                            // compared with the stored datetime column by SQLite.
                            command.Parameters.Add(new SQLiteParameter("@PARAM1", _datetime[dbFile].ToString("yyyy-MM-dd HH:mm:ss.fff")));
                            command.ExecuteNonQuery();
                            // The marker is reset only after the delete statement completes; if it
                            // throws, the catch below leaves the value in place for a retry.
                            _datetime[dbFile] = DateTime.MinValue;
                        }
                        _logger.Trace("===== DB DELETE END =====");
                    }
                    UploadLib.Upload.LockFiles.UnLockFile(dbFile);
                }
            }
            catch (Exception ex)
            {
                // Unlocking also happens on failure so the database lock is released; this runs
                // even if the exception came before the lock was taken.
                UploadLib.Upload.LockFiles.UnLockFile(dbFile);
                _logger.Info("===== DB DELETE NG =====");
                _logger.Debug(ex);
            }
        }

        /// <summary>
        /// Delete History 11days(Normal [10days] + Margin)
        /// </summary>
        /// <param name="dbFile">DBファイル</param>
        void Delete_History10days(string dbFile)
        {
            try
            {
                // Now Datetime
                DateTime now = DateTime.Now;

                // Old Datetime
                DateTime old = now.Date;
                // The cutoff is midnight eleven days back. For example, at 15:30 on day 20 it
                // becomes 00:00:00.000 on day 9, so rows at or before that instant are deleted.
                old = old.AddDays(-11);

                if (UploadLib.Upload.LockFiles.LockFile(dbFile, 5))
                {
                    // Connect Builder
                    SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder
                    {
                        DataSource = dbFile,
                    };

                    // DB Open
                    using (var db = new SQLiteConnection(sb.ToString()))
                    {
                        db.Open();
                        _logger.Trace("===== DB DELETE OPEN =====");
                        using (var command = new SQLiteCommand(db))
                        {
                            // Delete
                            command.CommandText = "DELETE FROM monitoring WHERE datetime <= @PARAM1";
                            command.Parameters.Add(new SQLiteParameter("@PARAM1", old.ToString("yyyy-MM-dd HH:mm:ss.fff")));
                            command.ExecuteNonQuery();
                        }
                        _logger.Trace("===== DB DELETE END =====");
                    }
                    UploadLib.Upload.LockFiles.UnLockFile(dbFile);
                }
            }
            catch (Exception ex)
            {
                UploadLib.Upload.LockFiles.UnLockFile(dbFile);
                _logger.Info("===== DB DELETE NG =====");
                _logger.Debug(ex);
            }
        }

        /// <summary>
        /// NVRAM Upload (FileSystemWatcher)
        /// </summary>
        /// <param name="sender">イベントソース</param>
        /// <param name="e">イベントデータ</param>
        public void Fsw_NvramUpload(Object sender, FileSystemEventArgs e)
        {
            _logger.Info("===== Fsw_NvramUpload Start =====");
            Monitor.Enter(_nvramLock);
            try
            {
                // Files
                var files = Directory.EnumerateFiles(_folderPath, "*.files", SearchOption.TopDirectoryOnly);
                foreach (string file in files)
                {
                    _logger.Debug(file);
                    string zip_filename = "";
                    // The working archive is named after the manifest, so job1.files is zipped
                    // into job1.zip in the same folder.
                    String zip_filepath = Path.Combine(_folderPath, Path.GetFileNameWithoutExtension(file) + ".zip");
                    // Update mode opens an existing archive of that name or creates a new one.
                    using (ZipArchive archive = ZipFile.Open(zip_filepath, ZipArchiveMode.Update))
                    {
                        using (StreamReader sr = new StreamReader(file))
                        {
                            string line = "";
                            while ((line = sr.ReadLine()) != null)
                            {
                                _logger.Debug(line);

                                // ".." check
                                if (line.Contains(".."))
                                {
                                    // A rejected line stops reading the whole manifest rather than
                                    // skipping that line; entries added before it stay in the
                                    // archive.
                                    break;
                                }

                                // FileExists check
                                var addfile_filepath = Path.Combine(_folderPath, line);
                                if (!IsInFolder(addfile_filepath))
                                {
                                    break;
                                }
                                if (!File.Exists(addfile_filepath))
                                {
                                    break;
                                }

                                // Zip filename
                                if (zip_filename == string.Empty)
                                {
                                    // The uploaded archive takes its name from the first accepted
                                    // entry, so a first line of dump/a.bin gives a.zip.
                                    zip_filename = Path.GetFileNameWithoutExtension(line) + ".zip";
                                }

                                // The entry keeps the line's relative path as its name, and the
                                // source file is deleted as soon as it has been added.
                                archive.CreateEntryFromFile(addfile_filepath, line);
                                // Addfiles deleted
                                File.Delete(addfile_filepath);
                            }
                        }
                    }

                    // Files deleted
                    File.Delete(file);

                    // No File Cases
                    if (zip_filename == string.Empty)
                    {
                        // zip deleted
                        File.Delete(zip_filepath);
                    }
                    else
                    {
                        zip_filename = Path.Combine(_folderPath, zip_filename);
                        _logger.Debug(zip_filepath);
                        _logger.Debug(zip_filename);
                        File.Move(zip_filepath, zip_filename);

                        // PUT
                        int ret_http = UploadLib.Upload.PutFile(_presignedURL, zip_filename, "");
                        _logger.Debug(ret_http.ToString());

                        // An archive that was not uploaded is kept: its files are gone.
                        if (ret_http == 200)
                        {
                            File.Delete(zip_filename);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug(ex);
            }
            finally
            {
                Monitor.Exit(_nvramLock);
            }
            _logger.Info("===== Fsw_NvramUpload End =====");
        }

        /// <summary>
        /// Checks that a path lies within the watched folder
        /// </summary>
        /// <param name="path">対象パス</param>
        /// <returns>判定結果</returns>
        private bool IsInFolder(string path)
        {
            // With an empty folder setting, the current directory is used as the base.
            string baseDir = string.IsNullOrEmpty(_folderPath) ? Directory.GetCurrentDirectory() : Path.GetFullPath(_folderPath);
            // The trailing separator stops sibling folders from matching. For example, with a base
            // of C:\work\storage, the path C:\work\storage2\a.bin does not start with
            // C:\work\storage\ and is rejected.
            baseDir = baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            // Windows paths are case-insensitive, so an ordinal ignore-case prefix test is used on
            // the fully resolved path.
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }
    }
}
