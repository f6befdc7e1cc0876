using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCAgent.Tests
{
    /// <summary>
    /// One data folder per test run, under a new ALLUSERSPROFILE, with the setting.json that the settings
    /// window writes, pointing at the stand-ins that stubs/start.sh started (stubs/run/env.sh).
    /// </summary>
    public static class TestEnvironment
    {
        public const string AgentCode = "0123456789abcdef0123456789abcdef";
        public const string Serial = "SER0001";
        public const string Ip = "192.0.2.10";
        public static readonly string StubRun = Environment.GetEnvironmentVariable("STUB_RUN")
            ?? throw new InvalidOperationException("run the tests after stubs/start.sh, with stubs/run/env.sh sourced");
        public static readonly string GatherUrl = Environment.GetEnvironmentVariable("GATHER_URL");
        public static readonly string DataDir;

        static TestEnvironment()
        {
            // The programs start the executor from their own folder, as the service starts them there.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var profile = Path.Combine(Path.GetTempPath(), "pcagent-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("ALLUSERSPROFILE", profile);
            DataDir = Path.Combine(profile, "MIVOLIX", "Mivolix DC Agent for ECSP");
            Directory.CreateDirectory(Path.Combine(DataDir, "data", "storage"));
            Directory.CreateDirectory(Path.Combine(DataDir, "data", "DB"));
            File.WriteAllText(Path.Combine(DataDir, "setting.json"), JsonConvert.SerializeObject(new
            {
                accept = true,
                agentCode = AgentCode,
                devices = new[] { new { queueName = Ip, driver = "SC-T3100", serial = Serial, ip = Ip, manufacturer = "MIVOLIX" } },
                storage = "storage",
                workingPath = DataDir + "/data",
                databasePath = DataDir + "/data/DB",
                gatherServerURL = GatherUrl,
                remoteMaintenance = "Y",
                signServerID = Base64(Environment.GetEnvironmentVariable("GATHER_SIGN_ID")),
                signServerPassword = Base64(Environment.GetEnvironmentVariable("GATHER_SIGN_PASSWORD")),
                uploadJobName = true,
                proxy = "",
                proxy_port = "-1",
                proxy_user_name = "",
                proxy_password = "",
                version = 3,
                cloud = "aws",
            }));
        }

        public static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        /// <summary>The executor stand-in's calls so far, one line each.</summary>
        public static string[] ExecutorCalls()
        {
            var log = Path.Combine(DataDir, "data", "executor.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        public static string Uploaded(string key) => Path.Combine(StubRun, "uploads", key);

        /// <summary>
        /// A thread that runs its dispatcher, as the UI thread of a WPF App does, after init ran there. Mono runs
        /// Dispatcher.Run once a process, so each such thread pushes a frame of its own.
        /// </summary>
        public static Dispatcher StartDispatcher(Action init)
        {
            Dispatcher dispatcher = null;
            var started = new ManualResetEventSlim();
            new Thread(() =>
            {
                init();
                dispatcher = Dispatcher.CurrentDispatcher;
                started.Set();
                Dispatcher.PushFrame(new DispatcherFrame());
            }) { IsBackground = true }.Start();
            started.Wait();
            return dispatcher;
        }

        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }
    }
}
