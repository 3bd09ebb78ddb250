/*
 * Drives the one shared server through loopback clients and checks its answers. Packets 32/33 are
 * commands, 24, 25 and 26 are chests, 5 asks for a chunk, 6 places a block, 10 and 11 carry player
 * positions, and 15 to 20 carry entities. All tests share one world, so each works at its own
 * coordinates.
 */
using BlitzBit;
using Qublock;
using Qublock.Data.Storage.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public class CommandTests
{
  [Fact]
  public void TimeAndUnknownCommandsAreAnswered()
  {
    using var alice = new Client("alice");
    alice.Send(32, "/time");
    Assert.StartsWith("Time: ", alice.Expect(33).GetString());
    // Words after the command name are ignored.
    alice.Send(32, "/time with words");
    Assert.StartsWith("Time: ", alice.Expect(33).GetString());
    alice.Send(32, "/fly");
    Assert.Contains("Unknown Command!", alice.Expect(33).GetString());
  }
}

public class ChestTests
{
  [Fact]
  public void OpenLockCloseAndReopen()
  {
    using var alice = new Client("alice");
    var bob = new Client("bob");
    alice.Send(24, 1, 2, 3);
    var opened = alice.Expect(25);
    Assert.Equal(new[] { 1, 2, 3 }, new[] { opened.GetInt32(), opened.GetInt32(), opened.GetInt32() });
    Assert.Empty(opened.GetByteArray());

    // Alice holds this chest's lock, so bob gets no 25; the first packet he receives is the 33 for
    // his later /time.
    bob.Send(24, 1, 2, 3);
    bob.Send(32, "/time");
    Assert.Equal(33, bob.Next().id);

    // Alice's 26 stores the contents and releases her lock. Bob's 26 comes before he has opened
    // the chest, so the {9} is not kept, and his reopen shows {7, 8}.
    alice.Send(26, 1, 2, 3, new byte[] { 7, 8 });
    alice.Sync();
    bob.Send(26, 1, 2, 3, new byte[] { 9 });
    bob.Send(24, 1, 2, 3);
    var reopened = bob.Expect(25);
    reopened.GetInt32(); reopened.GetInt32(); reopened.GetInt32();
    Assert.Equal(new byte[] { 7, 8 }, reopened.GetByteArray());

    // The disconnect is seen on the server's receive thread, so the test waits up to 5 s for the
    // chest's lock to clear.
    bob.Dispose();
    SpinWait.SpinUntil(() => !ChestLock.ChestIsLocked("1o2o3"), 5000);
    alice.Send(24, 1, 2, 3);
    alice.Expect(25);
  }

  [Fact]
  public void OpeningASecondChestReleasesTheFirst()
  {
    using var alice = new Client("alice");
    using var bob = new Client("bob");
    // Opening (5, 0, 0) while holding (4, 0, 0) releases the first chest, so bob can then open it.
    alice.Send(24, 4, 0, 0);
    alice.Send(24, 5, 0, 0);
    alice.Expect(25);
    alice.Expect(25);
    bob.Send(24, 4, 0, 0);
    bob.Expect(25);
  }
}

public class ChunkTests
{
  [Fact]
  public void RequestedChunkArrivesOnTheChunkSocket()
  {
    using var alice = new Client("alice");
    // (40, 5, 41) lies in chunk (2, 0, 2) at local (8, 5, 9), value index 8 + 16 * (5 + 16 * 9) =
    // 2392; Sync makes sure the write is done before the chunk is asked for.
    alice.Place(40, 5, 41, 1);
    alice.Sync();

    using var chunkClient = new TcpClient("127.0.0.1", Server.values.ChunkPort);
    var stream = chunkClient.GetStream();
    // The handshake is an int32 length of 4, then this client's TCP id, and it is answered with
    // one 0 byte; packet 5 then goes over the main socket, but the chunk arrives here.
    stream.Write(BitConverter.GetBytes(4));
    stream.Write(BitConverter.GetBytes(alice.id));
    Assert.Equal(0, stream.ReadByte());
    alice.Send(5, 2, 0, 2);

    // The reply is three int32 chunk coordinates and the int32 length of a gzip body. That body
    // holds uint16 pairs, a count and then an id, which together expand to all 4096 values.
    var header = new byte[16];
    stream.ReadExactly(header);
    Assert.Equal(new[] { 2, 0, 2 }, new[] { BitConverter.ToInt32(header, 0), BitConverter.ToInt32(header, 4), BitConverter.ToInt32(header, 8) });
    var compressed = new byte[BitConverter.ToInt32(header, 12)];
    stream.ReadExactly(compressed);
    var raw = new MemoryStream();
    new GZipStream(new MemoryStream(compressed), CompressionMode.Decompress).CopyTo(raw);
    var values = new List<ushort>();
    for (int i = 0; i < raw.Length; i += 4)
    {
      for (int n = 0; n < BitConverter.ToUInt16(raw.GetBuffer(), i); n++)
      {
        values.Add(BitConverter.ToUInt16(raw.GetBuffer(), i + 2));
      }
    }
    Assert.Equal(4096, values.Count);
    Assert.Equal(1, values[8 + 16 * (5 + 16 * 9)]);
    // No other test writes into chunk (2, 0, 2), so every other cell is air.
    Assert.Single(values, (ushort)1);
  }

