/*
 * Streams chunk data to each client over its own TCP connection. Packet 5 on the main server
 * queues a chunk coordinate for the sender, but only if ChunkServerCache already has an entry for
 * that client id. HandleChunkClient serves one connection: it reads the client id, then every 8 ms
 * takes the oldest queued coordinate, run-length encodes and gzips that chunk's values and writes
 * them out. It keeps doing this until the client's entry is removed.
 */
using BlitzBit;
using Bratevan;
using MessagePack;
using Qublock.Data.Managers;
using Qublock.Data.Serialization.Compression;
using Qublock.Data.Storage.Structures;
using Qublock.Extras;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

public static class ChunkServerCache
{
  private static Mutex mutex = new Mutex();
  /// <summary>
  /// Per-client FIFO of requested chunks. The entry lasts from AddClientEntry until
  /// RemoveClientEntry, and it is what keeps HandleChunkClient's loop running.
  /// </summary>
  private static Dictionary<int, List<ChunkLoc>> chunkRequests
    = new Dictionary<int, List<ChunkLoc>>();

  public static void AddClientEntry(int clientId)
  {
    mutex.WaitOne();
    try
    {
      if (!chunkRequests.ContainsKey(clientId))
      {
        chunkRequests.Add(clientId, new List<ChunkLoc>());
      }
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static void RemoveClientEntry(int clientId)
  {
    mutex.WaitOne();
    try
    {
      if (chunkRequests.ContainsKey(clientId))
      {
        chunkRequests.Remove(clientId);
      }
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static bool ClientEntryValid(int clientId)
  {
    mutex.WaitOne();
    try
    {
      return chunkRequests.ContainsKey(clientId);
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// This method and PopQueue index the dictionary directly, so the client must be registered, and
  /// PopQueue also needs a non-empty queue.
  /// </summary>
  public static bool QueueEmpty(int clientId)
  {
    mutex.WaitOne();
    try
    {
      return chunkRequests[clientId].Count == 0;
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// Requests for unregistered clients are dropped without error.
  /// </summary>
  public static void AddToQueue(int clientId, ChunkLoc value)
  {
    mutex.WaitOne();
    try
    {
      if (!chunkRequests.ContainsKey(clientId))
      {
        return;
      }

      chunkRequests[clientId].Add(value);
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static ChunkLoc PopQueue(int clientId)
  {
    mutex.WaitOne();
    try
    {
      var retV = chunkRequests[clientId][0];
      chunkRequests[clientId].RemoveAt(0);
      return retV;
    }
    finally { mutex.ReleaseMutex(); }
  }
}

public static class ChunkServer
{
  public static void Setup()
  {
    Network.tcpServer.AddPacket(5, (senderId, bytes) =>
    {
      var packet = new BlitPacket(bytes);
      if (!ChunkServerCache.ClientEntryValid(senderId))
      {
        return;
      }

      ChunkServerCache.AddToQueue(senderId,
        new ChunkLoc(
          packet.GetInt32(), //chunk - x
          packet.GetInt32(), //chunk - y
          packet.GetInt32()  //chunk - z
        )
      );
    });
  }

  public static void HandleChunkClient(TcpClient client)
  {
    var stream = client.GetStream();

    var rawBytes = NetworkFunctions.Recv(stream);
    NetworkFunctions.SendOne(stream, 0);

    // The client id is the first four bytes of the received message, read in the machine's byte
    // order.
    int clientId = BitConverter.ToInt32(rawBytes, 0);

    if (!ChunkServerCache.ClientEntryValid(clientId))
    {
      Logging.Log("Invalid Chunk-Client entry!! " +
        client.Client.RemoteEndPoint + " Dropped!");
      client.Close();
      stream.Close();
      return;
    }

    while (true)
    {
      Thread.Sleep(8);

      if (!ChunkServerCache.ClientEntryValid(clientId))
      {
        break;
      }

      if (!ChunkServerCache.QueueEmpty(clientId))
      {
        var loc = ChunkServerCache.PopQueue(clientId);
        var chunkData = RunLengthEncoding.Encode(ChunkManager.GetChunkValues(loc));

        // Each chunk frame is X, Y, Z and the payload length as 4-byte ints, followed by the
        // gzipped payload; a reader must take them in this order.
        stream.Write(BitConverter.GetBytes(loc.X), 0, 4);
        stream.Write(BitConverter.GetBytes(loc.Y), 0, 4);
        stream.Write(BitConverter.GetBytes(loc.Z), 0, 4);

        // The encoded array is copied as raw bytes at two bytes per element, e.g. 1000 elements
        // give 2000 bytes before compression.
        var rawData = new byte[chunkData.Length * 2];
        Buffer.BlockCopy(chunkData, 0, rawData, 0, rawData.Length);
        rawData = GZipCompression.Compress(rawData);

        stream.Write(BitConverter.GetBytes(rawData.Length), 0, 4);
        stream.Write(rawData, 0, rawData.Length);
      }
    }

    /**
     * Dispose Zone;
     */
    Logging.Log("ChunkServer", "Chunk Client Disbanded because client went offline");
    stream.Close();
    client.Close();
  }
}
