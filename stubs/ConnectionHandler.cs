// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library, which no registry serves: one end of a TCP
// connection with the stubs and proxies that live on it, and only the members that jdfencoderi calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace Ixvera.Proglibs.Ipc2
{
  /// <summary>
  /// Client-side stand-in for an object on the other end of a connection.
  /// </summary>
  public interface IProxy
  {
    int StubId { get; }
    void IncreaseReferenceCount();
    void ReleaseReferences();
  }

  /// <summary>
  /// Server-side endpoint that decodes the calls for one object.
  /// </summary>
  public interface IStub
  {
    int Id { get; }
    object Key { get; }
    ByteStream Receive(ByteStream data, ConnectionHandler ch);
    void IncreaseReferenceCount();
    int DecreaseReferenceCount(int amount);
  }

  /// <summary>
  /// One end of a connection. Every message goes as its length, then its bytes; each request gets
  /// one reply.
  /// </summary>
  public class ConnectionHandler
  {
    private readonly TcpClient mClient;
    private readonly NetworkStream mStream;
    private readonly List<string> mUses;
    private readonly object mSendLock = new object();
    private readonly Dictionary<int, IStub> mStubs = new Dictionary<int, IStub>();
    private readonly Dictionary<(object, Type), IStub> mStubsByKey = new Dictionary<(object, Type), IStub>();
    private readonly Dictionary<int, WeakReference<IProxy>> mProxies = new Dictionary<int, WeakReference<IProxy>>();
    private int mNextStubId = 0;
    private volatile bool mConnected = true;

    internal ConnectionHandler(TcpClient client, List<string> uses, bool isServer)
    {
      client.NoDelay = true;
      this.mClient = client;
      this.mStream = client.GetStream();
      this.mUses = uses;
      this.IsServer = isServer;
    }

    public bool IsServer { get; }

    public bool IsConnected
    {
      get { return this.mConnected; }
    }

    public ByteStream Allocate(int size)
    {
      return new ByteStream(new MemoryStream(size));
    }

    /// <summary>
    /// Sends one request and returns its reply, or null once the connection is lost.
    /// </summary>
    public ByteStream Send(ByteStream data, bool waitForReply)
    {
      lock (this.mSendLock)
      {
        try
        {
          this.WriteMessage(data);
          return this.ReadMessage();
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
          this.Close();
          return null;
        }
      }
    }

    public void Free(ByteStream data)
    {
      data?.Reader.Dispose();
    }

    public byte GetModuleId(string name)
    {
      return (byte)this.mUses.IndexOf(name);
    }

    public IStub GetOrCreateStub(object key, Type type, Func<object, int, ConnectionHandler, IStub> make)
    {
      if (this.mStubsByKey.TryGetValue((key, type), out var stub))
      {
        stub.IncreaseReferenceCount();
        return stub;
      }
      stub = make(key, this.mNextStubId++, this);
      this.mStubsByKey[(key, type)] = stub;
      this.mStubs[stub.Id] = stub;
      return stub;
    }

    public IStub GetStub(int id)
    {
      return this.mStubs[id];
    }

    public void DecreaseStubReferenceCount(IStub stub, int amount, Type type)
    {
      if (stub.DecreaseReferenceCount(amount) == 0)
      {
        this.mStubs.Remove(stub.Id);
        this.mStubsByKey.Remove((stub.Key, type));
      }
    }

    /// <summary>
    /// Proxies are held weakly, so one that its user drops is finalized and releases its stub.
    /// </summary>
    public IProxy GetOrCreateProxy(int stubId, Func<int, ConnectionHandler, IProxy> make)
    {
      lock (this.mProxies)
      {
        if (this.mProxies.TryGetValue(stubId, out var reference) && reference.TryGetTarget(out var proxy))
        {
          proxy.IncreaseReferenceCount();
          return proxy;
        }
        proxy = make(stubId, this);
        this.mProxies[stubId] = new WeakReference<IProxy>(proxy);
        return proxy;
      }
    }

    public void RemoveProxy(int stubId)
    {
      lock (this.mProxies)
      {
        this.mProxies.Remove(stubId);
      }
    }

    /// <summary>
    /// Server side: answers the connect message, makes stub 0 for the registered instance, then hands
    /// each request to the stub whose id comes first in it, until the connection ends or a stub throws.
    /// </summary>
    internal void Serve(string moduleName, object instance, Type type, Func<object, int, ConnectionHandler, IStub> makeStub)
    {
      try
      {
        var hello = this.ReadMessage();
        var name = StringMarshaller.Decode(hello.Reader, this);
        var uses = new List<string>();
        for (int count = IntMarshaller.Decode(hello.Reader, this); count > 0; --count)
        {
          uses.Add(StringMarshaller.Decode(hello.Reader, this));
        }
        bool accepted = name == moduleName && uses.SequenceEqual(this.mUses);
        var answer = this.Allocate(1);
        BoolMarshaller.Encode(answer.Writer, accepted, this);
        this.WriteMessage(answer);
        if (accepted)
        {
          this.GetOrCreateStub(instance, type, makeStub);
          while (true)
          {
            var request = this.ReadMessage();
            var stub = this.GetStub(IntMarshaller.Decode(request.Reader, this));
            this.WriteMessage(stub.Receive(request, this) ?? this.Allocate(0));
          }
        }
      }
      catch (Exception)
      {
      }
      this.Close();
    }

    internal void Close()
    {
      this.mConnected = false;
      this.mClient.Close();
    }

    private void WriteMessage(ByteStream message)
    {
      var bytes = message.ToArray();
      this.mStream.Write(BitConverter.GetBytes(bytes.Length));
      this.mStream.Write(bytes);
    }

    private ByteStream ReadMessage()
    {
      var length = new byte[4];
      this.mStream.ReadExactly(length);
      var bytes = new byte[BitConverter.ToInt32(length)];
      this.mStream.ReadExactly(bytes);
      return new ByteStream(new MemoryStream(bytes));
    }
  }
}
