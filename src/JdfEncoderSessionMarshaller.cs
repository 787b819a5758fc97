using System.IO;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  /// <summary>
  /// Same reference passing as JdfEncoderServerMarshaller, for session objects.
  /// </summary>
  public static class JdfEncoderSessionMarshaller
  {
    public static int SizeOf(IJdfEncoderSession value)
    {
      // Sessions are sent as a 4-byte stub id, never by value.
      return 4;
    }

    public static void Encode(BinaryWriter toSend, IJdfEncoderSession jdfEncoderSession, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      if (!ch.IsServer)
      {
        var proxy = jdfEncoderSession as IProxy;
        toSend.Write(proxy.StubId);
        return;
      }

      // Try to get the stub (create a new one if needed)
      IStub stub = ch.GetOrCreateStub(jdfEncoderSession, typeof(IJdfEncoderSession), (key, id, handler) => brokers.Jdfencoderi.MakeJdfEncoderSessionStub(key, id, handler, brokers, jdfEncoderSession));
      toSend.Write(stub.Id);
    }

    public static IJdfEncoderSession Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      IJdfEncoderSession returnValue = null;

      // Retrieve the stub id
      int stubId = data.ReadInt32();

      // On the client the id becomes a proxy; on the server it maps back to the local instance.
      if (!ch.IsServer)
      {
        returnValue = ch.GetOrCreateProxy(stubId, (_stubId, _handler) => brokers.Jdfencoderi.MakeJdfEncoderSessionProxy(_stubId, _handler, brokers)) as IJdfEncoderSession;
      }
      else
      {
        // The concrete type is not relevant here: only callbacks are returned as parameters
        var stub = ch.GetStub(stubId);
        returnValue = brokers.Jdfencoderi.GetJdfEncoderSessionInstance(stub);
      }
      return returnValue;
    }
  }
}
