/*
 * Runs the server's life cycle. Start makes the world folders, builds the TCP and UDP servers,
 * wires their handlers and the subsystems, reads back the block update index and only then starts
 * listening, along with a separate chunk socket. Update steps entities and the four block cycles,
 * saving every 600th call, and OnApplicationQuit saves once more.
 */
using BlitzBit;
using Bratevan;
using Qublock.Data.Managers;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

/// <summary>
/// the start: Unity calls Start once, Update every frame and OnApplicationQuit at the end
/// </summary>
public class ServerManager : MonoBehaviour
{
  private int frames;

  public void Start()
  {
    var values = Config.Runtime.Values;
    Directory.CreateDirectory(values.WorldPath + "/meta");
    Directory.CreateDirectory(values.WorldPath + "/stow");
    Directory.CreateDirectory(values.WorldPath + "/chunks");

    Network.tcpServer = new TcpServer(values.TcpPort);
    Network.udpServer = new UdpServer(values.UdpPort);
    Network.tcpServer.OnConnect = (clientId) => ChunkServerCache.AddClientEntry(clientId);
    // A departing client loses its chunk cache entry, any chest it holds locked and its player
    // record; the chest test reopens a chest only after its holder's connection drops.
    Network.tcpServer.OnDisconnect = (clientId) =>
    {
      ChunkServerCache.RemoveClientEntry(clientId);
      ChestLock.UnlockChest(clientId);
      PlayerManager.Forget(clientId);
    };

    ChestSystem.Setup();
    ChunkServer.Setup();
    CommandEngine.Setup();
    DriftureInterface.ConfigureSubmanager();
    DriftureInterface.ConfigureEntityManager();

    Network.tcpServer.AddPacket(1, (senderId, bytes) =>
    {
      PlayerManager.Login(senderId, new BlitPacket(bytes).GetString());
    });
    Network.tcpServer.AddPacket(6, (senderId, bytes) =>
    {
      var packet = new BlitPacket(bytes);
      int x = packet.GetInt32();
      int y = packet.GetInt32();
      int z = packet.GetInt32();
      // The id travels as an int32 and keeps only its low 16 bits; Set writes it and relays packet
      // 6 to every client, the sender included, before each cycle's Scan sees the new block.
      ushort id = (ushort)packet.GetInt32();

      BlockUpdateFunctions.Set(x, y, z, id);
      GrassCycle.Scan(x, y, z, id);
      LavaCycle.Scan(x, y, z, id);
      LeafDecayCycle.Scan(x, y, z, id);
      WaterCycle.Scan(x, y, z, id);
    });

    // Handlers and the saved index are in place before either server starts, so the first packet 6
    // already finds them.
    BlockUpdateIndex.DeserializeAll();
    Network.tcpServer.Start();
    Network.udpServer.Start();

    var chunkListener = new TcpListener(IPAddress.Any, values.ChunkPort);
    chunkListener.Start();
    // Each chunk client gets its own background thread; an exception is logged and closes only
    // that client.
    new Thread(() =>
    {
      while (true)
      {
        var client = chunkListener.AcceptTcpClient();
        new Thread(() =>
        {
          try
          {
            ChunkServer.HandleChunkClient(client);
          }
          catch (Exception e)
          {
            Logging.Log("ChunkServer", "Chunk Client dropped: " + e.Message);
            client.Close();
          }
        }) { IsBackground = true }.Start();
      }
    }) { IsBackground = true }.Start();

    Logging.Log("Server started, world: " + values.WorldPath);
  }

  public void Update()
  {
    DriftureInterface.Simulate();
    GrassCycle.Run();
    LavaCycle.Run();
    LeafDecayCycle.Run();
    WaterCycle.Run();

    // frames counts every call, so at the host's 16 ms wait this comes roughly every ten seconds,
    // and only when the index reports changes.
    if (++frames % 600 == 0 && BlockUpdateIndex.ChangesToSave())
    {
      BlockUpdateIndex.SerializeAll(false);
      ChunkManager.SaveChanged();
    }
  }

  public void OnApplicationQuit()
  {
    BlockUpdateIndex.SerializeAll(true);
    ChunkManager.SaveChanged();
  }
}