  [Fact]
  public void ChunkClientWithUnknownIdIsDropped()
  {
    using var alice = new Client("alice");
    using var chunkClient = new TcpClient("127.0.0.1", Server.values.ChunkPort);
    var stream = chunkClient.GetStream();
    stream.Write(BitConverter.GetBytes(4));
    stream.Write(BitConverter.GetBytes(-7));
    // The 0 byte still comes, then the server closes the stream and ReadByte gives -1.
    Assert.Equal(0, stream.ReadByte());
    Assert.Equal(-1, stream.ReadByte());
  }
}

public class BlockTests
{
  private static ushort Get(int x, int y, int z) { return BlockUpdateFunctions.Get(x, y, z); }

  /// <summary>
  /// dirt around the two cells (x, y, z) and (x + 1, y, z)
  /// </summary>
  private static void Pool(Client client, int x, int y, int z)
  {
    // The six cells wall in the two cells along x: one at each end and one on each side in z for
    // both.
    foreach (var (dx, dz) in new[] { (-1, 0), (2, 0), (0, 1), (0, -1), (1, 1), (1, -1) })
    {
      client.Place(x + dx, y, z + dz, 1);
    }
  }

  [Fact]
  public void PlacementIsRelayedAndWaterFlowsDownAndSidewaysIntoAirOnly()
  {
    using var alice = new Client("alice");
    using var bob = new Client("bob");
    alice.Place(100, -31, 100, 3);
    // The sender gets its own placement back too, byte for byte as bob does.
    Assert.Equal(bob.Expect(6).ToArray(), alice.Expect(6).ToArray());

    // the water sits above a pool at y -32, the lowest water may go; walls all round
    alice.Place(99, -31, 100, 1); alice.Place(101, -31, 100, 1);
    alice.Place(100, -31, 101, 1); alice.Place(100, -31, 99, 1);
    // The water falls from (100, -31, 100) into the pool below, then spreads to (101, -32, 100);
    // it replaces no dirt and goes no lower.
    Pool(alice, 100, -32, 100);
    alice.Sync();
    Server.UpdateUntil(() => Get(101, -32, 100) == 3, 200);

    Assert.Equal(3, Get(100, -32, 100));
    Assert.Equal(3, Get(101, -32, 100));
    Assert.Equal(0, Get(100, -33, 100));
    Assert.Equal(0, Get(101, -33, 100));
    Assert.Equal(1, Get(102, -32, 100));
    Assert.Equal(1, Get(101, -31, 100));
  }

  [Fact]
  public void LavaFlowsIntoAir()
  {
    using var alice = new Client("alice");
    // The pool's two cells sit on dirt at y -1, so the lava can only move sideways into (201, 0,
    // 0).
    Pool(alice, 200, 0, 0);
    alice.Place(200, -1, 0, 1);
    alice.Place(201, -1, 0, 1);
    alice.Place(200, 0, 0, 29);
    alice.Sync();
    Server.UpdateUntil(() => Get(201, 0, 0) == 29, 200);

    Assert.Equal(29, Get(201, 0, 0));
    Assert.Equal(1, Get(202, 0, 0));
    Assert.Equal(1, Get(201, -1, 0));
  }

  [Fact]
  public void GrassSpreadsUnderAirAndTurnsBackWhenCovered()
  {
    using var alice = new Client("alice");
    // Dirt beside grass with air above turns to grass; dirt placed on top at (301, 1, 0) turns it
    // back to dirt. Both waits allow up to 200000 frames.
    alice.Place(300, 0, 0, 2);
    alice.Place(301, 0, 0, 1);
    alice.Sync();
    Server.UpdateUntil(() => Get(301, 0, 0) == 2);
    Assert.Equal(2, Get(301, 0, 0));

    alice.Place(301, 1, 0, 1);
    alice.Sync();
    Server.UpdateUntil(() => Get(301, 0, 0) == 1);
    Assert.Equal(1, Get(301, 0, 0));
  }

  [Fact]
  public void LeavesWithoutALogDecayAndLeavesOnALogStay()
  {
    using var alice = new Client("alice");
    alice.Place(400, 0, 0, 11);
    alice.Place(401, 0, 0, 16);
    alice.Place(402, 0, 0, 17);
    alice.Place(410, 0, 0, 18);
    alice.Place(411, 0, 0, 16);
    alice.Sync();
    // The two cells at 410 and 411, with no 11 beside them, both become air, while the cells next
    // to the 11 at 400 keep their ids.
    Server.UpdateUntil(() => Get(410, 0, 0) == 0 && Get(411, 0, 0) == 0);

    Assert.Equal(0, Get(410, 0, 0) + Get(411, 0, 0));
    Assert.Equal(16, Get(401, 0, 0));
    Assert.Equal(17, Get(402, 0, 0));
  }

