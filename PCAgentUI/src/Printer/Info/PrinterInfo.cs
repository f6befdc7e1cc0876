/*
 * Holds one discovered printer for the available-device list. Only IsRegistered raises
 * PropertyChanged, so a bound view updates when registration changes but not when other properties
 * are set after binding.
 */
using System.ComponentModel;

namespace PCAgentUI.Printer.Info
{
    //AvailableDevice画面表示用
    //(見つけたProductは全て並ぶことには変わりないが、MonitoredとRegisteredが区別つくとよさそう)
    public class PrinterInfo : INotifyPropertyChanged
    {
        public string PrinterName { get; set; }
        public string ModelName { get; set; }
        public string SerialNumber { get; set; }

        public string IPAddress { get; set; }
        public bool IsOnline { get; set; }
        public string Manufucturer { get; set; }

        private bool isRegisteredVal;

        //Registered
        public event PropertyChangedEventHandler PropertyChanged;
        public bool IsRegistered
        {
            get { return isRegisteredVal; }
            set
            {
                isRegisteredVal = value;
                // Raised on every set, even when the value does not change.
                NotifyPropertyChanged("IsRegistered");
            }
        }

        #region Private

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }

        #endregion

    }
}
