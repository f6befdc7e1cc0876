/*
 * Stand-in for the printer executor "DC Agent for PELRETEC Executor.exe", a device program that is not part of
 * this code and that the Uploader and the Request Server start. It talks to no printer. Every call is appended to
 * data/executor.log in the data folder. "-1001 {serial}" and "1 {serial}" exit 0 for a serial of setting.json's
 * devices, 1 otherwise. "4 {serial} {name}" takes a moment, as a printer read does (EXECUTOR_DUMP_MS, default
 * 2000), writes the dump data/storage/{serial}/{name} and exits 0, or 1 for an unknown serial.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;
using Newtonsoft.Json.Linq;

static class Program
{
    static int Main(string[] args)
    {
        var dataDir = Path.Combine(Environment.ExpandEnvironmentVariables("%ALLUSERSPROFILE%"), "MIVOLIX", "Mivolix DC Agent for ECSP");
        // O_APPEND: executors started together (one per device) each add their line; Mono's append mode seeks first.
        var line = Encoding.UTF8.GetBytes(string.Join(" ", args) + Environment.NewLine);
        using (var log = new UnixFileInfo(Path.Combine(dataDir, "data", "executor.log")).Open(OpenFlags.O_WRONLY | OpenFlags.O_APPEND | OpenFlags.O_CREAT, FilePermissions.DEFFILEMODE))
        {
            log.Write(line, 0, line.Length);
        }

        var setting = JObject.Parse(File.ReadAllText(Path.Combine(dataDir, "setting.json")));
        var serial = args.Length > 1 ? args[1] : string.Empty;
        if (!setting["devices"].Any(device => (string)device["serial"] == serial))
        {
            return 1;
        }
        if (args[0] == "4")
        {
            Thread.Sleep(int.Parse(Environment.GetEnvironmentVariable("EXECUTOR_DUMP_MS") ?? "2000"));
            var dump = Path.Combine(dataDir, "data", "storage", serial, args[2]);
            Directory.CreateDirectory(Path.GetDirectoryName(dump));
            File.WriteAllText(dump, "NVRAM dump of " + serial + " at " + DateTime.UtcNow.ToString("o"));
        }
        return 0;
    }
}
