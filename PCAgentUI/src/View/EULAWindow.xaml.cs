/*
 * A modal window that shows the licence page from the given URL in a WebBrowser and reports
 * whether the user accepted it. ShowEulaForm seeds the result with defaultAccept, and only the OK
 * button sets it to true, so closing the window any other way returns that default.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace PCAgentUI.View
{
    /// <summary>
    /// Interaction logic for EULAWindow.xaml
    /// </summary>
    public partial class EULAWindow : Window
    {
        private bool accept = false;
        public EULAWindow(string policyURL,string windowTitle)
        {
            InitializeComponent();
            Title = windowTitle;
            // new Uri throws UriFormatException for a malformed or relative string, before the
            // window is shown.
            EULA.Source = new Uri(policyURL);
        }
        public static bool ShowEulaForm(Window ownerWindow, bool defaultAccept, string policyURL, string windowTitle)
        {
            EULAWindow form =  new EULAWindow(policyURL,windowTitle);
            form.accept =  defaultAccept;
            form.Owner = ownerWindow;
            form.WindowStartupLocation =  WindowStartupLocation.CenterOwner;
            form.ShowDialog();
            return form.accept;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            accept = true;
            Close();
        }
    }
}
