/*
 * Entry points for serving and reaching the encoder server over the IPC layer. A server registers
 * its implementation with a stub factory and its module list. A client connects, sends a connect
 * call and gets back a server proxy plus the server's protocol version, which must equal its own.
 * Overloads without brokers use a fresh InterfaceBrokers. The static sInstance holds the shared
 * connector state for all of these calls.
 */
using System;
using System.Collections.Generic;

using Ixvera.Proglibs.Dus;
using Ixvera.Proglibs.Ipc2;

namespace Ixvera.IFace.Jdfencoderi
{
  internal struct Defines
  {
    public const string ModuleName = "JDFENCODERI";
  }

  public enum FunctionID
  {
    /// <summary>
    /// Each call header sends one of these values as its function id and the stubs switch on it, so
    /// the numbering must agree on both ends.
    /// </summary>
    JDFENCODERSERVER__CONNECT = 0,
    JDFENCODERSERVER__REMOVE_REF = 1,
    JDFENCODERSERVER_REGISTER_ENCODER_CLIENT = 2,
    JDFENCODERSESSION__REMOVE_REF = 3,
    JDFENCODERSESSION_ENCODE_TICKET = 4
  }

  public class JdfEncoderServerConnector : Connector
  {
    /// <summary>
    /// Must equal the SERVER_VERSION string the stub returns in its connect reply, or the assertion
    /// in ConnectUsingBrokers fails.
    /// </summary>
    private const string CLIENT_VERSION = "1.0.0";

    public static void RegisterServer(IJdfEncoderServer instance)
    {
      RegisterServerUsingBrokers(instance, false, new InterfaceBrokers());
    }

    public static void RegisterServer(IJdfEncoderServer instance, bool allowRemote)
    {
      RegisterServerUsingBrokers(instance, allowRemote, new InterfaceBrokers());
    }

    public static void RegisterServerUsingBrokers(IJdfEncoderServer instance, IInterfaceBrokers brokers)
    {
      RegisterServerUsingBrokers(instance, false, brokers);
    }

    public static void RegisterServerUsingBrokers(IJdfEncoderServer instance, bool allowRemote, IInterfaceBrokers brokers)
    {
      sInstance.SetProtocolChksum("758B30CE9EA3D8E0390A3A46F7793845");
      // The module list matches the one sent by ConnectUsingBrokers.
      var uses = new List<string>();
      uses.Add("jdfencoderi");
      uses.Add("ticketsettingsi");
      uses.Add("printqualitysettings");
      uses.Add("renderobjects");
      // The lambda defers stub creation to the broker, so each stub wraps this same instance and
      // these same brokers.
      sInstance.RegisterServerImpl(Defines.ModuleName, allowRemote, typeof(IJdfEncoderServer), instance, (key, id, ch) => brokers.Jdfencoderi.MakeJdfEncoderServerStub(key, id, ch, brokers, instance), uses);
    }

    public static void UnregisterServer()
    {
      sInstance.UnregisterServerImpl();
    }

    public static IJdfEncoderServer Connect()
    {
      return ConnectUsingBrokers(null, new InterfaceBrokers());
    }

    public static IJdfEncoderServer Connect(String host)
    {
      return ConnectUsingBrokers(host, new InterfaceBrokers());
    }

    public static IJdfEncoderServer ConnectUsingBrokers(IInterfaceBrokers brokers)
    {
      return ConnectUsingBrokers(null, brokers);
    }

    public static IJdfEncoderServer ConnectUsingBrokers(String host, IInterfaceBrokers brokers)
    {
      var uses = new List<string>();
      uses.Add("jdfencoderi");
      uses.Add("ticketsettingsi");
      uses.Add("printqualitysettings");
      uses.Add("renderobjects");
      var ch = sInstance.ConnectImpl(Defines.ModuleName, host, uses);

      //Call the server
      ByteStream data = ch.Allocate(9);
      // The 9-byte header is a stub id, a module id byte and a function id; all three are 0 here,
      // and 0 is JDFENCODERSERVER__CONNECT.
      IntMarshaller.Encode(data.Writer, (int)FunctionID.JDFENCODERSERVER__CONNECT, ch);
      ByteMarshaller.Encode(data.Writer, 0, ch);
      IntMarshaller.Encode(data.Writer, 0, ch);
      var recData = ch.Send(data, true);

      // WARNING: Associativity must be maintained between all proxies that are alive at the same time and the associated TCP connection.
      // So, the connection of the server instance proxy shall not go out of scope before any child proxy of the server instance is destructed.
      var returnValue = JdfEncoderServerMarshaller.Decode(recData.Reader, ch, brokers);

      // Unmarshall the server version
      var serverProtocolVersion = StringMarshaller.Decode(recData.Reader, ch);
      // Freed only after both the proxy and the version string have been read from it.
      ch.Free(recData);

      // Check version compatibility
      Dus.Assert(serverProtocolVersion == CLIENT_VERSION,
        "Server version differs from client version (" + serverProtocolVersion + " != " + CLIENT_VERSION + ")",
        "DUS");

      // Returned even if the version check fails.
      return returnValue;
    }

    public static void Disconnect(IJdfEncoderServer connectorProxy)
    {
      // Requires a proxy returned by Connect, since only JdfEncoderServerProxy exposes its
      // connection handler.
      sInstance.DisconnectImpl((connectorProxy as JdfEncoderServerProxy).GetConnectionHandler());
    }

    /// <summary>
    /// Shared by every static method here; registration and connections all go through this one
    /// connector.
    /// </summary>
    static JdfEncoderServerConnector sInstance = new JdfEncoderServerConnector();
  }
}
