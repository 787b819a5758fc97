// Stand-in for the maker's Ixvera.Proglibs.Ipc2 library, which no registry serves: a server that
// listens on TCP and a client that connects to it, with only the members that jdfencoderi calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Ixvera.Proglibs.Ipc2
{
  /// <summary>
  /// Base of a module's connector. Both sides use the TCP port that the environment variable
  /// IPC2_PORT names, or DefaultPort.
  /// </summary>
  public class Connector
  {
    public const int DefaultPort = 47600;
    private string mProtocolChksum;
    private TcpListener mListener;
    private readonly List<ConnectionHandler> mServerConnections = new List<ConnectionHandler>();

    public void SetProtocolChksum(string chksum)
    {
      this.mProtocolChksum = chksum;
    }

    /// <summary>
    /// Listens for clients of the module, on loopback unless allowRemote; a client whose module name
    /// or uses list differs is refused.
    /// </summary>
    public void RegisterServerImpl(string moduleName, bool allowRemote, Type type, object instance, Func<object, int, ConnectionHandler, IStub> makeStub, List<string> uses)
    {
      var listener = new TcpListener(allowRemote ? IPAddress.Any : IPAddress.Loopback, Port());
      listener.Start();
      this.mListener = listener;
      Start(() =>
      {
        while (true)
        {
          ConnectionHandler ch;
          try
          {
            ch = new ConnectionHandler(listener.AcceptTcpClient(), uses, true);
          }
          catch (Exception e) when (e is SocketException || e is InvalidOperationException)
          {
            // The listener was stopped.
            return;
          }
          lock (this.mServerConnections)
          {
            this.mServerConnections.Add(ch);
          }
          Start(() =>
          {
            ch.Serve(moduleName, instance, type, makeStub);
            lock (this.mServerConnections)
            {
              this.mServerConnections.Remove(ch);
            }
          });
        }
      });
    }

    public void UnregisterServerImpl()
    {
      this.mListener?.Stop();
      lock (this.mServerConnections)
      {
        this.mServerConnections.ForEach(ch => ch.Close());
      }
    }

    /// <summary>
    /// Connects to the module's server on host (null: this machine).
    /// </summary>
    public ConnectionHandler ConnectImpl(string moduleName, string host, List<string> uses)
    {
      TcpClient client = null;
      try
      {
        client = new TcpClient(host ?? "localhost", Port());
      }
      catch (SocketException)
      {
      }
      Dus.Dus.Assert(client != null, "No server of " + moduleName + " answers on " + (host ?? "localhost"), "IPC2");
      var ch = new ConnectionHandler(client, uses, false);
      var hello = ch.Allocate(0);
      StringMarshaller.Encode(hello.Writer, moduleName, ch);
      IntMarshaller.Encode(hello.Writer, uses.Count, ch);
      uses.ForEach(use => StringMarshaller.Encode(hello.Writer, use, ch));
      var answer = ch.Send(hello, true);
      Dus.Dus.Assert(answer != null && BoolMarshaller.Decode(answer.Reader, ch), "The server of " + moduleName + " refused the connection", "IPC2");
      return ch;
    }

    public void DisconnectImpl(ConnectionHandler ch)
    {
      ch.Close();
    }

    private static int Port()
    {
      return int.TryParse(Environment.GetEnvironmentVariable("IPC2_PORT"), out var port) ? port : DefaultPort;
    }

    private static void Start(ThreadStart work)
    {
      new Thread(work) { IsBackground = true }.Start();
    }
  }
}
