/*
 * Hosts an editable list of messages and one active connection, and saves both when the window
 * closes. At startup the list and connection come from Helper.Load, or, when nothing is loaded,
 * from a single new message and a local client. The connector item placed in Sp_UsedTIOConnector
 * supplies the connection, and SetTioConnector makes it current by moving the event subscriptions.
 * Received data and state changes are marshalled onto the UI thread to update the log and each
 * message's CanSend. A life-sign check then either shows the remaining days in the title or starts
 * a countdown that closes the window.
 */
using ARAS.TioTestTool.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace ARAS.TioTestTool
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The single log window, handed to every connector item so that all connections write to
        /// the same log; it is shut down when this window closes.
        /// </summary>
        MessageDumpWindow logDump;
        ITioConnection tioConnector;

        Storyboard storyboardRxLED;
        Storyboard storyboardTxLED;

        public ObservableCollection<Message> Messages { get; set; }

        /// <summary>
        /// Text box whose context menu was opened last, shared between the right-click handler and
        /// the symbol-insert handler.
        /// </summary>
        System.Windows.Controls.TextBox tb_InContextMode;
        System.Timers.Timer demoTimer;
        /// <summary>
        /// The counter is decremented before it is shown, so the first tick displays 60, and the
        /// 61st tick reaches 0 and closes the window.
        /// </summary>
        private int seconds = 61;
        /// <summary>
        /// Holds the title as set by the XAML, so every title suffix is built on the plain title
        /// instead of on a previous suffix.
        /// </summary>
        string winTitle = "";

        public MainWindow()
        {
            logDump = new MessageDumpWindow();

            Messages = new ObservableCollection<Message>();
            InitializeComponent();

            Lv_messageList.ItemsSource = Messages;

            Closed += MainWindow_Closed;

            storyboardRxLED = (Storyboard)this.FindResource("StoryboardRxLED");
            storyboardTxLED = (Storyboard)this.FindResource("StoryboardTxLED");

            List<Template> templates = Helper.Load();

            if (templates.Count > 0)
            {
                // Prefers the template whose Id is Guid.Empty and otherwise uses the first one in
                // the list.
                var template = templates.FirstOrDefault(x => x.Id == Guid.Empty);
                if (template == null)
                {
                    template = templates[0];
                }

                LoadTemplate(template);
            }
            else
            {
                Messages.Add(new Message(Cb_CanDelete.IsChecked ?? true, false));
                var telnetClient = new ItemTelnetClient("127.0.0.1", 4001, logDump);
                Sp_UsedTIOConnector.Children.Add(telnetClient);
                SetTioConnector(telnetClient.TioConnector);

                //Telnet client
                Rb_Client.IsChecked = true;
            }

            // Subscribes before SendAsync starts, so the completion callback cannot be raised
            // before a handler is attached.
            AppLifeSign.LifeSignDone += AppLifeSign_LifeSignDone;
            AppLifeSign.SendAsync("ARAS.TioTestTool", new DateTime(2022, 12, 31));

            // The timer is only created here; it starts solely from the invalid-license branch and
            // then drives the closing countdown.
            demoTimer= new Timer(1000);
            demoTimer.Elapsed += DemoTimer_Elapsed;

            winTitle = Title;
        }

        private void DemoTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            seconds--;
            // Timer ticks arrive on a worker thread, so both the title update and Close must run
            // through the Dispatcher.
            this.Dispatcher.Invoke(new Action(() =>
            {
                Title = $"{winTitle} (sluit over {seconds} seconden)";
                if (seconds == 0)
                { 
                    Close();
                }
            }));
        }
        private void AppLifeSign_LifeSignDone()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (AppLifeSign.IsValidLicense())
                {
                    // The title shows remaining days only when the end date is less than 30 days
                    // away; the cast truncates, so 2.9 days displays as 2.
                    if (AppLifeSign.DemoEndDate < DateTime.Now.AddDays(30))
                    {
                        var days = (int)(AppLifeSign.DemoEndDate - DateTime.Now).TotalDays;
                        if (days == 1)
                        {
                            Title = $"{winTitle} (nog 1 dag)";
                        }
                        else
                        {
                            Title = $"{winTitle} (nog {days} dagen)";
                        }
                    }
                }
                else
                {
                    MessageBox.Show(
                        "Herstart de app met een werkende internetverbinding om de app weer actief te maken.",
                        "Geldigheid verlopen", MessageBoxButton.OK, MessageBoxImage.Information);

                    // After the message box is dismissed, the countdown started here closes the
                    // window about 61 seconds later.
                    demoTimer.Start();

                }

            }));
        }

        private void LoadTemplate(Template Template)
        {
            Messages.Clear();
            foreach (var message in Template.Messages)
            {
                Messages.Add(message);
            }

            SetConnectionGUI(Template.Connection);
        }

        /// <summary>
        /// Only TelnetClient and TelnetServer are handled; for any other type the panel is left
        /// empty and the current connector stays as it was.
        /// </summary>
        private void SetConnectionGUI(ITioConnection TioConnector)
        {
            if (Sp_UsedTIOConnector.Children.Count != 0)
            { Sp_UsedTIOConnector.Children.Clear(); }

            if (TioConnector is TelnetClient)
            {
                var telnetClient = new ItemTelnetClient(TioConnector, logDump);
                Sp_UsedTIOConnector.Children.Add(telnetClient);
                SetTioConnector(TioConnector);

                //Telnet client
                Rb_Client.IsChecked = true;
            }
            else if (TioConnector is TelnetServer)
            {
                var telnetServer = new ItemTelnetServer(TioConnector, logDump);
                Sp_UsedTIOConnector.Children.Add(telnetServer);
                SetTioConnector(TioConnector);

                //Telnet server
                Rb_Server.IsChecked = true;
            }
        }

        /// <summary>
        /// The old connector is disconnected and unsubscribed first, so its events no longer reach
        /// this window and the handlers are never attached twice; a null argument throws at the
        /// subscription.
        /// </summary>
        private void SetTioConnector(ITioConnection TioConnector)
        {
            if (tioConnector != null)
            {
                tioConnector.DisConnect();
                tioConnector.DataReceivedEvent -= TioConnector_DataReceivedEvent;
                tioConnector.ConnectedEvent -= TioConnector_ConnectedEvent;
            }

            tioConnector = TioConnector;

            tioConnector.DataReceivedEvent += TioConnector_DataReceivedEvent;
            tioConnector.ConnectedEvent += TioConnector_ConnectedEvent;
        }

        /// <summary>
        /// Every message's CanSend is set from tioConnector.IsConnected rather than from State, and
        /// any exception inside the dispatch is swallowed.
        /// </summary>
        private void TioConnector_ConnectedEvent(ConnectionState State)
        {
            try
            {
                Dispatcher?.Invoke(new Action(() =>
                {
                    foreach (var message in Messages)
                    {
                        message.CanSend = tioConnector.IsConnected;
                    }
                }));
            }
            catch
            { }
        }

        private void TioConnector_DataReceivedEvent(string Message)
        {
            Dispatcher?.Invoke(new Action(() =>
            {
                storyboardRxLED.Begin(this);
                logDump.WriteToLog(Message);
            }));
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {try
            {
                // Disconnecting comes before saving; the unsubscriptions below run only if the
                // save succeeds, while the finally block always runs.
                tioConnector.DisConnect();

                // Messages and the connection config are saved on close; a failure is shown, and the
                // log window is shut down either way so the process can end.
                Helper.Save(tioConnector, Messages.ToList());

                AppLifeSign.LifeSignDone -= AppLifeSign_LifeSignDone;
                demoTimer.Elapsed -= DemoTimer_Elapsed;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "Opslaan mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                logDump.ShutDown();
            }
            

        }

        private void Bt_AddMessage_Click(object sender, RoutedEventArgs e)
        {
            // New messages take their CanDelete value from the checkbox, defaulting to true when
            // it is indeterminate, and are sendable only while connected.
            Messages.Add(new Message(Cb_CanDelete.IsChecked ?? true, tioConnector.IsConnected));
        }

        private void Bt_DeleteMessage_Click(object sender, RoutedEventArgs e)
        {
            // Each row's button carries the message Id in Tag; the unboxing cast throws if Tag is
            // not a Guid, and an Id that is no longer in the list is ignored.
            Guid id = (Guid)((Button)sender).Tag;
            var messageToRemove = Messages.FirstOrDefault(x => x.Id == id);
            if (messageToRemove != null)
            {
                Messages.Remove(messageToRemove);
            }
        }

        private void Bt_Send_Click(object sender, RoutedEventArgs e)
        {
            Guid id = (Guid)((Button)sender).Tag;
            var message = Messages.FirstOrDefault(x => x.Id == id);
            if (message != null)
            {
                try
                {
                    // Empty text is never sent. Other text passes through
                    // Helper.ReplaceAsciiSymbols before Send, and the Tx LED flashes only if the
                    // connector still reports connected afterwards.
                    if (message.IPMessage != "")
                    {
                        tioConnector.Send(Helper.ReplaceAsciiSymbols(message.IPMessage));
                        if (storyboardTxLED != null && tioConnector.IsConnected)
                        { storyboardTxLED.Begin(this); }
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message, "Verzenden mislukt", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void CheckBox_CanDelete_Click(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox maps to false here, unlike new messages, which map it to
            // true.
            var canDelete = ((CheckBox)sender).IsChecked ?? false;
            foreach (var message in Messages)
            {
                message.CanDelete = canDelete;
            }
        }

        private void TextBox_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Remembering the box lets Button_SetAsciiSymbol_Click insert the chosen symbol into
            // it.
            tb_InContextMode = ((TextBox)sender);

            ContextMenu menu = (ContextMenu)this.FindResource("cmAsciiymbols");
            menu.PlacementTarget = tb_InContextMode;
            menu.IsOpen = true;

        }

        private void Button_SetAsciiSymbol_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Inserts the tag text, such as "[STX]", at the caret and moves the caret past it.
                var text = ((Button)sender).Tag.ToString() ?? "";
                var index = tb_InContextMode.CaretIndex;
                if (tb_InContextMode != null)
                {
                    tb_InContextMode.Text = tb_InContextMode.Text.Insert(index, text);
                    // With the caret at 5 and the text "[STX]", the caret moves to 10.
                    tb_InContextMode.CaretIndex = index + text.Length;

                    ContextMenu menu = (ContextMenu)this.FindResource("cmAsciiymbols");
                    menu.IsOpen = false;
                }
            }
            catch
            { }
        }

        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            // A Tag of "Client" selects the client; any other Tag selects the server.
            var isClient = ((RadioButton)sender).Tag.ToString() == "Client";

            if (isClient)
            {
                // The connection is replaced only when its type changes, so clicking the kind
                // already selected keeps the existing connection and its settings.
                if (tioConnector is TelnetServer)
                {
                    SetConnectionGUI(new TelnetClient("127.0.0.1", 4001));
                }
            }
            else
            {
                if (tioConnector is TelnetClient)
                {
                    SetConnectionGUI(new TelnetServer(4001));
                }
            }
        }
    }
}
