/*
 * WPF user control that drives a TelnetClient through a connect/disconnect button and an interrupt
 * button. Either constructor sets the control's DataContext to the client and subscribes to its
 * ConnectedEvent. The handler moves each reported ConnectionState onto the UI thread, then
 * rewrites the button captions, enabled flags and the Tag string that the click handler later
 * reads to choose between connecting and disconnecting. The log button shows and focuses a shared
 * MessageDumpWindow.
 */
using System;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace ARAS.TioTestTool
{
  /// <summary>
  /// Interaction logic for ItemTelnetClient.xaml
  /// </summary>
  public partial class ItemTelnetClient : UserControl
  {
    TelnetClient tClient;
    MessageDumpWindow logDump;

    internal ITioConnection TioConnector { get { return tClient; } }




    public ItemTelnetClient(string IPAddress, int Port, MessageDumpWindow LogDump)
    {
      InitializeComponent();

      tClient = new TelnetClient(IPAddress, Port);
      tClient.ConnectedEvent += TClient_ConnectedEvent;
      this.DataContext = tClient;

      logDump = LogDump;
    }

    public ItemTelnetClient(ITioConnection Connection, MessageDumpWindow LogDump)
    {
      // The cast throws InvalidCastException when the connection is not a TelnetClient; it runs
      // before InitializeComponent, so the control is never built in that case.
      tClient = (TelnetClient)Connection;

      InitializeComponent();

      tClient.ConnectedEvent += TClient_ConnectedEvent;

      this.DataContext = tClient;

      logDump = LogDump;
    }



    void TClient_ConnectedEvent(ConnectionState State)
    {
      // ConnectedEvent is raised from the client's background threads, so the button changes are
      // marshalled with a synchronous Invoke.
      this.Dispatcher.Invoke(
               new Action(
                   () =>
                   {
                     switch (State)
                     {
                      case ConnectionState.Disconnected:
                         Bt_Connect.Content = "Verbinden";
                         Bt_Connect.Tag = "connect";
                         Bt_Connect.IsEnabled = true;
                         Bt_Interupt.Visibility = Visibility.Hidden;
                         break;
                      // The Tag is left as it was here; the connect button is disabled so its
                      // click handler cannot read it, and the interrupt button is offered instead.
                      case ConnectionState.Connecting:
                         Bt_Connect.Content = "Verbinden...";
                         Bt_Connect.IsEnabled = false;
                         Bt_Interupt.Visibility = Visibility.Visible;
                         Bt_Interupt.IsEnabled = true;
                         Bt_Interupt.Content = "Onderbreken";
                         break;
                       case ConnectionState.Connected:
                         Bt_Connect.Content = "Verbreken";
                         Bt_Connect.Tag = "disconnect";
                         Bt_Connect.IsEnabled = true;
                         Bt_Interupt.Visibility = Visibility.Hidden;
                         break;
                       case ConnectionState.Disconnecting:
                         Bt_Connect.Content = "Verbreken...";
                         Bt_Connect.IsEnabled = false;
                         Bt_Interupt.Visibility = Visibility.Hidden;
                         break;
                     }

                   }));
    }

    private void Bt_Connect_Click(object sender, RoutedEventArgs e)
    {
      // The Tag comes from the state handler: "connect" starts the client threads, and any other
      // value calls DisConnect, which blocks this UI thread until the receive thread has ended.
      if (((Button)sender).Tag.ToString() == "connect")
      {
        tClient.Connect();
      }
      
      else //it is disconnect
      {
        tClient.DisConnect();

        
      }

    }

    private void Bt_Interupt_Click(object sender, RoutedEventArgs e)
    {
      Bt_Interupt.Content = "Onderbreken...";
      Bt_Interupt.IsEnabled = false;

      // This only raises a flag; the client's check thread performs the disconnect on its next 100
      // ms pass, so the UI thread does not wait here.
      tClient.StartDisConnect();
    }

    private void Button_OpenLog_Click(object sender, RoutedEventArgs e)
    {
      logDump.Show();
      logDump.Activate();
    }

  }
}
