/*
 * Static TCP and UDP server handles; chat and block updates send through tcpServer.
 */
using Bratevan;

public static class Network
{
  public static TcpServer tcpServer;
  public static UdpServer udpServer;
}
