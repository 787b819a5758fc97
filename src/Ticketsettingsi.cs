using System.IO;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Ticketsettingsi
{
  /// <summary>
  /// Broker set of the ticketsettingsi module; its types carry no references to other objects.
  /// </summary>
  public interface IInterfaceBrokers
  {
  }

  /// <summary>
  /// Settings of a print ticket, sent by value.
  /// </summary>
  public class TicketSettings
  {
  }

  public static class TicketSettingsMarshaller
  {
    public static int SizeOf(TicketSettings value)
    {
      // One byte tells whether settings were given at all.
      return 1;
    }

    public static void Encode(BinaryWriter toSend, TicketSettings ticketSettings, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      toSend.Write(ticketSettings != null);
    }

    public static TicketSettings Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return data.ReadBoolean() ? new TicketSettings() : null;
    }
  }
}
