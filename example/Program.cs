using System;
using System.Xml.Linq;

using Ixvera.IFace.Jdfencoderi;
using Ixvera.IFace.Ticketsettingsi;

namespace Ixvera.Example.Jdfencoderi
{
  /// <summary>
  /// Registers a small encoder server, then connects to it as a client and encodes one ticket for
  /// each id on the command line.
  /// </summary>
  public static class Program
  {
    public static void Main(String[] args)
    {
      JdfEncoderServerConnector.RegisterServer(new EncoderServer());
      var server = JdfEncoderServerConnector.Connect();
      var session = server.RegisterEncoderClient("example");
      foreach (var id in args)
      {
        var encoded = session.EncodeTicket(id, new TicketSettings(), out var jdfTicket);
        Console.WriteLine("\"" + id + "\": " + encoded + (jdfTicket == null ? "" : " " + jdfTicket));
      }
      JdfEncoderServerConnector.Disconnect(server);
      JdfEncoderServerConnector.UnregisterServer();
    }
  }

  internal class EncoderServer : IJdfEncoderServer
  {
    public IJdfEncoderSession RegisterEncoderClient(String clientName)
    {
      return new EncoderSession(clientName);
    }
  }

  internal class EncoderSession : IJdfEncoderSession
  {
    private static readonly XNamespace sJdf = "http://www.CIP4.org/JDFSchema_1_1";
    private readonly String mClientName;

    public EncoderSession(String clientName)
    {
      this.mClientName = clientName;
    }

    /// <summary>
    /// Writes a one-element JDF ticket that names the id and the client; an empty id gives none.
    /// </summary>
    public Boolean EncodeTicket(String id, TicketSettings ticketSettings, out String jdfTicket)
    {
      jdfTicket = null;
      if (String.IsNullOrEmpty(id))
      {
        return false;
      }
      jdfTicket = new XElement(sJdf + "JDF", new XAttribute("ID", id), new XAttribute("Type", "Product"), new XAttribute("DescriptiveName", this.mClientName)).ToString();
      return true;
    }
  }
}
