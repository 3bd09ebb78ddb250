/*
 * Sends a chat message to one client as packet 33 over TCP.
 */
using BlitzBit;

public static class GameChat
{
  public static void MessageTo(int clientId, string message)
  {
    var packet = new BlitPacket();
    packet.Append(message);
    Network.tcpServer.RelayTo(33, clientId, packet.ToArray());
  }
}
