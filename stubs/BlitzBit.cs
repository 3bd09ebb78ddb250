// Stand-in for BlitzBit's BlitPacket, written from its callers here: a little-endian
// packet reader and writer; a string or byte[] is an int32 length, then the bytes (UTF-8 for text).
using System;
using System.Collections.Generic;
using System.Text;

namespace BlitzBit
{
  public class BlitPacket
  {
    private List<byte> bytes = new List<byte>();
    private int cursor;

    public BlitPacket()
    {
    }

    public BlitPacket(byte[] data)
    {
      bytes.AddRange(data);
    }

    public int GetInt32() { return BitConverter.ToInt32(Take(4)); }
    public float GetSingle() { return BitConverter.ToSingle(Take(4)); }
    public ulong GetUInt64() { return BitConverter.ToUInt64(Take(8)); }
    public byte[] GetByteArray() { return Take(GetInt32()); }
    public string GetString() { return Encoding.UTF8.GetString(GetByteArray()); }

    public void Append(int value) { bytes.AddRange(BitConverter.GetBytes(value)); }
    public void Append(float value) { bytes.AddRange(BitConverter.GetBytes(value)); }
    public void Append(ulong value) { bytes.AddRange(BitConverter.GetBytes(value)); }
    public void Append(string value) { Append(Encoding.UTF8.GetBytes(value)); }

    public void Append(byte[] value)
    {
      Append(value.Length);
      bytes.AddRange(value);
    }

    public byte[] ToArray() { return bytes.ToArray(); }

    private byte[] Take(int count)
    {
      var taken = bytes.GetRange(cursor, count).ToArray();
      cursor += count;
      return taken;
    }
  }
}
