/*
 * Window that keeps the most recent log messages, at most 100, for display and CSV export.
 * WriteToLog may be called from any thread: it builds the LogMessage at once with the current
 * ASCII setting and queues the add onto the UI thread. Closing only hides the window unless
 * ShutDown was called first, so one instance can be shown again from several controls.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ARAS.TioTestTool
{
  /// <summary>
  /// Interaction logic for MessageDumpWindow.xaml
  /// </summary>
  public partial class MessageDumpWindow : Window
  {
    private bool IsOpen = false;
    private bool IsExit = false;
    private bool ShowAscii = false;

    ObservableCollection<LogMessage> logMessages;
    public ObservableCollection<LogMessage> LogMessages
    {
      get { return logMessages; }

    }


    public MessageDumpWindow()
    {
      logMessages = new ObservableCollection<LogMessage>();
      this.DataContext = this;
      InitializeComponent();


      this.Closing += DebugScreen_Closing;

    }

    /// <summary>
    /// IsExit is set before Close so the Closing handler lets the close go through instead of
    /// hiding the window.
    /// </summary>
    internal void ShutDown()
    {
      IsExit = true;
      Close();
    }

    private void DebugScreen_Closing(object sender, CancelEventArgs e)
    {
      if (!IsExit)
      {
        e.Cancel = true;
        Hide();
      }
      IsOpen = false;
    }


    public void WriteToLog(string LogText)
    {
      LogMessage message = new LogMessage(LogText, ShowAscii);

      this.Dispatcher.BeginInvoke(
            new System.Action(
                 () =>
                 {
                   // Caps the list at 100 entries: with 100 present, the oldest is removed before
                   // the add, leaving 100.
                   if (logMessages.Count > 99) logMessages.RemoveAt(0);

                   logMessages.Add(message);
                   Lv_DebugLog.ScrollIntoView(message);

                 }));

    }

    private void CheckBox_ShowAscii_Click(object sender, RoutedEventArgs e)
    {
      ShowAscii = Cb_ShowAscii.IsChecked.GetValueOrDefault();
      // Existing entries are switched as well; new ones pick up ShowAscii when WriteToLog creates
      // them.
      foreach (LogMessage lm in LogMessages)
      {
        lm.SetDisplay(ShowAscii);
      }
    }

    private void Button_Export_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        System.Windows.Forms.SaveFileDialog objPath = new System.Windows.Forms.SaveFileDialog();
        objPath.Title = "Berichten exporteren";
        // The default file name embeds the current local time formatted as yyyyMMdd_HHmmss.
        objPath.FileName = string.Format("Tio tool export {0}.csv", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        if (objPath.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
         
          Helper.Export(LogMessages.ToList(), objPath.FileName);
          MessageBox.Show("Geëxporteerd");
        }
      }
      catch (Exception exx)
      {
        // Any failure in the dialog or in the export is shown in full rather than thrown.
        MessageBox.Show(exx.ToString());
      }
    }

 
  }
}
