/*
 * Drives a running Request Server end to end through MQTT. A class fixture builds the server on a
 * thread that then runs its dispatcher, waits until it is connected, and watches the job update
 * topic for the whole class. Each test publishes a job notify message and waits for the replies
 * the server posts for that job. The fixture is shared and the ByName orderer runs the tests in
 * name order, so state carries from one test to the next and R7, which exits the server, comes
 * last. AliCloudTests drives the Ali backend directly on a dispatcher of its own and checks how
 * its state codes map to request results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using RequestServer;
using RequestServer.AwsCommunication;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PCAgent.Tests
{
    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Sorts by the bare method name, so the R1_ tests run before the R2_ tests, and so on up
        /// to R7_; tests with the same prefix are ordered by the rest of their names.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name);
    }

    /// <summary>
    /// The Request Server as its App runs it: constructed, ProcStart, then the dispatcher of its thread runs; the
    /// first connection comes after 20 s.
    /// </summary>
    public class RequestServerFixture : IDisposable
    {
        /// <summary>
        /// Assigned inside the init action on the dispatcher thread; StartDispatcher waits until
        /// init has run, so the field is set before the constructor goes on.
        /// </summary>
        public RequestServer.RequestServer Server;
        /// <summary>
        /// Field initializers run before the constructor body, so the subscription exists before
        /// the server starts and no reply is missed; the '+' level matches every job id.
        /// </summary>
        public readonly MqttWatch Replies = new MqttWatch("mivolix/things/" + TestEnvironment.AgentCode + "/jobs/+/update");
        /// <summary>
        /// Taken before the server starts, so R1 can show that this start added exactly one
        /// certificate request.
        /// </summary>
        public readonly int CertificateRequestsBefore = CertificateRequests();

        public RequestServerFixture()
        {
            // Set in the process environment before the server is built, so everything the server
            // reads or starts afterwards sees this value.
            Environment.SetEnvironmentVariable("EXECUTOR_DUMP_MS", "3000");
            // Construction and ProcStart run on the same thread whose dispatcher is then pushed,
            // so work the server queues on its dispatcher runs on that thread.
            TestEnvironment.StartDispatcher(() =>
            {
                Server = new RequestServer.RequestServer();
                Server.ProcStart();
            });
            // WaitFor polls every 200 ms; after 90 seconds it fails by assertion and the fixture,
            // and with it every test of the class, fails.
            TestEnvironment.WaitFor(Connected, 90, "the MQTT connection");
        }

        /// <summary>
        /// True only when both bits of 0x06 are set: a status of 0x02 gives 0x02, which is not
        /// 0x06, so false; a status of 0x07 gives 0x06, so true.
        /// </summary>
        public static bool Connected() => (TwoWayCommHandler.GetInstance(null).GetCommStatus() & 0x06) == 0x06;

        public static int CertificateRequests()
        {
            var log = Path.Combine(TestEnvironment.StubRun, "gather.log");
            // Counts only the POSTs to the certificate path that were answered with 200; before
            // the log file exists the count is 0.
            return File.Exists(log) ? File.ReadLines(log).Count(l => l.Contains("\"POST /s/devices/certificate HTTP/1.1\" 200")) : 0;
        }

        public void Dispose()
        {
            // Only the watch is released here; the server is not stopped, which is left to R7.
            Replies.Dispose();
        }
    }

    /// <summary>
    /// xUnit looks the orderer up by its type name and assembly name, so both strings must match
    /// the ByName class above.
    /// </summary>
    [TestCaseOrderer("PCAgent.Tests.ByName", "PCAgent.Tests")]
    public class RequestServerTests : IClassFixture<RequestServerFixture>
    {
        readonly RequestServerFixture fixture;

        public RequestServerTests(RequestServerFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void R1_ConnectsWithTheDownloadedCertificateCachedEncrypted()
        {
            var cache = Path.Combine(TestEnvironment.DataDir, "data", "TWCInfo.dat");
            // The cache is decrypted with AES under the agent code and parsed as loose JSON, so
            // the member reads below fail at run time if a key is missing.
            dynamic cert = Newtonsoft.Json.JsonConvert.DeserializeObject(CryptoFile.DecryptFileData(CryptoEngine.AlgorithmType.AES, TestEnvironment.AgentCode, cache));
            Assert.Equal("localhost", (string)cert.EndPoint);
            Assert.Contains("BEGIN CERTIFICATE", (string)cert.Certification);
            // One more request than before the fixture: the fixture's start fetched the
            // certificate once.
            Assert.Equal(fixture.CertificateRequestsBefore + 1, RequestServerFixture.CertificateRequests());

            // A later start, a new handler, reads the cache and does not ask the gather server.
            var type = typeof(TwoWayCommHandler);
            // The non-public constructor builds a second handler for the same server without going
            // through GetInstance, so the shared handler stays as it is.
            var later = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { fixture.Server }, null);
            // Given the same identified number as the running agent, so that the new handler works
            // with the same cache.
            type.GetField("m_IdentifiedNo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(later, TestEnvironment.AgentCode);
            Assert.True((bool)type.GetMethod("GetCert", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(later, null));
            Assert.Contains("RootCA", (string)type.GetField("m_CertInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(later));
            // The count has not changed after GetCert, which shows the certificate came from the
            // cache and not from the gather server.
            Assert.Equal(fixture.CertificateRequestsBefore + 1, RequestServerFixture.CertificateRequests());
        }

        [Fact]
        public void R1_ProxyCredentialsReachTheConnectionSettingsAsGiven()
        {
            var type = typeof(TwoWayCommHandler);
            var handler = Activator.CreateInstance(type, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { fixture.Server }, null);
            // A backslash in the user name and quotes and dollar signs in the password check that
            // the values survive JSON escaping unchanged.
            type.GetField("m_ProxyID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, @"OFFICE\proxy.user");
            type.GetField("m_ProxyPW", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(handler, "pa$$\"word\"");

            // GetCommInfo builds m_CommInfo as a JSON string; parsing it back and comparing shows
            // the values arrive exactly as they were set.
            Assert.True((bool)type.GetMethod("GetCommInfo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, null));
            var settings = Newtonsoft.Json.Linq.JObject.Parse((string)type.GetField("m_CommInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handler));
            Assert.Equal(@"OFFICE\proxy.user", (string)settings["proxy_user_name"]);
            Assert.Equal("pa$$\"word\"", (string)settings["proxy_password"]);
        }

        [Fact]
        public void R2_GetStatusAnswersAcceptedThenTheExecutorsResult()
        {
            // Type 1 for a configured serial and for one the agent does not know; each job first
            // gets ACCEPTED and then the result.
            Request("r2-known", TestEnvironment.Serial, 1);
            Request("r2-unknown", "UNKNOWN", 1);

            Assert.Equal(new[] { "ACCEPTED", "SUCCESS" }, Statuses("r2-known", 2));
            Assert.Equal(new[] { "ACCEPTED", "FAILURE" }, Statuses("r2-unknown", 2));
        }

        [Fact]
        public void R2_GetStatusAnswersAnExecutorThatPrintsMuchOrIsMissing()
        {
            // The executor next to the test binaries is moved aside and swapped in turn for a
            // noisy script and for nothing at all.
            var executor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DC Agent for PELRETEC Executor.exe");
            File.Move(executor, executor + ".kept");
            try
            {
                // An executor that writes more than a pipe holds before it exits.
                File.WriteAllText(executor, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x\n");
                // A file written with WriteAllText is not executable, so chmod is needed before
                // the server can start it.
                Process.Start("chmod", "+x \"" + executor + "\"").WaitForExit();
                Request("r2-verbose", TestEnvironment.Serial, 1);
                Assert.Equal(new[] { "ACCEPTED", "SUCCESS" }, Statuses("r2-verbose", 2));

                File.Delete(executor);
                Request("r2-missing", TestEnvironment.Serial, 1);
                Assert.Equal(new[] { "ACCEPTED", "FAILURE" }, Statuses("r2-missing", 2));
            }
            finally
            {
                // File.Delete does nothing when the file is already gone, so the finally block
                // restores the kept executor whichever step failed.
                File.Delete(executor);
                File.Move(executor + ".kept", executor);
            }
        }

        [Fact]
        public void R3_GetNvramUploadsTheZippedDumpUnderTheSerial()
        {
            // Type 4 asks for an NVRAM dump; the known serial has to succeed and the unknown one
            // has to fail.
            Request("r3-known", TestEnvironment.Serial, 4);
            Request("r3-unknown", "UNKNOWN", 4);

            Assert.Equal(new[] { "ACCEPTED", "SUCCESS" }, Statuses("r3-known", 2));
            // The second reply, the SUCCESS one, carries the key under which the dump was
            // uploaded.
            var path = (string)fixture.Replies.Replies("r3-known")[1]["Params"]["FilePath"];
            // The key is the serial as a folder, then serial_, 14 digits, the driver and
            // _ERMS_NVRAM.zip, for example SER0001/SER0001_20240101120000_SC-T3100_ERMS_NVRAM.zip.
            Assert.Matches("^" + TestEnvironment.Serial + "/" + TestEnvironment.Serial + @"_\d{14}_SC-T3100_ERMS_NVRAM\.zip$", path);
            using (var zip = ZipFile.OpenRead(TestEnvironment.Uploaded(path)))
            using (var dump = new StreamReader(zip.Entries.Single().Open()))
            {
                // The zip holds a single entry named like the key's file name with .bin in place
                // of .zip.
                Assert.Equal(Path.GetFileNameWithoutExtension(path) + ".bin", zip.Entries.Single().FullName);
                Assert.StartsWith("NVRAM dump of " + TestEnvironment.Serial, dump.ReadToEnd());
            }
            Assert.Equal(new[] { "ACCEPTED", "FAILURE" }, Statuses("r3-unknown", 2));

            // The gather server cannot be reached, so the dump is not stored.
            var url = SettingJson.url;
            // Pointing the settings at port 1 of this machine makes the upload fail, and the job
            // has to report FAILURE.
            SettingJson.url = "localhost:1";
            try
            {
                Request("r3-unstored", TestEnvironment.Serial, 4);
                Assert.Equal(new[] { "ACCEPTED", "FAILURE" }, Statuses("r3-unstored", 2));
            }
            finally
            {
                // Restored in finally because SettingJson.url is static and the later tests need
                // the real gather server.
                SettingJson.url = url;
            }
        }

        [Fact]
        public void R4_GetAgentLogUploadsTheLogFolder()
        {
            // Uploads already present are remembered, so Except below leaves only the one this job
            // adds.
            var before = Directory.GetFiles(Path.Combine(TestEnvironment.StubRun, "uploads"), "*_log.pca");
            // Type 7 needs no serial; a null SerialNo is sent as JSON null.
            Request("r4", null, 7);

            Assert.Equal(new[] { "ACCEPTED", "SUCCESS" }, Statuses("r4", 2));
            var upload = Directory.GetFiles(Path.Combine(TestEnvironment.StubRun, "uploads"), "*_log.pca").Except(before).Single();
            using (var zip = ZipFile.OpenRead(upload))
            {
                // The log archive must contain at least one non-empty file under the RequestServer
                // folder.
                Assert.Contains(zip.Entries, e => e.FullName.StartsWith("RequestServer/") && e.Length > 0);
            }
        }

        [Fact]
        public void R5_OtherTypesAreUnsupportedAndASerialInProgressIsBusy()
        {
            // Type 0 is not handled: a single UNSUPPORTED reply and no ACCEPTED.
            Request("r5-alive", TestEnvironment.Serial, 0);
            Assert.Equal(new[] { "UNSUPPORTED" }, Statuses("r5-alive", 1));

            Request("r5-first", TestEnvironment.Serial, 4);
            // Waiting for ACCEPTED puts the first dump in progress before the second request for
            // the same serial arrives.
            Statuses("r5-first", 1);
            Request("r5-second", TestEnvironment.Serial, 4);

            Assert.Equal(new[] { "BUSY" }, Statuses("r5-second", 1));
            Assert.Equal(new[] { "ACCEPTED", "SUCCESS" }, Statuses("r5-first", 2));
            // Checked again at the end to show that no late second reply came for the unsupported
            // job.
            Assert.Equal(new[] { "UNSUPPORTED" }, Statuses("r5-alive", 1));
        }

        [Fact]
        public void R6_AfterTheBrokerRestartsTheExecutorUpdatesEachDevice()
        {
            var calls = TestEnvironment.ExecutorCalls().Length;
            // The broker is stopped through the pid it wrote, and started again with its own
            // config as a daemon.
            var pid = File.ReadAllText(Path.Combine(TestEnvironment.StubRun, "mosquitto.pid")).Trim();
            Process.Start("kill", pid).WaitForExit();
            // A process's folder under /proc disappears when it ends, which shows the broker is
            // really gone before the restart.
            TestEnvironment.WaitFor(() => !Directory.Exists("/proc/" + pid), 10, "the broker to stop");
            Process.Start("mosquitto", "-c \"" + Path.Combine(TestEnvironment.StubRun, "mosquitto.conf") + "\" -d").WaitForExit();

            // Only calls made after the restart count; the executor has to be called with -1001
            // and the serial after the reconnection.
            TestEnvironment.WaitFor(() => TestEnvironment.ExecutorCalls().Skip(calls).Contains("-1001 " + TestEnvironment.Serial), 60, "the executor");
            TestEnvironment.WaitFor(RequestServerFixture.Connected, 10, "the resubscription");
        }

        [Fact]
        public void R7_ExitFailsTheDumpInProgressAndDisconnectsOnce()
        {
            Request("r7", TestEnvironment.Serial, 4);
            // Waits for ACCEPTED so a dump is in progress when Exit is called.
            Statuses("r7", 1);

            Assert.True(fixture.Server.Exit(CtrlTypes.CtrlCloseEvent));

            // The dump in progress is reported as FAILURE because of the exit.
            Assert.Equal(new[] { "ACCEPTED", "FAILURE" }, Statuses("r7", 2));
            // Both status bits must be cleared, so the connection is down.
            Assert.Equal(0, TwoWayCommHandler.GetInstance(null).GetCommStatus() & 0x06);
            // A second Exit returns false, so the disconnection happens once only.
            Assert.False(fixture.Server.Exit(CtrlTypes.CtrlCloseEvent));
        }

        /// <summary>
        /// Publishes {JobId, SerialNo, Type} on the notify topic of this agent; the server answers
        /// on the update topic the fixture watches.
        /// </summary>
        static void Request(string jobId, string serial, int type) =>
            MqttWatch.Publish("mivolix/things/" + TestEnvironment.AgentCode + "/jobs/notify",
                Newtonsoft.Json.JsonConvert.SerializeObject(new { JobId = jobId, SerialNo = serial, Type = type }));

        /// <summary>Waits for count replies to the job and gives their statuses.</summary>
        string[] Statuses(string jobId, int count)
        {
            // Waits for at least count replies and then returns all of them in the order received,
            // so an extra reply makes the exact array comparisons in the tests fail.
            TestEnvironment.WaitFor(() => fixture.Replies.Replies(jobId).Count >= count, 60, count + " replies to " + jobId);
            return fixture.Replies.Replies(jobId).Select(r => (string)r["Status"]).ToArray();
        }
    }

    public class AliCloudTests
    {
        [Fact]
        public void AliBackendConnectsSubscribesReceivesThroughItsYieldTimerAndPublishes()
        {
            // Filled by the subscribe callback on the dispatcher thread and read by the test
            // thread, so both sides lock it.
            var received = new List<string>();
            var comm = new AliCloudTwoWayComm();
            // An empty init: the dispatcher thread only serves the calls that On queues to it.
            var dispatcher = TestEnvironment.StartDispatcher(() => { });
            var connectInfo = "{\n  \"endpoint\": \"localhost\",\n  \"mqtt_port\": 443,\n}";
            // The callbacks are held in locals and kept alive at the end, so they stay reachable
            // for the whole test while the backend has them.
            SubscribeCallback onMessage = (topic, payload) => { lock (received) received.Add(topic + " " + payload); };
            DisconnectCallback onDisconnect = () => { };

            // The watch on the response topic is opened before anything is published to it, so the
            // reply cannot be missed.
            using (var updates = new MqttWatch(comm.ResponseAPI("ali-agent", "j1")))
            {
                // Initialize, Connect and Subscribe run in this order on the dispatcher thread and
                // must each return SUCCESS.
                Assert.Equal(new[] { RequestResult.SUCCESS, RequestResult.SUCCESS, RequestResult.SUCCESS }, On(dispatcher, () => new[]
                {
                    comm.Initialize(connectInfo, "", "ali-agent", onDisconnect, r => { }, r => { }, onMessage),
                    comm.Connect(""),
                    comm.Subscribe(comm.RequestAPI("ali-agent")),
                }));
                MqttWatch.Publish(comm.RequestAPI("ali-agent"), "{\"JobId\":\"j1\"}");
                // The message is delivered through the backend's yield timer, which runs on the
                // dispatcher thread, so it arrives some time after the publish.
                TestEnvironment.WaitFor(() => { lock (received) return received.Count > 0; }, 15, "the yield timer to deliver");
                // The callback gets the topic as RequestAPI gave it, then a space and the payload
                // unchanged.
                Assert.Equal("/%s/ali-agent/jobs/notify {\"JobId\":\"j1\"}", received.Single());

                Assert.Equal(new[] { RequestResult.SUCCESS }, On(dispatcher, () => new[] { comm.Publish(comm.ResponseAPI("ali-agent", "j1"), "done") }));
                TestEnvironment.WaitFor(() => updates.Messages.Count > 0, 15, "the published reply");
                Assert.Equal("done", updates.Messages.Single().payload);
            }
            // Disconnect and Terminate run after the watch is disposed and must both succeed.
            Assert.Equal(new[] { RequestResult.SUCCESS, RequestResult.SUCCESS }, On(dispatcher, () => new[] { comm.Disconnect(), comm.Terminate() }));
            GC.KeepAlive(onMessage);
            GC.KeepAlive(onDisconnect);
        }

        [Theory]
        [InlineData(0, RequestResult.SUCCESS)]
        [InlineData(-266, RequestResult.FAILURE_CONNECT_TIMEOUT)]
        [InlineData(-300, RequestResult.FAILURE_INITIALIZE)]
        [InlineData(-520, RequestResult.FAILURE_CONNECT_TCP)]
        [InlineData(-600, RequestResult.FAILURE_CONNECT_OTHER)]
        [InlineData(-900, RequestResult.FAILURE_CONNECT_MQTT)]
        [InlineData(-1600, RequestResult.FAILURE_CONNECT_HTTP)]
        [InlineData(-3000, RequestResult.FAILURE_CONNECT_OTHER)]
        public void AliStateCodesMapToRequestResults(int code, RequestResult expected)
        {
            // Values outside the listed cases are mapped too: -3000 gives FAILURE_CONNECT_OTHER
            // like -600.
            Assert.Equal(expected, ((AliStateCode)code).ToRequestResult());
            // IsSucceed is true for 0 and false for every negative code listed.
            Assert.Equal(code >= 0, ((AliStateCode)code).IsSucceed());
        }

        /// <summary>Runs the calls on the dispatcher's thread, where the backend's yield timer lives.</summary>
        static RequestResult[] On(Dispatcher dispatcher, Func<RequestResult[]> calls)
        {
            RequestResult[] results = null;
            var done = new ManualResetEventSlim();
            // BeginInvoke only queues the calls; the test thread blocks on done until they have
            // run on the dispatcher thread.
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // done is set in finally, so a throwing call still wakes the waiter, and results
                // is then null.
                try { results = calls(); } finally { done.Set(); }
            }));
            // Gives up after 30 seconds with a failed assertion.
            Assert.True(done.Wait(30000));
            return results;
        }
    }
}
