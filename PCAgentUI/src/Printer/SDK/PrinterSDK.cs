/*
 * Wraps a native printer SDK through P/Invoke and turns its fixed-size byte buffers into .NET
 * strings. EncodingExtensions converts between strings and NUL-terminated byte arrays, and the
 * structs mirror the native parameter and result layouts. Device searches use two calls. The first
 * passes no buffer, so the SDK reports the entry count with BufferSize. The second passes an array
 * of that size to be filled. Init hands the SDK a work folder under the shared data directory, and
 * Quit ends the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PCAgentUI.Utility;
using PCAgentUI.View;

namespace PCAgentUI.Printer.SDK
{
    public static class EncodingExtensions
    {
        public static String Decode(this Encoding self, byte[] source)
        {
            var bytes = source.TakeWhile(o => o != 0x00 /* '\0' */).ToArray();
            return self.GetString(bytes);
        }

        /// <summary>
        /// Appends a NUL before encoding; with size given, Array.Resize pads with zeros or cuts to
        /// that length, e.g. "abc" with size 8 gives 61 62 63 00 00 00 00 00, and encoded text of
        /// size bytes or more loses its terminator.
        /// </summary>
        public static byte[] Encode(this Encoding self, String source, int? size = null)
        {
            var bytes = self.GetBytes(source + '\0');

            if (size.HasValue)
                Array.Resize(ref bytes, size.Value);

            return bytes;
        }
    }

    class PrinterSDK
    {
        /// <summary>
        /// Sent as the type field of the parameter structs; GetDeviceList uses 2 and
        /// GetMibDeviceList uses 3, and both read results back as DEVICE_INFO_2 entries.
        /// </summary>
        public enum EP_DeviceInfoType
        {
            EP_DeviceInfoType_1 = 1,
            EP_DeviceInfoType_2 = 2,
            EP_DeviceInfoType_3 = 3,
        }

        /// <summary>
        /// Passed to EP_OpenPrinter; OpenPrinter always uses MivolixPrinterIP.
        /// </summary>
        public enum EP_OpenType
        {
            MivolixPrinterIP = 1,
            MibPrinterIP = 10
        }

        /// <summary>
        /// Codes the SDK functions return; in the search methods BufferSize is the expected reply
        /// to a count-only call rather than a failure.
        /// </summary>
        public enum EP_Error
        {
            NoError = 0, // 正常
            Memory = -1, // メモリー不足
            Parameter = -2, // パラメーター異常
            WriteFile = -3, // ファイル書き込みエラー
            ReadFile = -4, // ファイル読み込みエラー
            Sequence = -5, // 電源投入記録異常（英字部分のみ）
            NotSupported = -6, // 機能未対応
            BufferSize = -8, // バッファーが不足
            Redundance = -9, // 二重起動
            NotFound = -10, // 対象なし
            NotExist = -11, // 数値未登録
            InsufficientFreeSpaceOnPrinter = -12,
            PrinterNotExists = -13,
            PrinterNotSupported = -14,

            PrinterReply = -101, // プリンターからの応答失敗
            PrinterOffline = -102, // プリンターがオフライン
            PrinterBusy = -103, // プリンターがビジー
            PrinterModeInvalid = -106, // プリンターがメンテナンスモードかどうか

            Unknown = -9999 // 不明なエラー
        }

        /// <summary>
        /// Request IDs for EP_ExecRequest; TimeSet sends SetTime with the PC's local time.
        /// </summary>
        public enum TimeSettingItem
        {
            SetTime = 1
        }

        // デバイス情報2
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVICE_INFO_2
        {

            // 機種名（製品名)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIES_SIZE)]
            public byte[] series;

            // 製造番号
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIAL_SIZE)]
            public byte[] serial;

            // IPアドレス
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DEVICE_IP_SIZE)]
            public byte[] ip;

            // メーカー
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MANUFACTURER_SIZE)]
            public byte[] manufacturer;
        }

        // デバイス情報1
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVICE_INFO_1
        {
            // プリンタ名
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = PRINTER_NAME_SIZE)]
            public byte[] name;

            // 機種名（製品名)
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIES_SIZE)]
            public byte[] series;

            // 製造番号
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERIAL_SIZE)]
            public byte[] serial;

            // IPアドレス
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = DEVICE_IP_SIZE)]
            public byte[] ip;

            // 正常に受信できたか
            [MarshalAs(UnmanagedType.U1)]
            public bool is_online;
        }

        // デビバイス情報取得2パラメータ
        /// <summary>
        /// This struct handles the EP_GetDeviceList 
        /// must set type=EP_DeviceInfoType_2, as it returns DEVICE_INFO_2
        /// The default value for timeout = 3000;
        /// The default value for timeout_subnet = 8000;
        /// The default value for retry = 0;
        /// The default value for interval = 0;
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVICEINFO_PARAMS
        {
            //固定
            public uint type;

            // 対象機種リストのバッファ
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEARCH_MODELS_SIZE)]
            public byte[] models;

            // 検索IPアドレス	
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEARCH_IP_SIZE)]
            public byte[] ip;

            // 検索空間	
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEARCH_SUBNET_MASK_SIZE)]
            public byte[] mask;

            //固定	
            public uint timeout;

            //固定	
            public uint timeout_subnet;

            //固定	
            public uint retry;

            //固定	
            public uint interval;

            /// <summary>
            /// Allocates each array at its SizeConst length so the fixed-size fields marshal fully;
            /// callers copy NUL-terminated text into the zero-filled arrays, and text longer than
            /// an array makes CopyTo throw.
            /// </summary>
            public DEVICEINFO_PARAMS(EP_DeviceInfoType deviceInfoType)
            {
                type = (uint)deviceInfoType;
                models = new byte[SEARCH_MODELS_SIZE];
                ip = new byte[SEARCH_IP_SIZE];
                mask = new byte[SEARCH_SUBNET_MASK_SIZE];
                timeout = 3000;
                timeout_subnet = 8000;
                retry = 0;
                interval = 0;
            }
        }

        // デビバイス情報取得MIBパラメータ
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct DEVICEINFO_PARAMS_MIB
        {
            // 固定。DEVICE_INFO_2
            public uint type;

            // アドレス文字列群再指定時、使用不可
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = IP_SIZE)]
            public byte[] IP;

            // list[0] = "192.168.1.1"
            // list[1] = "192.168.2.2"

            // 固定。3000
            public uint timeout;

            // 固定。8000
            public uint timeout_subnet;

            // 固定。 0
            public uint retry;

            // 固定。 0
            public uint interval;

            /// <summary>
            /// IP receives a newline-separated address list, so all addresses, separators and the
            /// terminator together must fit in IP_SIZE bytes.
            /// </summary>
            public DEVICEINFO_PARAMS_MIB(EP_DeviceInfoType deviceInfoType)
            {
                type = (uint)deviceInfoType;
                IP = new byte[IP_SIZE];
                timeout = 3000;
                timeout_subnet = 8000;
                retry = 0;
                interval = 0;
            }

        }

        /// <summary>
        /// Byte lengths of the parameter structs' text buffers, terminator included; they must
        /// match the SizeConst values the structs use.
        /// </summary>
        const Int32 SEARCH_MODELS_SIZE = 2048;
        const Int32 SEARCH_IP_SIZE = 64;
        const Int32 SEARCH_SUBNET_MASK_SIZE = 64;
        const Int32 IP_SIZE = 2176;
        /// <summary>
        /// Manufacturer name that GetMibDeviceList removes from its results.
        /// </summary>
        const String EPSONS_NAME = "MIVOLIX";
        const Int32 PRINTER_NAME_SIZE = 1040;
        const Int32 SERIES_SIZE = 64;
        const Int32 SERIAL_SIZE = 32;
        const Int32 DEVICE_IP_SIZE = 32;
        const Int32 MANUFACTURER_SIZE = 64;

        #region private static extern

        /// <summary>
        /// All imports use stdcall and take text as byte arrays prepared by the wrappers, so the
        /// marshaler does no string conversion itself.
        /// </summary>
        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern EP_Error EP_Init(
            [In] byte[] in_workPath,
            [In] byte[] in_suffix);

        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern EP_Error EP_Quit();

        /// <summary>
        /// Count-only overload: callers pass IntPtr.Zero as the buffer and read the needed entry
        /// count from io_count when BufferSize comes back.
        /// </summary>
        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern EP_Error EP_GetDeviceList(
            ref DEVICEINFO_PARAMS in_param,
            IntPtr out_devices,
            ref Int32 io_count);

        /// <summary>
        /// Filling overload: the array is marshaled in and out, so entries written by the SDK are
        /// copied back into it, and io_count is updated by reference.
        /// </summary>
        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern EP_Error EP_GetDeviceList(
            ref DEVICEINFO_PARAMS in_param,
            [In, Out] DEVICE_INFO_2[] out_devices,
            ref Int32 io_count);

        /// <summary>
        /// The same two overloads for the MIB parameter struct, used by GetMibDeviceList.
        /// </summary>
        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern EP_Error EP_GetDeviceList(
            ref DEVICEINFO_PARAMS_MIB in_param,
            IntPtr out_devices,
            ref Int32 io_count);

        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern EP_Error EP_GetDeviceList(
            ref DEVICEINFO_PARAMS_MIB in_param,
            [In, Out] DEVICE_INFO_2[] out_devices,
            ref Int32 io_count);

        /// <summary>
        /// Returns an integer handle that EP_ExecRequest and EP_ClosePrinter take.
        /// </summary>
        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 EP_OpenPrinter(
            [In] byte[] in_printerName,
            EP_OpenType in_openType);

        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern Int32 EP_ClosePrinter(Int32 in_handle);

        [DllImport("PrinterSDK.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 EP_ExecRequest(
            Int32 in_handle,
            [Out] byte[] out_resultJson,
            Int32 in_bufSize,
            [In] byte[] in_reqJson);

        #endregion

        #region public static 

        /// <summary>
        /// Passes the data subfolder of the shared data directory as the work path, together with an
        /// empty suffix, both NUL-terminated.
        /// </summary>
        public static EP_Error Init()
        {
            byte[] in_suffix = Encoding.UTF8.Encode(String.Empty);

            return EP_Init(Encoding.UTF8.Encode(DirectoryUtility.GetDataDirectoryPath() + "\\data"),
                                                  in_suffix);
        }

        public static EP_Error Quit()
        {
            return EP_Quit();
        }

        /// <summary>
        /// Runs one directed search per listed IP, then one broadcast, and merges results by IP so
        /// the first entry found for an address is kept. Returns NoError whenever any device was
        /// collected, otherwise the last SDK code.
        /// </summary>
        public static EP_Error GetDeviceList(out List<DEVICE_INFO_2> out_devices, SearchOptionWindow.PrinterSearchOption searchOption)
        {
            MainWindow.logger.Info("=== GetDeviceList Start ===");

            var tmpOut = IntPtr.Zero;
            var ioCount = 0;
            EP_Error ret;

            out_devices = new List<DEVICE_INFO_2>();

            var sdkParams = new DEVICEINFO_PARAMS(EP_DeviceInfoType.EP_DeviceInfoType_2);

            //// Mask Search ////

            // SetToParameter
            if (!String.IsNullOrEmpty(searchOption.mask))
            {
                // sdkParams is reused for every call, so a given mask also applies to the directed
                // searches and the broadcast.
                Encoding.UTF8.Encode(searchOption.mask).CopyTo(sdkParams.mask, 0);
            }

            // Keyed by the trimmed IP text, which removes duplicates between the per-IP and
            // broadcast results.
            var retDevices = new Dictionary<string, DEVICE_INFO_2>();  // <- Value: DEVICE_INFO_2 out_devices

            //// IP Search ////
            // SetToParameter
            MainWindow.logger.Debug("Search IP: " + searchOption.ip);

            HashSet<string> ipList = new HashSet<string>();
            if (!String.IsNullOrEmpty(searchOption.ip))
            {
                using (var reader = new System.IO.StringReader(searchOption.ip))
                {
                    while (reader.Peek() >= 0)
                    {
                        string ip = reader.ReadLine();
                        if (!String.IsNullOrEmpty(ip))
                        {
                            ipList.Add(ip);
                        }
                    }
                }
            }

            // Model filter for every search in this method: a newline-separated list of series
            // names that, with its terminator, must fit in the 2048-byte models buffer or CopyTo
            // throws.
            Encoding.UTF8.Encode("SC-S40600 Series\nSC-S60600 Series\nSC-S80600 Series\nSC-S60600L Series\nSC-S80600L Series\nSC-F2100 Series\nSC-F9300 Series\nSC-F9400 Series\nSC-F9400H Series\nSC-P20000 Series\nSC-P10000 Series\nSC-F500 Series\nSC-F6200 Series\nSC-F6300 Series\nSC-F7200 Series\nSC-F9200 Series\nSC-P9500 Series\nSC-P7500 Series\nSC-P9000 Series\nSC-P7000 Series\nSC-P8000 Series\nSC-P6000 Series\nSC-T3100 Series\nSC-T5100 Series\nSC-T2100 Series\nSC-T3100M Series\nSC-T3100X Series\nSC-T3100D Series\nSC-T3400 Series\nSC-T3405 Series\nSC-T5400 Series\nSC-T5405 Series\nSC-T5400M Series\nSC-T5405D Series\nSC-T5405DM Series\nSC-T5100M Series\nSC-P900 Series\nSC-F100 Series\nSC-B9000 Series\nSC-P10000D Series\nSC-T3200 Series\nSC-T5200 Series\nSC-T7200 Series\nSC-T5200D Series\nSC-T7200D Series").CopyTo(sdkParams.models, 0);

            if (ipList.Count > 0)
            {
                foreach (var ip in ipList)
                {
                    var ipBytes = Encoding.UTF8.Encode(ip);
                    // Clearing the buffer leaves no bytes of a longer earlier address after the
                    // new terminator.
                    Array.Clear(sdkParams.ip, 0, sdkParams.ip.Length);
                    ipBytes.CopyTo(sdkParams.ip, 0);
                    MainWindow.logger.Debug("EP_GetDeviceList(IP pre) Start. IP: " + Encoding.UTF8.GetString(sdkParams.ip).Trim('\0'));
                    ret = EP_GetDeviceList(ref sdkParams, tmpOut, ref ioCount);
                    MainWindow.logger.Debug("EP_GetDeviceList(IP pre) End. ret: " + ret);

                    // Only BufferSize leads to a fill call; any other result, including NotFound,
                    // adds nothing for this address.
                    if (ret == EP_Error.BufferSize)
                    {
                        var retDevices2 = new DEVICE_INFO_2[ioCount];
                        MainWindow.logger.Debug("EP_GetDeviceList(IP) Start. IP: " + Encoding.UTF8.GetString(sdkParams.ip).Trim('\0'));
                        ret = EP_GetDeviceList(ref sdkParams, retDevices2, ref ioCount);
                        MainWindow.logger.Debug("EP_GetDeviceList(IP) End. ret: " + ret);

                        // Only the ioCount entries of a fill call that returned NoError are read.
                        foreach (var device in retDevices2.Take(ret == EP_Error.NoError ? ioCount : 0))
                        {
                            var deviceIP = Encoding.UTF8.GetString(device.ip).Trim('\0');
                            // An address already collected is skipped, so a directed-search entry
                            // is kept over a later broadcast entry for the same IP.
                            if (!retDevices.ContainsKey(deviceIP))
                            {
                                retDevices.Add(deviceIP, device);
                            }
                        }
                    }
                }                
            }

            //// BroadCast Search ////
            Array.Clear(sdkParams.ip, 0, sdkParams.ip.Length);
            // With ip cleared, the same parameters run the broadcast search, still limited by the
            // model list and any mask.
            MainWindow.logger.Debug("EP_GetDeviceList(BroadCast pre) Start");
            ret = EP_GetDeviceList(ref sdkParams, tmpOut, ref ioCount);
            MainWindow.logger.Debug("EP_GetDeviceList(BroadCast pre) End. ret: " + ret);

            //Execute
            if (ret == EP_Error.BufferSize)
            {
                var retDevices2 = new DEVICE_INFO_2[ioCount];
                MainWindow.logger.Debug("EP_GetDeviceList(BroadCast) Start");
                ret = EP_GetDeviceList(ref sdkParams, retDevices2, ref ioCount);
                MainWindow.logger.Debug("EP_GetDeviceList(BroadCast) End. ret: " + ret);

                foreach (var device in retDevices2.Take(ret == EP_Error.NoError ? ioCount : 0))
                {
                    var deviceIP = Encoding.UTF8.GetString(device.ip).Trim('\0');
                    if (!retDevices.ContainsKey(deviceIP))
                    {
                        retDevices.Add(deviceIP, device);
                    }
                }
            }

            out_devices = retDevices.Values.ToList();

            // Success depends on whether anything was collected, so a failing broadcast after
            // successful directed searches still returns NoError.
            if (out_devices.Count > 0)
            {
                ret = EP_Error.NoError;
            }

            MainWindow.logger.Info("=== GetDeviceList End. ret: " + ret + " ===");

            return ret;
        }

        /// <summary>
        /// Queries all given addresses in one type 3 call and returns a tuple. NotFound with a null
        /// list comes back when the sequence is empty or when the count call reports nothing.
        /// </summary>
        public static (EP_Error, List<DEVICE_INFO_2>) GetMibDeviceList(IEnumerable<string> searchIPs)
        {
            MainWindow.logger.Info("=== GetDeviceList Start ===");

            if (!searchIPs.Any())
            {
                MainWindow.logger.Info("=== GetDeviceList End. ret: " + EP_Error.NotFound + " ===");
                return (EP_Error.NotFound, null);
            }

            EP_Error ret;

            var sdkParams = new DEVICEINFO_PARAMS_MIB(EP_DeviceInfoType.EP_DeviceInfoType_3);

            // SetToParameter
            var searchIP = String.Join("\n", searchIPs);
            Encoding.UTF8.Encode(searchIP).CopyTo(sdkParams.IP, 0);

            MainWindow.logger.Debug("EP_GetDeviceList(pre MIB) Start. IP: " + searchIP);
            var ioCount = 0;
            var emptyBuf = IntPtr.Zero;
            ret = EP_GetDeviceList(ref sdkParams, emptyBuf, ref ioCount);
            MainWindow.logger.Debug("EP_GetDeviceList(pre MIB) End. ret: " + ret);

            // Any result other than BufferSize with a positive count is reported as NotFound, so
            // the SDK's own code is not passed on.
            if (ret != EP_Error.BufferSize || ioCount <= 0)
            {
                MainWindow.logger.Info("=== GetDeviceList End. ret: " + EP_Error.NotFound + " ===");
                return (EP_Error.NotFound, null);
            }

            //Execute
            MainWindow.logger.Debug("EP_GetDeviceList(MIB) Start.");
            var retDevices = new DEVICE_INFO_2[ioCount];
            ret = EP_GetDeviceList(ref sdkParams, retDevices, ref ioCount);
            MainWindow.logger.Debug("EP_GetDeviceList(MIB) End. ret: " + ret);

            // The list stays null unless the fill call returns NoError.
            List<DEVICE_INFO_2> out_devices = null;
            if (ret == EP_Error.NoError && ioCount > 0)
            {
                // Entries whose manufacturer equals EPSONS_NAME are dropped; if every entry is
                // dropped the list is null while ret stays NoError.
                var tmpDevices = retDevices.Take(ioCount).Where(p => Encoding.UTF8.GetString(p.manufacturer).Trim('\0') != EPSONS_NAME).ToList();
                out_devices = tmpDevices.Count > 0 ? tmpDevices : null;
            }

            MainWindow.logger.Info("=== GetDeviceList End. ret: " + ret + " ===");

            return (ret, out_devices);
        }

        public static int OpenPrinter(String in_printerName)
        {
            return EP_OpenPrinter(Encoding.UTF8.Encode(in_printerName), EP_OpenType.MivolixPrinterIP);
        }

        /// <summary>
        /// Sends the request as NUL-terminated UTF-8 and returns the SDK's integer result; no
        /// result JSON is read back into managed code.
        /// </summary>
        public static int ExecRequest(Int32 in_handle, string in_reqJson)
        {
            int in_bufSize = 1;
            byte[] out_resultJson = new byte[in_bufSize];
            var reqJson = Encoding.UTF8.Encode(in_reqJson);

            return EP_ExecRequest(in_handle, out_resultJson, in_bufSize, reqJson);
        }

        #endregion
    }
}