  [Fact]
  public void IndexAndChunksAreSavedAndReadBackAtStart()
  {
    // what the start read back: the saved chunk, and the index that turns its covered grass to dirt
    using var alice = new Client("alice");
    // The harness wrote id 2 at value index 0, which is (-160, -160, -160), and on a little-endian
    // host id 1 at index 16, which is (-160, -159, -160); the saved grass-to-dirt entry turns the
    // covered cell to dirt.
    Assert.Equal(1, Get(-160, -159, -160));
    Server.UpdateUntil(() => Get(-160, -160, -160) == 1);
    Assert.Equal(1, Get(-160, -160, -160));

    alice.Place(500, 0, 0, 1);
    alice.Sync();
    // The frame counter is shared with earlier tests, so 600 more calls are sure to reach one
    // save.
    for (int i = 0; i < 600; i++) Server.manager.Update();

    var saved = (List<GridCell>)Serialization.Deserialize(
      File.ReadAllBytes(Server.values.WorldPath + "/meta/dirt-to-grass.bui"));
    Assert.Contains(new GridCell(500, 0, 0, 1), saved);
    // 500 >> 4 is 31 and 500 & 15 is 4, so the value sits at byte offset 8.
    var chunk = File.ReadAllBytes(Server.values.WorldPath + "/chunks/31_0_0");
    Assert.Equal(1, BitConverter.ToUInt16(chunk, 2 * 4));
  }
}

public class EntityTests
{
  [Fact]
  public void CreateAndDeleteAreToldToAll()
  {
    using var alice = new Client("alice");
    using var bob = new Client("bob");
    // Packet 15 carries the type, a position and metadata; every client gets 19 with the new
    // entity id and the type.
    alice.Send(15, 7, 1f, 2f, 3f, new byte[] { 9 });
    var spawn = bob.Expect(19);
    ulong entityId = spawn.GetUInt64();
    Assert.Equal(7, spawn.GetInt32());

    alice.Send(16, entityId);
    Assert.Equal(entityId, bob.Expect(20).GetUInt64());
  }

  [Fact]
  public void StoredEntityIsSpawnedToAPlayerInRangeAndDespawnedWhenItLeaves()
  {
    using var alice = new Client("alice");
    using var carol = new Client("carol");
    alice.Send(15, 7, 1000f, 0f, 0f, new byte[0]);
    ulong entityId = alice.Expect(19).GetUInt64();
    // Packet 17 carries the entity id, a position, a rotation and a velocity, and is relayed to
    // the others.
    alice.Send(17, entityId, 5000f, 0f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 0f);
    carol.Expect(17);
    alice.Send(18, entityId, new byte[] { 4 });
    carol.Expect(18);

    // Packet 10 sets carol's position 10 units from the entity; after Sync, one Update runs the
    // range check and sends carol 19.
    alice.Send(10, "carol", 5010f, 0f, 0f);
    alice.Sync();
    Server.manager.Update();
    Assert.Equal("carol", carol.Expect(11).GetString());
    var spawn = carol.Expect(19);
    Assert.Equal(entityId, spawn.GetUInt64());
    spawn.GetInt32();
    Assert.Equal(5000f, spawn.GetSingle());
    // The spawn carries the position's other two floats and four rotation floats but no velocity.
    for (int i = 0; i < 6; i++) spawn.GetSingle();
    Assert.Equal(new byte[] { 4 }, spawn.GetByteArray());

    alice.Send(10, "carol", 0f, 0f, 0f);
    alice.Sync();
    Server.manager.Update();
    Assert.Equal(entityId, carol.Expect(20).GetUInt64());
  }

  [Fact]
  public void EntityPacketsAreRelayed()
  {
    using var alice = new Client("alice");
    using var bob = new Client("bob");
    alice.Send(12, "a");
    Assert.Equal("a", bob.Expect(12).GetString());
    alice.Send(14, "b");
    Assert.Equal("b", bob.Expect(14).GetString());

    using var udp = new UdpClient();
    udp.Client.ReceiveTimeout = 5000;
    // The datagram is packet id 21 followed by its payload, and the server echoes it to every
    // address it has heard from, this sender included.
    udp.Send(new byte[] { 21, 0, 0, 0, 6 }, 5, "127.0.0.1", Server.values.UdpPort);
    var from = new System.Net.IPEndPoint(0, 0);
    Assert.Equal(new byte[] { 21, 0, 0, 0, 6 }, udp.Receive(ref from));
  }
}
