/*
 * Runs one child program as a Windows service and keeps it alive. Run starts the program named at
 * construction with redirected standard input and hooks Exited, whose handler waits and, unless the
 * service stopped meanwhile, calls Run again, replacing _process. OnStop, also reached from
 * OnShutdown and from a Suspend power event, writes to the child's input, sends it Ctrl+C, and
 * kills it if it is still running after the timeout.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Timers;

namespace PCAgentService
{
	public partial class Service : ServiceBase
	{
        /// <summary>
        /// Milliseconds: 10 * 1000 is ten seconds, the time WaitForExit allows before Kill.
        /// </summary>
        private readonly static int ProcessExitTimeout = 10 * 1000;
        /// <summary>
        /// Milliseconds the exit handler sleeps before relaunching the child.
        /// </summary>
        private readonly static int ProcessRebootInterval = 10 * 1000;

        private bool isRebootOnSuspend;

        private string exitCommand;

        private Process _process;

        /// <summary>
        /// Set by OnStop under runLock, so that an exit handler still sleeping then starts no child.
        /// </summary>
        private bool isStopped;

        private readonly object runLock = new object();

        private string processName = null;
        private string processArg = null;

        #region win32Functions

        internal const int CTRL_C_EVENT = 0;

        [DllImport("kernel32.dll")]
        internal static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool AttachConsole(uint dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        internal static extern bool FreeConsole();

        private delegate bool ConsoleCtrlDelegate(uint CtrlType);

        [DllImport("kernel32.dll")]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate HandlerRoutine, bool Add);

        #endregion

		public Service(string pName, string pArg)
		{
			InitializeComponent();

			CanHandlePowerEvent = true;
			CanShutdown = true;
			CanStop = true;
            processName = pName;
            processArg = pArg;

            // A service starts with the system directory as its current directory, so relative
            // paths are pointed at the executable's folder instead.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
		}

		protected override void OnStart(string[] args)
		{
			Run();
			base.OnStart(args);
		}

		protected override void OnStop()
		{
            // Marked and unhooked first so neither the child's exit during the stop nor an exit
            // handler already waiting relaunches it.
            lock (runLock)
            {
                isStopped = true;
            }
            _process.Exited -= _process_Exited;

            //all application exit
            if (!string.IsNullOrEmpty(exitCommand))
            {
                SendCommand(exitCommand, _process);
            }

            SendCtrlCEvent(_process);
            _process.StandardInput.Close();

            // WaitForExit returns false when the timeout passes with the child still running; only
            // then is it killed.
            if (!_process.WaitForExit(ProcessExitTimeout))
            {
                _process.Kill();
            }
            _process.Dispose();

			base.OnStop();
		}

		protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
		{
            switch (powerStatus)
			{
				case PowerBroadcastStatus.ResumeSuspend:
                    if (isRebootOnSuspend)
                    {
                        Run();
                    }
					break;

				case PowerBroadcastStatus.Suspend:
                    if (isRebootOnSuspend)
                    {
                        OnStop();
                    }
					break;
				default:
					break;
			}
            EventLog.WriteEntry(string.Format("OnPowerEvent: {0} {1}", DateTime.Now, powerStatus));
			return base.OnPowerEvent(powerStatus);
		}

		protected override void OnShutdown()
		{
            OnStop();
			base.OnShutdown();
		}

        private void SendCtrlCEvent(Process process)
        {
            if (process == null || process.HasExited)
            {
                return;
            }
            process.StandardInput.Write("exit");
            process.StandardInput.Flush();
            process.StandardInput.Close();

            // AttachConsole joins the child's console. SetConsoleCtrlHandler(null, true) makes
            // this process ignore Ctrl+C, so the event sent to group 0, every process on that
            // console, stops the child but not the service.
            if (AttachConsole((uint)process.Id))
            {
                SetConsoleCtrlHandler(null, true);

                try
                {
                    GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0);
                }
                finally
                {
                    // Done in finally so that a failed send cannot leave the service attached to
                    // the child's console with Ctrl+C ignored.
                    FreeConsole();
                    SetConsoleCtrlHandler(null, false);
                }
            }
        }

        private void SendCommand(string in_command, Process process)
        {
            if (process == null || process.HasExited)
            {
                return;
            }
            process.StandardInput.Write(in_command);
            process.StandardInput.Flush();
        }

        private void Run()
        {
            isStopped = false;
            _process?.Dispose();
            _process = new Process();
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = processName;
            info.Arguments = processArg;
            // UseShellExecute must be false for standard input to be redirected, and that
            // redirected stream is how SendCommand and SendCtrlCEvent reach the child.
            info.UseShellExecute = false;
            info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = true;

            _process.StartInfo = info;
            _process.EnableRaisingEvents = true;
            _process.Exited += _process_Exited;

            _process.Start();
        }

        /// <summary>
        /// Raised on a thread-pool thread, so the sleep blocks only that thread. Run then assigns a
        /// new Process to _process, which the stop path later uses, unless the service was stopped
        /// meanwhile.
        /// </summary>
        private void _process_Exited(object sender, EventArgs e)
        {
            Thread.Sleep(ProcessRebootInterval);
            lock (runLock)
            {
                if (!isStopped)
                {
                    Run();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows コンポーネント デザイナで生成されたコード

        private IContainer components = null;
        private void InitializeComponent()
        {
            this.ServiceName = "PCAgentService";
        }


        #endregion
    }
}
