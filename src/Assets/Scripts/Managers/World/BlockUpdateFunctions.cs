using BlitzBit;
using Qublock.Data.Managers;
using Qublock.Data.Storage.Structures;

/// <summary>
/// world block read and write; a write is told to every client (packet 6)
/// </summary>
public static class BlockUpdateFunctions
{
  public static ushort Get(int x, int y, int z)
  {
    return ChunkManager.GetChunkValues(new ChunkLoc(x >> 4, y >> 4, z >> 4))[Index(x, y, z)];
  }

  public static void Set(int x, int y, int z, ushort id)
  {
    ChunkManager.SetValue(new ChunkLoc(x >> 4, y >> 4, z >> 4), Index(x, y, z), id);

    var packet = new BlitPacket();
    packet.Append(x);
    packet.Append(y);
    packet.Append(z);
    packet.Append((int)id);
    Network.tcpServer.RelayAll(6, packet.ToArray());
  }

  private static int Index(int x, int y, int z)
  {
    return (x & 15) + 16 * ((y & 15) + 16 * (z & 15));
  }
}
