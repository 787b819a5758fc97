/*
 * Declares the remote encoder contract: a server hands out a session per client name, and a
 * session encodes ticket settings into a string ticket, with a Boolean result.
 */
using System;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  /// <summary>
  /// Bundles the brokers of the interfaces this one uses, so one object can be passed to every
  /// marshaller involved.
  /// </summary>
  public interface IInterfaceBrokers : Ixvera.IFace.Ticketsettingsi.IInterfaceBrokers, Ixvera.IFace.Printqualitysettings.IInterfaceBrokers, Ixvera.IFace.Renderobjects.IInterfaceBrokers
  {
    InterfaceBroker Jdfencoderi { get; }
  }

  public interface IJdfEncoderServer
  {
    IJdfEncoderSession RegisterEncoderClient( String clientName );
  }

  public interface IJdfEncoderSession
  {
    Boolean EncodeTicket( String id, Ixvera.IFace.Ticketsettingsi.TicketSettings ticketSettings, out String jdfTicket );
  }
}
