/*
 * Declares the connection contract the window works against: a connector sends text, disconnects,
 * reports IsConnected, raises events carrying received text or a ConnectionState, and exposes its
 * settings as an XElement.
 */
using System.Xml.Linq;

namespace ARAS.TioTestTool
{
    public delegate void DataReceivedHandler(string Message);
    public delegate void ConnectedHandler(ConnectionState State);

    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting,
        Listening,
        StopedListening
    }

    public interface ITioConnection
    {
        void DisConnect();
        bool IsConnected { get; }
        void Send(string IPMessage);

        event DataReceivedHandler DataReceivedEvent;
        event ConnectedHandler ConnectedEvent;

        XElement GetConfig { get; }
    }
}
