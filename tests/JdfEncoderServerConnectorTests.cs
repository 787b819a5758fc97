/*
 * Tests that run the encoder interface between a real server and client in one process over
 * loopback. Each test registers EncoderServer, a double that records every session it makes, and
 * then drives calls through the client proxies. The doubles return readable ticket strings, so
 * each result shows which session answered and whether settings arrived. RecordingBrokers and
 * RecordingBroker wrap the default proxy and stub factories to record the type of each object
 * made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Ixvera.IFace.Ticketsettingsi;
using Ixvera.Proglibs.Ipc2;
using Xunit;

namespace Ixvera.IFace.Jdfencoderi.Tests
{
  /// <summary>
  /// Each test registers a server and connects to it over loopback, as a server and a client program
  /// do.
  /// </summary>
  public class JdfEncoderServerConnectorTests : IDisposable
  {
    /// <summary>
    /// xUnit makes a new class instance for each test, so every test starts with an empty Sessions
    /// list.
    /// </summary>
    private readonly EncoderServer mServer = new EncoderServer();

    public void Dispose()
    {
      // xUnit calls Dispose after each test, even a failing one, so a server left registered is
      // unregistered before the next test registers again.
      JdfEncoderServerConnector.UnregisterServer();
    }

    [Fact]
    public void ClientConnectsToARegisteredServerOnly()
    {
      JdfEncoderServerConnector.RegisterServer(this.mServer);
      var server = JdfEncoderServerConnector.Connect();
      Assert.NotNull(server);
      JdfEncoderServerConnector.Disconnect(server);
      JdfEncoderServerConnector.UnregisterServer();
      // Dus.Assert raises its failures as InvalidOperationException, so that is the exception
      // expected once no server listens.
      Assert.Throws<InvalidOperationException>(() => JdfEncoderServerConnector.Connect());
    }

    [Fact]
    public void EachRegisteredClientGetsItsOwnSession()
    {
      JdfEncoderServerConnector.RegisterServer(this.mServer);
      var first = JdfEncoderServerConnector.Connect().RegisterEncoderClient("first");
      var second = JdfEncoderServerConnector.Connect().RegisterEncoderClient("second");
      // Each registration waits for its reply before the next one starts, so the order in Sessions
      // is fixed.
      Assert.Equal(new[] { "first", "second" }, this.mServer.Sessions.Select(session => session.Client));
      first.EncodeTicket("T-1", null, out var firstTicket);
      second.EncodeTicket("T-1", null, out var secondTicket);
      // The same id gives two different tickets, which shows that each proxy reaches its own
      // session on the server.
      Assert.Equal("T-1 for first", firstTicket);
      Assert.Equal("T-1 for second", secondTicket);
    }

    [Fact]
    public void EncodeTicketBringsBackTheServersResultAndTicket()
    {
      JdfEncoderServerConnector.RegisterServer(this.mServer);
      var session = JdfEncoderServerConnector.Connect().RegisterEncoderClient("press");
      // Settings travel only as one presence byte, so a given TicketSettings shows up on the
      // server only as the " with settings" suffix.
      Assert.True(session.EncodeTicket("T-100", new TicketSettings(), out var ticket));
      Assert.Equal("T-100 for press with settings", ticket);
      Assert.True(session.EncodeTicket("T-101", null, out ticket));
      Assert.Equal("T-101 for press", ticket);
      // An empty id makes the double return false with a null ticket, and both must come back
      // through the out parameter.
      Assert.False(session.EncodeTicket("", null, out ticket));
      Assert.Null(ticket);
    }

    [Fact]
    public void ReleasingASessionProxyDropsItsStubOnTheServer()
    {
      JdfEncoderServerConnector.RegisterServer(this.mServer);
      var server = JdfEncoderServerConnector.Connect();
      var session = server.RegisterEncoderClient("press");
      ((IProxy)session).ReleaseReferences();
      // Releasing one session must not end the connection: the server still answers a new
      // registration.
      Assert.NotNull(server.RegisterEncoderClient("again"));
      // The server finds no stub for the released id, so the call loses the connection.
      Assert.Throws<InvalidOperationException>(() => session.EncodeTicket("T-1", null, out _));
    }

    [Fact]
    public void BrokerSubclassesMakeTheProxiesAndStubsAndDecodeToTheServersInstance()
    {
      // Separate broker sets let each side record only the objects made in its own process.
      var serverBrokers = new RecordingBrokers();
      var clientBrokers = new RecordingBrokers();
      JdfEncoderServerConnector.RegisterServerUsingBrokers(this.mServer, serverBrokers);
      var session = JdfEncoderServerConnector.ConnectUsingBrokers(clientBrokers).RegisterEncoderClient("press");
      // The server stub is made when the connection is accepted, and the session stub when a
      // session is returned.
      Assert.Equal(new[] { "JdfEncoderServerStub", "JdfEncoderSessionStub" }, serverBrokers.Broker.Made);
      Assert.Equal(new[] { "JdfEncoderServerProxy", "JdfEncoderSessionProxy" }, clientBrokers.Broker.Made);

      var reference = new MemoryStream();
      // A session reference travels as its stub id, so writing that int by hand gives the bytes
      // the server would receive.
      new BinaryWriter(reference).Write(((IProxy)session).StubId);
      reference.Position = 0;
      // Decoding with the server's connection is expected to resolve the id to the server's own
      // instance rather than a proxy.
      var decoded = JdfEncoderSessionMarshaller.Decode(new BinaryReader(reference), serverBrokers.Broker.ServerConnection, serverBrokers);
      Assert.Same(this.mServer.Sessions[0], decoded);
    }

    [Fact]
    public void CallsOnALostConnectionEndInTheProxysAssert()
    {
      JdfEncoderServerConnector.RegisterServer(this.mServer);
      var server = JdfEncoderServerConnector.Connect();
      var session = server.RegisterEncoderClient("press");
      // The server-side throw ends the serve loop and closes the connection, so the client's call
      // fails with a message that names the method.
      var lost = Assert.Throws<InvalidOperationException>(() => session.EncodeTicket(EncoderSession.FailingId, null, out _));
      Assert.Contains("'JdfEncoderSession.EncodeTicket'", lost.Message);
      // The server proxy shares the closed connection, so its calls fail too.
      lost = Assert.Throws<InvalidOperationException>(() => server.RegisterEncoderClient("again"));
      Assert.Contains("'JdfEncoderServer.RegisterEncoderClient'", lost.Message);

      server = JdfEncoderServerConnector.Connect();
      session = server.RegisterEncoderClient("press");
      // Closing the client's own end also makes later calls fail, and this message says the
      // connection was lost.
      JdfEncoderServerConnector.Disconnect(server);
      lost = Assert.Throws<InvalidOperationException>(() => session.EncodeTicket("T-1", null, out _));
      Assert.Contains("connection was lost", lost.Message);
    }
  }

  internal class EncoderServer : IJdfEncoderServer
  {
    public readonly List<EncoderSession> Sessions = new List<EncoderSession>();

    public IJdfEncoderSession RegisterEncoderClient(String clientName)
    {
      var session = new EncoderSession(clientName);
      this.Sessions.Add(session);
      return session;
    }
  }

  internal class EncoderSession : IJdfEncoderSession
  {
    /// <summary>
    /// Sending this id makes the double throw inside the server, which ends that connection.
    /// </summary>
    public const String FailingId = "fail";

    public EncoderSession(String client)
    {
      this.Client = client;
    }

    public String Client { get; }

    public Boolean EncodeTicket(String id, TicketSettings ticketSettings, out String jdfTicket)
    {
      if (id == FailingId)
      {
        throw new InvalidOperationException("The encoder failed");
      }
      // For example, "T-101" for client "press" with null settings gives "T-101 for press"; an
      // empty id gives null.
      jdfTicket = id == "" ? null : id + " for " + this.Client + (ticketSettings == null ? "" : " with settings");
      return jdfTicket != null;
    }
  }

  internal class RecordingBrokers : IInterfaceBrokers
  {
    public RecordingBroker Broker { get; } = new RecordingBroker();

    public InterfaceBroker Jdfencoderi
    {
      get { return this.Broker; }
    }
  }

  /// <summary>
  /// Records the type of each proxy and stub it makes, and the server's side of the connection.
  /// </summary>
  internal class RecordingBroker : InterfaceBroker
  {
    public readonly List<String> Made = new List<String>();
    public ConnectionHandler ServerConnection;

    /// <summary>
    /// Each override builds the real object through base and only records it, so proxy and stub
    /// behaviour stays unchanged.
    /// </summary>
    public override IProxy MakeJdfEncoderServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return this.Record(base.MakeJdfEncoderServerProxy(id, ch, brokers));
    }

    public override IStub MakeJdfEncoderServerStub(Object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IJdfEncoderServer instance)
    {
      // The server's stub is made on the server's end of the connection, which the decode test
      // needs.
      this.ServerConnection = ch;
      return this.Record(base.MakeJdfEncoderServerStub(key, id, ch, brokers, instance));
    }

    public override IProxy MakeJdfEncoderSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return this.Record(base.MakeJdfEncoderSessionProxy(id, ch, brokers));
    }

    public override IStub MakeJdfEncoderSessionStub(Object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IJdfEncoderSession instance)
    {
      return this.Record(base.MakeJdfEncoderSessionStub(key, id, ch, brokers, instance));
    }

    private T Record<T>(T made)
    {
      this.Made.Add(made.GetType().Name);
      return made;
    }
  }
}
