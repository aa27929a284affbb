/*
 * Lists block types with explicit numbers stored in a byte, so values fit in 0 to 255.
 */
namespace MineCompany.Voxel
{
    public enum Block : byte
    {
        /// <summary>
        /// Air is zero, the enum default, so a new or zero-filled Block array holds only Air.
        /// </summary>
        Air = 0,
        Grass = 1,
        Dirt = 2,
        Stone = 3,
        Cobblestone = 4,
        CoalOre = 5,
        IronOre = 6,
        GoldOre = 7,
        DiamondOre = 8,
        Bedrock = 9,
        Sand = 10,
        Sandstone = 11,
        RedSand = 12,
        Terracotta = 13,
        SnowyGrass = 14,
        Gravel = 15,
        CoarseDirt = 16,
        Planks = 17,
        Log = 18,
        Deepslate = 19,
        Snow = 20,
        Leaves = 21,
        Chest = 22,
        /// <summary>
        /// Torch and the four entries after it are separate values, 23 to 27.
        /// </summary>
        Torch = 23,
        TorchPX = 24,
        TorchNX = 25,
        TorchPZ = 26,
        TorchNZ = 27,
        Netherrack = 28,
        NetherBricks = 29,
        NetherQuartzOre = 30,
        NetherGoldOre = 31,
        Glowstone = 32,
        SoulSand = 33,
        MagmaBlock = 34,
        WitherSkull = 35,
    }
}
