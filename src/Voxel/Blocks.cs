/*
 * Keeps per-block lookup tables indexed by the int value of Block: texture names per face, a
 * hardness and a tool tier, all filled once by the static constructor through Def. Helper methods
 * sort blocks into solid, torch and ore, and Drop maps a mined block to what it yields, with Air
 * meaning nothing.
 */
namespace MineCompany.Voxel;
public static class Blocks
{
    /// <summary>
    /// Size of every table; each Block value cast to int must be below it, or the constructor's
    /// writes and later reads throw IndexOutOfRangeException.
    /// </summary>
    public const int Count = 36;
    /// <summary>
    /// Texture names per block in the order top, side, bottom, with the chest adding a fourth front
    /// entry; null for Air and WitherSkull, which get no face array.
    /// </summary>
    public static readonly string[][] Faces;
    public static readonly int[] Hardness, Tier;
    static Blocks()
    {
        Faces = new string[Count][]; Hardness = new int[Count]; Tier = new int[Count];
        Def(Block.Air, 0, 0, null, null, null); Def(Block.Grass, 2, 0, "grass_block_top", "grass_block_side", "dirt");
        Def(Block.Dirt, 2, 0, "dirt", null, null); Def(Block.Stone, 4, 1, "stone", null, null);
        Def(Block.Cobblestone, 4, 1, "cobblestone", null, null); Def(Block.CoalOre, 5, 1, "coal_ore", null, null);
        Def(Block.IronOre, 6, 2, "iron_ore", null, null); Def(Block.GoldOre, 6, 3, "gold_ore", null, null);
        // Bedrock pairs hardness 0 with tier 99, far above the highest tier of 3 that any other
        // block gets.
        Def(Block.DiamondOre, 7, 3, "diamond_ore", null, null); Def(Block.Bedrock, 0, 99, "bedrock", null, null);
        Def(Block.Sand, 2, 0, "sand", null, null); Def(Block.Sandstone, 4, 1, "sandstone_top", "sandstone", "sandstone_bottom");
        Def(Block.RedSand, 2, 0, "red_sand", null, null); Def(Block.Terracotta, 4, 1, "terracotta", null, null);
        Def(Block.SnowyGrass, 2, 0, "snow", "grass_block_snow", "dirt"); Def(Block.Gravel, 2, 0, "gravel", null, null);
        Def(Block.CoarseDirt, 2, 0, "coarse_dirt", null, null); Def(Block.Planks, 3, 0, "oak_planks", null, null);
        Def(Block.Log, 3, 0, "oak_log_top", "oak_log", "oak_log_top"); Def(Block.Deepslate, 6, 1, "deepslate_top", "deepslate", "deepslate_top");
        Def(Block.Snow, 2, 0, "snow", null, null); Def(Block.Leaves, 1, 0, "oak_leaves", null, null);
        // Def sets hardness, tier and the usual three faces, then the face array is replaced by a
        // four-entry one whose last name is the front texture.
        Def(Block.Chest, 2, 0, "chest_top", "chest_side", "chest_top"); Faces[(int)Block.Chest] = new[] { "chest_top", "chest_side", "chest_top", "chest_front" };
        // Covers every enum value from Torch through TorchNZ inclusive, so all torch orientations
        // share one texture and stats; this needs those values to be contiguous in Block.
        for (Block b = Block.Torch; b <= Block.TorchNZ; b++) Def(b, 1, 0, "torch", null, null);
        Def(Block.Netherrack, 2, 0, "netherrack", null, null); Def(Block.NetherBricks, 5, 1, "nether_bricks", null, null);
        Def(Block.NetherQuartzOre, 5, 1, "nether_quartz_ore", null, null); Def(Block.NetherGoldOre, 5, 1, "nether_gold_ore", null, null);
        Def(Block.Glowstone, 1, 0, "glowstone", null, null); Def(Block.SoulSand, 2, 0, "soul_sand", null, null);
        Def(Block.MagmaBlock, 4, 1, "magma", null, null); Def(Block.WitherSkull, 1, 0, null, null, null);
        Hardness[(int)Block.WitherSkull] = 1;
    }
    private static void Def(Block b, int hardness, int tier, string top, string side = null, string bottom = null)
    {
        // A missing side or bottom falls back to top: Dirt gives {dirt, dirt, dirt}, Grass gives
        // {grass_block_top, grass_block_side, dirt}, and a null top leaves no face array.
        Faces[(int)b] = top is null ? null : new[] { top, side ?? top, bottom ?? top };
        Hardness[(int)b] = hardness; Tier[(int)b] = tier;
    }
    /// <summary>
    /// Air, every torch orientation and the wither skull are not solid; every other block is.
    /// </summary>
    public static bool Solid(Block b) => b != Block.Air && !IsTorch(b) && b != Block.WitherSkull;
    public static bool IsTorch(Block b) => b >= Block.Torch && b <= Block.TorchNZ;
    /// <summary>
    /// Plain Torch and every unlisted block fall through to the default and drop themselves, so
    /// Sand yields Sand and Log yields Log.
    /// </summary>
    public static Block Drop(Block b) => b switch   // what mining yields
    {
        Block.Grass or Block.SnowyGrass or Block.CoarseDirt => Block.Dirt,
        Block.Stone or Block.Deepslate => Block.Cobblestone,
        Block.Leaves or Block.Chest or Block.WitherSkull => Block.Air,   // leaves, chests and the skull drop nothing
        Block.TorchPX or Block.TorchNX or Block.TorchPZ or Block.TorchNZ => Block.Torch,
        _ => b
    };
    /// <summary>
    /// Glowstone counts as ore here, along with the four overworld ores and the two nether ores.
    /// </summary>
    public static bool IsOre(Block b) => b is Block.CoalOre or Block.IronOre or Block.GoldOre or Block.DiamondOre
                                          or Block.NetherQuartzOre or Block.NetherGoldOre or Block.Glowstone;
}
