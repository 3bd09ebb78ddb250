namespace Qublock.Data.Storage.Structures
{
  /// <summary>
  /// a block id at a world position, as the block update index keeps it
  /// </summary>
  public struct GridCell
  {
    public int x, y, z;
    public ushort id;

    public GridCell(int x, int y, int z, ushort id)
    {
      this.x = x; this.y = y; this.z = z; this.id = id;
    }
  }

  public struct GridPos
  {
    public int x, y, z;

    public GridPos(int x, int y, int z)
    {
      this.x = x; this.y = y; this.z = z;
    }
  }

  /// <summary>
  /// chunk coordinates: world position floor-divided by 16
  /// </summary>
  public struct ChunkLoc
  {
    public int X, Y, Z;

    public ChunkLoc(int X, int Y, int Z)
    {
      this.X = X; this.Y = Y; this.Z = Z;
    }
  }
}
