using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Voxel
{
    /// <summary>Block tiles, packed into one texture sheet.</summary>
    public static class Atlas
    {
        public const int Tile = 16;
        public const int Cols = 8;

        static readonly Dictionary<string, int> slots = new Dictionary<string, int>();
        static Texture2D tex;
        public static Texture2D Texture { get { Build(); return tex; } }

        // Biome tints for grass and leaves.
        public static Color32 GrassTint = new Color32(145, 189, 89, 255);
        public static Color32 FoliageTint = new Color32(119, 171, 47, 255);

        static void Build()
        {
            // The sheet is built once; later calls reuse it and the slot table.
            if (tex != null) return;
            var names = new List<string>();
            foreach (var faces in Blocks.Faces)
                if (faces != null) foreach (var n in faces) if (!names.Contains(n)) names.Add(n);
            // Extra tiles for the crafting table and furnace props.
            foreach (var n in new[] { "crafting_table_top", "crafting_table_front", "crafting_table_side",
                "oak_planks", "furnace_front", "furnace_side", "furnace_top", "furnace_front_on" })
                if (!names.Contains(n)) names.Add(n);
            // Round up so a partial last row still gets space; 20 names give (20 + 7) / 8 = 3
            // rows.
            int rows = (names.Count + Cols - 1) / Cols;
            // Point filtering and clamped edges.
            tex = new Texture2D(Cols * Tile, rows * Tile, TextureFormat.RGBA32, true)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "MineCompanyAtlas" };
            for (int i = 0; i < names.Count; i++)
            {
                Color32[] px = names[i].StartsWith("chest_") ? ChestTile(names[i])
                                                             : Resize(McAssets.Texture(names[i], false));
                if (names[i] == "grass_block_top") Tint(px, GrassTint, null);
                if (names[i] == "oak_leaves")
                {
                    Tint(px, FoliageTint, null);
                    for (int k = 0; k < px.Length; k++)
                        if (px[k].a < 128) px[k] = new Color32(38, 62, 18, 255);
                }
                if (names[i] == "grass_block_side")
                {
                    // The grass sides: dirt with the green edge drawn over the top of it.
                    var over = !Plugin.ForceFallbackArt && McAssets.JarFile("assets/minecraft/textures/block/grass_block_side_overlay.png") != null
                        ? Resize(McAssets.Texture("grass_block_side_overlay", false)) : null;
                    // The tinted overlay is blended over the dirt pixels in px, which become the
                    // side tile; without an overlay the side stays untinted dirt.
                    if (over != null) Tint(over, GrassTint, px);
                }
                tex.SetPixels32((i % Cols) * Tile, (i / Cols) * Tile, Tile, Tile, px);
                // A name's slot is its index in the gathered list, which also fixes its cell in
                // the sheet.
                slots[names[i]] = i;
            }
            tex.Apply();
        }
        // A chest face: the closed double chest from the entity texture, scaled down.
        static Color32[] ChestTile(string name)
        {
            var raw = Plugin.ForceFallbackArt ? null
                : McAssets.JarFile("assets/minecraft/textures/entity/chest/normal.png");
            if (raw == null) return Resize(McAssets.Texture(name, false));
            var full = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(full, raw);
            // Scale from the 64px-wide base layout to the actual image width, so larger chest
            // textures sample the same regions.
            float s = full.width / 64f;
            Color32 At(float x, float y) =>
                full.GetPixel(Mathf.FloorToInt(x * s), full.height - 1 - Mathf.FloorToInt(y * s));
            var px = new Color32[Tile * Tile];
            for (int y = 0; y < Tile; y++)
                for (int x = 0; x < Tile; x++)
                {
                    float fx = x * 14f / 16f;  // the 14px double chest down to one cube
                    Color32 c;
                    if (name == "chest_top")
                        c = At(14 + fx, 13 - y * 14f / 16f);
                    else
                    {
                        float xr = name == "chest_front" ? 14 : 0;
                        // The upper 6 rows come from the lid, squeezed from 5 source rows; the
                        // lower 10 come from the base, one row each.
                        c = y < 6 ? At(xr + fx, 18 - y * 5f / 6f) : At(xr + fx, 42 - (y - 6));
                        if (name == "chest_front" && x >= 7 && x <= 8 && y >= 3 && y <= 6)
                            c = At(1 + (x - 7), 4 - (y - 3));  // latch and lock, redrawn small
                    }
                    // The tile is forced opaque whatever the source alpha is.
                    c.a = 255;
                    // Tile row 0 sits at the bottom of a Unity texture, so y is flipped here to
                    // keep the chest face upright.
                    px[(15 - y) * Tile + x] = c;
                }
            Object.Destroy(full);
            return px;
        }
        static Color32[] Resize(Texture2D t)
        {
            if (t.width == Tile && t.height == Tile) return t.GetPixels32();
            var px = new Color32[Tile * Tile];
            for (int y = 0; y < Tile; y++)
                for (int x = 0; x < Tile; x++)
                    px[y * Tile + x] = t.GetPixel(x * t.width / Tile, y * t.height / Tile);
            return px;
        }
        // Multiply the biome colour in. Without an underlay the tile is tinted in place; with one,
        // the tinted pixels are blended over it by their alpha.
        static void Tint(Color32[] px, Color32 tint, Color32[] under)
        {
            for (int i = 0; i < px.Length; i++)
            {
                var c = px[i];
                // A channel product over 255 never goes above 255, so the byte cast cannot wrap;
                // 200 times 189 over 255 gives 148.
                var t = new Color32((byte)(c.r * tint.r / 255), (byte)(c.g * tint.g / 255), (byte)(c.b * tint.b / 255), c.a);
                if (under == null) { px[i] = t; continue; }
                // Fully transparent overlay pixels leave the underlay untouched.
                if (c.a > 0) under[i] = Color32.Lerp(under[i], new Color32(t.r, t.g, t.b, 255), c.a / 255f);
            }
        }
        /// <summary>UV rect of a tile in the atlas.</summary>
        public static Vector4 Uv(string name)
        {
            Build();
            // An unknown name falls back to slot 0, the first face tile gathered, instead of
            // throwing.
            int i = slots.ContainsKey(name) ? slots[name] : 0;
            // Each tile is 1/Cols of the width and Tile/height of the height; with 20 names, rows
            // is 3 and h is 16/48.
            float w = 1f / Cols, h = (float)Tile / tex.height;
            float p = 0.0005f;  // a small inset, so an edge never samples the next tile
            float u = (i % Cols) * w, v = (i / Cols) * h;
            return new Vector4(u + p, v + p, u + w - p, v + h - p);
        }
        static Material material;
        /// <summary>A copy of the given material (or an HDRP Lit one) with the atlas as its albedo
        /// and every other map removed.</summary>
        public static Material Material(Material like)
        {
            // Only the first call uses its argument; later calls return the same material until
            // Reset.
            if (material != null) return material;
            material = like != null ? new Material(like) : new Material(Shader.Find("HDRP/Lit"));
            material.name = "MineCompanyBlocks";
            // Every map and keyword goes, so nothing is drawn over the atlas.
            foreach (var keyword in new[] { "_NORMALMAP", "_NORMALMAP_TANGENT_SPACE", "_MASKMAP",
                "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP", "_HEIGHTMAP" })
                material.DisableKeyword(keyword);
            foreach (var map in new[] { "_NormalMap", "_MaskMap", "_DetailMap", "_HeightMap", "_EmissiveColorMap" })
                if (material.HasProperty(map)) material.SetTexture(map, null);
            material.SetTexture("_BaseColorMap", Texture);
            material.SetTexture("_MainTex", Texture);
            material.SetColor("_BaseColor", Color.white);
            material.SetTextureScale("_BaseColorMap", Vector2.one);
            material.SetTextureOffset("_BaseColorMap", Vector2.zero);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0);
            // No emission.
            if (material.HasProperty("_EmissiveColor")) material.SetColor("_EmissiveColor", Color.black);
            return material;
        }
        /// <summary>
        /// Only the material is dropped; the atlas texture and its slots are kept.
        /// </summary>
        public static void Reset() { material = null; }  // the next call builds the material again
    }
}
