/*
 * A modal dialog where the user types printer search addresses, one per line. Every edit re-checks
 * all lines, and OK is enabled only while each line is blank or a valid IPv4 host address.
 * ShowForm fills the box from the caller's option, blocks on ShowDialog, and copies the entered
 * text back only when OK closed the window.
 */
using Microsoft.Win32;
using System;
using System.Windows.Controls;
using System.Windows;
using System.IO;
using System.Text.RegularExpressions;

namespace PCAgentUI.View
{
    /// <summary>
    /// Interaction logic for SearchOptionWindow.xaml
    /// </summary>
    public partial class SearchOptionWindow : Window
    {
        /// <summary>
        /// Set only by OKButton_Click; ShowForm reads it after the dialog closes to decide whether
        /// to hand back searchOption.
        /// </summary>
        private bool isOK = false;
        public struct PrinterSearchOption
        {
            internal string ip;
            internal string mask;
        }
        private PrinterSearchOption searchOption = new PrinterSearchOption() {ip = null, mask = null };
        public SearchOptionWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Peek returns -1 at the end of the text, which ends the loop, and the first invalid line
        /// stops the scan. Empty text has no lines, so OK stays enabled.
        /// </summary>
        private void AddressTextChange(object sender, RoutedEventArgs e)
        {
            bool success = true;
            using (var strReader = new StringReader(IPText.Text))
            {
                while (strReader.Peek() >= 0)
                {
                    if (!AddressValidate(strReader.ReadLine(), true))
                    {
                        success = false;
                        break;
                    }
                }
            }
            OKButton.IsEnabled = success;
        }
        private bool AddressValidate(string address, bool isIP = false)
        {
            if (string.IsNullOrEmpty(address))
                return true;
            string[] strlist = address.Split('.');
            if (strlist.Length == 4)
            {
                if (isIP)
                {
                    int ip1;
                    if (int.TryParse(strlist[0], out ip1))
                    {
                        // When isIP is set, a first octet of 0, 127, or 224 and above is rejected
                        // before the per-part checks run.
                        switch(ip1)
                        {
                            case 0:
                            case 127:
                                return false;
                        }
                        if (ip1 >= 224)
                            return false;
                    }
                    else
                        return false;
                }
                // The pattern accepts only one to three digits, so parts with signs, spaces or
                // letters fail here, and the int.Parse below never sees them.
                Regex r = new Regex(@"^[0-9]{1,3}$");
                foreach (string s in strlist)
                {
                    if (r.IsMatch(s))
                    {
                        int value = int.Parse(s);
                        if (value < 0 || value > 255)
                            return false;
                    }
                    else
                        return false;
                }
            }
            else
                return false;
            return true;
        }
        /// <summary>
        /// searchParam is passed by ref and stays as it was when the dialog is cancelled or closed
        /// without OK.
        /// </summary>
        public static bool ShowForm(Window ownerWindow, ref PrinterSearchOption searchParam)
        {
            SearchOptionWindow form =  new SearchOptionWindow();
            form.Owner = ownerWindow;
            form.WindowStartupLocation =  WindowStartupLocation.CenterOwner;
            form.IPText.Text = searchParam.ip;
            form.ShowDialog();
            if(form.isOK)
                searchParam = form.searchOption;
            return form.isOK;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            searchOption.ip = IPText.Text;
            isOK = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
