using Qublock.Data.Blocks;

namespace Qublock.Data.Blocks
{
  public class BlockDefinition
  {
    public bool Solid;
    public bool Erodable;
  }
}

namespace Qublock.Data
{
  /// <summary>
  /// block definitions by id: 0 air, 3 water and 29 lava are not solid; air alone is erodable
  /// </summary>
  public static class Argosy
  {
    private static BlockDefinition air = new BlockDefinition { Erodable = true };
    private static BlockDefinition fluid = new BlockDefinition();
    private static BlockDefinition solid = new BlockDefinition { Solid = true };

    public static BlockDefinition Get(ushort id)
    {
      if (id == 0) return air;
      if (id == 3 || id == 29) return fluid;
      return solid;
    }
  }
}
