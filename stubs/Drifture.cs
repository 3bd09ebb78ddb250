// Stand-in for Drifture, the entity system, written from its callers here: EntityManager keeps
// the entities and tells everyone of a spawn or despawn; Submanager keeps the players'
// positions and spawns each entity to a player within range, and despawns it when it leaves.
using BlitzBit;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drifture
{
  public static class EntityManager
  {
    public static Action<ulong, int, Vector3, Quaternion, byte[]> SpawnEntity;
    public static Action<ulong, int, Vector3, Quaternion, byte[], string> SpawnEntityTo;
    public static Action<ulong> DespawnEntity;
    public static Action<ulong, string> DespawnEntityTo;
    internal static Dictionary<ulong, Entity> entities = new Dictionary<ulong, Entity>();
    private static ulong nextId;

    public static ulong CreateEntity(int type, Vector3 pos, byte[] metaData)
    {
      var entity = new Entity { type = type, pos = pos, rot = new Quaternion(0, 0, 0, 1), metaData = metaData };
      ulong entityId;
      lock (entities) entities.Add(entityId = ++nextId, entity);
      SpawnEntity(entityId, type, pos, entity.rot, metaData);
      return entityId;
    }

    public static void DeleteEntity(ulong entityId)
    {
      bool removed;
      lock (entities) removed = entities.Remove(entityId);
      if (removed) DespawnEntity(entityId);
    }

    public static void UpdateTransform(ulong entityId, Vector3 pos, Quaternion rot, Quaternion velocity)
    {
      lock (entities)
      {
        if (!entities.ContainsKey(entityId)) return;
        entities[entityId].pos = pos;
        entities[entityId].rot = rot;
        entities[entityId].velocity = velocity;
      }
    }

    public static void UpdateMetaData(ulong entityId, byte[] metaData)
    {
      lock (entities)
      {
        if (entities.ContainsKey(entityId)) entities[entityId].metaData = metaData;
      }
    }
  }

  internal class Entity
  {
    public int type;
    public Vector3 pos;
    public Quaternion rot, velocity;
    public byte[] metaData;
  }

  public static class Submanager
  {
    private static float range;
    private static Dictionary<string, Vector3> players = new Dictionary<string, Vector3>();
    private static HashSet<(string, ulong)> spawned = new HashSet<(string, ulong)>();
    private static Queue<byte[]> sendQueue = new Queue<byte[]>();

    public static void SetRange(float value) { range = value; }

    public static void UpdatePlayerPos(byte[] bytes)
    {
      var packet = new BlitPacket(bytes);
      string username = packet.GetString();
      var pos = new Vector3(packet.GetSingle(), packet.GetSingle(), packet.GetSingle());
      lock (sendQueue)
      {
        players[username] = pos;
        sendQueue.Enqueue(bytes);
      }
    }

    public static int SendCount()
    {
      lock (sendQueue) return sendQueue.Count;
    }

    public static byte[] PopSendQueue()
    {
      lock (sendQueue) return sendQueue.Dequeue();
    }

    public static void RunChecks()
    {
      lock (sendQueue) lock (EntityManager.entities)
      {
        spawned.RemoveWhere((pair) => !EntityManager.entities.ContainsKey(pair.Item2));
        foreach (var player in players)
        {
          foreach (var entry in EntityManager.entities)
          {
            var e = entry.Value;
            float dx = e.pos.x - player.Value.x, dy = e.pos.y - player.Value.y, dz = e.pos.z - player.Value.z;
            bool near = dx * dx + dy * dy + dz * dz <= range * range;
            if (near && spawned.Add((player.Key, entry.Key)))
            {
              EntityManager.SpawnEntityTo(entry.Key, e.type, e.pos, e.rot, e.metaData, player.Key);
            }
            else if (!near && spawned.Remove((player.Key, entry.Key)))
            {
              EntityManager.DespawnEntityTo(entry.Key, player.Key);
            }
          }
        }
      }
    }
  }
}
