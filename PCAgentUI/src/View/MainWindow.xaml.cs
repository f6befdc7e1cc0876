/*
 * Loads the saved settings into the form, discovers printers on the network and lets the user tick
 * up to MAX_REGIST of them. On Apply it checks the agent key, rewrites the settings file and
 * re-registers background services by running batch scripts. PrinterInfos is the list bound to the
 * grid: the constructor fills it from settings, ListUpdate rebuilds it from discovery while
 * keeping earlier ticks, and ApplyOK and TimeSet read the ticked rows. Slow work runs on the
 * thread pool and touches controls only through Dispatcher.Invoke. Each handler reads the settings
 * file fresh instead of caching it, so steps that write the file must come before steps that read
 * it back.
 */
using NLog;
using PCAgentUI.Agent.Key;
using PCAgentUI.Printer.Info;
using PCAgentUI.Printer.SDK;
using PCAgentUI.Proxy;
using PCAgentUI.Utility;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using static PCAgentUI.Printer.SDK.PrinterSDK;

namespace PCAgentUI.View
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public static readonly string PAAPP_NAME = "DC Agent for ECSP";
        /// <summary>
        /// Base name from which the uploader, monitor and request-server service names are derived
        /// by appending a suffix.
        /// </summary>
        private static readonly string PASERVICE_BASE_NAME = "DC_Agent_for_ECSP";
        /// <summary>
        /// Process name that RegService and UnRegService look up to decide whether services are
        /// already present and must be removed first.
        /// </summary>
        private readonly string PASERVICE_NAME = PAAPP_NAME + " Service";
        private readonly string REG_BAT_NAME = "regservice.bat";
        private readonly string UNREG_BAT_NAME = "unregservice.bat";
        /// <summary>
        /// Each registered printer gets its own monitor service, named with this prefix plus "_"
        /// and the printer's queue name.
        /// </summary>
        private readonly string MONITOR_SERVICE_NAME = PASERVICE_BASE_NAME + "_Monitor";
        private readonly string MONITOR_EXE_NAME = PAAPP_NAME + " Monitor.exe";
        private readonly string UPLOADER_SERVICE_NAME = PASERVICE_BASE_NAME + "_Uploader";
        private readonly string UPLOADER_EXE_NAME = PAAPP_NAME + " Uploader.exe";
        private readonly string REQUEST_SERVER_SERVICE_NAME = PASERVICE_BASE_NAME + "_Request_Server";
        private readonly string REQUEST_SERVER_EXE_NAME = PAAPP_NAME + " Request Server.exe";

        /// <summary>
        /// Rows bound to the grid. ListUpdate swaps in a new list instead of editing this one, so
        /// every path that replaces it also resets PrinterList.ItemsSource.
        /// </summary>
        public List<PrinterInfo> PrinterInfos { get; set; }
        private SearchOptionWindow.PrinterSearchOption searchOption;
        /// <summary>
        /// Upper limit on ticked printers. The header checkbox and the per-row Checked handler both
        /// enforce it.
        /// </summary>
        private readonly int MAX_REGIST = 30;

        /// <summary>
        /// Tri-state value for the header checkbox. With 3 of 5 rows ticked the getter returns null
        /// (indeterminate), with 5 of 5 it returns true, and with none, or with an empty list, it
        /// returns false.
        /// </summary>
        public bool? IsAllSelected
        {
            get
            {
                var c = PrinterInfos.Count(o => o.IsRegistered);
                if (0 < c)
                {
                    if (c != PrinterInfos.Count)
                    {
                        return null;    
                    }
                    return true;
                }
                return false;
            }
            set
            {
                // Ticking goes in list order and stops once the total reaches MAX_REGIST. For
                // example, with 40 rows and 5 already ticked near the end, rows are ticked from
                // the top until the count hits 30, so the total ends at 30 and not 40. Unticking
                // clears every row.
                foreach (var p in PrinterInfos)
                {
                    p.IsRegistered = value.Value;
                    if (value.Value && PrinterInfos.Count(o => o.IsRegistered) >= MAX_REGIST)
                    {
                        break;
                    }
                }
                // The window itself is the binding source for the header checkbox, so the change
                // has to be announced for it to redraw as true, false or indeterminate.
                NotifyPropertyChanged("IsAllSelected");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        /// <summary>
        /// Both agreements must be accepted before "Allow upload" can be enabled; see
        /// EnableUploadPermissionIfAgree.
        /// </summary>
        bool termsAccept;
        bool privacyAccept;


        public MainWindow()
        {
            InitializeComponent();
            // The log directory is added as an NLog variable and the loggers are reconfigured, so
            // log targets that use that variable write to it from then on.
            LogManager.Configuration.Variables.Add("logPath", DirectoryUtility.GetLogDirectoryPath());
            LogManager.ReconfigExistingLoggers();
            AppVersion.Text = "Ver." + FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).ProductVersion;
            logger.Debug(PAAPP_NAME + " " + AppVersion.Text);
            PrinterInfos = new List<PrinterInfo>();
            // With no settings file the window starts empty: no key, upload disabled, no printers
            // and no search IPs.
            if (SettingJsonUtility.ExistsSettingJson())
            {
                // The stored file is updated before it is read, so the fields read below come from
                // the updated content.
                SettingJsonUtility.UpdateSettingJson();
                dynamic setting = SettingJsonUtility.ReadSettingJson();
                // A saved acceptance counts as both agreements having been accepted, so "Allow
                // upload" is ticked and enabled right away.
                UploadPermission.IsChecked = UploadPermission.IsEnabled = termsAccept = privacyAccept = setting.accept;
                InputAgentKey.Text = setting.agentKey;
                if (setting.devices != null)
                {
                    foreach (var device in setting.devices) 
                    {
                        PrinterInfos.Add(new PrinterInfo
                        {
                            IsRegistered = true, //このFormを開くたび毎回 true になるので、勝手な取り外しが防げる。
                            PrinterName = device.queueName,
                            ModelName = device.driver,
                            SerialNumber = device.serial,
                            IPAddress = device.ip,
                            Manufucturer = device.manufacturer,
                            IsOnline = true
                        }); ;
                    }
                    // ItemsSource is set here only when devices were saved. Otherwise the grid
                    // stays unbound until the first ListUpdate.
                    PrinterList.ItemsSource = PrinterInfos;
                }
                if (setting.uploadJobName != null)
                {
                    UploadJobName.IsChecked = setting.uploadJobName;
                }

                // Manual search IPs are kept as one newline-separated string; GetMibDevices splits
                // it when searching.
                searchOption.ip = setting.searchIP;
            }
        }

   
        private async void ListUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            await ListUpdate();
        }

        private (EP_Error, List<PrinterSDK.DEVICE_INFO_2>) GetMibDevices(List<PrinterSDK.DEVICE_INFO_2> devices)
        {
            var err = EP_Error.NoError;
            List<PrinterSDK.DEVICE_INFO_2> devs = null;
            if (!string.IsNullOrWhiteSpace(searchOption.ip))
            {
                var IPs = searchOption.ip.Split('\n', '\r').Where(IP => 0 < IP.Length).Distinct().ToArray();
                if (null != devices && 0 < devices.Count)
                {
                    IPs = IPs.Except(devices.ConvertAll(dev => System.Text.Encoding.UTF8.Decode(dev.ip))).ToArray();
                }
                // When every manual IP was already discovered, no query is made and the result is
                // NoError with an empty list.
                if (0 != IPs.Length)
                {
                    (err, devs) = GetMibDeviceList(IPs);
                }
            }
            return (err, devs??new List<PrinterSDK.DEVICE_INFO_2>());
        }
        private async Task ListUpdate()
        {
           // The whole refresh runs on a worker thread so the window stays responsive, and
           // controls are touched only through the Dispatcher.
           await Task.Run(() => 
           {
                logger.Info("=== ListUpdate Start ===");
                this.Dispatcher.Invoke(() => 
                {
                    // The grid is disabled too, so no row is ticked while the list is replaced.
                    PrinterList.IsEnabled = false;
                    ListUpdateButton.IsEnabled = false;
                    SearchOptionButton.IsEnabled = false;
                    TimeSetButton.IsEnabled = false;
                    ApplyButton.IsEnabled = false;
                    SearchProgress.Visibility = Visibility.Visible;
                });

                // Ticked rows are saved before the list is replaced, so registrations survive a
                // refresh even when a printer is not found this time.
                var registeredList = PrinterInfos.FindAll(p => p.IsRegistered);
                PrinterInfos = new List<PrinterInfo>();
                try
                {
                    var err = PrinterSDK.GetDeviceList(out var devices, searchOption);

                    var (err2, devs) = GetMibDevices(devices);
                    if (0 < devs.Count)
                    {
                        devices.AddRange(devs);
                    }

                    if (err == EP_Error.NoError && devices.Count > 0)
                    {
                        // Discovered printers get their IP as PrinterName. That IP later becomes
                        // the queue name, which is why IsValidQueueName requires an IP address.
                        PrinterInfos.AddRange(devices.Select(device =>
                        {
                            var printer = new PrinterInfo()
                            {
                                IsRegistered = false,
                                PrinterName = Encoding.UTF8.Decode(device.ip),
                                ModelName = Encoding.UTF8.Decode(device.series),
                                SerialNumber = Encoding.UTF8.Decode(device.serial),
                                IPAddress = Encoding.UTF8.Decode(device.ip),
                                Manufucturer = Encoding.UTF8.Decode(device.manufacturer),
                                IsOnline = true
                            };
                            logger.Debug("printer ip: " + printer.IPAddress + ", series: " + printer.ModelName + ", serial: " + printer.SerialNumber);
                            // A saved registration is matched by serial number but stays ticked
                            // only if the IP is also unchanged. The matched entry is removed
                            // either way, so a printer whose IP changed shows up once, unticked,
                            // and is not appended again below.
                            var idx = registeredList.FindIndex(r => printer.SerialNumber == r.SerialNumber);
                            if (0 <= idx)
                            { 
                                printer.IsRegistered = printer.IPAddress == registeredList[idx].IPAddress; 
                                registeredList.RemoveAt(idx);
                            }
                            return printer;
                        }));

                    }
                }
                catch (Exception e)
                {
                    logger.Error("=== ListUpdate NG ===");
                    logger.Error(e);
                }
                // This runs after the catch, so even when discovery throws, the saved registered
                // rows are put back. The merged list is sorted by PrinterName, which for
                // discovered printers is the IP text.
                PrinterInfos = PrinterInfos
                                .Concat(registeredList)
                                .OrderBy(p => p.PrinterName)
                                .ToList();

                this.Dispatcher.Invoke(() => 
                {
                    PrinterList.ItemsSource = PrinterInfos;
                    PrinterList.Items.Refresh(); // 念のため
                    PrinterList.IsEnabled = true;
                    ListUpdateButton.IsEnabled = true;
                    SearchOptionButton.IsEnabled = true;
                    // The Set Time button is enabled only when at least one row is ticked after
                    // the refresh.
                    TimeSetButton.IsEnabled = CanEnableTimeSetButton();
                    ApplyButton.IsEnabled = true;
                    SearchProgress.Visibility = Visibility.Hidden;
                }
                );
                logger.Info("=== ListUpdate End ===");
            });
        }
        /// <summary>
        /// Control values are read here on the UI thread, because ApplyOK runs on a worker thread
        /// and must not read WPF controls directly.
        /// </summary>
        private async void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("=== Apply Start ===");
            if (MessageBoxResult.OK == PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_ConfirmApply_Title, Properties.Resources.Str_Dialog_ConfirmApply_Item, MessageBoxButton.OKCancel))
            {
                var permission = UploadPermission.IsChecked;
                var agentKeyTxt = InputAgentKey.Text;
                var isUploadJobName = UploadJobName.IsChecked;
                await Task.Run(() => ApplyOK(permission, agentKeyTxt, isUploadJobName));
            }
            else
            {
                logger.Debug("Apply canceled.");
            }
            logger.Info("=== Apply End ===");
        }

        /// <summary>
        /// Applies the settings in a fixed order: validate the key, unregister the current
        /// services, rewrite the settings file, then register the services again. UnRegService
        /// reads the device list from the file, so it must run before the file is overwritten;
        /// otherwise services for printers that were just unticked would not be removed.
        /// </summary>
        private void ApplyOK(bool? permission, string agentKeyTxt, bool? isUploadJobName)
        {
            var isSuccessed = false;
            this.Dispatcher.Invoke(() => 
            { 
                ApplyProgress.Visibility = Visibility.Visible;
            });

            dynamic setting = SettingJsonUtility.ReadSettingJson();
            AgentKey k = AgentKey.ParseAgentKey(agentKeyTxt);
            // An unparsable key stops everything before any service or file is touched, and the
            // text box is reset to the stored key when one exists.
            if (null == k)
            {
                this.Dispatcher.Invoke(() =>
                { 
                    ApplyProgress.Visibility = Visibility.Hidden;
                    PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_AgentKeyVerifyFailed_Title, Properties.Resources.Str_Dialog_AgentKeyVerifyFailed_Item, MessageBoxButton.OK, MessageBoxImage.Hand);

                    if (!string.IsNullOrEmpty((string)setting.agentKey))
                    {
                        InputAgentKey.Text = setting.agentKey;
                    }
                });
                return;
            }

            // UnReg
            UnRegService(false);

            setting.accept = permission;
            logger.Debug("Upload accept: " + permission);

            // Empty key text leaves the stored key as it is. A changed key deletes the TWCInfo.dat
            // file in the data directory before the new key is stored.
            if (agentKeyTxt != string.Empty)
            {
                if ((string)setting.agentKey != agentKeyTxt)
                {
                    var twc = System.IO.Path.Combine(DirectoryUtility.GetDataPath(), "TWCInfo.dat");
                    logger.Debug("Delete: " + twc);
                    System.IO.File.Delete(twc);
                }
                setting.agentKey = agentKeyTxt;
            }
            setting.gatherServerURL = k.gatherServerURL;
            // The cloud value depends on the text after the last dot of the gather server URL:
            // "cn" gives "ali", anything else gives "aws".
            setting.cloud = k.gatherServerURL.Split('.').Last() == "cn" ? "ali" : "aws";
            setting.userCode = k.userCode;
            setting.remoteMaintenance = k.remoteMaintenance;
            // These credentials are stored as Base64 of their UTF-8 bytes. This is only an
            // encoding, so they can be read back without any key.
            setting.signServerID = Convert.ToBase64String(Encoding.UTF8.GetBytes(k.signServerID));
            setting.signServerPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(k.signServerPassword));

            // The device array is rebuilt from scratch from the ticked rows, so unticked printers
            // disappear from the file.
            setting.devices = new Newtonsoft.Json.Linq.JArray();
            foreach (var registeredPrinter in PrinterInfos.Where(p => p.IsRegistered))
            {
                dynamic newPt = new Newtonsoft.Json.Linq.JObject();
                newPt.queueName = registeredPrinter.PrinterName;
                newPt.driver = registeredPrinter.ModelName;
                newPt.serial = registeredPrinter.SerialNumber;
                newPt.ip = registeredPrinter.IPAddress;
                newPt.manufacturer = registeredPrinter.Manufucturer;
                setting.devices.Add(newPt);
            }

            setting.uploadJobName = isUploadJobName;
            logger.Debug("UploadJobName: " + isUploadJobName);

            // The proxy is looked up for the gather server URL, and the values it leaves in
            // ProxyInfo are copied into the settings. The user name and password are
            // Base64-encoded like the other credentials.
            ProxyInfo.GetProxy(k.gatherServerURL);
            setting.proxy = ProxyInfo.ProxyName;
            setting.proxy_port = ProxyInfo.ProxyPort.ToString();
            setting.proxy_user_name = Convert.ToBase64String(Encoding.UTF8.GetBytes(ProxyInfo.ProxyID));
            setting.proxy_password = Convert.ToBase64String(Encoding.UTF8.GetBytes(ProxyInfo.ProxyPW));
            SettingJsonUtility.WriteSettingJson(setting);

            // RegService reads the file that was just written, so it registers services for the
            // new device list.
            isSuccessed = RegService(false);

            this.Dispatcher.Invoke(() =>
            {
                ApplyProgress.Visibility = Visibility.Hidden;
                if (isSuccessed)
                {
                    PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_ApplySuccess_Item);
                    // The web link window opens only after a successful apply with upload allowed
                    // and at least one printer ticked.
                    if (permission == true && PrinterInfos.Any(o => o.IsRegistered))
                    {
                        WebUILinkWindow web = new WebUILinkWindow();
                        web.Owner = this;
                        web.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                        web.ShowDialog();
                    }
                }
            });
        }

        private void InputAgentKey_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only characters from '!' to '~' (printable ASCII without space) are accepted. Any
            // other typed text is marked handled and so never reaches the box; the XAML also turns
            // off the input method for this box.
            e.Handled = !new Regex("^[!-~]+$").IsMatch(e.Text);
        }

        private void ShowEULAButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("=== ShowEULA Start ===");
            // The dialog returns the new acceptance state, and the current state is passed in so
            // it can be shown.
            termsAccept = EULAWindow.ShowEulaForm(this, termsAccept, "https://license.port.example/terms/", Properties.Resources.Str_Window_ShowEula_Title);
            logger.Debug("termsAccept: " + termsAccept);
            EnableUploadPermissionIfAgree();
            logger.Info("=== ShowEULA End ===");
        }

        private void Registered_Checked(object sender, RoutedEventArgs e)
        {
            TimeSetButton.IsEnabled = CanEnableTimeSetButton();
            // The count is compared with > because the row just ticked is already counted, so
            // ticking a 31st row shows the limit alert and sets that row back to unticked.
            if (PrinterInfos.Count(o => o.IsRegistered) > MAX_REGIST)
            {
                PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_AlertLimitRegist_Title, Properties.Resources.Str_Dialog_AlertLimitRegist_Item, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                if (sender is CheckBox cb && cb.DataContext is PrinterInfo p)
                {
                    p.IsRegistered = false;
                }
            }
            // Any tick change can move the header between true, false and indeterminate, so it is
            // told to re-read IsAllSelected.
            NotifyPropertyChanged("IsAllSelected");
        }

        private void Registered_Unchecked(object sender, RoutedEventArgs e)
        {
            TimeSetButton.IsEnabled = CanEnableTimeSetButton();
            NotifyPropertyChanged("IsAllSelected");
        }

        private async void SearchOptionButton_Click(object sender, RoutedEventArgs e)
        {
            // The settings are read before the dialog and written back afterwards even when the
            // dialog is cancelled, so the file always ends up holding the current search IPs.
            dynamic setting = SettingJsonUtility.ReadSettingJson();
            // The option is passed by ref so the dialog's edits land in the searchOption field. A
            // new search runs only when the dialog returns true.
            if (SearchOptionWindow.ShowForm(this, ref searchOption))
            {
                await ListUpdate();
            }
            // ファイル更新
            setting.searchIP = searchOption.ip;
            SettingJsonUtility.WriteSettingJson(setting);
        }

        /// <summary>
        /// Registers the uploader, one monitor per saved device and, when remote maintenance is
        /// enabled, the request server. Each is registered by running regservice.bat with its own
        /// argument string, all in parallel, and it returns false if any step failed. With silent
        /// set to true, failures are reported only through the return value.
        /// </summary>
        public bool RegService(bool silent)
        {
            logger.Info("=== RegService Start ===");
            var ok = true;

            // If the service process is running, everything is unregistered first. If that fails,
            // registration is skipped and false is returned.
            if (0 < Process.GetProcessesByName(PASERVICE_NAME).Length)
            {
                // Kill=>Reg
                if (!UnRegService(true))
                {
                    if (!silent)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_ApplyFailed_Title, Properties.Resources.Str_Dialog_ApplyFailed_Item, MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                    }
                    ok = false;
                }
            }

            if (ok)
            {
                dynamic setting = SettingJsonUtility.ReadSettingJson();
                bool isInput = (bool)setting.accept;

                // Nothing is registered unless upload was accepted and at least one device is
                // saved; in that case the result is still true.
                if (isInput && 0 < setting.devices.Count)
                {
                    var args = new List<string>();

                    // サポートBOX連携(Uploader)
                    args.Add(UPLOADER_SERVICE_NAME + " \\\"" + UPLOADER_EXE_NAME + "\\\"");

                    // TCP/IP印刷経由(Monitor)
                    foreach (var registeredPrinter in setting.devices)
                    {
                        string queueName = (string)registeredPrinter.queueName;
                        // A device whose queue name is not an IP address gets no monitor service
                        // and marks the whole result as failed, but the remaining services are
                        // still registered.
                        if (!IsValidQueueName(queueName))
                        {
                            logger.Warn("Invalid queue name: " + queueName);
                            ok = false;
                            continue;
                        }
                        args.Add(MONITOR_SERVICE_NAME + "_" + queueName + " \\\"" + MONITOR_EXE_NAME + "\\\" " + queueName);
                    }

                    // 死活監視(Request Server)
                    if (setting.remoteMaintenance == AgentKey.REMOTE_MAINTE_ENABLE)
                    {
                        args.Add(REQUEST_SERVER_SERVICE_NAME + " \\\"" + REQUEST_SERVER_EXE_NAME + "\\\"");
                    }

                    // parallel
                    Parallel.ForEach(
                        args,
                        (arg) =>
                        {
                            using (var process = new Process())
                            {
                                process.StartInfo.FileName = REG_BAT_NAME;
                                process.StartInfo.Arguments = arg;
                                process.StartInfo.Verb = "RunAs";
                                process.StartInfo.CreateNoWindow = true;
                                process.StartInfo.UseShellExecute = false;
                                logger.Debug("arg: " + arg);

                                try
                                {
                                    process.Start();
                                    process.WaitForExit();
                                }
                                catch
                                {
                                    // Only a failure to start the script is caught here; the
                                    // script's exit code is not read.
                                    ok = false;
                                }
                            }
                        }
                    );

                    if (!ok && !silent)
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_ApplyFailed_Title, Properties.Resources.Str_Dialog_ApplyFailed_Item, MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                    }
                }
            }

            logger.Info("=== RegService End. result: " + ok + " ===");
            return ok;
        }
        /// <summary>
        /// Mirror of RegService: runs unregservice.bat with just the service names, in parallel,
        /// and only when the service process is found. With no such process it does nothing and
        /// returns true.
        /// </summary>
        public bool UnRegService(bool silent)
        {
            logger.Info("=== UnRegService Start ===");
            var ok = true;

            // The device list comes from the settings file as it is now, which is why ApplyOK
            // calls this before writing the new file.
            dynamic setting = SettingJsonUtility.ReadSettingJson();

            if (0 < Process.GetProcessesByName(PASERVICE_NAME).Length)
            {
                var args = new List<string>();

                // 死活監視(Request Server)
                args.Add(REQUEST_SERVER_SERVICE_NAME);

                // TCP/IP印刷経由(Monitor)
                foreach (var registeredPrinter in setting.devices)
                {
                    string queueName = (string)registeredPrinter.queueName;
                    // Invalid queue names are skipped without failing, because no monitor service
                    // could have been registered under them.
                    if (!IsValidQueueName(queueName))
                    {
                        logger.Warn("Invalid queue name: " + queueName);
                        continue;
                    }
                    args.Add(MONITOR_SERVICE_NAME + "_" + queueName);
                }

                // サポートBOX連携(Uploader)
                args.Add(UPLOADER_SERVICE_NAME);

                // parallel
                Parallel.ForEach(
                    args,
                    (arg) =>
                    {
                        using (var process = new Process())
                        {
                            process.StartInfo.FileName = UNREG_BAT_NAME;
                            process.StartInfo.Arguments = arg;
                            process.StartInfo.Verb = "RunAs";
                            process.StartInfo.CreateNoWindow = true;
                            process.StartInfo.UseShellExecute = false;
                            logger.Debug("arg :" + arg);
                            try
                            {
                                process.Start();
                                process.WaitForExit();
                            }
                            catch
                            {
                                ok = false;
                            }
                        }
                    }
                );
                if (!ok && !silent)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_ApplyFailed_Title, Properties.Resources.Str_Dialog_ApplyFailed_Item, MessageBoxButton.OK, MessageBoxImage.Hand);
                    });
                }
            }

            logger.Info("=== UnRegService End. result: " + ok + " ===");
            return ok;
        }

        private async void TimeSetButton_Click(object sender, RoutedEventArgs e)
        {
            await TimeSet();
        }

        /// <summary>
        /// Sends the PC's local time to each ticked printer in turn. The first printer that throws
        /// stops the loop: the failure message is shown and later printers are left unchanged, with
        /// no success message.
        /// </summary>
        private async Task TimeSet()
        {
            await Task.Run(() =>
            {
                logger.Info("=== TimeSet Start ===");
                this.Dispatcher.Invoke(() => 
                {
                    ApplyProgress.Visibility = Visibility.Visible;
                });
                foreach (var registeredPrinter in PrinterInfos.Where(p => p.IsRegistered))
                {
                    logger.Debug("printer model: " + registeredPrinter.IPAddress + ", series: " + registeredPrinter.ModelName + ", serial: " + registeredPrinter.SerialNumber);
                    try
                    {
                        // The printer is opened by PrinterName, which for discovered rows is the
                        // IP address, and the value returned is used as the handle for the request
                        // and the close.
                        var printerHandle = PrinterSDK.OpenPrinter(registeredPrinter.PrinterName);
                        var date = DateTime.Now;
                        dynamic tm = new Newtonsoft.Json.Linq.JObject();
                        tm.requestID = (int)TimeSettingItem.SetTime;
                        // Each field is formatted with the invariant culture and parsed back to an
                        // int. For example, 2:05:09 PM on the 3rd of the month gives day 3, hour
                        // 14, minute 5 and second 9.
                        tm.year = int.Parse(date.ToString("yyyy", DateTimeFormatInfo.InvariantInfo));
                        tm.month = int.Parse(date.ToString("MM", DateTimeFormatInfo.InvariantInfo));
                        tm.day = int.Parse(date.ToString("dd", DateTimeFormatInfo.InvariantInfo));
                        tm.hour = int.Parse(date.ToString("HH", DateTimeFormatInfo.InvariantInfo));
                        tm.minute = int.Parse(date.ToString("mm", DateTimeFormatInfo.InvariantInfo));
                        tm.second = int.Parse(date.ToString("ss", DateTimeFormatInfo.InvariantInfo));
                        PrinterSDK.ExecRequest(printerHandle, tm.ToString());

                        PrinterSDK.EP_ClosePrinter(printerHandle);
                    }
                    catch (Exception ex)
                    {
                        logger.Error("TimeSet failed.");
                        logger.Error(ex);
                        this.Dispatcher.Invoke(() =>
                        {
                            ApplyProgress.Visibility = Visibility.Hidden;
                            PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_ApplyFailed_Title, Properties.Resources.Str_Dialog_TimeSetFailed_Item, MessageBoxButton.OK, MessageBoxImage.Hand);
                        });
                        return;
                    }
                }
                this.Dispatcher.Invoke(() => 
                {
                    ApplyProgress.Visibility = Visibility.Hidden;
                    PCAgentMessageBox.ShowMessagebox(this, Properties.Resources.Str_Dialog_TimeSetSuccess_Item);
                });
                logger.Info("=== TimeSet End ===");
            });
        }

        private void ShowPrivacyButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Info("=== ShowPrivacy Start ===");
            privacyAccept = EULAWindow.ShowEulaForm(this, privacyAccept, "https://license.port.example/privacy/", Properties.Resources.Str_Window_ShowPrivacy_Title);
            logger.Debug("privacyAccept: " + privacyAccept);
            EnableUploadPermissionIfAgree();
            logger.Info("=== ShowPrivacy End ===");
        }

        private void EnableUploadPermissionIfAgree()
        {
            // Upload can be enabled only when both the terms and the privacy statement are
            // accepted. This sets only whether the box can be used, not whether it is ticked.
            UploadPermission.IsEnabled = termsAccept && privacyAccept;
        }

        private bool CanEnableTimeSetButton()
        {
            return PrinterInfos.Any(o => o.IsRegistered);
        }

        /// <summary>
        /// Queue names become part of a batch script's command line, so only non-empty names that
        /// parse as an IP address are accepted.
        /// </summary>
        private static bool IsValidQueueName(string queueName)
        {
            return !string.IsNullOrEmpty(queueName) && IPAddress.TryParse(queueName, out _);
        }

        private void GetAgentKeyButton_Click(object sender, RoutedEventArgs e)
        {
            // The link can be replaced in two steps: a regional alternative when
            // LocationUtility.IsChina() is true, and then a non-blank agentKeyLink from the
            // settings, which takes priority over both.
            var link = "https://port.example/port/printermanagement?content=agent-key";
            if (LocationUtility.IsChina())
            {
                link = "https://port.cn.example/port/printermanagement?content=agent-key";
            }
            dynamic setting = SettingJsonUtility.ReadSettingJson();
            if (!string.IsNullOrWhiteSpace((string)setting.agentKeyLink))
            {
                link = setting.agentKeyLink;
            }
            // Process.Start is given a URL, so it opens in the default handler registered for it,
            // usually the browser.
            Process.Start(link);
        }
    }
}
