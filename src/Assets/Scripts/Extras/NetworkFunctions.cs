using System;
using System.IO;

namespace Qublock.Extras
{
  public static class NetworkFunctions
  {
    /// <summary>
    /// the longest message Recv takes; the chunk handshake is a 4-byte client id
    /// </summary>
    private const int maxLength = 1 << 20;

    /// <summary>
    /// int32 length, then that many bytes
    /// </summary>
    public static byte[] Recv(Stream stream)
    {
      var length = new byte[4];
      // ReadExactly throws EndOfStreamException if the stream ends before all four length bytes
      // arrive.
      stream.ReadExactly(length);
      int size = BitConverter.ToInt32(length);
      // The length is checked before allocating, so a corrupt length cannot allocate a huge array;
      // a zero length gives an empty array.
      if (size < 0 || size > maxLength)
      {
        throw new InvalidDataException("Message length " + size + " out of range");
      }
      var bytes = new byte[size];
      stream.ReadExactly(bytes);
      return bytes;
    }

    public static void SendOne(Stream stream, byte value)
    {
      stream.WriteByte(value);
    }
  }
}
