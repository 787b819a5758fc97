/*
 * Server-side dispatcher for one encoder session. Receive skips the module id byte, reads the
 * function id and either releases references or runs EncodeTicket on the wrapped instance. The
 * ticket call's Boolean result and out string are written back in that order, which is the order
 * the client proxy decodes them. The reference count starts at 1 and is lowered through the
 * connection handler.
 */
using System;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  internal class JdfEncoderSessionStub : IStub
  {
    internal IJdfEncoderSession Instance { get; }
    public int Id { get; }
    public object Key { get; }
    /// <summary>
    /// Starts at 1 for the reference held by the proxy that caused this stub to be created.
    /// </summary>
    private int mReferenceCount = 1;
    private readonly byte mModuleId;
    private readonly ConnectionHandler mConnection;
    private readonly IInterfaceBrokers mBrokers;

    internal JdfEncoderSessionStub(Object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IJdfEncoderSession instance )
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
      FunctionID functionID = (FunctionID)methodId;
      switch (functionID)
      {
      case FunctionID.JDFENCODERSESSION__REMOVE_REF:
      {
        // The proxy sends its whole reference count, so one release can cover several references.
        int amount = IntMarshaller.Decode(data.Reader, ch);
        DecreaseReferenceCountLocked(amount);

        // No content to be sent back to the client
        sendData = ch.Allocate(0);
        ch.Free(data);
        break;
      }
      case FunctionID.JDFENCODERSESSION_ENCODE_TICKET:
      {
        String id = StringMarshaller.Decode(data.Reader, ch);
        // The ticket settings are decoded with this stub's brokers, because their marshaller needs
        // them.
        Ixvera.IFace.Ticketsettingsi.TicketSettings ticketSettings = Ixvera.IFace.Ticketsettingsi.TicketSettingsMarshaller.Decode(data.Reader, ch, this.mBrokers);
        // Both parameters have been read, so the request can be freed before the call.
        ch.Free(data);
        String jdfTicket;
        // The out string is captured so it can be sent back after the return value.
        Boolean encodeTicketReturnValue = Instance.EncodeTicket(id, ticketSettings, out jdfTicket);
        int dataSize = 0;
        // Size of the return value
        dataSize += BoolMarshaller.SizeOf(encodeTicketReturnValue);
        dataSize += StringMarshaller.SizeOf(jdfTicket);
        sendData = ch.Allocate(dataSize);

        // Bool first, then string, matching the decode order in the client proxy.
        BoolMarshaller.Encode(sendData.Writer, encodeTicketReturnValue, ch);
        StringMarshaller.Encode(sendData.Writer, jdfTicket, ch);
        break;
      }
      default:
        // An unknown function id is fatal.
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
    /// For example, a count of 2 lowered by 2 gives 0; anything further below 0 trips the
    /// assertion.
    /// </summary>
    public int DecreaseReferenceCount( int amount )
    {
      mReferenceCount -= amount;
      Dus.Assert(mReferenceCount >= 0, "Negative reference count", "DUS");
      return mReferenceCount;
    }

    /// <summary>
    /// Goes through the connection handler with the session type instead of changing the count
    /// directly.
    /// </summary>
    private void DecreaseReferenceCountLocked( int amount )
    {
      this.mConnection.DecreaseStubReferenceCount(this, amount, typeof(IJdfEncoderSession));
    }
  }
}
