using System.IO;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  public static class JdfEncoderServerMarshaller
  {
    public static int SizeOf(IJdfEncoderServer value)
    {
      // An interface reference is always sent as a 4-byte stub id, whatever the object.
      return 4;
    }

    public static void Encode(BinaryWriter toSend, IJdfEncoderServer jdfEncoderServer, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      // A client can only pass on references it already holds as proxies, so it writes the stub id
      // it was given.
      if (!ch.IsServer)
      {
        var proxy = jdfEncoderServer as IProxy;
        toSend.Write(proxy.StubId);
        return;
      }

      // Try to get the stub (create a new one if needed)
      IStub stub = ch.GetOrCreateStub(jdfEncoderServer, typeof(IJdfEncoderServer), (key, id, handler) => brokers.Jdfencoderi.MakeJdfEncoderServerStub(key, id, handler, brokers, jdfEncoderServer));
      toSend.Write(stub.Id);
    }

    public static IJdfEncoderServer Decode(BinaryReader data, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      IJdfEncoderServer returnValue = null;

      // Retrieve the stub id
      int stubId = data.ReadInt32();

      // Client side turns the id into a proxy, reusing one already mapped to that id.
      if (!ch.IsServer)
      {
        returnValue = ch.GetOrCreateProxy(stubId, (_stubId, _handler) => brokers.Jdfencoderi.MakeJdfEncoderServerProxy(_stubId, _handler, brokers)) as IJdfEncoderServer;
      }
      else
      {
        // The concrete type is not relevant here: only callbacks are returned as parameters
        var stub = ch.GetStub(stubId);
        returnValue = brokers.Jdfencoderi.GetJdfEncoderServerInstance(stub);
      }
      return returnValue;
    }
  }
}
