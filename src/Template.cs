/*
 * Builds a saved template from an XML element: its Id and Name attributes, a connection created
 * from the TioConnection child, and one Message per Message child. The TioConnection element has
 * the shape the connections' GetConfig produce, either Type "Client" with IPAddress and Port or
 * Type "Server" with ListenerPort.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace ARAS.TioTestTool
{
  class Template
  {
    private String _Name;
    private Guid _Id;
    private ITioConnection _Connection;
    private List<Message> _Messages;

    internal Template(XElement eTemplate)
    {
      _Messages = new List<Message>();
      // A missing attribute or element throws NullReferenceException, and badly formed Guid or
      // number text throws FormatException; nothing is caught here.
      this._Id = Guid.Parse(eTemplate.Attribute("Id").Value);
      this._Name = eTemplate.Attribute("Name").Value;
      XElement XeTioConnection = eTemplate.Element("TioConnection");

      // Any Type other than "Client" or "Server" leaves _Connection null.
      if (XeTioConnection.Attribute("Type").Value == "Client")
      {
        _Connection = new TelnetClient(XeTioConnection.Attribute("IPAddress").Value, Int32.Parse(XeTioConnection.Attribute("Port").Value));
      }
      else if (XeTioConnection.Attribute("Type").Value == "Server")
      {
        _Connection = new TelnetServer(Int32.Parse(XeTioConnection.Attribute("ListenerPort").Value));
      }

      foreach (XElement xeMessage in eTemplate.Element("Messages").Elements("Message"))
      {
        // Messages are added in XML document order.
        _Messages.Add(new Message(Guid.Parse(xeMessage.Attribute("Id").Value), xeMessage.Attribute("Text").Value));
      }
    }

    internal String Name
    {
      get
      {
        return _Name;

      }
      set
      {
        _Name = value;
      }
    }

    internal Guid Id
    {
      get
      {
        return _Id;
      }
      set
      {
        _Id = value;
      }
    }


    internal ITioConnection Connection
    {
      get
      {
        return _Connection;
      }
      set
      {
        _Connection = value;
      }
    }

    /// <summary>
    /// Get-only: callers change the list in place rather than replacing it.
    /// </summary>
    internal List<Message> Messages
    {
      get
      {
        return _Messages;
      }
    }

  }
}
