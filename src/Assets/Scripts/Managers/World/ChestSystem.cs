/*
 * Lets one player at a time hold a chest open and stores each chest's contents as a file under the
 * world's stow folder. Packet 24 asks to open the chest at x, y, z. If nobody holds that chest,
 * the sender takes the lock and gets packet 25 with the position and the stored bytes. Packet 26
 * sends edited bytes back, and they are saved only if the sender still holds that chest. ChestLock
 * keeps the locks and ChestSystem does the file access, each behind its own mutex.
 */
using BlitzBit;
using Bratevan;
using MessagePack;
using Qublock.Data.Managers;
using Qublock.Data.Serialization.Compression;
using Qublock.Data.Storage.Structures;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

public static class ChestLock
{
  public static Mutex mutex = new Mutex();
  /// <summary>
  /// Maps a user id to the one chest key that user holds; a chest counts as locked when any value
  /// equals its key.
  /// </summary>
  public static Dictionary<int, string> chestLocks = new Dictionary<int, string>();

  public static bool ChestIsLocked(string chestKey)
  {
    mutex.WaitOne();
    try
    {
      return chestLocks.ContainsValue(chestKey);
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static bool HoldsChest(int user, string chestKey)
  {
    mutex.WaitOne();
    try
    {
      return chestLocks.ContainsKey(user) && chestLocks[user] == chestKey;
    }
    finally { mutex.ReleaseMutex(); }
  }

  /// <summary>
  /// user only can have one chest lock!
  /// </summary>
  public static void LockChest(int user, string chestKey)
  {
    // Overwrites any key the user already holds, so opening a second chest frees the first. A
    // later save for the first chest is then refused by HoldsChest.
    mutex.WaitOne();
    try
    {
      if (!chestLocks.ContainsKey(user))
      {
        chestLocks.Add(user, "");
      }

      chestLocks[user] = chestKey;
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static void UnlockChest(int user)
  {
    mutex.WaitOne();
    try
    {
      if (chestLocks.ContainsKey(user))
      {
        chestLocks.Remove(user);
      }
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static void ClearChestLocks()
  {
    mutex.WaitOne();
    try
    {
      chestLocks.Clear();
    }
    finally { mutex.ReleaseMutex(); }
  }
}

public static class ChestSystem
{
  private static Mutex mutex = new Mutex();

  public static void Setup()
  {
    Network.tcpServer.AddPacket(24, (senderId, bytes) =>
    {
      var packet = new BlitPacket(bytes);
      int x = packet.GetInt32();
      int y = packet.GetInt32();
      int z = packet.GetInt32();

      // The key joins the coordinates with 'o', e.g. (3, -4, 10) gives 3o-4o10, and it is also the
      // chest's file name.
      string chestKey = x + "o" + y + "o" + z;

      //held from the check to the lock, so two players cannot open it at once
      ChestLock.mutex.WaitOne();
      // Mutex is re-entrant for the thread that owns it, so ChestIsLocked and LockChest can take
      // ChestLock.mutex again while this handler holds it.
      if (ChestLock.ChestIsLocked(chestKey))
      {
        ChestLock.mutex.ReleaseMutex();
        //fail silently because its gonna get this packet a lot
        return;
      }
      else
      {
        ChestLock.LockChest(senderId, chestKey);
        ChestLock.mutex.ReleaseMutex();

        var response = new BlitPacket();
        response.Append(x);
        response.Append(y);
        response.Append(z);
        response.Append(LoadChestData(chestKey));

        Network.tcpServer.RelayTo(25, senderId, response.ToArray());
      }
    });
    Network.tcpServer.AddPacket(26, (senderId, bytes) =>
    {
      var packet = new BlitPacket(bytes);
      int x = packet.GetInt32();
      int y = packet.GetInt32();
      int z = packet.GetInt32();

      string chestKey = x + "o" + y + "o" + z;

      if (!ChestLock.HoldsChest(senderId, chestKey))
      {
        //only the player who opened this chest may save it
        return;
      }

      ChestLock.UnlockChest(senderId);
      SaveChestData(chestKey, packet.GetByteArray());
    });
  }

  public static void SaveChestData(string key, byte[] value)
  {
    mutex.WaitOne();
    try
    {
      string filename = Config.Runtime.Values.WorldPath + "/stow/" + key;

      if (File.Exists(filename))
      {
        File.Delete(filename);
      }
      File.WriteAllBytes(filename, value);
    }
    finally { mutex.ReleaseMutex(); }
  }

  public static byte[] LoadChestData(string key)
  {
    mutex.WaitOne();
    try
    {
      string filename = Config.Runtime.Values.WorldPath + "/stow/" + key;

      // A chest with no file yet reads as a zero-length array, not null.
      if (!File.Exists(filename))
      {
        return new byte[0];
      }

      return File.ReadAllBytes(filename);
    }
    finally { mutex.ReleaseMutex(); }
  }
}
