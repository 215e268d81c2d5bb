/*
 * TCP server that listens on all local addresses at a configured port and keeps one
 * TelnetServerClient for each accepted connection. StartListening creates the listener and a
 * thread running ListenForClients. That thread starts the listener, polls every 500 ms for pending
 * connections and starts a handler thread for each client. Client data is forwarded through
 * DataReceivedEvent, and when a client disconnects its entry is removed and Connected or
 * Disconnected is raised. DisConnect clears the started flag, stops the listener and closes every
 * client, while Send writes the same text to all clients under the list lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;

namespace ARAS.TioTestTool
{
  class TelnetServer :ITioConnection
  {

    #region Fields

    bool started = false;
    TcpListenerEx tcpListener;
    Thread listenThread;


    private int _ListenerPort;


    /// <summary>
    /// This list is shared by the accept thread, the client threads and callers of Send and
    /// DisConnect; changes and walks lock on the list itself.
    /// </summary>
    List<TelnetServerClient> telnetClients;
    #endregion

    #region Properties

    /// <summary>
    /// Read without the lock; the server control uses it to build its status text.
    /// </summary>
    internal int ConnectedCount { get { return telnetClients.Count; } }
    public int ListenerPort
    {
      get { return _ListenerPort; }
      set { _ListenerPort = value; }
    }
    
    #endregion

    #region Constructor

    internal TelnetServer()
    {
      telnetClients = new List<TelnetServerClient>();

    }

    internal TelnetServer(int ListenerPort)
    {
      telnetClients = new List<TelnetServerClient>();
      this._ListenerPort = ListenerPort;

    }
    #endregion


    #region StartListening
    private void ListenForClients()
    {
      bool StartedListner = false;
      try
      {
        // StartListner reports its own errors through LogEvent and returns false; this catch
        // covers anything else and leaves StartedListner false.
        StartedListner = StartListner(true);
      }
      catch
      {
       
      }
      if (StartedListner)
      {



        while (started)
        {
          try
          {

            // Polling Pending instead of blocking in AcceptTcpClient lets the loop notice started
            // turning false within about 500 ms.
            if (!tcpListener.Active || !tcpListener.Pending())
            {

              Thread.Sleep(500);
              continue;
            }
            TcpClient client = tcpListener.AcceptTcpClient();

            TelnetServerClient clientConnection = new TelnetServerClient(client);

            // Client threads remove themselves from this list, so every change or walk of it locks it.
            lock (telnetClients) telnetClients.Add(clientConnection);
            clientConnection.DataReceivedEvent += TelClient_DataReceivedEvent;
            clientConnection.DisconnectedEvent += TelClient_DisconnectedEvent;

            // The handler runs on its own thread, so the client's DataReceivedEvent and
            // DisconnectedEvent fire on that thread.
            Thread clientThread = new Thread(new ThreadStart(clientConnection.HandleConnection));

            clientThread.Start();

            // Raised once for each accepted client so listeners can refresh the count.
            CreateConnectedEvent(ConnectionState.Connected);
          }
          catch
          {
            //something went wrong
            started = false;
            // Any error ends the loop; StopedListening is raised here and once more after the loop
            // exits.
            CreateConnectedEvent(ConnectionState.StopedListening);

          }
        }
        CreateConnectedEvent(ConnectionState.StopedListening);
      }
      else
      {
        started = false;
        return;
      }
    }

    private void TelClient_DisconnectedEvent(object sender, EventArgs e)
    {
      // This runs on the client's own thread, after its socket has been closed.
      TelnetServerClient tsc = (TelnetServerClient) sender;

      tsc.DataReceivedEvent -= TelClient_DataReceivedEvent;
      tsc.DisconnectedEvent -= TelClient_DisconnectedEvent;

      try
      {
        lock (telnetClients) telnetClients.Remove(tsc);
        // Example: with two clients, the first to leave raises Connected and the control shows "1
        // client verbonden"; the last to leave raises Disconnected.
        if (telnetClients.Count == 0) CreateConnectedEvent(ConnectionState.Disconnected);
        else CreateConnectedEvent(ConnectionState.Connected);

      }
      catch
      { }

    }

    private void TelClient_DataReceivedEvent(string Message)
    {
      CreateDataReceivedEvent(Message);
    }

    /// <summary>
    /// A second call while started does nothing; after DisConnect, the next call creates a fresh
    /// listener on the same port.
    /// </summary>
    internal void StartListening()
    {
      if (!started)
      {
        started = true;

        tcpListener = new TcpListenerEx(IPAddress.Any, this._ListenerPort);
        listenThread = new Thread(new ThreadStart(ListenForClients));
        listenThread.Start();
      }
    }
    #endregion

    #region Private Methods

    private bool StartListner(bool start)
    {
      try
      {
        // The Active checks make a repeated start or stop do nothing; Listening is raised only
        // after Start has succeeded.
        if (start && !tcpListener.Active)
        {
          tcpListener.Start();
          CreateConnectedEvent(ConnectionState.Listening);
        }
        else if (!start && tcpListener.Active)
        {
	        tcpListener.Stop();
        }
        return true;
	    }
	    catch (Exception exc)
	    {

        // The exception text goes to LogEvent, which the server control shows, and false makes
        // ListenForClients stop.
        CreateLogEvent(exc.Message);
        return false;
	    }
      
    }
    #endregion


    public bool IsConnected
    {
      get
      {
        // True while at least one client is in the list, whether or not the listener is running.
        if (telnetClients.Count > 0) return true;
        else return false;
      }
    }

    public XElement GetConfig
    {

      get
      {
       return new XElement("TioConnection",
          new XAttribute("Type", "Server"),
          new XAttribute("ListenerPort", _ListenerPort));
      }
    }

   

    public event ConnectedHandler ConnectedEvent;
    private void CreateConnectedEvent(ConnectionState State)
    {
      if (ConnectedEvent!= null) ConnectedEvent(State);
    }


    public void DisConnect()
    {
      // Clearing started first lets the accept loop end within one poll interval, and Stop then
      // releases the port.
      started = false;

      if (tcpListener != null) tcpListener.Stop();

      DisconnectAllClients();

      
    }




    public void Send(string IPMessage)
    {
      // The lock is held across every write, so the clients are written one after another, and an
      // exception from one client's write ends the loop and reaches the caller.
      lock (telnetClients)
      {
        foreach (TelnetServerClient tsc in telnetClients)
        {
          tsc.Send(IPMessage);
        }
      }
    }

    private void DisconnectAllClients()
    {
      lock (telnetClients)
      {
        foreach(TelnetServerClient tsc in telnetClients)
        {
          // Closing the socket makes the client thread leave its read loop and raise
          // DisconnectedEvent; the handler for that event needs this same lock, so it waits until
          // this block ends.
          tsc.Disconnect();
          tsc.DataReceivedEvent -= TelClient_DataReceivedEvent;
          tsc.DisconnectedEvent -= TelClient_DisconnectedEvent;
        }

        // Disconnect has cleared StayConnected on every client in the list, so this empties it.
        telnetClients.RemoveAll(x => !x.StayConnected);
      }
    }
    #region Events
      public event DataReceivedHandler DataReceivedEvent;
      void CreateDataReceivedEvent(String Message)
      {
        if (DataReceivedEvent != null) DataReceivedEvent(Message);
      }

      public event LogHandler LogEvent;
    private void CreateLogEvent(string LogMessage)
    {
      if (LogEvent != null) LogEvent(LogMessage);
    }
    #endregion
  }
}
