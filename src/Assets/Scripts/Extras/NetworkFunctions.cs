using System;
using System.IO;

namespace Qublock.Extras
{
  public static class NetworkFunctions
  {
    /// <summary>
    /// int32 length, then that many bytes
    /// </summary>
    public static byte[] Recv(Stream stream)
    {
      var length = new byte[4];
      stream.ReadExactly(length);
      var bytes = new byte[BitConverter.ToInt32(length)];
      stream.ReadExactly(bytes);
      return bytes;
    }

    public static void SendOne(Stream stream, byte value)
    {
      stream.WriteByte(value);
    }
  }
}
