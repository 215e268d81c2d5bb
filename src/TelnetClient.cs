/*
 * TCP client connection that connects, reads incoming text and reconnects in a loop on background
 * threads. Connect starts two threads. HandleConnection keeps opening a TcpClient to the
 * configured address, raises DataReceivedEvent for each ASCII-decoded read and writes _State as it
 * goes. checkConnection polls every 100 ms, raises ConnectedEvent whenever _State differs from
 * reportedState, and carries out a disconnect requested through StartDisConnect. The shared
 * started flag ends both loops, and GetConfig writes the address and port in the form Template
 * reads back.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml.Linq;

namespace ARAS.TioTestTool
{
  class TelnetClient : ITioConnection
  {

    #region Fields

    TcpClient tcpClient;
    Boolean started = false;
    /// <summary>
    /// Written by the connection thread; reportedState holds the last value reported to
    /// listeners.
    /// </summary>
    private ConnectionState _State;

      
    
    private int _Port;
    private string _IPAddress;

    Thread handleThread;
    Thread checkThread;
    #endregion

    #region Constructor
    internal TelnetClient(string IPAddress, int Port)
    {

      this._Port = Port;
      this._IPAddress = IPAddress;

    }
    #endregion // Constructor
    #region Properties

    public string IPAddress
    {
      get { return _IPAddress; }
      set { _IPAddress = value; }
    }

    public int Port
    {
      get { return _Port; }
      set { _Port = value; }
    }


    // reports Connect/Disconnect state
    public bool IsConnected
    {
      get
      {
        // This reflects _State, which the receive thread sets to Connected just before each
        // blocking read.
        return _State == ConnectionState.Connected;
      }


    }


    public XElement GetConfig
    {

      get
      {
        // Produces the TioConnection element with Type "Client", which the Template constructor
        // parses back into a TelnetClient.
        return new XElement("TioConnection", new XAttribute("Type","Client"), new XAttribute("IPAddress",_IPAddress), new XAttribute("Port", _Port));
      }
    }

    #endregion


    internal ConnectionState reportedState;


    void checkConnection()
    {
      while (started)
      {
        // StartDisConnect only sets this flag, so the blocking DisConnect runs on this check
        // thread rather than on the caller's thread.
        if (toBeDisconnected)
        {
          toBeDisconnected = false;
          DisConnect();
        }
        // Only changes are reported; a state that is set and then replaced within one 100 ms sleep
        // never reaches listeners.
        if (this.reportedState != _State)
        {
          this.reportedState = _State;
          CreateConnectedEvent();
        }
        Thread.Sleep(100);
    }
  }

    void HandleConnection()
    {
      while (started)
      {

        try
        {
          _State = ConnectionState.Connecting;
          // The constructor connects synchronously; if it fails, the catch below swallows the
          // error and the outer loop tries again straight away while started is true.
          tcpClient = new TcpClient(_IPAddress, _Port);
          NetworkStream networkStream = tcpClient.GetStream();
          byte[] buffer = new byte[4096];

          while (started)
          {
            int bytesRead = 0;
            try
            {
              _State = ConnectionState.Connected;
              //blocks until a client sends a message
              bytesRead = networkStream.Read(buffer, 0, 4096);
            }
            catch (Exception)
            {
              break;
            }

            // A zero-byte read means the remote side closed the stream; breaking out leads to
            // Disconnected and, while started, to a new connection attempt.
            if (bytesRead == 0)
            {
              //the client has disconnected from the server
              break;
            }

            //message has successfully been received
            ASCIIEncoding encoder = new ASCIIEncoding();
            // Each read is delivered as one event, so one message sent by the peer can arrive
            // split over several events, or several messages can arrive joined in one.
            CreateDataReceivedEvent(encoder.GetString(buffer, 0, bytesRead));
          }
          tcpClient.Close();
        }
        catch { }
        finally
        {
          if (tcpClient != null) tcpClient.Close();
        }
        _State = ConnectionState.Disconnected;
      }
    }







    internal void  Connect()
    {
      // A second call while started starts no further threads.
      if (!started)
      {
        started = true;
        handleThread = new Thread(new ThreadStart(HandleConnection));
        handleThread.Start();
        checkThread = new Thread(new ThreadStart(checkConnection));
        checkThread.Start();

      }
    }
    private bool toBeDisconnected = false;

    public void StartDisConnect()
    {
      toBeDisconnected = true;
    }

    public void DisConnect()
    {
      if (started)
      {
        // Clearing started ends both loops; closing the socket breaks a blocked Read so that the
        // wait below can finish.
        _State = ConnectionState.Disconnected;
        started = false;

        if (tcpClient != null) tcpClient.Close();

        if (handleThread != null)
        {
          // When this runs from checkConnection, the wait happens on the check thread; otherwise
          // it blocks the caller.
          while (handleThread.IsAlive)
          {
            Thread.Sleep(100);
          }
        }

        // The change is reported here because the check loop stops once started is false.
        if (this.reportedState != _State)
        {
          this.reportedState = _State;
          CreateConnectedEvent();
        }
      }
    }

    public event ConnectedHandler ConnectedEvent;
    private void CreateConnectedEvent()
    {
      if (ConnectedEvent != null) ConnectedEvent(_State);
    }

    public void Send(string IPMessage)
    {

      
      // Nothing is written when there is no connected socket; the text is ASCII-encoded, so
      // characters outside ASCII are sent as '?'.
      if (tcpClient != null && tcpClient.Connected)
      {
        NetworkStream networkStream = tcpClient.GetStream();
        ASCIIEncoding encoder = new ASCIIEncoding();
        byte[] buffer = encoder.GetBytes(IPMessage);

        networkStream.Write(buffer, 0, buffer.Length);
        networkStream.Flush();
      }
    }

    public event DataReceivedHandler DataReceivedEvent;
    void CreateDataReceivedEvent(String Message)
    {
      if (DataReceivedEvent != null) DataReceivedEvent(Message);
    }
  }
}
