/*
 * Lists the item kinds, each pinned to a fixed integer value.
 */
namespace MineCompany.Items
{
    public enum Kind
    {
        Pickaxe = 0,
        Sword = 1,
        Material = 2,
        Pearl = 3,
        Totem = 4,
        Tnt = 5,
        Bow = 6,
        Shield = 7,
        Skull = 8,
    }
}
