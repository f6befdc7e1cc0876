/*
 * Fills this dialog's management-site link from the settings file and opens it in the default
 * browser when it is clicked. The constructor picks a built-in address from the cloud value, then
 * lets a non-blank webUILink setting replace it. The link's RequestNavigate handler passes the URI
 * to Process.Start, and the OK button only closes the window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Animation;
using PCAgentUI.Utility;

namespace PCAgentUI
{
    /// <summary>
    /// WebUILinkWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class WebUILinkWindow : Window
    {
        public WebUILinkWindow()
        {
            InitializeComponent();

            // json file
            var json = PCAgentUI.Utility.SettingJsonUtility.ReadSettingJson();
            if (!string.IsNullOrWhiteSpace((string)json.cloud))
            {
                // Only the exact, case-sensitive value "ali" selects the alternate address. Any
                // other non-blank value falls to the default address.
                if ((string)json.cloud == "ali")
                {

                    WebUILink.NavigateUri = new Uri("https://portal-cn.example/");
                    WebUILinkText.Text = "https://portal-cn.example/";
                }
                else
                {
                    WebUILink.NavigateUri = new Uri("https://portal.example/");
                    WebUILinkText.Text = "https://portal.example/";
                }
            }
            else
            {
                // A missing or blank cloud value also gets the default address.
                WebUILink.NavigateUri = new Uri("https://portal.example/");
                WebUILinkText.Text = "https://portal.example/";
            }
            // This check runs after the cloud choice, so a non-blank webUILink replaces whichever
            // address was picked.
            if (!string.IsNullOrWhiteSpace((string)json.webUILink)) {
                WebUILink.NavigateUri = json.webUILink;
                WebUILinkText.Text = json.webUILink;
            }
        }

        // ハイパーリンクをクリックすると発生
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // ハイパーリンク(代替テキストだけでなくアドレスも)をクリックさせる
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// OKボタンを押した時に発生します。
        /// ウィンドウを閉じて終了。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
