/*
 * Runs a single Uploader for the whole class, started as its App does, with standard input
 * replaced by a LineGate so the test decides when ProcStart returns. Tests seed the printer
 * monitor's SQLite database with WriteRows, drop manifests into the storage folder with
 * DropManifest, and read what the gather server got from events.jsonl and the uploads folder under
 * STUB_RUN. Counts taken before an action, from EventCount and ExecutorCalls, let each test look
 * only at lines it added itself. Other tests call the static Upload helpers directly and reset the
 * static web service settings they change.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using UploadLib;
using UploadLib.AwsCommunication;
using Xunit;

namespace PCAgent.Tests
{
    /// <summary>
    /// A standard input that the test controls: ReadLine blocks until Release.
    /// </summary>
    public class LineGate : TextReader
    {
        /// <summary>
        /// Set on the first ReadLine, which tells the fixture that ProcStart has finished its
        /// startup and is waiting on input.
        /// </summary>
        public readonly ManualResetEventSlim Reading = new ManualResetEventSlim();
        readonly ManualResetEventSlim line = new ManualResetEventSlim();

        public override string ReadLine()
        {
            Reading.Set();
            // Blocks every caller until Release; after that each read returns "exit" at once.
            line.Wait();
            return "exit";
        }

        public void Release() => line.Set();
    }

    /// <summary>
    /// The Uploader as its App starts it: constructed from the settings file, ProcStart on its own thread,
    /// blocked on standard input.
    /// </summary>
    public class UploaderFixture : IDisposable
    {
        public readonly Uploader.Uploader Uploader;
        readonly LineGate stdin = new LineGate();
        readonly Thread thread;

        public UploaderFixture()
        {
            // Reading DataDir runs TestEnvironment's static constructor, which writes setting.json
            // before the Uploader reads it.
            Assert.NotNull(TestEnvironment.DataDir);
            Uploader = new Uploader.Uploader();
            // Replaced before the thread starts, so ProcStart's reads from the console reach the
            // gate.
            Console.SetIn(stdin);
            thread = new Thread(() => Uploader.ProcStart());
            thread.Start();
            // If ProcStart does not reach standard input within 10 seconds, the fixture fails.
            Assert.True(stdin.Reading.Wait(10000), "ProcStart did not reach standard input");
        }

        public void Dispose()
        {
            // Releasing the gate lets ProcStart read "exit"; Join waits up to 10 seconds and does
            // not stop the thread if it is still running after that.
            stdin.Release();
            thread.Join(10000);
        }
    }

    public class UploaderTests : IClassFixture<UploaderFixture>
    {
        readonly UploaderFixture fixture;
        /// <summary>
        /// The database is named after the device's IP, as in setting.json.
        /// </summary>
        readonly string db = Path.Combine(TestEnvironment.DataDir, "data", "DB", "database_" + TestEnvironment.Ip + ".db");
        readonly string storage = Path.Combine(TestEnvironment.DataDir, "data", "storage");
        readonly string events = Path.Combine(TestEnvironment.StubRun, "events.jsonl");
        readonly string eventUrl = "https://" + TestEnvironment.GatherUrl + "/s/devices/statuses/event";

        public UploaderTests(UploaderFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void HistoryUploadPostsRowsInOrderDeletesThemAndStartsTheExecutor()
        {
            var now = DateTime.Now;
            // Rows go in out of time order; r1 is 3 minutes old, r2 2 and r3 1, and one row is 12
            // days old.
            WriteRows((now.AddDays(-12), Row("old")), (now.AddMinutes(-1), Row("r3")), (now.AddMinutes(-3), Row("r1")), (now.AddMinutes(-2), Row("r2")));
            var sent = EventCount();
            var calls = TestEnvironment.ExecutorCalls().Length;

            fixture.Uploader.Timer_HistoryUpload(null, EventArgs.Empty);

            var posted = File.ReadLines(events).Skip(sent).Select(JObject.Parse).ToList();
            // Posted oldest first, r1, r2, r3, and the 12-day-old row is not among them.
            Assert.Equal(new[] { "r1", "r2", "r3" }, posted.Select(e => (string)e["Header"]["Id"]));
            // SendDateTime is a compact timestamp: 8 digits, T, 6 digits, Z.
            Assert.All(posted, e => Assert.Matches(@"^\d{8}T\d{6}Z$", (string)e["Header"]["SendDateTime"]));
            // Every row is gone afterwards, the old unsent one included.
            Assert.Equal(0, RowCount());
            // After the upload the executor is called with -1001 and the serial.
            TestEnvironment.WaitFor(() => TestEnvironment.ExecutorCalls().Skip(calls).Contains("-1001 " + TestEnvironment.Serial), 20, "the executor");
        }

        [Fact]
        public void HistoryUploadStopsAtTheFirstRowThatIsNotJson()
        {
            var now = DateTime.Now;
            WriteRows((now.AddMinutes(-3), Row("n1")), (now.AddMinutes(-2), "not json"), (now.AddMinutes(-1), Row("n3")));
            var sent = EventCount();

            fixture.Uploader.Timer_HistoryUpload(null, EventArgs.Empty);

            // Only n1 is posted; the non-JSON row ends the run, so n3 behind it is not sent.
            Assert.Equal(new[] { "n1" }, File.ReadLines(events).Skip(sent).Select(l => (string)JObject.Parse(l)["Header"]["Id"]));
            // The bad row and n3 stay in the table.
            Assert.Equal(2, RowCount());
            // Empties the table so the leftover rows do not reach later tests.
            WriteRows();
        }

        [Fact]
        public void ManifestDroppedIntoStorageIsZippedUploadedAndDeleted()
        {
            var id = Guid.NewGuid().ToString("N");
            // One file at the top of storage and one in a subfolder, both listed relative to
            // storage.
            var files = new[] { id + "-a.bin", "sub/" + id + "-b.bin" };
            foreach (var f in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(storage, f)));
                File.WriteAllText(Path.Combine(storage, f), "content of " + f);
            }

            DropManifest(id, files);

            // The archive is named after the first listed file with .zip in place of its
            // extension.
            TestEnvironment.WaitFor(() => File.Exists(TestEnvironment.Uploaded(id + "-a.zip")), 20, "the upload");
            using (var zip = ZipFile.OpenRead(TestEnvironment.Uploaded(id + "-a.zip")))
            {
                // Ordering by length puts the top-level name before the longer subfolder path,
                // matching the manifest's order.
                Assert.Equal(files, zip.Entries.Select(e => e.FullName).OrderBy(n => n.Length));
            }
            Assert.All(files, f => Assert.False(File.Exists(Path.Combine(storage, f))));
            // Not recursive: no file starting with the id, the manifest included, is left at the
            // top of storage.
            Assert.Empty(Directory.GetFiles(storage, id + "*"));
        }

        [Fact]
        public void ManifestsDroppedTogetherAreEachUploadedWhole()
        {
            var id = Guid.NewGuid().ToString("N");
            var jobs = new[] { id + "x", id + "y", id + "z" };
            foreach (var f in jobs.SelectMany(j => new[] { j + "1", j + "2", j + "3" }))
            {
                File.WriteAllText(Path.Combine(storage, f), f);
            }

            foreach (var j in jobs)
            {
                // All three manifests are dropped back to back, so the watcher sees them close
                // together.
                DropManifest(j, new[] { j + "1", j + "2", j + "3" });
            }

            foreach (var j in jobs)
            {
                TestEnvironment.WaitFor(() => File.Exists(TestEnvironment.Uploaded(j + "1.zip")), 20, "the upload of " + j);
                using (var zip = ZipFile.OpenRead(TestEnvironment.Uploaded(j + "1.zip")))
                {
                    // Each archive holds exactly its own three files, in manifest order.
                    Assert.Equal(new[] { j + "1", j + "2", j + "3" }, zip.Entries.Select(e => e.FullName));
                }
            }
            Assert.Empty(Directory.GetFiles(storage, id + "*"));
        }

        [Fact]
        public void ArchiveThatTheServerFailsToTakeIsKept()
        {
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(storage, id + "-a.bin"), "dump");
            // The gather server stand-in cannot store the upload where a folder of that name stands.
            Directory.CreateDirectory(TestEnvironment.Uploaded(id + "-a.zip"));
            try
            {
                DropManifest(id, new[] { id + "-a.bin" });

                TestEnvironment.WaitFor(() => File.Exists(Path.Combine(storage, id + "-a.zip")), 20, "the archive");
                // Waits some more to show the archive stays in storage after the failed upload and
                // is not deleted.
                Thread.Sleep(3000);
                using (var zip = ZipFile.OpenRead(Path.Combine(storage, id + "-a.zip")))
                {
                    Assert.Equal(new[] { id + "-a.bin" }, zip.Entries.Select(e => e.FullName));
                }
            }
            finally
            {
                // Both the blocking folder and the kept archive are removed, so later tests start
                // clean.
                Directory.Delete(TestEnvironment.Uploaded(id + "-a.zip"));
                File.Delete(Path.Combine(storage, id + "-a.zip"));
            }
        }

        [Fact]
        public void ManifestLineWithDotsOutsideTheFolderOrMissingEndsTheList()
        {
            var id = Guid.NewGuid().ToString("N");
            var outside = Path.Combine(TestEnvironment.DataDir, id + "-outside.bin");
            File.WriteAllText(outside, "outside");
            File.WriteAllText(Path.Combine(storage, "..", id + "-dots.bin"), "dots");
            foreach (var f in new[] { "x1", "x2", "y1", "y2", "z1", "z2" })
            {
                File.WriteAllText(Path.Combine(storage, id + f), f);
            }

            // Three kinds of bad line: a path climbing out with .., an absolute path outside
            // storage, and a file that does not exist.
            var cases = new[] { ("x", "../" + id + "-dots.bin"), ("y", outside), ("z", id + "missing") };
            foreach (var (c, line) in cases)
            {
                // In each manifest a good file comes before the bad line and another one after it.
                DropManifest(id + c, new[] { id + c + "1", line, id + c + "2" });
                TestEnvironment.WaitFor(() => File.Exists(TestEnvironment.Uploaded(id + c + "1.zip")), 20, "the upload of " + c);
                using (var zip = ZipFile.OpenRead(TestEnvironment.Uploaded(id + c + "1.zip")))
                {
                    // Only the file before the bad line is zipped.
                    Assert.Equal(new[] { id + c + "1" }, zip.Entries.Select(e => e.FullName));
                }
                // The file after the bad line is not touched and stays in storage.
                Assert.True(File.Exists(Path.Combine(storage, id + c + "2")));
            }
            // Files outside storage that were named in a manifest are never deleted.
            Assert.True(File.Exists(outside));
            Assert.True(File.Exists(Path.Combine(storage, "..", id + "-dots.bin")));
        }

        [Fact]
        public void SetJsonAppliesCloudProxyAndJobNameMasking()
        {
            var path = Path.Combine(TestEnvironment.DataDir, "upload-settings.json");
            // Proxy credentials are written in Base64; the assertions below expect them decoded.
            File.WriteAllText(path, new JObject
            {
                ["cloud"] = "ali",
                ["proxy"] = "localhost",
                ["proxy_port"] = "3128",
                ["proxy_user_name"] = TestEnvironment.Base64("proxy-user"),
                ["proxy_password"] = TestEnvironment.Base64("proxy-pass"),
                ["uploadJobName"] = true,
            }.ToString());
            try
            {
                // SetJson sets the static WebService state that the asserts read.
                Upload.SetJson(path);

                Assert.True(DCAWebServiceHelper.WebService.UsableAli);
                var proxy = (WebProxy)DCAWebServiceHelper.WebService.UsableProxy;
                // Host and port from the settings become an http proxy address.
                Assert.Equal(new Uri("http://localhost:3128/"), proxy.Address);
                var credential = proxy.Credentials.GetCredential(proxy.Address, "Basic");
                Assert.Equal(("proxy-user", "proxy-pass"), (credential.UserName, credential.Password));
            }
            finally
            {
                // Reset in finally, since these statics would otherwise send every later upload
                // through this proxy and backend.
                DCAWebServiceHelper.WebService.UsableAli = false;
                DCAWebServiceHelper.WebService.UsableProxy = null;
            }

            var job = "secret-" + Guid.NewGuid().ToString("N");
            var sent = EventCount();
            // Job name masking stays on after the reset, so this post goes out masked in the log.
            Assert.Equal(200, Upload.PostData(eventUrl, "{\"Header\":{\"Id\":\"mask\"},\"JobName\":\"" + job + "\"}"));

            // The server gets the real job name in the body.
            Assert.Equal(job, (string)JObject.Parse(File.ReadLines(events).Skip(sent).Single())["JobName"]);
            var log = string.Concat(Directory.GetFiles(Path.Combine(TestEnvironment.DataDir, "data", "log"), "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
            // The log shows the job name as "?" and nowhere in plain text.
            Assert.Contains("\"JobName\":\"?\"", log);
            Assert.DoesNotContain(job, log);
        }

        [Fact]
        public void PostDataAndPutFileAnswerWithErrorCodes()
        {
            // 1001 when the body is not JSON, 1002 when the host cannot be reached; real HTTP
            // statuses such as 404 pass through, and a missing file to put also gives 1002.
            Assert.Equal(1001, Upload.PostData(eventUrl, "not json"));
            Assert.Equal(1002, Upload.PostData("https://localhost:1/s/devices/statuses/event", Row("unreachable")));
            Assert.Equal(404, Upload.PutFile("https://" + TestEnvironment.GatherUrl + "/s/unknown/presigned", Path.Combine(TestEnvironment.DataDir, "setting.json")));
            Assert.Equal(1002, Upload.PutFile("https://" + TestEnvironment.GatherUrl + "/s/nvram/presigned", Path.Combine(TestEnvironment.DataDir, "missing.zip")));
        }

        [Fact]
        public void PostDataThatFailsThroughTheSetProxyIsSentThroughAUsersProxy()
        {
            // The .invalid name never resolves, so the post can only work through a proxy.
            var url = "http://gather.invalid/s/devices/statuses/event";
            DCAWebServiceHelper.WebService.UsableProxy = new WebProxy("http://127.0.0.1:1");
            // With the set proxy refusing connections and no user proxy, the post fails with 1002.
            Assert.Equal(1002, Upload.PostData(url, Row("refused")));

            // A user's manual proxy setting, as Windows keeps it under HKEY_USERS.
            using (var settings = Registry.Users.CreateSubKey(@"pcagent-tests\Software\Microsoft\Windows\CurrentVersion\Internet Settings"))
            {
                settings.SetValue("ProxyEnable", 1);
                settings.SetValue("ProxyServer", "127.0.0.1:" + ProxyAnswering(200));
            }
            try
            {
                // Answered with an error by the set proxy, then refused by it.
                foreach (var setProxy in new[] { ProxyAnswering(502), 1 })
                {
                    DCAWebServiceHelper.WebService.UsableProxy = new WebProxy("http://127.0.0.1:" + setProxy);
                    Assert.Equal(200, Upload.PostData(url, Row("proxied")));
                }
            }
            finally
            {
                DCAWebServiceHelper.WebService.UsableProxy = null;
                // The whole test key is removed so later tests see no user proxy.
                Registry.Users.DeleteSubKeyTree("pcagent-tests");
            }
        }

        [Fact]
        public void LockFileTimesOutWhileAnotherThreadOrProgramHoldsTheLock()
        {
            // Another thread through LockFiles, or another program holding the file's named mutex.
            foreach (var outside in new[] { false, true })
            {
                var file = Path.Combine(storage, Guid.NewGuid().ToString("N") + ".db");
                var held = new ManualResetEventSlim();
                var release = new ManualResetEventSlim();
                var holder = new Thread(() =>
                {
                    // The mutex is named after the file name without extension; created with
                    // initial ownership, so this thread holds it.
                    using (var mutex = outside ? new Mutex(true, Path.GetFileNameWithoutExtension(file)) : null)
                    {
                        Assert.True(outside || Upload.LockFiles.LockFile(file, 1));
                        held.Set();
                        release.Wait();
                        if (outside)
                        {
                            // A mutex has to be released by the thread that owns it, which is why
                            // the holder thread does it itself.
                            mutex.ReleaseMutex();
                        }
                        else
                        {
                            Upload.LockFiles.UnLockFile(file);
                        }
                    }
                });
                holder.Start();
                held.Wait();

                // While the holder has the lock, a second attempt returns false instead of waiting
                // forever.
                Assert.False(Upload.LockFiles.LockFile(file, 1));
                release.Set();
                holder.Join();
                // Once the holder lets go, the lock can be taken again, and it is released
                // straight away.
                Assert.True(Upload.LockFiles.LockFile(file, 1));
                Upload.LockFiles.UnLockFile(file);
            }
        }

        /// <summary>A proxy on this machine that answers every request with status, without passing it on.</summary>
        static int ProxyAnswering(int status)
        {
            // Port 0 lets the system pick a free port, which is returned at the end.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                // Serves one connection after another for as long as the process lives; a
                // background thread does not keep the process alive.
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream);
                        var length = 0;
                        // Reads header lines up to the empty line that ends them.
                        for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        {
                            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            {
                                // The 15 characters of "Content-Length:" are cut off;
                                // "Content-Length: 42" leaves " 42", which int.Parse accepts as
                                // 42.
                                length = int.Parse(line.Substring(15));
                            }
                        }
                        // The body is read and discarded, so the client has sent it all before the
                        // answer comes.
                        reader.ReadBlock(new char[length], 0, length);
                        // An empty answer with Connection: close, so each request uses a
                        // connection of its own.
                        var answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Stand-in\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        stream.Write(answer, 0, answer.Length);
                    }
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Row("r1") gives {"Header":{"Id":"r1"},"JobName":"job-r1"}.
        /// </summary>
        static string Row(string id) => "{\"Header\":{\"Id\":\"" + id + "\"},\"JobName\":\"job-" + id + "\"}";

        int EventCount() => File.Exists(events) ? File.ReadLines(events).Count() : 0;

        /// <summary>Writes the printer monitor's database: table monitoring, datetime and JSON data.</summary>
        void WriteRows(params (DateTime at, string data)[] rows)
        {
            using (var connection = new SQLiteConnection("Data Source=" + db))
            {
                connection.Open();
                // Creates the table on first use and empties it, so each call leaves exactly the
                // rows given; with no rows it clears the table.
                Execute(connection, "CREATE TABLE IF NOT EXISTS monitoring (datetime DATETIME, data TEXT)");
                Execute(connection, "DELETE FROM monitoring");
                foreach (var (at, data) in rows)
                {
                    // Timestamps are stored as local time text with milliseconds, for example
                    // 2024-01-01 12:00:00.000.
                    Execute(connection, "INSERT INTO monitoring (datetime, data) VALUES (@at, @data)",
                        ("@at", at.ToString("yyyy-MM-dd HH:mm:ss.fff")), ("@data", data));
                }
            }
        }

        long RowCount()
        {
            using (var connection = new SQLiteConnection("Data Source=" + db))
            using (var command = new SQLiteCommand("SELECT COUNT(*) FROM monitoring", connection))
            {
                connection.Open();
                // SQLite returns COUNT(*) as a 64-bit integer, hence the long.
                return (long)command.ExecuteScalar();
            }
        }

        static void Execute(SQLiteConnection connection, string sql, params (string name, string value)[] parameters)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                foreach (var (name, value) in parameters)
                {
                    // Values go in as parameters, so rows such as "not json" are stored exactly as
                    // written.
                    command.Parameters.Add(new SQLiteParameter(name, value));
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes the manifest beside the storage folder and links it in, so that it is whole when the
        /// watcher sees it created, as the writer of a manifest must make sure.
        /// </summary>
        void DropManifest(string name, string[] lines)
        {
            var draft = Path.Combine(TestEnvironment.DataDir, name + ".draft");
            File.WriteAllLines(draft, lines);
            // A hard link makes the .files name appear with its whole content at once; the link
            // keeps the data after the draft name is deleted.
            Process.Start("ln", "\"" + draft + "\" \"" + Path.Combine(storage, name + ".files") + "\"").WaitForExit();
            File.Delete(draft);
        }
    }
}
