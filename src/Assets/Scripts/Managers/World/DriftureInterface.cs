/*
 * Wires network packets to Submanager and EntityManager, and gives EntityManager the callbacks it
 * uses to tell clients about spawns and despawns. Incoming packets either change server-side
 * entity state, are relayed as received, or both. Spawns go out as packet 19 and despawns as
 * packet 20, either to all clients or to one named player. Simulate is the per-tick step that
 * sends Submanager's queued messages as packet 11 and then runs its checks.
 */
using Drifture;
using MessagePack;
using BlitzBit;
using Bratevan;
using Qublock.Data.Storage.Structures;
using UnityEngine;

public static class DriftureInterface
{
  public static void ConfigureSubmanager()
  {
    Network.tcpServer.AddPacket(10, (senderId, rawBytes) =>
    {
      Submanager.UpdatePlayerPos(rawBytes);
    });
    
    Submanager.SetRange(64);
  }

  public static void ConfigureEntityManager()
  {
    // Packets 12 and 14 are not read here, only passed on unchanged.
    Network.tcpServer.AddPacket(12, (senderId, bytes) =>
    {
      Network.tcpServer.RelayAll(
        12,
        bytes
      );
    });
    Network.tcpServer.AddPacket(14, (senderId, bytes) =>
    {
      Network.tcpServer.RelayAll(
        14,
        bytes
      );
    });

    Network.tcpServer.AddPacket(15, (senderId, rawBytes) =>
    {
      // Fields are read in the sender's order: entity type, x, y, z, then the metadata bytes.
      var packet = new BlitPacket(rawBytes);
      int type = packet.GetInt32();
      var pos = new Vector3(packet.GetSingle(), packet.GetSingle(), packet.GetSingle());
      byte[] metaData = packet.GetByteArray();

      EntityManager.CreateEntity(type, pos, metaData);
    });
    Network.tcpServer.AddPacket(16, (senderId, rawBytes) =>
    {
      var packet = new BlitPacket(rawBytes);
      EntityManager.DeleteEntity(packet.GetUInt64());
    });
    Network.tcpServer.AddPacket(17, (senderId, bytes) =>
    {
      var rb = new BlitPacket(bytes);
      var entityId = rb.GetUInt64();
      
      var position = new Vector3(rb.GetSingle(), rb.GetSingle(), rb.GetSingle());
      var rotation = new Quaternion(rb.GetSingle(), rb.GetSingle(), rb.GetSingle(), rb.GetSingle());
      var velocity = new Quaternion(rb.GetSingle(), rb.GetSingle(), rb.GetSingle(), rb.GetSingle());
      
      EntityManager.UpdateTransform(entityId, position, rotation, velocity);

      // The received bytes are relayed after the server's copy is updated, so clients get the
      // transform exactly as it was sent.
      Network.tcpServer.RelayAll(
        17,
        bytes
      );
    });
    Network.udpServer.AddPacket(21, (bytes) =>
    {
      Network.udpServer.Relay(21, bytes);
    });
    Network.tcpServer.AddPacket(18, (senderId, bytes) =>
    {
      var rb = new BlitPacket(bytes);
      ulong entityId = rb.GetUInt64();
      byte[] metaData = rb.GetByteArray();

      EntityManager.UpdateMetaData(entityId, metaData);

      Network.tcpServer.RelayAll(
        18,
        bytes
      );
    });

    // Packet 19 layout is id, type, position x y z, rotation x y z w, then metadata. SpawnEntityTo
    // builds the same bytes, so clients read both in the same way.
    EntityManager.SpawnEntity = (entityId, type, pos, rot, metaData) =>
    {
      var packet = new BlitPacket();
      packet.Append(entityId);
      packet.Append(type);
      packet.Append(pos.x);
      packet.Append(pos.y);
      packet.Append(pos.z);
      packet.Append(rot.x);
      packet.Append(rot.y);
      packet.Append(rot.z);
      packet.Append(rot.w);
      packet.Append(metaData);

      Network.tcpServer.RelayAll(19, packet.ToArray());
    };
    EntityManager.SpawnEntityTo = (entityId, type, pos, rot, metaData, targetNameId) =>
    {
      var packet = new BlitPacket();
      packet.Append(entityId);
      packet.Append(type);
      packet.Append(pos.x);
      packet.Append(pos.y);
      packet.Append(pos.z);
      packet.Append(rot.x);
      packet.Append(rot.y);
      packet.Append(rot.z);
      packet.Append(rot.w);
      packet.Append(metaData);

      // The target is given by username and is turned into a connection id for RelayTo.
      Network.tcpServer.RelayTo(19,
        PlayerManager.GetIdFromUsername(targetNameId), packet.ToArray());
    };
    EntityManager.DespawnEntity = (entityId) =>
    {
      var packet = new BlitPacket();
      packet.Append(entityId);

      Network.tcpServer.RelayAll(20, packet.ToArray());
    };
    EntityManager.DespawnEntityTo = (entityId, targetNameId) =>
    {
      var packet = new BlitPacket();
      packet.Append(entityId);

      Network.tcpServer.RelayTo(20,
        PlayerManager.GetIdFromUsername(targetNameId), packet.ToArray());
    };
  }

  public static void Simulate()
  {
    // The queue is emptied before RunChecks, so anything RunChecks adds stays queued until the
    // next call.
    while (Submanager.SendCount() != 0)
    {
      var data = Submanager.PopSendQueue();
      Network.tcpServer.RelayAll(11, data);
    }

    Submanager.RunChecks();
  }
}
