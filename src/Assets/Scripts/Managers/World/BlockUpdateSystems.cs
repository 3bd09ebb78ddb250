/*
 * Keeps named FIFO queues of grid cells that need periodic block updates, and four rule sets that
 * use them: GrassCycle converts between ids 1 and 2, LavaCycle and WaterCycle spread ids 29 and 3,
 * and LeafDecayCycle clears ids 16–18 that no longer connect to ids 11, 12 or 14. Each Scan checks
 * the cells around a change and appends the affected ones to its own queue. Each Run later pops
 * those cells, rechecks the world through BlockUpdateFunctions, may change blocks, and re-queues
 * the cells that still need watching. All queue access shares one mutex, and the queues can be
 * written to and read back from .bui files in the world's meta folder.
 */
using BlitzBit;
using Drifture;
using Bratevan;
using MessagePack;
using Qublock;
using Qublock.Data;
using Qublock.Data.Blocks;
using Qublock.Data.Managers;
using Qublock.Data.Serialization.Compression;
using Qublock.Data.Storage.Structures;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using UnityEngine;

public static class BlockUpdateIndex
{
  private static Mutex mutex = new Mutex();
  private static Dictionary<string, List<GridCell>> index = new Dictionary<string, List<GridCell>>();
  /// <summary>
  /// Set by every PopIndex and AppIndex and cleared only by SerializeAll and DeserializeAll, so
  /// ChangesToSave reports whether the queues were touched since they were last written or read.
  /// </summary>
  private static bool changes = false;
  /// <summary>
  /// Computed once, when the class is first used, so a later change to WorldPath does not move the
  /// .bui files.
  /// </summary>
  private static string path = Config.Runtime.Values.WorldPath + "/meta/";

