/*
 * Holds one bindable message row: an id, a text and two flags. The constructor that takes two
 * flags gives a fresh Guid and empty text. The constructor that takes an id and text rebuilds a
 * saved row and leaves both flags false. Setting IPMessage, CanDelete or CanSend raises
 * PropertyChanged with that property's own name. Text only reads the shared field.
 */
using System;
using System.ComponentModel;

namespace ARAS.TioTestTool
{
    /// <summary>
    /// A message of the main window's list; IPMessage and Text are one text under two names.
    /// </summary>
    public class Message : INotifyPropertyChanged
    {
        private Guid _Id;
        private string _Text = "";
        private bool _CanDelete;
        private bool _CanSend;

        public Message(bool CanDelete, bool CanSend)
        {
            _Id = Guid.NewGuid();
            _CanDelete = CanDelete;
            _CanSend = CanSend;
        }
        public Message(Guid Id, string Text)
        {
            _Id = Id;
            _Text = Text;
        }
        public Guid Id
        {
            get { return _Id; }
        }
        public string Text
        {
            get { return _Text; }
        }
        /// <summary>
        /// Writes go to the field that Text also returns, but only "IPMessage" is named in the
        /// event, so a binding on Text is not told of the change.
        /// </summary>
        public string IPMessage
        {
            get { return _Text; }
            set
            {
                _Text = value;
                NotifyPropertyChanged("IPMessage");
            }
        }
        public bool CanDelete
        {
            get { return _CanDelete; }
            set
            {
                _CanDelete = value;
                NotifyPropertyChanged("CanDelete");
            }
        }
        public bool CanSend
        {
            get { return _CanSend; }
            set
            {
                _CanSend = value;
                NotifyPropertyChanged("CanSend");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propertyName)
        {
            // With no subscriber the change is stored silently.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
