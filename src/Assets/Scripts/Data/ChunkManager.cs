using Qublock.Data.Storage.Structures;
using System;
using System.Collections.Generic;
using System.IO;

namespace Qublock.Data.Managers
{
  /// <summary>
  /// chunks of 16 x 16 x 16 block ids, value index x + 16 * (y + 16 * z); kept in memory,
  /// read from WorldPath/chunks the first time they are asked for (all air if never written)
  /// </summary>
  public static class ChunkManager
  {
    private static Dictionary<ChunkLoc, ushort[]> chunks = new Dictionary<ChunkLoc, ushort[]>();
    private static HashSet<ChunkLoc> changed = new HashSet<ChunkLoc>();

    public static ushort[] GetChunkValues(ChunkLoc loc)
    {
      lock (chunks)
      {
        if (!chunks.ContainsKey(loc))
        {
          var values = new ushort[4096];
          if (File.Exists(FileName(loc)))
          {
            Buffer.BlockCopy(File.ReadAllBytes(FileName(loc)), 0, values, 0, 8192);
          }
          chunks.Add(loc, values);
        }

        return chunks[loc];
      }
    }

    public static void SetValue(ChunkLoc loc, int index, ushort id)
    {
      lock (chunks)
      {
        GetChunkValues(loc)[index] = id;
        changed.Add(loc);
      }
    }

    public static void SaveChanged()
    {
      lock (chunks)
      {
        foreach (var loc in changed)
        {
          var bytes = new byte[8192];
          Buffer.BlockCopy(chunks[loc], 0, bytes, 0, 8192);
          File.WriteAllBytes(FileName(loc), bytes);
        }
        changed.Clear();
      }
    }

    private static string FileName(ChunkLoc loc)
    {
      return Config.Runtime.Values.WorldPath + "/chunks/" + loc.X + "_" + loc.Y + "_" + loc.Z;
    }
  }
}