  public static bool ChangesToSave()
  {
    mutex.WaitOne();
    try
    {
      return changes;
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static bool IndexEmpty(string key)
  {
    mutex.WaitOne();
    try
    {
      if (!index.ContainsKey(key))
      {
        return true;
      }

      return index[key].Count == 0;
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static int IndexCount(string key)
  {
    mutex.WaitOne();
    try
    {
      if (!index.ContainsKey(key))
      {
        return 0;
      }

      return index[key].Count;
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// Takes the oldest cell from the front of the list. The key must exist and its list must be
  /// non-empty, or an indexer throws; the Run methods only pop while IndexCount is above their loop
  /// counter.
  /// </summary>
  public static GridCell PopIndex(string key)
  {
    mutex.WaitOne();
    try
    {
      changes = true;
      var node = index[key][0];
      index[key].RemoveAt(0);
      return node;
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// Creates the list on the first use of a key. Cells are not checked for duplicates, so the same
  /// cell can sit in a queue more than once.
  /// </summary>
  public static void AppIndex(string key, GridCell cell)
  {
    mutex.WaitOne();
    try
    {
      if (!index.ContainsKey(key))
      {
        index.Add(key, new List<GridCell>());
      }

      index[key].Add(cell);
      changes = true;
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// Writes every queue, including emptied ones, to &lt;key&gt;.bui, so an emptied queue overwrites
  /// its old file. The meta folder must already exist.
  /// </summary>
  public static void SerializeAll(bool log)
  {
    mutex.WaitOne();
    try
    {
      if (log)
      {
        Logging.Log("Saved " + index.Count + " indexes..");
        foreach (var kvp in index)
        {
          Logging.Log(kvp.Key + ", nodes: " + kvp.Value.Count);
        }
      }

      foreach (var kvp in index)
      {
        File.WriteAllBytes(
          path + kvp.Key + ".bui",
          Serialization.Serialize(kvp.Value)
        );
      }

      changes = false;
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// The key is the file name up to its first dot, e.g. .../meta/lava-flow.bui gives lava-flow.
  /// Dictionary.Add throws if that key is already in the index, so this has to run before anything
  /// appends to a key that also has a file.
  /// </summary>
  public static void DeserializeAll()
  {
    mutex.WaitOne();
    try
    {
      foreach (var file in Directory.GetFiles(path, "*.bui"))
      {
        var key = file.Replace('\\', '/');
        key = file.Split('/')[file.Split('/').Length - 1].Split('.')[0];

        index.Add(
          key,
          (List<GridCell>)Serialization.Deserialize(File.ReadAllBytes(file))
        );
      }

      changes = false;
    }
    finally { mutex.ReleaseMutex(); }
  }
}

public static class GrassCycle
{
  private static System.Random random = new System.Random();

  /// <summary>
  /// For the block id placed at (x, y, z), the cell below is queued for dirt-to-grass when it is id
  /// 1 and the new block is not solid. It is queued for grass-to-dirt when it is id 2 and the new
  /// block is solid. The placed cell itself is queued the same way, judged by the block above it.
  /// </summary>
  public static void Scan(int x, int y, int z, ushort placingId)
  {
    {
      var def = Argosy.Get(placingId);
      if (!def.Solid && BlockUpdateFunctions.Get(x, y - 1, z) == 1)
      {
        BlockUpdateIndex.AppIndex("dirt-to-grass",
          new GridCell(x, y - 1, z, 1));
      }
      else if (def.Solid && BlockUpdateFunctions.Get(x, y - 1, z) == 2)
      {
        BlockUpdateIndex.AppIndex("grass-to-dirt",
          new GridCell(x, y - 1, z, 2));
      }
    }

    if (placingId == 1 && !Argosy.Get(
      BlockUpdateFunctions.Get(x, y + 1, z)
    ).Solid)
    {
      BlockUpdateIndex.AppIndex("dirt-to-grass",
        new GridCell(x, y, z, 1));
    }
    if (placingId == 2 && Argosy.Get(
      BlockUpdateFunctions.Get(x, y + 1, z)
    ).Solid)
    {
      BlockUpdateIndex.AppIndex("grass-to-dirt",
        new GridCell(x, y, z, 2));
    }
  }

  public static void Run()
  {
    // IndexCount is reread on each pass, so the loop covers the whole queue only while popped
    // cells are re-appended; every dropped cell shortens it. Example: with four queued cells that
    // are all dropped, pops happen at i=0 (count then 3) and i=1 (count 2), then 2 < 2 stops the
    // loop and two cells wait for the next call.
    for (int i = 0; i < BlockUpdateIndex.IndexCount("dirt-to-grass"); i++)
    {
      GridCell node = BlockUpdateIndex.PopIndex("dirt-to-grass");

      // A covered cell is popped and not re-queued, so it leaves this queue until a Scan adds it
      // again.
      if (!Argosy.Get(
        BlockUpdateFunctions.Get(node.x, node.y + 1, node.z)
      ).Solid)
      {
        for (int x = -1; x <= 1; x++)
        {
          for (int y = -1; y <= 1; y++)
          {
            for (int z = -1; z <= 1; z++)
            {
              // Skipping x == 0 && z == 0 leaves out the cell's own column (the cell and the cells
              // directly above and below it), so only the 24 cells around it are tested.
              if (x == 0 && z == 0)
              {
                continue;
              }

              if (BlockUpdateFunctions.Get(node.x, node.y, node.z) != 1)
              {
                break;
              }

              if (BlockUpdateFunctions.Get(node.x + x, node.y + y, node.z + z)
                == 2)
              {
                // Each id 2 neighbour gives a 1 in 2048 chance, because Next's upper bound is
                // exclusive.
                if (random.Next(0, 2048) == 0)
                {
                  BlockUpdateFunctions.Set(
                    node.x, node.y, node.z, 2
                  );
                }
              }
            }
          }
        }

        if (BlockUpdateFunctions.Get(node.x, node.y, node.z) == 1)
        {
          BlockUpdateIndex.AppIndex("dirt-to-grass", node);
        }
      }
    }

    for (int i = 0; i < BlockUpdateIndex.IndexCount("grass-to-dirt"); i++)
    {
      GridCell node = BlockUpdateIndex.PopIndex("grass-to-dirt");

      // A cell that is no longer id 2 is dropped. One that is still id 2 is re-queued whether or
      // not it is covered.
      if (BlockUpdateFunctions.Get(node.x, node.y, node.z) == 2)
      {
        if (Argosy.Get(
          BlockUpdateFunctions.Get(node.x, node.y + 1, node.z)
        ).Solid)
        {
          if (random.Next(0, 2048) == 0)
          {
            BlockUpdateFunctions.Set(
              node.x, node.y, node.z, 1
            );
          }
        }

        if (BlockUpdateFunctions.Get(node.x, node.y, node.z) == 2)
        {
          BlockUpdateIndex.AppIndex("grass-to-dirt", node);
        }
      }
    }
  }
}

public static class LavaCycle
{
  private static int tickCount;

  public static void Scan(int x, int y, int z, ushort placingId)
  {
    AppendCheck(x, y, z);
    AppendCheck(x + 1, y, z);
    AppendCheck(x - 1, y, z);
    AppendCheck(x, y + 1, z);
    AppendCheck(x, y - 1, z);
    AppendCheck(x, y, z + 1);
    AppendCheck(x, y, z - 1);
  }

  public static void Run()
  {
    // The post-increment compares the old value, which climbs from 0 to 17. The body runs on the
    // call that sees 17 and then resets the counter, so work happens once every 18 calls.
    if (tickCount++ > 16)
    {
      tickCount = 0;
    }
    else
    {
      return;
    }

    // Flow appends while this loop runs, and the count is reread, so cells that become 29 during
    // the pass are spread in the same pass. Example: one queued cell that flows into two
    // neighbours leaves count 2 after its pop, and i=1 < 2 picks up a new cell. Popped cells are
    // never re-queued, and spread goes down and sideways but never up.
    for (int i = 0; i < BlockUpdateIndex.IndexCount("lava-flow"); i++)
    {
      GridCell node = BlockUpdateIndex.PopIndex("lava-flow");

      if (BlockUpdateFunctions.Get(node.x, node.y, node.z) == 29)
      {
        Flow(node.x, node.y, node.z, node.x, node.y - 1, node.z);
        Flow(node.x, node.y, node.z, node.x + 1, node.y, node.z);
        Flow(node.x, node.y, node.z, node.x - 1, node.y, node.z);
        Flow(node.x, node.y, node.z, node.x, node.y, node.z + 1);
        Flow(node.x, node.y, node.z, node.x, node.y, node.z - 1);
      }
    }
  }

  /// <summary>
  /// check if id is LAVA and append for flow cycle
  /// </summary>
  private static void AppendCheck(int x, int y, int z)
  {
    if (BlockUpdateFunctions.Get(x, y, z) == 29)
    {
      BlockUpdateIndex.AppIndex("lava-flow",
        new GridCell(x, y, z, 29));
    }
  }

  private static void Flow(int ox, int oy, int oz, int x, int y, int z)
  {
    if (!Argosy.Get(
      BlockUpdateFunctions.Get(x, y, z)
    ).Erodable)
    {
      return;
    }

    BlockUpdateFunctions.Set(x, y, z, 29);
    BlockUpdateIndex.AppIndex("lava-flow",
      new GridCell(x, y, z, 29));
  }
}

public static class LeafDecayCycle
{
  private static int tickCount = 0;
  private static System.Random rng = new System.Random();

  public static void Scan(int x, int y, int z, ushort placingId)
  {
    AppendCheck(x, y, z);
    AppendCheck(x + 1, y, z);
    AppendCheck(x - 1, y, z);
    AppendCheck(x, y + 1, z);
    AppendCheck(x, y - 1, z);
    AppendCheck(x, y, z + 1);
    AppendCheck(x, y, z - 1);
  }

  public static void Run()
  {
    if (tickCount++ > 8)
    {
      tickCount = 0;
    }
    else
    {
      return;
    }

    for (int i = 0; i < BlockUpdateIndex.IndexCount("leaf-decay"); i++)
    {
      GridCell node = BlockUpdateIndex.PopIndex("leaf-decay");

      if (IsLeafBlock(BlockUpdateFunctions.Get(node.x, node.y, node.z)))
      {
        // Only 1 in 256 checks does the connectivity search. The other cells are re-queued
        // unchanged.
        if (rng.Next(0, 256) == 0)
        {
          // Cells are taken from the front of the list, so this is a breadth-first search from the
          // leaf through leaf and log ids for any log id.
          List<GridPos> stack = new List<GridPos>();
          stack.Add(new GridPos(node.x, node.y, node.z));
          bool anchored = false;

          // At most 512 cells are taken. Nothing marks a cell as visited, so a cell can be added
          // more than once, and a leaf whose log lies beyond this budget counts as unanchored.
          for (int s = 0; s < 512; s++)
          {
            if (stack.Count == 0)
            {
              break;
            }

            GridPos loc = stack[0];
            stack.RemoveAt(0);

            if (IsLogBlock(BlockUpdateFunctions.Get(loc.x, loc.y, loc.z)))
            {
              anchored = true;
              break;
            }

            if (IsVegitation(BlockUpdateFunctions.Get(loc.x + 1, loc.y, loc.z)))
            {
              stack.Add(new GridPos(loc.x + 1, loc.y, loc.z));
            }
            if (IsVegitation(BlockUpdateFunctions.Get(loc.x - 1, loc.y, loc.z)))
            {
              stack.Add(new GridPos(loc.x - 1, loc.y, loc.z));
            }
            if (IsVegitation(BlockUpdateFunctions.Get(loc.x, loc.y + 1, loc.z)))
            {
              stack.Add(new GridPos(loc.x, loc.y + 1, loc.z));
            }
            if (IsVegitation(BlockUpdateFunctions.Get(loc.x, loc.y - 1, loc.z)))
            {
              stack.Add(new GridPos(loc.x, loc.y - 1, loc.z));
            }
            if (IsVegitation(BlockUpdateFunctions.Get(loc.x, loc.y, loc.z + 1)))
            {
              stack.Add(new GridPos(loc.x, loc.y, loc.z + 1));
            }
            if (IsVegitation(BlockUpdateFunctions.Get(loc.x, loc.y, loc.z - 1)))
            {
              stack.Add(new GridPos(loc.x, loc.y, loc.z - 1));
            }
          }

          // The cleared leaf's neighbours are checked, so the decay can move through detached
          // leaves one cell at a time.
          if (!anchored)
          {
            BlockUpdateFunctions.Set(node.x, node.y, node.z, 0);
            AppendCheck(node.x, node.y + 1, node.z);
            AppendCheck(node.x, node.y - 1, node.z);
            AppendCheck(node.x + 1, node.y, node.z);
            AppendCheck(node.x - 1, node.y, node.z);
            AppendCheck(node.x, node.y, node.z + 1);
            AppendCheck(node.x, node.y, node.z - 1);
          }
          else
          {
            BlockUpdateIndex.AppIndex("leaf-decay",
              new GridCell(node.x, node.y, node.z, node.id));
          }
        }
        else
        {
          BlockUpdateIndex.AppIndex("leaf-decay",
            new GridCell(node.x, node.y, node.z, node.id));
        }
      }
    }
  }

  /// <summary>
  /// check if id is a LEAF block and append for decay cycle
  /// </summary>
  private static void AppendCheck(int x, int y, int z)
  {
    var id = BlockUpdateFunctions.Get(x, y, z);
    if (IsLeafBlock(id))
    {
      BlockUpdateIndex.AppIndex("leaf-decay",
        new GridCell(x, y, z, id));
    }
  }

  private static bool IsLeafBlock(ushort id)
  {
    return (id == 17 || id == 16 || id == 18);
  }

  private static bool IsLogBlock(ushort id)
  {
    return (id == 11 || id == 12 || id == 14);
  }

  private static bool IsVegitation(ushort id)
  {
    return IsLeafBlock(id) || IsLogBlock(id);
  }
}

public static class WaterCycle
{
  private static int tickCount;

  public static void Scan(int x, int y, int z, ushort placingId)
  {
    AppendCheck(x, y, z);
    AppendCheck(x + 1, y, z);
    AppendCheck(x - 1, y, z);
    AppendCheck(x, y + 1, z);
    AppendCheck(x, y - 1, z);
    AppendCheck(x, y, z + 1);
    AppendCheck(x, y, z - 1);
  }

  public static void Run()
  {
    // As in LeafDecayCycle, the body runs once every 10 calls.
    if (tickCount++ > 8)
    {
      tickCount = 0;
    }
    else
    {
      return;
    }

    for (int i = 0; i < BlockUpdateIndex.IndexCount("water-flow"); i++)
    {
      GridCell node = BlockUpdateIndex.PopIndex("water-flow");

      if (BlockUpdateFunctions.Get(node.x, node.y, node.z) == 3)
      {
        Flow(node.x, node.y, node.z, node.x, node.y - 1, node.z);
        Flow(node.x, node.y, node.z, node.x + 1, node.y, node.z);
        Flow(node.x, node.y, node.z, node.x - 1, node.y, node.z);
        Flow(node.x, node.y, node.z, node.x, node.y, node.z + 1);
        Flow(node.x, node.y, node.z, node.x, node.y, node.z - 1);
      }
    }
  }

  /// <summary>
  /// check if id is WATER and append for flow cycle
  /// </summary>
  private static void AppendCheck(int x, int y, int z)
  {
    if (BlockUpdateFunctions.Get(x, y, z) == 3)
    {
      BlockUpdateIndex.AppIndex("water-flow",
        new GridCell(x, y, z, 3));
    }
  }

  private static void Flow(int ox, int oy, int oz, int x, int y, int z)
  {
    if (!Argosy.Get(
      BlockUpdateFunctions.Get(x, y, z)
    ).Erodable)
    {
      return;
    }

    // Water is never placed below y = -32, so downward spread stops at that height. The Erodable
    // check runs first.
    if (y < -32)
    {
      return;
    }

    BlockUpdateFunctions.Set(x, y, z, 3);
    BlockUpdateIndex.AppIndex("water-flow",
      new GridCell(x, y, z, 3));
  }
}
