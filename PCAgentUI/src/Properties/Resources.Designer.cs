namespace PCAgentUI.Properties {
    /// <summary>
    ///   ローカライズされた文字列などを検索するための、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PCAgentUI.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの
        ///   現在のスレッドの CurrentUICulture プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        public static string Str_Common_App_Copyright {
            get {
                return ResourceManager.GetString("Str_Common_App_Copyright", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DC Agent に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Common_App_Name {
            get {
                return ResourceManager.GetString("Str_Common_App_Name", resourceCulture);
            }
        }
        
        /// <summary>
        ///   キャンセル に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Common_Button_Cancel {
            get {
                return ResourceManager.GetString("Str_Common_Button_Cancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   OK に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Common_Button_OK {
            get {
                return ResourceManager.GetString("Str_Common_Button_OK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Agent鍵の有効期限が切れました。Agent鍵を再発行して下さい に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_AgentKeyVerifyFailed_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_AgentKeyVerifyFailed_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   警告 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_AgentKeyVerifyFailed_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_AgentKeyVerifyFailed_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   既に登録されております。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_AlertLimitRegist_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_AlertLimitRegist_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ご注意ください に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_AlertLimitRegist_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_AlertLimitRegist_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   DC Agent は既に起動しています に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_AlertMultipleStartup_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_AlertMultipleStartup_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   警告 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_AlertMultipleStartup_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_AlertMultipleStartup_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   設定反映に失敗しました に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_ApplyFailed_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_ApplyFailed_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   設定反映 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_ApplyFailed_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_ApplyFailed_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   正しく設定されました に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_ApplySuccess_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_ApplySuccess_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   設定反映 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_ApplySuccess_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_ApplySuccess_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   設定を反映し時刻同期を実行しますか？ に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_ConfirmApply_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_ConfirmApply_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   設定反映確認 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_ConfirmApply_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_ConfirmApply_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   時刻設定に失敗しました に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_TimeSetFailed_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_TimeSetFailed_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   時刻設定 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_TimeSetFailed_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_TimeSetFailed_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   時刻設定 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_TimeSetSuccess_Item {
            get {
                return ResourceManager.GetString("Str_Dialog_TimeSetSuccess_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   時刻設定のエクスポートが完了しました に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Dialog_TimeSetSuccess_Title {
            get {
                return ResourceManager.GetString("Str_Dialog_TimeSetSuccess_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Agent鍵はPrint&amp;Scan Service Management Siteから確認できます に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_AgentKeyNotice {
            get {
                return ResourceManager.GetString("Str_Window_Main_AgentKeyNotice", resourceCulture);
            }
        }
        
        /// <summary>
        ///   設定を反映 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_ApplyButton {
            get {
                return ResourceManager.GetString("Str_Window_Main_ApplyButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Agent鍵をWeb UIで発行する に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_GenerateAgentKey {
            get {
                return ResourceManager.GetString("Str_Window_Main_GenerateAgentKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Agent鍵 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_InputAgentKey {
            get {
                return ResourceManager.GetString("Str_Window_Main_InputAgentKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   IPアドレス に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_PrinterListIP {
            get {
                return ResourceManager.GetString("Str_Window_Main_PrinterListIP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   機種名 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_PrinterListModelName {
            get {
                return ResourceManager.GetString("Str_Window_Main_PrinterListModelName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   シリアル番号 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_PrinterListSerial {
            get {
                return ResourceManager.GetString("Str_Window_Main_PrinterListSerial", resourceCulture);
            }
        }
        
        /// <summary>
        ///   プリンターを再探索 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_RefreshPrinterListButton {
            get {
                return ResourceManager.GetString("Str_Window_Main_RefreshPrinterListButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Agent鍵を登録 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_RegistAgentKey {
            get {
                return ResourceManager.GetString("Str_Window_Main_RegistAgentKey", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Print &amp; Scan Service Management SiteのエージェントをWeb UI上で再登録してください に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_RegistAgentKeyItem {
            get {
                return ResourceManager.GetString("Str_Window_Main_RegistAgentKeyItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   プリンターを登録 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_RegistPrinter {
            get {
                return ResourceManager.GetString("Str_Window_Main_RegistPrinter", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Print &amp; Scan Service Management SiteでのModel Type再設定を実施してください に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_RegistPrinterItem {
            get {
                return ResourceManager.GetString("Str_Window_Main_RegistPrinterItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   検索設定 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_SearchOptionButton {
            get {
                return ResourceManager.GetString("Str_Window_Main_SearchOptionButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   使用許諾契約(EULA)を閲覧する に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_ShowEULAButton {
            get {
                return ResourceManager.GetString("Str_Window_Main_ShowEULAButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   個人情報の取扱いを閲覧する に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_ShowPrivacyButton {
            get {
                return ResourceManager.GetString("Str_Window_Main_ShowPrivacyButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   時刻設定 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_TimeSetButton {
            get {
                return ResourceManager.GetString("Str_Window_Main_TimeSetButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   プリンター起動毎に受け取るジョブの名前 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_UploadJobName {
            get {
                return ResourceManager.GetString("Str_Window_Main_UploadJobName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   アップロードジョブ の登録 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_UploadPermit {
            get {
                return ResourceManager.GetString("Str_Window_Main_UploadPermit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   印刷及びスキャンファイルを一時的に保存するネットワーク上のパスを入力してください。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_UploadPermitItem {
            get {
                return ResourceManager.GetString("Str_Window_Main_UploadPermitItem", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Step 1: に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step1 {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step1", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Print &amp; Scan Service Management Siteにログインし、「Agent設定」メニューにて設定を行ってください。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step1Item {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step1Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Step 2: に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step2 {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step2", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Step 3: に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step3 {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step3", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Step 4: に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step4 {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step4", resourceCulture);
            }
        }
        
        /// <summary>
        ///   プリンターの探索を行います。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step4Item {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step4Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Step 5: に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step5 {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step5", resourceCulture);
            }
        }
        
        /// <summary>
        ///   「プリンター検索」画面にて対象の機種にチェックを入れて登録を行ってください。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_Main_v2_Step5Item {
            get {
                return ResourceManager.GetString("Str_Window_Main_v2_Step5Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   IPアドレス に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_SearchOption_IP {
            get {
                return ResourceManager.GetString("Str_Window_SearchOption_IP", resourceCulture);
            }
        }
        
        /// <summary>
        ///   複数のプリンターを登録する場合、プリンターのIPアドレスをカンマ区切りで複数指定できます。
        ///サブネットマスクでの指定はできません。IPは複数該当する場合があります。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_SearchOption_Item {
            get {
                return ResourceManager.GetString("Str_Window_SearchOption_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   プリンター デバイス情報設定画面に登録するプリンターのIPアドレスを、次の書式で設定してください。
        ///
        ///「サブネット@チェック」 を選択することにより、サブネット内のすべてのプリンターが登録されます。 に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_SearchOption_ItemOld {
            get {
                return ResourceManager.GetString("Str_Window_SearchOption_ItemOld", resourceCulture);
            }
        }
        
        /// <summary>
        ///   サブネット@チェック に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_SearchOption_Subnet {
            get {
                return ResourceManager.GetString("Str_Window_SearchOption_Subnet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   ヘルプ に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_SearchOption_Title {
            get {
                return ResourceManager.GetString("Str_Window_SearchOption_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///  に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_ShowEula_Title {
            get {
                return ResourceManager.GetString("Str_Window_ShowEula_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///  に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_ShowPrivacy_Title {
            get {
                return ResourceManager.GetString("Str_Window_ShowPrivacy_Title", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Print &amp; Scan Service Management Siteへのリンク は下記のリンクで確認してください に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_WebUILink_Item {
            get {
                return ResourceManager.GetString("Str_Window_WebUILink_Item", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Print &amp;Scan Service Management Siteのリンク に類似しているローカライズされた文字列を検索します。
        /// </summary>
        public static string Str_Window_WebUILink_Title {
            get {
                return ResourceManager.GetString("Str_Window_WebUILink_Title", resourceCulture);
            }
        }
    }
}
