using System;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  internal class JdfEncoderServerProxy : IJdfEncoderServer, IProxy
  {
    private int mReferenceCount = 1;
    private bool mDisposed = false;
    private ConnectionHandler mConnectionHandler;
    private readonly IInterfaceBrokers mBrokers;
    private byte mModuleId;

    public int StubId { get; }

    internal JdfEncoderServerProxy(int stubId, ConnectionHandler connectionHandler, IInterfaceBrokers brokers)
    {
      this.StubId = stubId;
      this.mConnectionHandler = connectionHandler;
      this.mBrokers = brokers;
      // Module id is resolved once here and prefixed to every call this proxy sends.
      this.mModuleId = this.mConnectionHandler.GetModuleId("jdfencoderi");
    }

    /// <summary>
    /// Finalizer must not throw, so failures of the release message are dropped.
    /// </summary>
    ~JdfEncoderServerProxy ()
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
      // Set first so the finalizer does not release a second time after an explicit release.
      this.mDisposed = true;
      if (this.mConnectionHandler.IsConnected)
      {
        // 13 bytes: stub id, module byte, function id and the count, 4+1+4+4.
        ByteStream data = this.mConnectionHandler.Allocate(13);
        IntMarshaller.Encode(data.Writer, this.StubId, this.mConnectionHandler);
        ByteMarshaller.Encode(data.Writer, this.mModuleId, this.mConnectionHandler);
        IntMarshaller.Encode(data.Writer, (int)FunctionID.JDFENCODERSERVER__REMOVE_REF, this.mConnectionHandler);
        // Sends the whole count at once; the stub subtracts it and must end at zero or above.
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

    public ConnectionHandler GetConnectionHandler()
    {
      return this.mConnectionHandler;
    }

    public IJdfEncoderSession RegisterEncoderClient( String clientName )
    {
      // 9 bytes fixed header: stub id 4, module byte 1, function id 4.
      int dataSize = 9;
      // CLIENT_NAME - get marshalled buffer size
      dataSize += StringMarshaller.SizeOf(clientName);

      // Marshall the call
      ByteStream data = this.mConnectionHandler.Allocate(dataSize);
      IntMarshaller.Encode(data.Writer, this.StubId, this.mConnectionHandler);
      ByteMarshaller.Encode(data.Writer, this.mModuleId, this.mConnectionHandler);
      IntMarshaller.Encode(data.Writer, (int)FunctionID.JDFENCODERSERVER_REGISTER_ENCODER_CLIENT, this.mConnectionHandler);
      // Marshall in parameters
      StringMarshaller.Encode(data.Writer, clientName, this.mConnectionHandler);

      // Call
      // If on the server side, make a reentrance call on the client
      var recData = this.mConnectionHandler.Send(data, true);

      // A null reply means the connection dropped, which a call with a result cannot recover from.
      Dus.Assert(recData != null, "The connection was lost unexpectedly during method call but 'JdfEncoderServer.RegisterEncoderClient' has a return value or out params!");

      // Unmarshal
      // WARNING: Associativity must be maintained between all proxies that are alive at the same time and the associated TCP connection.
      // So, the connection of the parent proxy shall not go out of scope before any child proxy is destructed.
      var returnValue = JdfEncoderSessionMarshaller.Decode(recData.Reader, this.mConnectionHandler, this.mBrokers);
      this.mConnectionHandler.Free(recData);

      // WARNING: To prevent destruction of the parent proxy the client will get on the next line. Do not remove!
      GC.KeepAlive(this);

      // Return
      return returnValue;
    }
  }
}
