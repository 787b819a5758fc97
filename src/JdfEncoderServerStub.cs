/*
 * Server-side dispatcher for the encoder server. Receive reads and discards the module id byte,
 * reads the function id and handles the connect, release and client registration calls, returning
 * the reply buffer. Registering a client returns a session that is marshalled as its stub id, so
 * the client ends up with a session proxy. The reference count starts at 1 and is lowered through
 * the connection handler.
 */
using System;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  internal class JdfEncoderServerStub : IStub
  {
    internal IJdfEncoderServer Instance { get; }
    public int Id { get; }
    public object Key { get; }
    /// <summary>
    /// Starts at 1 for the first reference; IncreaseReferenceCount and DecreaseReferenceCount
    /// adjust it.
    /// </summary>
    private int mReferenceCount = 1;
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;
    /// <summary>
    /// Sent in the connect reply and compared with the client's own version.
    /// </summary>
    private const String SERVER_VERSION = "1.0.0";

    internal JdfEncoderServerStub(Object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IJdfEncoderServer instance )
    {
      this.mModuleId = ch.GetModuleId("jdfencoderi");
      this.Key = key;
      this.Id = id;
      this.mConnection = ch;
      this.mBrokers = brokers;
      this.Instance = instance;
    }

    /// <summary>
    /// Accepts logging for every method id.
    /// </summary>
    public Boolean LogCall(int methodId)
    {
      return true;
    }

    public ByteStream Receive(ByteStream data, ConnectionHandler ch)
    {
      // Data thats's to be sent back to the client. ( null = no data)
      ByteStream sendData = null;

      // Ignore the module id
      ByteMarshaller.Decode(data.Reader, ch);

      // Call the server
      int methodId = IntMarshaller.Decode(data.Reader, ch);
      // Any value outside the enum falls to the default case.
      FunctionID functionID = (FunctionID)methodId;
      switch (functionID)
      {
      case FunctionID.JDFENCODERSERVER__CONNECT:
      {
        int dataSize = 0;
        // Reply size is 4 for the server's stub id plus the marshalled version string.
        dataSize += JdfEncoderServerMarshaller.SizeOf(Instance);
        dataSize += StringMarshaller.SizeOf(SERVER_VERSION);
        sendData = ch.Allocate(dataSize);

        // The request has no parameters, so it is freed before the reply is written.
        ch.Free(data);

        JdfEncoderServerMarshaller.Encode(sendData.Writer, Instance, ch, this.mBrokers);
        StringMarshaller.Encode(sendData.Writer, SERVER_VERSION, ch);
        break;
      }
      case FunctionID.JDFENCODERSERVER__REMOVE_REF:
      {
        int amount = IntMarshaller.Decode(data.Reader, ch);
        // The amount is the proxy's accumulated reference count, so one message can drop several
        // references.
        DecreaseReferenceCountLocked(amount);

        // No content to be sent back to the client
        sendData = ch.Allocate(0);
        ch.Free(data);
        break;
      }
      case FunctionID.JDFENCODERSERVER_REGISTER_ENCODER_CLIENT:
      {
        // Parameters are decoded before the request buffer is freed.
        String clientName = StringMarshaller.Decode(data.Reader, ch);
        ch.Free(data);
        // The returned session is encoded as a stub id, which creates a session stub on first use.
        IJdfEncoderSession registerEncoderClientReturnValue = Instance.RegisterEncoderClient(clientName);
        int dataSize = 0;
        // Size of the return value
        dataSize += JdfEncoderSessionMarshaller.SizeOf(registerEncoderClientReturnValue);
        sendData = ch.Allocate(dataSize);

        JdfEncoderSessionMarshaller.Encode(sendData.Writer, registerEncoderClientReturnValue, ch, this.mBrokers);
        break;
      }
      default:
        // An unknown function id is fatal rather than answered.
        Dus.Fatal("Unsupported method: " + methodId, "DUS");
        break;
      }
      return sendData;
    }

    public void IncreaseReferenceCount()
    {
      ++(this.mReferenceCount);
    }

    /// <summary>
    /// For example, a count of 3 lowered by 3 gives 0, while an amount of 4 trips the assertion.
    /// </summary>
    public int DecreaseReferenceCount( int amount )
    {
      mReferenceCount -= amount;
      Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS");
      return mReferenceCount;
    }

    /// <summary>
    /// Goes through the connection handler with the interface type instead of changing the count
    /// directly.
    /// </summary>
    private void DecreaseReferenceCountLocked( int amount )
    {
      this.mConnection.DecreaseStubReferenceCount(this, amount, typeof(IJdfEncoderServer));
    }
  }
}
