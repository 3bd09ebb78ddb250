using BlitzBit;
using Qublock;
using Qublock.Data.Storage.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// one server for the whole run, started as the host example starts it, in a world of its own
/// </summary>
public static class Server
{
  public static ServerManager manager = new ServerManager();
  public static Config.Settings values = Config.Runtime.Values;

  static Server()
  {
    // A fresh temporary folder, so the tests never read or write another world.
    values.WorldPath = Directory.CreateTempSubdirectory("qublock").FullName;
    // The ports are moved before Start reads them, so a server on the default ports does not
    // collide with this one.
    values.TcpPort += 100;
    values.UdpPort += 100;
    values.ChunkPort += 100;

    // a world saved before this start: grass under dirt in chunk (-10, -10, -10), and its index
    Directory.CreateDirectory(values.WorldPath + "/chunks");
    Directory.CreateDirectory(values.WorldPath + "/meta");
    // 8192 bytes hold 4096 cells of two bytes each, 16 on each side.
    var chunk = new byte[8192];
    chunk[0] = 2;
    // Byte 32 is cell 16, which is x 0, y 1, z 0, so the dirt sits right above the grass in cell
    // 0; the chunk origin is -10 * 16 = -160.
    chunk[32] = 1;
    File.WriteAllBytes(values.WorldPath + "/chunks/-10_-10_-10", chunk);
    // The grass cell at (-160, -160, -160) with id 2, matching the chunk's cell 0.
    File.WriteAllBytes(values.WorldPath + "/meta/grass-to-dirt.bui", Serialization.Serialize(
      new List<GridCell> { new GridCell(-160, -160, -160, 2) }));

    // Start is called directly rather than by Unity, and the tests drive Update themselves.
    manager.Start();
  }

  public static void UpdateUntil(Func<bool> done, int frames = 200000)
  {
    // Stops when done() holds or after frames calls; it asserts nothing, so callers check the
    // result.
    for (int i = 0; i < frames && !done(); i++) manager.Update();
  }
}

/// <summary>
/// a player over loopback: frames are int32 packet id, int32 length, payload
/// </summary>
public class Client : IDisposable
{
  public int id;
  private TcpClient tcp = new TcpClient();
  private NetworkStream stream;

  public Client(string username)
  {
    tcp.Connect("127.0.0.1", Server.values.TcpPort);
    stream = tcp.GetStream();
    // A missing reply fails the test after 5 seconds instead of hanging it.
    stream.ReadTimeout = 5000;
    // The server writes this client's id before anything else.
    id = BitConverter.ToInt32(Read(4));
    Send(1, username);
  }

  public void Send(int packetId, params object[] values)
  {
    var packet = new BlitPacket();
    // dynamic picks the Append overload from the runtime type, so only int, float, ulong, string
    // and byte[] work; anything else throws at run time.
    foreach (dynamic value in values) packet.Append(value);
    var bytes = packet.ToArray();
    stream.Write(BitConverter.GetBytes(packetId));
    stream.Write(BitConverter.GetBytes(bytes.Length));
    stream.Write(bytes);
  }

  public (int id, byte[] bytes) Next()
  {
    var header = Read(8);
    return (BitConverter.ToInt32(header, 0), Read(BitConverter.ToInt32(header, 4)));
  }

  public BlitPacket Expect(int packetId)
  {
    var next = Next();
    while (next.id != packetId) next = Next();
    return new BlitPacket(next.bytes);
  }

  /// <summary>
  /// a command's answer comes after all that this client sent before it was handled
  /// </summary>
  public void Sync()
  {
    Send(32, "/time");
    Expect(33);
  }

  /// <summary>
  /// The block id goes as an int32 because the server reads it with GetInt32.
  /// </summary>
  public void Place(int x, int y, int z, int blockId) { Send(6, x, y, z, blockId); }

  public byte[] Read(int count)
  {
    var bytes = new byte[count];
    stream.ReadExactly(bytes);
    return bytes;
  }

  public void Dispose() { tcp.Close(); }
}
