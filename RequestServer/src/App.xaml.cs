/*
 * Starts the WPF application, registers a console control handler and creates the RequestServer
 * that does the work; a close, logoff or shutdown event runs the server's Exit and then ends the
 * process.
 */
using RequestServer.AwsCommunication;
using System;
using System.Runtime.InteropServices;
using System.Windows;


namespace RequestServer
{
    public partial class App : Application
    {
        delegate Boolean HandlerRoutine(CtrlTypes ctrlType);

        /// <summary>
        /// The delegate is kept in a field so it is not garbage-collected while Windows still holds
        /// it as the registered handler.
        /// </summary>
        HandlerRoutine m_consoleCloseHandler;
        RequestServer m_requestServer;

        [DllImport("Kernel32")]
        private static extern Boolean SetConsoleCtrlHandler(HandlerRoutine handler, Boolean add);

        [STAThread]
        public static void Main()
        {
            // Exceptions escaping Run are swallowed, so the process ends without an error report.
            try
            {
                App app = new App();
                app.Run();
            }
            catch (Exception)
            {
            }
        }

        private bool ProcEndHandler(CtrlTypes ctrlType)
        {
            Boolean rt = false;
            if (m_requestServer != null)
            {
                rt = m_requestServer.Exit(ctrlType);
                if (rt == true)
                {
                    m_requestServer = null;
                }
            }
            Environment.Exit(0);
            return rt;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            this.m_consoleCloseHandler += this.ProcEndHandler;
            SetConsoleCtrlHandler(this.m_consoleCloseHandler, true);

            m_requestServer = new RequestServer();
            if (!m_requestServer.ProcStart())
            {
                Environment.Exit(1);
            }
        }
    }
}
