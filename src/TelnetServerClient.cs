/*
 * Wraps one accepted TcpClient for TelnetServer. HandleConnection runs on its own thread and reads
 * up to 4096 bytes at a time, raising DataReceivedEvent with the ASCII text of each read. It stops
 * when the peer closes, a read fails or Disconnect clears stayConnected, then closes the socket,
 * clears the flag and raises DisconnectedEvent. Send writes on the same socket from the caller's
 * thread.
 */
using System.Net.Sockets;
using System.Text;
using System;

namespace ARAS.TioTestTool
{
  class TelnetServerClient
  {

    TcpClient tcpClient;
    bool stayConnected;
    internal bool StayConnected { get { return stayConnected; } }
    

    internal TelnetServerClient(TcpClient TcpClient)
    {
      this.tcpClient = TcpClient;

      // Starts true so that the read loop runs; TelnetServer drops clients whose flag has become
      // false.
      this.stayConnected = true;
    }

    internal void HandleConnection()
    {

      try
      {
        NetworkStream networkStream = tcpClient.GetStream();
        byte[] buffer = new byte[4096];

        while (stayConnected)
        {
          int bytesRead = 0;

          try
          {
            //blocks until a client sends a message
            bytesRead = networkStream.Read(buffer, 0, 4096);
          }
          catch
          {
            //a socket error has occured
            break;
          }

          // Zero bytes means the peer has closed its side.
          if (bytesRead == 0)
          {
            //the client has disconnected from the server
            break;
          }

          //message has successfully been received
          ASCIIEncoding encoder = new ASCIIEncoding();
          CreateDataReceivedEvent(encoder.GetString(buffer, 0, bytesRead));
          
        }
        tcpClient.Close();
      }
      catch
      {

      }
      finally
      {
        if (tcpClient != null) tcpClient.Close();
      }

      // Also set here, so a close from the peer's side marks the client as not staying connected
      // before listeners are told.
      stayConnected = false;
      CreateDisconnectedEvent();
    }

    public event DataReceivedHandler DataReceivedEvent;
    private void CreateDataReceivedEvent(String Message)
    {
      if (DataReceivedEvent != null) DataReceivedEvent(Message);
    }

    public event EventHandler DisconnectedEvent;
    private void CreateDisconnectedEvent()
    {
      if (DisconnectedEvent != null) DisconnectedEvent(this, EventArgs.Empty);
    }

    public void Send(string IPMessage)
    {
      if (tcpClient != null && tcpClient.Connected)
      {
        NetworkStream networkStream = tcpClient.GetStream();
        ASCIIEncoding encoder = new ASCIIEncoding();
        byte[] buffer = encoder.GetBytes(IPMessage);

        networkStream.Write(buffer, 0, buffer.Length);
        networkStream.Flush();
      }
    }

    internal void Disconnect()
    {
      // Closing the socket is what breaks a Read blocked in HandleConnection; the flag alone is
      // checked only between reads.
      stayConnected = false;
      if (tcpClient != null) tcpClient.Close();
    }


  }
}
