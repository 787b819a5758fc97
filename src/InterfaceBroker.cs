/*
 * Factories that build the proxies and stubs for the server and session interfaces and unwrap a
 * stub's served instance. Connectors and marshallers reach them through the brokers object, so a
 * subclass overriding a virtual method can substitute its own proxy or stub type.
 */
using System;

using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  public class InterfaceBroker
  {
    public virtual IProxy MakeJdfEncoderServerProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return new JdfEncoderServerProxy(id, ch, brokers);
    }

    public virtual IStub MakeJdfEncoderServerStub(Object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IJdfEncoderServer instance)
    {
      return new JdfEncoderServerStub(key, id, ch, brokers, instance);
    }

    /// <summary>
    /// Expects a stub made by MakeJdfEncoderServerStub, since Instance is read from that concrete
    /// type.
    /// </summary>
    public virtual IJdfEncoderServer GetJdfEncoderServerInstance(IStub stub)
    {
      return (stub as JdfEncoderServerStub).Instance;
    }

    public virtual IProxy MakeJdfEncoderSessionProxy(int id, ConnectionHandler ch, IInterfaceBrokers brokers)
    {
      return new JdfEncoderSessionProxy(id, ch, brokers);
    }

    public virtual IStub MakeJdfEncoderSessionStub(Object key, int id, ConnectionHandler ch, IInterfaceBrokers brokers, IJdfEncoderSession instance)
    {
      return new JdfEncoderSessionStub(key, id, ch, brokers, instance);
    }

    /// <summary>
    /// Expects a stub made by MakeJdfEncoderSessionStub, for the same reason.
    /// </summary>
    public virtual IJdfEncoderSession GetJdfEncoderSessionInstance(IStub stub)
    {
      return (stub as JdfEncoderSessionStub).Instance;
    }
  }

  public class InterfaceBrokers : IInterfaceBrokers
  {
    public InterfaceBrokers()
    {
      Jdfencoderi = new InterfaceBroker();
    }

    public InterfaceBroker Jdfencoderi { get; }
  }
}
