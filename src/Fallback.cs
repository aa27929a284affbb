/*
 * Builds small RGBA32 textures procedurally from a texture name, with no image data loaded. Paint
 * is the only public entry point. It matches a fixed set of entity paths to dedicated painters,
 * builds the shield canvas inline, and sends every other name to a 16×16 painter chosen by prefix
 * or exact name. Every painter fills a Color32 array and then uploads it with SetPixels32 and
 * Apply. Most painters share Noise and Shade, and their random generators use fixed seeds or the
 * name's hash code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineCompany
{
    // Procedural stand-in textures: simple 16×16 blocks/items and small entity canvases, so a surface
    // never shows the engine's pink/black "missing texture" pair when the real texture is unavailable.
    internal static class Fallback
    {
        /// <summary>
        /// Base colour per bare block name. The unknown-block branch of Paint reads it. So do the
        /// ore branch, which takes stone or netherrack as the ore's rock, and the grass side and
        /// item painters. Indexers are used directly for "stone", "netherrack", "dirt", "snow",
        /// "oak_planks" and "cobblestone", so those keys must stay.
        /// </summary>
        static readonly Dictionary<string, Color32> Base = new Dictionary<string, Color32> {
            {"grass_block_top", new Color32(0x96,0x96,0x96,255)}, {"dirt", new Color32(0x86,0x60,0x43,255)},
            {"coarse_dirt", new Color32(0x77,0x55,0x3b,255)}, {"stone", new Color32(0x7d,0x7d,0x7d,255)},
            {"cobblestone", new Color32(0x76,0x76,0x76,255)}, {"bedrock", new Color32(0x46,0x46,0x46,255)},
            {"sand", new Color32(0xdb,0xcf,0xa3,255)}, {"sandstone", new Color32(0xd8,0xcb,0x9b,255)},
            {"sandstone_top", new Color32(0xde,0xd2,0xa5,255)}, {"sandstone_bottom", new Color32(0xd2,0xc4,0x94,255)},
            {"red_sand", new Color32(0xbe,0x66,0x21,255)}, {"terracotta", new Color32(0x98,0x5e,0x43,255)},
            {"snow", new Color32(0xf0,0xfa,0xfa,255)}, {"gravel", new Color32(0x83,0x7f,0x7e,255)},
            {"oak_planks", new Color32(0xa2,0x82,0x4e,255)}, {"oak_log", new Color32(0x6d,0x55,0x32,255)},
            {"oak_log_top", new Color32(0x97,0x7a,0x48,255)}, {"oak_leaves", new Color32(0x96,0x96,0x96,255)},
            {"deepslate", new Color32(0x50,0x50,0x52,255)}, {"deepslate_top", new Color32(0x54,0x54,0x56,255)},
            {"netherrack", new Color32(0x6f,0x36,0x34,255)}, {"nether_bricks", new Color32(0x2c,0x15,0x1a,255)},
            {"red_nether_bricks", new Color32(0x45,0x07,0x09,255)}, {"soul_sand", new Color32(0x51,0x3e,0x32,255)},
            {"basalt_top", new Color32(0x57,0x56,0x5b,255)}, {"basalt_side", new Color32(0x49,0x48,0x4d,255)},
            {"blackstone", new Color32(0x2a,0x23,0x28,255)}, {"polished_blackstone_bricks", new Color32(0x30,0x2a,0x32,255)},
            {"gilded_blackstone", new Color32(0x46,0x32,0x22,255)}, {"crimson_planks", new Color32(0x65,0x30,0x46,255)},
            {"polished_blackstone", new Color32(0x35,0x30,0x38,255)}, {"crimson_stem", new Color32(0x5c,0x19,0x1d,255)},
            {"crimson_stem_top", new Color32(0x70,0x31,0x46,255)}, {"nether_wart_block", new Color32(0x73,0x03,0x02,255)},
            {"shroomlight", new Color32(0xf0,0x92,0x46,255)}, {"crimson_nylium", new Color32(0x82,0x1f,0x1f,255)},
            {"crimson_nylium_side", new Color32(0x6b,0x2b,0x29,255)}, {"lava_flow", new Color32(0xcf,0x5c,0x14,255)},
            {"obsidian", new Color32(0x10,0x0b,0x1a,255)}, {"glowstone", new Color32(0xab,0x83,0x54,255)},
            {"nether_portal", new Color32(0x6e,0x14,0xc8,255)}, {"lava_still", new Color32(0xd4,0x60,0x14,255)},
            {"magma", new Color32(0x8e,0x3f,0x1f,255)}, {"crafting_table_top", new Color32(0xa0,0x78,0x46,255)},
            {"crafting_table_front", new Color32(0x8c,0x69,0x3c,255)}, {"crafting_table_side", new Color32(0x8c,0x69,0x3c,255)},
            {"furnace_front", new Color32(0x6e,0x6e,0x6e,255)}, {"furnace_side", new Color32(0x6e,0x6e,0x6e,255)},
            {"furnace_top", new Color32(0x78,0x78,0x78,255)}
        };

        /// <summary>
        /// Ore names mapped to the colour of their specks. A name found here takes the ore branch
        /// ahead of every other 16×16 rule. A "nether_" prefix switches the rock underneath from
        /// stone to netherrack.
        /// </summary>
        static readonly Dictionary<string, Color32> Specks = new Dictionary<string, Color32> {
            {"coal_ore", new Color32(0x28,0x28,0x28,255)}, {"iron_ore", new Color32(0xd8,0xaf,0x93,255)},
            {"gold_ore", new Color32(0xfc,0xee,0x4b,255)}, {"diamond_ore", new Color32(0x5d,0xec,0xf5,255)},
            {"nether_quartz_ore", new Color32(0xe8,0xe0,0xd6,255)}, {"nether_gold_ore", new Color32(0xfc,0xee,0x4b,255)}
        };

        /// <summary>
        /// Matches names exactly, so an entity path with any other spelling falls through to the
        /// 16×16 block path. Each call creates a new Texture2D. Seeds are fixed or come from the
        /// name, so a given name repaints to the same pattern within one run.
        /// </summary>
        public static Texture2D Paint(string name)
        {
            if (name == "entity/creeper/creeper") return Creeper();                       // 64×32 UV canvas
            if (name == "entity/player/wide/steve") return Steve();                       // 64×64 skin
            if (name == "entity/zombie/zombie") return Steve(new Color32(0x54,0x84,0x3e,255), new Color32(0x2e,0x52,0x22,255)); // zombie = steve in poor light
            if (name == "entity/silverfish") return Silverfish();                          // 64×32 UV canvas
            if (name == "entity/skeleton/skeleton") return Skeleton();                    // 64×32 UV canvas
            if (name == "entity/skeleton/wither_skeleton") return Skeleton(new Color32(0x26,0x26,0x28,255), new Color32(0x08,0x08,0x08,255));
            if (name == "entity/slime/slime") return Flat(64, 32, new Color32(0x6e,0xbe,0x5a,180), 13);
            if (name == "entity/wither/wither") return Skeleton(new Color32(0x1e,0x1e,0x20,255), new Color32(0xb4,0xb4,0xbe,255), 64); // 64×64 UV canvas
            if (name == "entity/wither/wither_invulnerable") return Skeleton(new Color32(0x46,0x5a,0xaa,255), new Color32(0xc8,0xdc,0xff,255), 64);
            if (name == "entity/wither/wither_armor") return Flat(64, 64, new Color32(0x78,0x96,0xff,90), 17);
            if (name == "entity/shield_base_nopattern")
            { // shield: wood-toned face with grey rim lines
                // The shield painter is inlined because no other name shares its 64×64 layout.
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                var px = new Color32[64 * 64];
                Noise(px, new Color32(150, 110, 60, 255), 11, 16);
                for (int i = 0; i < px.Length; i++)
                {
                    // Here y counts from the canvas top, because SetPixels32 puts array row 0 at
                    // the bottom. The rim lines at x 1 and 12 and y 1 and 22 therefore sit in
                    // top-left coordinates.
                    int x = i % 64, y = 63 - i / 64;
                    if (x == 1 || x == 12 || y == 1 || y == 22) px[i] = new Color32(120, 120, 125, 255);
                }
                tex.SetPixels32(px); tex.Apply(); return tex;
            }
            // Every name not matched above produces a 16×16 RGBA32 texture without mipmaps, even
            // if it starts with "entity/".
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            var pixels = new Color32[256];
            // Strips one leading "item/" or "block/" prefix. For example, "block/coal_ore" becomes
            // "coal_ore". "item/" is tested again on the next line, so an item named like an ore
            // still gets item art.
            string bare = name.StartsWith("item/") ? name.Substring(5) : name.StartsWith("block/") ? name.Substring(6) : name;
            // The chain below picks the first match. Ores get rock noise plus six specks: ox and
            // oy fall in 1..13, so the 2×2 speck (with a darker lower cell) stays in bounds. TNT
            // side gets a band in rows 5–10 where (x+row)%5==0 turns dark; TNT top gets a dark 4×4
            // square. Torch clears to transparent and draws a two-column stick in rows 0–9 with
            // rows 8–9 lit. Roots, fungus and vines draw four stalks at columns 3..13. Fungus
            // paints its cap over them afterwards.
            if (name.StartsWith("item/")) PaintItem(bare, pixels);
            else if (Specks.TryGetValue(bare, out var ore)) { Noise(pixels, Base[bare.StartsWith("nether_")?"netherrack":"stone"], bare.GetHashCode(), 18); var r=new System.Random(bare.GetHashCode()); for(int o=0;o<6;o++){int ox=r.Next(1,14),oy=r.Next(1,14);pixels[oy*16+ox]=ore;pixels[oy*16+ox+1]=ore;pixels[(oy+1)*16+ox]=Shade(ore,0.8f);} }
            else if (bare.StartsWith("tnt_")) { var red = new Color32(200,40,30,255); Noise(pixels, bare=="tnt_side"?red:new Color32(170,40,30,255), bare.GetHashCode(), 14); if(bare=="tnt_side") for(int i=5;i<11;i++) for(int x=0;x<16;x++) pixels[i*16+x]=((x+i)%5==0)?new Color32(40,40,40,255):new Color32(230,225,215,255); if(bare=="tnt_top") for(int i=6;i<10;i++) for(int x=6;x<10;x++) pixels[i*16+x]=new Color32(60,60,60,255); }
            else if (bare=="torch") { for(int i=0;i<256;i++) pixels[i]=new Color32(0,0,0,0); var wood=new Color32(110,80,40,255); for(int y=0;y<10;y++) for(int x=7;x<9;x++) pixels[y*16+x] = y>=8 ? new Color32(255,216,60,255) : Shade(wood, x==7?1f:0.8f); }
            else if (bare=="crimson_roots"||bare=="crimson_fungus"||bare.StartsWith("weeping_vines")) { for(int i=0;i<256;i++) pixels[i]=new Color32(0,0,0,0); var c=new Color32(150,20,30,255); var rr=new System.Random(bare.GetHashCode()); for(int b=0;b<4;b++){int bx=3+b*3+rr.Next(2); int len=bare.StartsWith("weeping")?16:6+rr.Next(6); for(int i=0;i<len;i++) pixels[(bare.StartsWith("weeping")? 15-i : i)*16+bx]=Shade(c,0.8f+(float)rr.NextDouble()*0.3f);} if(bare=="crimson_fungus") for(int y=9;y<12;y++) for(int x=4;x<12;x++) pixels[y*16+x]=new Color32(170,30,30,255); }
            else if (bare=="crimson_door_top"||bare=="crimson_door_bottom") { Noise(pixels,new Color32(101,48,70,255),bare.GetHashCode(),14); for(int i=0;i<16;i++){pixels[i]=pixels[240+i]=pixels[i*16]=pixels[i*16+15]=Shade(new Color32(101,48,70,255),0.6f);} if(bare=="crimson_door_top") for(int y=6;y<12;y++) for(int x=3;x<13;x++) if(x!=7&&x!=8&&y!=9) pixels[y*16+x]=new Color32(0,0,0,0); }
            else if (bare.StartsWith("chest_")) { var wood=new Color32(160,112,46,255); Noise(pixels,wood,bare.GetHashCode(),14); for(int i=0;i<16;i++){pixels[i]=pixels[240+i]=pixels[i*16]=pixels[i*16+15]=Shade(wood,0.45f);} if(bare!="chest_top") for(int i=0;i<16;i++) pixels[144+i]=Shade(wood,0.45f); if(bare=="chest_front") for(int y=9;y<13;y++) for(int x=7;x<9;x++) pixels[y*16+x]=new Color32(190,190,190,255); }
            else if (bare=="grass_block_side"||bare=="grass_block_snow") { Noise(pixels,Base["dirt"],bare.GetHashCode(),22); var tone=bare=="grass_block_snow"?Base["snow"]:new Color32(0x79,0xc0,0x5a,255); var r=new System.Random(7); for(int x=0;x<16;x++){int d=3+r.Next(3); for(int i=0;i<d;i++) pixels[(15-i)*16+x]=Shade(tone,0.9f+(float)r.NextDouble()*0.15f);} }
            else
            {
                // A name with no Base entry still renders, in a fixed default colour instead of
                // failing on lookup.
                var baseC = Base.TryGetValue(bare, out var c) ? c : new Color32(200,0,200,255);
                // An amount of 24 scales each channel by 1±48/255. For example, stone's red 125
                // lands between about 101 and 148. Snow and sand use 10 for a smoother surface.
                Noise(pixels, baseC, bare.GetHashCode(), bare=="snow" || bare=="sand" ? 10 : 24);
                if (bare=="oak_planks") for(int x=0;x<16;x++) pixels[3*16+x]=pixels[11*16+x]=Shade(baseC,0.7f);
                // Darkens pixels where (i*7+row*5)%11==0. That is about one pixel in eleven, on a
                // pattern that shifts every row.
                if (bare=="cobblestone") for(int i=0;i<256;i++) if((i*7+i/16*5)%11==0) pixels[i]=Shade(baseC,0.65f);
                // Rings appear where the truncated distance from the centre (7.5,7.5) is a
                // multiple of 3. At the centre the distance is 0.7, which truncates to 0, so the
                // middle is always darkened.
                if (bare=="oak_log_top") for(int y=0;y<16;y++) for(int x=0;x<16;x++) if((int)Mathf.Sqrt((x-7.5f)*(x-7.5f)+(y-7.5f)*(y-7.5f))%3==0) pixels[y*16+x]=Shade(baseC,0.8f);
                if (bare=="crafting_table_top") for(int i=0;i<16;i++) pixels[i*16+7]=pixels[7*16+i]=Shade(baseC,0.6f);
                if (bare=="furnace_front") for(int y=2;y<7;y++) for(int x=4;x<12;x++) pixels[y*16+x]=new Color32(0x1e,0x1e,0x1e,255);
            }
            // In this array index y*16+x, row 0 becomes the texture's bottom row. So the grass
            // side's 15-i rows put a 3–5 pixel strip at the top, and weeping vines hang a full
            // 16-pixel column from the top. The door and chest frames use rows 0 and 15 and
            // columns 0 and 15. The chest lid seam is array row 9 (offset 144).
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }
        // creeper UV body: 64×32, dark face patches on the mottled green
        static Texture2D Creeper()
        {
            // Seed 3 is fixed, so every creeper canvas has the same mottling.
            var tex = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 32];
            System.Random rnd = new System.Random(3);
            for (int i = 0; i < px.Length; i++)
            {
                // Next(10) gives 0..9, so the three greens come out at roughly 50%, 30% and 20%.
                int roll = rnd.Next(10);
                px[i] = roll < 5 ? new Color32(0x5e, 0xa8, 0x4c, 255)
                      : roll < 8 ? new Color32(0x46, 0x8c, 0x3a, 255)
                      : new Color32(0x96, 0xc8, 0x82, 255);
            }
            // Flipping with 31-y lets the face coordinates below be written top-down. Row 10 lands
            // in array row 21.
            void Dark(int x, int y) { px[(31 - y) * 64 + x] = new Color32(12, 12, 12, 255); } // (u,v) with v up through the column
            for (int y = 10; y < 12; y++) { Dark(9, y); Dark(10, y); Dark(13, y); Dark(14, y); }
            for (int y = 12; y < 16; y++) { Dark(11, y); Dark(12, y); }
            for (int y = 13; y < 16; y++) { Dark(10, y); Dark(13, y); }
            tex.SetPixels32(px); tex.Apply();
            return tex;
        }

        // steve 64×64 UV canvas: skin head with hair band and brow, teal shirt torso and sleeves,
        // skin arms, dark-blue legs with grey boots
        static Texture2D Steve(Color32? skinTone = null, Color32? hairTone = null)
        {
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 64];
            void Rect(int x0, int y0, int w, int h, Color32 c)
            {
                // Flipping with 63-y lets each rectangle be given in top-left UV coordinates.
                // Later calls overwrite earlier ones, so the hair, brow, boots and sleeves must
                // follow the areas they cover.
                for (int y = y0; y < y0 + h; y++) for (int x = x0; x < x0 + w; x++) px[(63 - y) * 64 + x] = c;
            }
            Color32 skin = skinTone ?? new Color32(0xb8, 0x84, 0x64, 255), hair = hairTone ?? new Color32(0x3c, 0x28, 0x16, 255);
            Color32 shirt = new Color32(0x00, 0xa8, 0xa8, 255), pants = new Color32(0x38, 0x34, 0x8c, 255), shoes = new Color32(0x5a, 0x5a, 0x5a, 255);
            // Canvas regions that no Rect reaches remain fully transparent.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);          // transparent unless painted below
            Rect(0, 0, 32, 16, skin);      // head
            Rect(0, 0, 32, 10, hair);      // hair strip over the head
            Rect(8, 8, 8, 2, hair);        // brow on the front face
            Rect(0, 16, 16, 16, pants);    // right leg
            Rect(0, 28, 16, 4, shoes);     // right boot band
            Rect(16, 48, 16, 16, pants);   // left leg
            Rect(16, 60, 16, 4, shoes);
            Rect(16, 16, 24, 16, shirt);   // torso
            Rect(40, 16, 16, 16, skin);    // right arm
            Rect(40, 16, 16, 9, shirt);    // sleeve
            Rect(32, 48, 16, 16, skin);    // left arm
            Rect(32, 48, 16, 9, shirt);
            Rect(10, 14, 4, 1, new Color32(0x6e, 0x46, 0x32, 255)); // mouth
            tex.SetPixels32(px); tex.Apply(); return tex;
        }

        // silverfish: 64×32 canvas of fine grey-tinted noise
        static Texture2D Silverfish()
        {
            var tex = new Texture2D(64, 32, TextureFormat.RGBA32, false);
            var px = new Color32[64 * 32];
            var rnd = new System.Random(5);
            for (int i = 0; i < px.Length; i++)
            {
                // Blue is v+8 with v at most 159, so the byte cast cannot wrap.
                byte v = (byte)(110 + rnd.Next(50)); px[i] = new Color32(v, v, (byte)(v + 8), 255);
            }
            tex.SetPixels32(px); tex.Apply(); return tex;
        }

        // skeleton/wither UV canvas: bone everywhere, dark eye patches and a jaw row
        static Texture2D Skeleton(Color32? bone = null, Color32? eyes = null, int h = 32)
        {
            var tex = new Texture2D(64, h, TextureFormat.RGBA32, false);
            var px = new Color32[64 * h];
            // Falls back to a fixed dark grey only when the caller gives no eye colour. The flip
            // with h-1-y keeps face rows in the same top-down place on 32- and 64-high canvases.
            void Dark(int x, int y) { px[(h - 1 - y) * 64 + x] = eyes ?? new Color32(40, 40, 40, 255); }
            var rnd = new System.Random(9);
            Color32 b = bone ?? new Color32(190, 190, 190, 255);
            // Each pixel takes the bone colour scaled by a factor in 0.92..1.08.
            for (int i = 0; i < px.Length; i++) px[i] = Shade(b, 0.92f + (float)rnd.NextDouble() * 0.16f);
            // Draws two 2×2 eyes at x 9–10 and 13–14.
            for (int x = 9; x <= 10; x++) { for (int y = 11; y <= 12; y++) { Dark(x, y); Dark(x + 4, y); } } // eyes, rows 11-12
            for (int x = 10; x <= 13; x++) Dark(x, 14); // jaw row
            tex.SetPixels32(px); tex.Apply(); return tex;
        }

        // flat noisy canvas (slime body, wither armor): readable as-is
        static Texture2D Flat(int w, int h, Color32 c, int seed)
        {
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            var px = new Color32[w * h];
            // Noise keeps the input alpha, so the translucent slime and armor colours stay
            // translucent on every pixel.
            Noise(px, c, seed, 16);
            tex.SetPixels32(px); tex.Apply(); return tex;
        }

        static void Noise(Color32[] px, Color32 c, int seed, int amount)
        {
            var r = new System.Random(seed);
            // Next's upper bound is exclusive, so amount+1 makes the offset symmetric in
            // -amount..amount. The factor then reaches 1±2·amount/255.
            for (int i = 0; i < px.Length; i++) px[i] = Shade(c, 1f + r.Next(-amount, amount + 1) / 255f * 2f);
        }
        /// <summary>
        /// Clamps before the byte cast, so a factor above 1 saturates instead of wrapping. For
        /// example, 200×1.3 gives 255. Alpha is left unscaled.
        /// </summary>
        static Color32 Shade(Color32 c, float k) => new Color32((byte)Mathf.Clamp(c.r * k, 0, 255), (byte)Mathf.Clamp(c.g * k, 0, 255), (byte)Mathf.Clamp(c.b * k, 0, 255), c.a);

        // bow and arrow: simple diagonals; tools: a diagonal handle + head; flat items: an ingot bar; else a round centered blob
        static void PaintItem(string n, Color32[] px)
        {
            // Draw calls may run past the edges: P silently drops any coordinate outside 0..15.
            void P(int x, int y, Color32 s) { if (x >= 0 && x < 16 && y >= 0 && y < 16) px[y * 16 + x] = s; }
            for (int i = 0; i < 256; i++) px[i] = new Color32(0, 0, 0, 0);
            // Prefixes are tested in order and the first one wins. For example, "stone_sword"
            // takes the cobblestone colour. Names with no match get a single default brown.
            Color32 head = n.StartsWith("wooden") ? Base["oak_planks"] : n.StartsWith("stone") ? Base["cobblestone"] : n.StartsWith("iron") ? new Color32(216, 216, 216, 255) : n.StartsWith("golden") || n.StartsWith("gold") ? new Color32(250, 220, 60, 255) : n.StartsWith("diamond") ? new Color32(80, 230, 220, 255) : n.StartsWith("coal") ? new Color32(45, 45, 45, 255) : n.StartsWith("raw_iron") ? new Color32(200, 160, 130, 255) : n=="quartz" ? new Color32(236,230,222,255) : n=="glowstone_dust" ? new Color32(250,210,120,255) : n=="ender_pearl" ? new Color32(30,110,95,255) : n=="nether_star" ? new Color32(235,240,255,255) : n=="totem_of_undying" ? new Color32(230,200,80,255) : new Color32(140, 100, 60, 255);
            Color32 handle = new Color32(110, 80, 40, 255);
            // Bow: o rises from 0 at both ends to 3 mid-way (i=6 gives (int)(0.99×4)=3). That
            // pushes the limb off the diagonal into an arc, and a straight light string is drawn
            // along the diagonal itself.
            if (n.StartsWith("bow")) { for (int i = 0; i < 14; i++) { int o=(int)(Mathf.Sin(i/13f*Mathf.PI)*4f); P(1+i-o,1+i+o,handle); } for(int i=1;i<14;i++) P(1+i,1+i,new Color32(220,220,220,255)); return; }
            if (n=="arrow") { for(int i=0;i<11;i++) P(2+i,2+i,handle); for(int i=0;i<3;i++){P(12+i,13,new Color32(160,160,160,255));P(13,12+i,new Color32(160,160,160,255));} P(1,2,Color.white);P(2,1,Color.white);P(1,1,Color.white); return; }
            if (n.EndsWith("pickaxe") || n.EndsWith("sword") || n == "stick")
            {
                // Handle length: stick 14, sword 5, pickaxe 11. Each handle pixel gets a darker
                // neighbour one step right.
                int len = n=="stick" ? 14 : n.EndsWith("sword")?5:11;
                for (int i = 0; i < len; i++) { P(1+i,1+i,handle); P(2+i,1+i,Shade(handle,0.7f)); }
                // Integer division of |i-5|/2 lifts the middle columns. i=5 fills rows 13–14,
                // while i=0 and i=10 fill rows 11–12, giving an arch.
                if (n.EndsWith("pickaxe")) for (int i=0;i<11;i++) { P(4+i, 14-Mathf.Abs(i-5)/2-1, head); P(4+i, 14-Mathf.Abs(i-5)/2, Shade(head,0.75f)); }
                // Blade along the diagonal from (5,5) to (14,14), with shaded side pixels. The
                // guard runs the other way, from (2,8) to (6,4).
                if (n.EndsWith("sword")) { for (int i=5;i<15;i++) { P(i,i,head); P(i+1,i,Shade(head,0.8f)); P(i,i-1,Shade(head,1.1f)); } for(int g=0;g<5;g++)P(2+g,8-g,Shade(head,0.6f)); }
                return;
            }
            bool bar = n.EndsWith("ingot");
            // Ingot: the box x 2..13, y 5..10, minus x-2 < (10-y)/2, which cuts a slant. At y=5, x
            // 2–3 are cut; at y=10, none are. Blob: the radius² limit varies from 30 to 38 with
            // position, which roughens the edge. Shade factors 0.85, 0.92, 0.99 and 1.06 repeat
            // along diagonals.
            for (int y = 0; y < 16; y++) for (int x = 0; x < 16; x++)
                if (bar ? (x>=2&&x<=13&&y>=5&&y<=10&&!(x-2<(10-y)/2)) : ((x-7.5f)*(x-7.5f)+(y-7.5f)*(y-7.5f)) < 30 + (x*13+y*7)%9) P(x, y, Shade(head, 0.85f + ((x + y) % 4) * 0.07f));
            // The highlight is drawn after either shape, so it also lands on ingots, at the same
            // fixed cells.
            P(6, 10, Color.white); P(7, 10, Shade(head, 1.3f));
        }
    }
}
