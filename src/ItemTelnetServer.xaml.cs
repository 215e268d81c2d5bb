/*
 * WPF user control that opens and closes a TelnetServer listener and shows its status. The
 * constructor binds the control to the server and subscribes to both its ConnectedEvent and its
 * LogEvent. Each handler marshals onto the UI thread. The connected handler recomputes a
 * client-count text and, on Listening or StopedListening, swaps the button caption and the Tag
 * that the click handler reads.
 */
using System;
using System.Windows;
using System.Windows.Controls;


namespace ARAS.TioTestTool
{
  /// <summary>
  /// Interaction logic for ItemTelnetServer.xaml
  /// </summary>
  public partial class ItemTelnetServer : UserControl
  {


    TelnetServer tServer;
    MessageDumpWindow logDump;
    internal ITioConnection TioConnector { get { return tServer; } }


    void TServer_LogEvent(string LogMessage)
    {
      try
      {
        // LogEvent can fire on the server's listener thread when the listener fails to start; the
        // message replaces the status text, and any exception from the dispatch is swallowed.
        this.Dispatcher.Invoke(
                new Action(
                    () =>
                    {
                      Tb_StateDiscription.Text = LogMessage;
                    }));
      }
      catch { };
    }

    public ItemTelnetServer(ITioConnection Connection, MessageDumpWindow LogDump)
    {
      tServer = (TelnetServer)Connection;

      InitializeComponent();

      tServer.ConnectedEvent += TServer_ConnectedEvent;
      tServer.LogEvent += TServer_LogEvent;
      this.DataContext = tServer;

      logDump = LogDump;
    }



    void TServer_ConnectedEvent(ConnectionState State)
    {
      try
      {
        this.Dispatcher.Invoke(
              new Action(
                  () =>
                  {
                    // Example: a count of 3 gives "3 clients verbonden"; the format call reads
                    // ConnectedCount a second time.
                    int count = tServer.ConnectedCount;
                    if (count == 0) Tb_StateDiscription.Text = "Geen clients verbonden";
                    else if (count == 1) Tb_StateDiscription.Text = "1 client verbonden";
                    else Tb_StateDiscription.Text = string.Format("{0} clients verbonden", tServer.ConnectedCount);


                    if (State == ConnectionState.StopedListening)
                    {
                      Bt_Connect.Content = "Open verbinding";
                      Bt_Connect.Tag = "connect";
                      // StopedListening clears the count text written just above.
                      Tb_StateDiscription.Text = "";

                    }
                    else if (State == ConnectionState.Listening)
                    {
                      Bt_Connect.Content = "Sluit verbinding";
                      Bt_Connect.Tag = "disconnect";
                    }
                    return;
                  }));
      }
      catch { };
    }

    private void Bt_Connect_Click(object sender, RoutedEventArgs e)
    {
      // "connect" starts the listener thread; any other Tag stops the listener and closes every
      // client.
      if (((Button)sender).Tag.ToString() == "connect")
      {
        tServer.StartListening();

      }
      else
      {
        tServer.DisConnect();

      }
    }

    private void Button_OpenLog_Click(object sender, RoutedEventArgs e)
    {
      logDump.Show();
      logDump.Activate();
    }

  }
}
