/*
 * TcpListener subclass that exposes the protected Active flag publicly, so TelnetServer can test
 * it.
 */
using System.Net;
using System.Net.Sockets;

namespace ARAS.TioTestTool
{
  class TcpListenerEx : TcpListener
  {
    public TcpListenerEx(IPEndPoint localEP) : base(localEP) { }
    public TcpListenerEx(IPAddress localaddr, int port) : base(localaddr, port) { }
    public bool Active
    {
      get { return base.Active; }
    }
  }
}
