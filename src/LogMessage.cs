/*
 * Holds one log entry for data-bound display, keeping the raw text plus an alternate form from
 * Helper.GetTextWithAscii and a timestamp taken at construction. SetDisplay picks which form
 * DisplayText returns and raises PropertyChanged so bound views refresh.
 */
using System;
using System.ComponentModel;

namespace ARAS.TioTestTool
{
    public class LogMessage : INotifyPropertyChanged
    {
        private DateTime _LogTime;
        private string logText = "";
        private string logTextWithAscii = "";
        private string _DisplayText = "";

        public LogMessage(string LogText , bool ShowAscii)
        {
            logText = LogText;
            // Both forms are built once here, so later SetDisplay calls only swap which string is
            // shown.
            logTextWithAscii = Helper.GetTextWithAscii(LogText);
            SetDisplay(ShowAscii);
            _LogTime = DateTime.Now;
        }
        public void SetDisplay(bool ShowAscii)
        {
            if (ShowAscii)
            {
                _DisplayText = logTextWithAscii;
            }
            else
            {
                _DisplayText = logText;
            }
            // Raised on every call, even when the chosen form is unchanged.
            NotifyPropertyChanged("DisplayText");
        }
        public DateTime LogTime
        {
            get { return _LogTime; }
        }
        public string DisplayText
        {
            get { return _DisplayText; }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
