// Stand-in for Bratevan, the TCP and UDP packet servers, written from their callers here.
// TCP: on accept the client is given the next client id, written first as 4 bytes; frames
// both ways are int32 packet id, int32 length, payload. UDP: a datagram is int32 packet id,
// then payload; Relay sends to every address heard from. A handler that throws is logged;
// a TCP frame longer than 1 MiB drops its client.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Bratevan
{
  public class TcpServer
  {
    public Action<int> OnConnect = (clientId) => { };
    public Action<int> OnDisconnect = (clientId) => { };
    private TcpListener listener;
    private Dictionary<int, Action<int, byte[]>> handlers = new Dictionary<int, Action<int, byte[]>>();
    private Dictionary<int, NetworkStream> clients = new Dictionary<int, NetworkStream>();
    private int nextId;
    private const int maxLength = 1 << 20;

    public TcpServer(int port)
    {
      listener = new TcpListener(IPAddress.Any, port);
    }

    public void Start()
    {
      listener.Start();
      UdpServer.Loop(() =>
      {
        var stream = listener.AcceptTcpClient().GetStream();
        int clientId = nextId++;
        OnConnect(clientId);
        lock (clients) clients.Add(clientId, stream);
        stream.Write(BitConverter.GetBytes(clientId));
        new Thread(() => Receive(clientId, stream)) { IsBackground = true }.Start();
      });
    }

    public void AddPacket(int id, Action<int, byte[]> handler) { handlers[id] = handler; }

    public void RelayTo(int id, int clientId, byte[] bytes)
    {
      NetworkStream stream;
      lock (clients) clients.TryGetValue(clientId, out stream);
      if (stream != null) Send(stream, id, bytes);
    }

    public void RelayAll(int id, byte[] bytes)
    {
      List<NetworkStream> all;
      lock (clients) all = new List<NetworkStream>(clients.Values);
      foreach (var stream in all) Send(stream, id, bytes);
    }

    private static void Send(NetworkStream stream, int id, byte[] bytes)
    {
      try
      {
        lock (stream) stream.Write(UdpServer.Frame(id, UdpServer.Frame(bytes.Length, bytes)));
      }
      catch (Exception) { } // a closed client; its receive thread drops it
    }

    private void Receive(int clientId, NetworkStream stream)
    {
      var header = new byte[8];
      try
      {
        while (true)
        {
          stream.ReadExactly(header);
          int length = BitConverter.ToInt32(header, 4);
          if (length < 0 || length > maxLength) break;
          var payload = new byte[length];
          stream.ReadExactly(payload);
          UdpServer.Dispatch(handlers, BitConverter.ToInt32(header, 0),
            (handler) => handler(clientId, payload));
        }
      }
      catch (Exception) { } // the client went away
      lock (clients) clients.Remove(clientId);
      stream.Close();
      OnDisconnect(clientId);
    }
  }

  public class UdpServer
  {
    private UdpClient socket;
    private Dictionary<int, Action<byte[]>> handlers = new Dictionary<int, Action<byte[]>>();
    private HashSet<IPEndPoint> heard = new HashSet<IPEndPoint>();

    public UdpServer(int port)
    {
      socket = new UdpClient(port);
    }

    public void Start()
    {
      Loop(() =>
      {
        var from = new IPEndPoint(IPAddress.Any, 0);
        var datagram = socket.Receive(ref from);
        lock (heard) heard.Add(from);
        Dispatch(handlers, BitConverter.ToInt32(datagram, 0),
          (handler) => handler(datagram[4..]));
      });
    }

    public void AddPacket(int id, Action<byte[]> handler) { handlers[id] = handler; }

    public void Relay(int id, byte[] bytes)
    {
      var datagram = Frame(id, bytes);
      List<IPEndPoint> all;
      lock (heard) all = new List<IPEndPoint>(heard);
      foreach (var to in all) socket.Send(datagram, datagram.Length, to);
    }

    internal static byte[] Frame(int id, byte[] bytes)
    {
      var frame = new byte[4 + bytes.Length];
      BitConverter.GetBytes(id).CopyTo(frame, 0);
      bytes.CopyTo(frame, 4);
      return frame;
    }

    internal static void Dispatch<T>(Dictionary<int, T> handlers, int id, Action<T> call)
    {
      T handler;
      if (!handlers.TryGetValue(id, out handler)) return;
      try
      {
        call(handler);
      }
      catch (Exception e)
      {
        Console.WriteLine("[Bratevan] packet " + id + " failed: " + e);
      }
    }

    internal static void Loop(Action step)
    {
      new Thread(() =>
      {
        while (true)
        {
          try
          {
            step();
          }
          catch (Exception e)
          {
            Console.WriteLine("[Bratevan] " + e.Message);
          }
        }
      }) { IsBackground = true }.Start();
    }
  }
}
