/*
 * Shows a modal message dialog centred on its owner and returns which button closed it. Each
 * static ShowMessagebox builds the window with the matching constructor, blocks in ShowDialog,
 * then reads the result field that the click handlers set just before closing. The constructors
 * share one order: load the XAML, fill in the text, choose the button layout, set or hide the
 * icon, then attach the owner. The XAML holds both button layouts, and the code collapses the one
 * that is not wanted.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace PCAgentUI
{
    /// <summary>
    /// PCAgentMessageBox.xaml の相互作用ロジック
    /// </summary>
    public partial class PCAgentMessageBox : System.Windows.Window
    {
        // メッセージボックスの結果を格納します。
        private MessageBoxResult result;

        /// <summary>
        /// メッセージボックスを開く。
        /// </summary>
        /// <param name="setTitle">タイトルに表示する内容</param>
        /// <param name="setItem">メッセージ本文の内容</param>
        /// <param name="icon">アイコンの種類</param>
        /// <param name="button">ボタンの種類</param>
        /// <returns>結果(OKボタンかキャンセルボタン)</returns>
        public static MessageBoxResult ShowMessagebox(System.Windows.Window ownerWindow, string setTitle, string setItem, MessageBoxButton button, MessageBoxImage icon)
        {
            PCAgentMessageBox window = new PCAgentMessageBox(ownerWindow, setTitle, setItem, button, icon);
            // If the window is closed from its title bar or with Alt+F4, no click handler runs and
            // the result stays at its default, MessageBoxResult.None. Callers can therefore
            // receive None as well as OK or Cancel.
            window.ShowDialog(); return window.result;
        }

        public static MessageBoxResult ShowMessagebox(System.Windows.Window ownerWindow, string setTitle, string setItem, MessageBoxButton button)
        {
            PCAgentMessageBox window = new PCAgentMessageBox(ownerWindow, setTitle, setItem, button);
            window.ShowDialog(); return window.result;
        }

        /// <summary>
        /// This message-only form sets no title, shows no icon and keeps only the single OK button,
        /// so it returns OK or None.
        /// </summary>
        public static MessageBoxResult ShowMessagebox(System.Windows.Window ownerWindow, string setItem)
        {
            PCAgentMessageBox window = new PCAgentMessageBox(ownerWindow, setItem);
            window.ShowDialog(); return window.result;
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="setTitle">タイトルに表示する内容</param>
        /// <param name="setItem">メッセージ本文の内容</param>
        /// <param name="icon">アイコンの種類</param>
        /// <param name="button">ボタンの種類</param>
        public PCAgentMessageBox(System.Windows.Window ownerWindow, string setTitle, string setItem, MessageBoxButton button, MessageBoxImage icon)
        {
            
            // InitializeComponent must run first, because the named elements used by the later
            // steps are created only when the XAML loads.
            this.InitializeComponent();
            this.SetMessageBoxContents(ref setTitle, ref setItem);
            // Only MessageBoxButton.OK gets the single-button layout. OKCancel, YesNo and
            // YesNoCancel all show OK and Cancel, so a Yes/No caller still gets back OK or Cancel.
            this.VisibilityButton(ref button);
            this.GetMessageIcon(ref icon);
            // The owner is attached last, but still before ShowDialog, which lets CenterOwner
            // place the dialog over that window.
            this.SetWindowLocation(ref ownerWindow);
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="setTitle">タイトルに表示する内容</param>
        /// <param name="setItem">メッセージ本文の内容</param>
        /// <param name="button">ボタンの種類</param>
        public PCAgentMessageBox(System.Windows.Window ownerWindow, string setTitle, string setItem, MessageBoxButton button)
        {
            this.InitializeComponent();
            this.SetMessageBoxContents(ref setTitle, ref setItem);
            this.VisibilityButton(ref button);
            // This overload takes no icon, so the image is collapsed along with its right margin
            // and the text moves to the left edge.
            this.messageIcon.Visibility = System.Windows.Visibility.Collapsed;
            this.SetWindowLocation(ref ownerWindow);
        }

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="ownerWindow">親ウィンドウ</param>
        /// <param name="setItem">メッセージ本文の内容</param>
        public PCAgentMessageBox(System.Windows.Window ownerWindow, string setItem)
        {
            this.InitializeComponent();
            // The XAML sets no Title, and this constructor skips SetMessageBoxContents, so this
            // dialog's caption stays empty.
            this.itemMessage.Text = setItem;
            // Only the OK-only button stays visible.
            this.OKCancelWindow.Visibility = System.Windows.Visibility.Collapsed;
            this.messageIcon.Visibility = System.Windows.Visibility.Collapsed;
            this.SetWindowLocation(ref ownerWindow);
        }

        /// <summary>
        /// OKボタンを押した時に発生します。
        /// OKボタンを結果に格納して終了。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Pressing Enter also reaches this handler, because both OK buttons are marked
            // IsDefault in the XAML.
            this.result = MessageBoxResult.OK;
            this.Close();
        }

        /// <summary>
        /// キャンセルボタンを押した時に発生します。
        /// キャンセルボタンを結果に格納して終了。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Pressing Esc also lands here through the Cancel button's IsCancel setting, but only
            // while the OK/Cancel panel is visible.
            this.result = MessageBoxResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// メッセージボックスの内容を、引数で受けとった内容に変更します。
        /// </summary>
        /// <param name="setTitle"></param>
        /// <param name="setItem"></param>
        private void SetMessageBoxContents(ref string setTitle, ref string setItem)
        {
            this.Title = setTitle;
            this.itemMessage.Text = setItem;
        }

        /// <summary>
        /// メッセージボックスに表示するアイコンを取得します。
        /// </summary>
        /// <param name="icon"></param>
        private void GetMessageIcon(ref MessageBoxImage icon)
        {
            // Error is the starting value, so a number cast to MessageBoxImage that matches no
            // case below shows the error icon.
            System.Drawing.Icon systemIcon = System.Drawing.SystemIcons.Error;
            // アイコンを作成
            switch (icon)
            {
                // Several enum members share values: Information equals Asterisk, Hand and Stop
                // equal Error, and Warning equals Exclamation. These five cases therefore cover
                // every named member.
                case MessageBoxImage.Asterisk:
                    systemIcon = System.Drawing.SystemIcons.Information;
                    break;
                case MessageBoxImage.Error:
                    systemIcon = System.Drawing.SystemIcons.Error;
                    break;
                case MessageBoxImage.Exclamation:
                    systemIcon = System.Drawing.SystemIcons.Warning;
                    break;
                case MessageBoxImage.Question:
                    systemIcon = System.Drawing.SystemIcons.Question;
                    break;
                case MessageBoxImage.None:
                    // Returning here skips the bitmap conversion below, so the image Source is
                    // never set.
                    this.messageIcon.Visibility = System.Windows.Visibility.Collapsed; // アイコン非表示
                    return;
            }
            // Converts the GDI icon handle into a WPF BitmapSource. Int32Rect.Empty takes the
            // whole icon rather than a cropped area.
            BitmapSource bmp = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(systemIcon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            this.messageIcon.Source = bmp;
        }

        /// <summary>
        /// メッセージボックスに表示するボタンを取得します。
        /// </summary>
        /// <param name="button">ボタンの種類</param>
        private void VisibilityButton(ref MessageBoxButton button)
        {
            // ボタンの表示設定
            if (button == MessageBoxButton.OK)
                this.OKCancelWindow.Visibility = System.Windows.Visibility.Collapsed; // キャンセルボタン非表示
            else
                this.OKOnlyWindow.Visibility = System.Windows.Visibility.Collapsed; // OKボタンのみ非表示
        }

        /// <summary>
        /// ウィンドウの表示位置を親ウィンドウの中央に設定します
        /// </summary>
        /// <param name="ownerWindow">親ウィンドウ</param>
        private void SetWindowLocation(ref System.Windows.Window ownerWindow)
        {
            this.Owner = ownerWindow;
            // CenterOwner is applied when the window is shown, using the Owner set just above.
            this.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }
    }
}
