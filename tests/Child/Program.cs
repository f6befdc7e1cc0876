/*
 * A child program for the service's tests. It appends to child.log in its current folder what it was started
 * with, what it read on standard input and a Ctrl+C (SIGINT under Mono), then ends after both. A file
 * child.exit-once beside it makes it end at once (and is removed); a file child.stubborn makes it ignore both.
 */
using System;
using System.IO;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

static class Program
{
    // The main thread and the Ctrl+C watcher may log at once; Mono refuses a second open of the file meanwhile.
    static void Log(string line)
    {
        lock (typeof(Program))
        {
            File.AppendAllText("child.log", line + Environment.NewLine);
        }
    }

    static void Main(string[] args)
    {
        var ctrlC = new UnixSignal(Signum.SIGINT);
        Log("start " + System.Diagnostics.Process.GetCurrentProcess().Id + " " + Environment.CurrentDirectory + " [" + string.Join(" ", args) + "]");
        if (File.Exists("child.exit-once"))
        {
            File.Delete("child.exit-once");
            return;
        }
        var watcher = new Thread(() =>
        {
            ctrlC.WaitOne();
            Log("ctrl+c");
        }) { IsBackground = true };
        watcher.Start();
        Log("stdin " + Console.In.ReadToEnd());
        if (File.Exists("child.stubborn"))
        {
            Thread.Sleep(Timeout.Infinite);
        }
        watcher.Join(30000);
    }
}
