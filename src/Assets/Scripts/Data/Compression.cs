/*
 * Run-length encodes ushort arrays and gzips byte arrays; the two are independent helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Qublock.Data.Serialization.Compression
{
  public static class RunLengthEncoding
  {
    /// <summary>
    /// pairs of (count, value)
    /// </summary>
    public static ushort[] Encode(ushort[] values)
    {
      var pairs = new List<ushort>();
      for (int i = 0; i < values.Length; i++)
      {
        if (pairs.Count > 0 && pairs[pairs.Count - 1] == values[i])
        {
          // Extends the current run: each count sits just before its value, so [5, 5, 7] becomes
          // [2, 5, 1, 7].
          pairs[pairs.Count - 2]++;
          continue;
        }

        pairs.Add(1);
        pairs.Add(values[i]);
      }

      return pairs.ToArray();
    }
  }

  public static class GZipCompression
  {
    public static byte[] Compress(byte[] data)
    {
      var output = new MemoryStream();
      using (var gzip = new GZipStream(output, CompressionMode.Compress))
      {
        gzip.Write(data, 0, data.Length);
      }

      // Read only after the using block, whose disposal flushes the gzip trailer into output.
      return output.ToArray();
    }
  }
}
