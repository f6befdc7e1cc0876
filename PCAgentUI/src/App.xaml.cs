/*
 * Allows only one running instance, then either handles a service-registration switch and exits,
 * or starts printer discovery and shows the main window. A named mutex marks the running instance
 * from startup to exit. OnExit releases that mutex and shuts the discovery SDK down.
 */
using System.Windows;
using System.Threading;

namespace PCAgentUI
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        private const string OPTION_REG = "/reg";
        private const string OPTION_UNREG = "/unreg";

        /// <summary>
        /// The Global\ prefix makes the name visible across all sessions, so a copy started in
        /// another session is refused too.
        /// </summary>
        Mutex mutex = new Mutex(false, "Global\\PCAgentUI.mutex");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // アプリケーションが多重起動された場合はアプリを終了
            if (!mutex.WaitOne(0, false))
            {
                // The earlier WaitOne with a zero timeout tests ownership without waiting.
                // DefaultDesktopOnly is used because no window exists yet to own the alert.
                MessageBox.Show(PCAgentUI.Properties.Resources.Str_Dialog_AlertMultipleStartup_Item, PCAgentUI.Properties.Resources.Str_Dialog_AlertMultipleStartup_Title,
                             MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                mutex.Close();
                mutex.Dispose();
                // Setting the field to null tells OnExit to skip ReleaseMutex, which would fail on
                // a mutex this instance never acquired.
                mutex = null;
                Shutdown();
                return;
            }

            // App側で登録解除
            PCAgentUI.View.MainWindow window = new PCAgentUI.View.MainWindow();
            // Only the first argument is compared, exactly and case-sensitively. Any other value
            // falls through to the normal windowed start.
            if (e.Args.Length != 0)
            {
                if (e.Args[0] == OPTION_REG)
                {
                    // On this path the main window is created but never shown. It is used only for
                    // RegService, and the app shuts down right after.
                    window.RegService(true);
                    Shutdown();
                    return;
                }
                else if (e.Args[0] == OPTION_UNREG)
                {
                    window.UnRegService(true);
                    Shutdown();
                    return;
                }
            }

            // プリンター検索SDKを初期化する
            Printer.SDK.PrinterSDK.Init();

            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);

            // Mutexを解放する
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Close();
                mutex.Dispose();
            }

            // プリンター検索SDKを終了する
            Printer.SDK.PrinterSDK.Quit();
        }
    }
}
