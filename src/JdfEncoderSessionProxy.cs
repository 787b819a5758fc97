using System;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  internal class JdfEncoderSessionProxy : IJdfEncoderSession, IProxy
  {
    private int mReferenceCount = 1;
    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    private byte mModuleId;

    public int StubId { get; }

    internal JdfEncoderSessionProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
    {
      this.StubId = stubId;
      this.mConnectionHandler = connectionHandler;
      this.mBrokers = brokers;
      this.mModuleId = this.mConnectionHandler.GetModuleId("jdfencoderi");
    }

    ~JdfEncoderSessionProxy ()
    {
      try
      {
        if (!this.mDisposed)
        {
          this.ReleaseReferences();
        }
      }
      catch (Exception)
      {
      }
    }

    public void ReleaseReferences()
    {
      // Set before sending so the finalizer skips a second release.
      this.mDisposed = true;
      if (this.mConnectionHandler.IsConnected)
      {
        // 13 bytes: stub id 4, module byte 1, function id 4, count 4.
        ByteStream data = this.mConnectionHandler.Allocate(13);
        IntMarshaller.Encode(data.Writer, this.StubId, this.mConnectionHandler);
        ByteMarshaller.Encode(data.Writer, this.mModuleId, this.mConnectionHandler);
        IntMarshaller.Encode(data.Writer, (int)FunctionID.JDFENCODERSESSION__REMOVE_REF, this.mConnectionHandler);
        IntMarshaller.Encode(data.Writer, this.mReferenceCount, this.mConnectionHandler);
        var recData = this.mConnectionHandler.Send(data, true);
        this.mConnectionHandler.Free(recData);
      }

      // Clean object from map
      this.mConnectionHandler.RemoveProxy(this.StubId);
    }

    public void IncreaseReferenceCount()
    {
      lock (this)
      {
        ++(this.mReferenceCount);
      }
    }

    public Boolean EncodeTicket( String id, Ixvera.IFace.Ticketsettingsi.TicketSettings ticketSettings, out String jdfTicket )
    {
      // 9-byte header plus the sizes of both parameters, so the buffer is sized before any write.
      int dataSize = 9;
      // ID - get marshalled buffer size
      dataSize += StringMarshaller.SizeOf(id);
      // TICKET_SETTINGS - get marshalled buffer size
      dataSize += Ixvera.IFace.Ticketsettingsi.TicketSettingsMarshaller.SizeOf(ticketSettings);

      // Marshall the call
      ByteStream data = this.mConnectionHandler.Allocate(dataSize);
      IntMarshaller.Encode(data.Writer, this.StubId, this.mConnectionHandler);
      ByteMarshaller.Encode(data.Writer, this.mModuleId, this.mConnectionHandler);
      IntMarshaller.Encode(data.Writer, (int)FunctionID.JDFENCODERSESSION_ENCODE_TICKET, this.mConnectionHandler);
      // Marshall in parameters
      StringMarshaller.Encode(data.Writer, id, this.mConnectionHandler);
      // Ticket settings may carry object references, so the brokers are passed to resolve them.
      Ixvera.IFace.Ticketsettingsi.TicketSettingsMarshaller.Encode(data.Writer, ticketSettings, this.mConnectionHandler, this.mBrokers);

      // Call
      // If on the server side, make a reentrance call on the client
      var recData = this.mConnectionHandler.Send(data, true);

      Dus.Assert(recData != null, "The connection was lost unexpectedly during method call but 'JdfEncoderSession.EncodeTicket' has a return value or out params!");

      // Unmarshal
      // WARNING: Associativity must be maintained between all proxies that are alive at the same time and the associated TCP connection.
      // So, the connection of the parent proxy shall not go out of scope before any child proxy is destructed.
      var returnValue = BoolMarshaller.Decode(recData.Reader, this.mConnectionHandler);
      jdfTicket = StringMarshaller.Decode(recData.Reader, this.mConnectionHandler);
      this.mConnectionHandler.Free(recData);

      // WARNING: To prevent destruction of the parent proxy the client will get on the next line. Do not remove!
      GC.KeepAlive(this);

      // Return
      return returnValue;
    }
  }
}
