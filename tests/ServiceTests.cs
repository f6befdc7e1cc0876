/*
 * Runs the service exe under Mono's mono-service in a new temporary folder with copies of the
 * child program, and checks what the child wrote to child.log to see how the service starts,
 * restarts and stops it. ServiceRun copies the programs, can drop an empty marker file named by
 * the test, and starts the host. Stop signals the pid in the lock file; Dispose kills the host if
 * it is still running and every child pid seen in a start line. Each log line beginning with
 * "start " carries the child's pid as its second space-separated field.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PCAgent.Tests
{
    /// <summary>
    /// The service exe in a folder of its own with the tests' child program, run by Mono's service host as the README
    /// says; Stop sends it the stop (SIGTERM) that calls OnStop.
    /// </summary>
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// The name the tests pass to the service as the program it should run.
        /// </summary>
        public const string Child = "DC Agent for Test Child.exe";
        /// <summary>
        /// A Guid in N format gives every run its own folder, so runs do not see each other's logs
        /// or lock files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "pcagent-service-" + Guid.NewGuid().ToString("N"));
        public readonly Process Host;

        public ServiceRun(string arguments, string marker = null)
        {
            Directory.CreateDirectory(Folder);
            foreach (var exe in new[] { "DC Agent for ECSP Service.exe", Child })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe), Path.Combine(Folder, exe));
            }
            // A second copy under the shorter name; the first test passes this name and expects
            // the service host to give up with no child log.
            File.Copy(Path.Combine(Folder, Child), Path.Combine(Folder, "Test Child.exe"));
            if (marker != null)
            {
                // An empty file; only its name matters to the child program.
                File.WriteAllText(Path.Combine(Folder, marker), "");
            }
            // -l names the lock file that Stop reads and -d sets the working folder; arguments are
            // appended as given, so callers quote names that contain spaces.
            Host = Process.Start(new ProcessStartInfo("mono",
                "/usr/lib/mono/4.5/mono-service.exe -l:service.lock -d:\"" + Folder + "\" \"" + Path.Combine(Folder, "DC Agent for ECSP Service.exe") + "\" " + arguments)
            { UseShellExecute = false, WorkingDirectory = Folder });
        }

        /// <summary>
        /// An empty array until the child has written its log.
        /// </summary>
        public string[] Log => File.Exists(Path.Combine(Folder, "child.log")) ? File.ReadAllLines(Path.Combine(Folder, "child.log")) : new string[0];

        public string[] Starts => Log.Where(l => l.StartsWith("start ")).ToArray();

        /// <summary>
        /// The pid from the last start line; Last throws when no child has started yet.
        /// </summary>
        public int ChildPid => int.Parse(Starts.Last().Split(' ')[1]);

        public void Stop()
        {
            // kill without a signal option sends SIGTERM to the host pid written in the lock file.
            Process.Start("kill", File.ReadAllText(Path.Combine(Folder, "service.lock")).Trim()).WaitForExit();
        }

        public void Dispose()
        {
            if (!Host.HasExited)
            {
                Host.Kill();
            }
            // Every child ever started is killed with -9, so none outlives the test; killing a pid
            // that has already ended only makes that kill call fail.
            foreach (var line in Starts)
            {
                Process.Start("kill", "-9 " + line.Split(' ')[1]).WaitForExit();
            }
        }
    }

    public class ServiceTests
    {
        [Fact]
        public void StartsAChildOfTheAgentInItsFolderPassingOnlyAnIp()
        {
            using (var run = new ServiceRun("\"" + ServiceRun.Child + "\" 192.0.2.1"))
            {
                TestEnvironment.WaitFor(() => run.Starts.Length > 0, 15, "the child");
                // The start line ends with the folder the child runs in and its arguments in
                // brackets: a valid IP is passed on, not-an-ip leaves the brackets empty.
                Assert.EndsWith(" " + run.Folder + " [192.0.2.1]", run.Starts.Single());
            }
            using (var run = new ServiceRun("\"" + ServiceRun.Child + "\" not-an-ip"))
            {
                TestEnvironment.WaitFor(() => run.Starts.Length > 0, 15, "the child");
                Assert.EndsWith(" " + run.Folder + " []", run.Starts.Single());
            }
            using (var run = new ServiceRun("\"Test Child.exe\" 192.0.2.1"))
            {
                // With the shorter program name the host has to exit by itself and no child log
                // may appear.
                TestEnvironment.WaitFor(() => run.Host.HasExited, 15, "the service host to give up");
                Assert.Empty(run.Log);
            }
        }

        [Fact]
        public void ChildThatExitsIsStartedAgainAfterTenSecondsUnlessTheServiceStopsMeanwhile()
        {
            using (var run = new ServiceRun("\"" + ServiceRun.Child + "\"", "child.exit-once"))
            {
                TestEnvironment.WaitFor(() => run.Starts.Length > 0, 15, "the child");
                var watch = Stopwatch.StartNew();
                TestEnvironment.WaitFor(() => run.Starts.Length > 1, 30, "the child to start again");
                // The restart must come 9 to 15 seconds after the first start.
                Assert.InRange(watch.Elapsed.TotalSeconds, 9, 15);
            }
            using (var run = new ServiceRun("\"" + ServiceRun.Child + "\"", "child.exit-once"))
            {
                TestEnvironment.WaitFor(() => run.Starts.Length > 0, 15, "the child");
                // Stops two seconds in, before the restart delay has passed.
                Thread.Sleep(2000);
                run.Stop();
                TestEnvironment.WaitFor(() => run.Host.HasExited, 15, "the service to stop");
                Assert.Equal(0, run.Host.ExitCode);
                // Waits past the ten-second delay to show that no restart follows a stop.
                Thread.Sleep(10000);
                Assert.Single(run.Starts);
            }
        }

        [Fact]
        public void StopGivesTheChildExitAndCtrlCThenKillsAChildThatStays()
        {
            using (var run = new ServiceRun("\"" + ServiceRun.Child + "\""))
            {
                TestEnvironment.WaitFor(() => run.Starts.Length > 0, 15, "the child");
                run.Stop();
                TestEnvironment.WaitFor(() => run.Host.HasExited, 15, "the service to stop");
                // Skipping the start line leaves the child's two shutdown lines; sorting them
                // makes the check independent of which arrived first.
                Assert.Equal(new[] { "stdin exit", "ctrl+c" }, run.Log.Skip(1).OrderByDescending(l => l));
                // The child's /proc folder is gone, so the process ended.
                Assert.False(Directory.Exists("/proc/" + run.ChildPid));
            }
            using (var run = new ServiceRun("\"" + ServiceRun.Child + "\"", "child.stubborn"))
            {
                TestEnvironment.WaitFor(() => run.Starts.Length > 0, 15, "the child");
                var watch = Stopwatch.StartNew();
                run.Stop();
                TestEnvironment.WaitFor(() => run.Host.HasExited, 30, "the service to stop");
                // A child that stays up delays the host's exit by 9 to 15 seconds before it is
                // killed.
                Assert.InRange(watch.Elapsed.TotalSeconds, 9, 15);
                TestEnvironment.WaitFor(() => !Directory.Exists("/proc/" + run.ChildPid), 5, "the child to be killed");
            }
        }
    }
}
