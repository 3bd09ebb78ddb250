using System;
using System.IO;
using System.Text.Json;

/// <summary>
/// the server's settings, read from settings.json beside the program
/// </summary>
public static class Config
{
  public class Settings
  {
    public string WorldPath;
    public int TcpPort, UdpPort, ChunkPort;
  }

  public static class Runtime
  {
    public static Settings Values = JsonSerializer.Deserialize<Settings>(
      File.ReadAllText(AppContext.BaseDirectory + "settings.json"),
      new JsonSerializerOptions { IncludeFields = true });
  }
}
