using MessagePack;

namespace Qublock
{
  /// <summary>
  /// MessagePack's typeless serializer: what goes in comes back as the same type
  /// </summary>
  public static class Serialization
  {
    public static byte[] Serialize(object value)
    {
      return MessagePackSerializer.Typeless.Serialize(value);
    }

    public static object Deserialize(byte[] bytes)
    {
      return MessagePackSerializer.Typeless.Deserialize(bytes);
    }
  }
}
