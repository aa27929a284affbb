/*
 * Keeps a sparse block world, with textured cells inside inclusive bounds and a separate list of
 * crossed-plane plants, and turns it into Unity meshes. Cells are written with Fill or Set and
 * read with Get or Solid. Build then visits every cell and its six neighbours and adds only
 * exposed faces to a visual mesh and a collision mesh. Open textures get a lowered top and no
 * collider faces. Plants go into a third mesh whose fire materials are swapped for glowing ones,
 * so Cells, Plants and LowFlames must be complete before Build runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineCompany.Nether
{
    /// <summary>
    /// Blockworld layer.  Cells keyed by integer coordinates; block centers at
    /// (x, y+0.5, z) in voxel units.
    /// </summary>
    internal class Voxels
    {
        /// <summary>
        /// Inclusive bounds used only by Build: a face whose neighbour lies outside them is never
        /// emitted. Set and Fill do not check them.
        /// </summary>
        public readonly Vector3Int Min, Max;
        public readonly Dictionary<Vector3Int, string> Cells = new Dictionary<Vector3Int, string>();
        /// <summary>
        /// Each entry is a cell coordinate and a texture name, and each entry produces its own
        /// geometry, so duplicates overlap.
        /// </summary>
        public readonly List<(Vector3Int, string)> Plants = new List<(Vector3Int, string)>();
        /// <summary>
        /// Plant cells whose glowing plant is drawn 0.9 blocks tall instead of 1.4. It is ignored
        /// for plants that don't glow.
        /// </summary>
        public readonly HashSet<Vector3Int> LowFlames = new HashSet<Vector3Int>();

        // The voxel scale comes from NetherWorld.
        internal static float B => NetherWorld.B;
        /// <summary>
        /// Open textures count as not solid in Solid, don't hide their neighbours' faces, and get
        /// no collider faces in Build.
        /// </summary>
        internal static readonly HashSet<string> Open = new HashSet<string>
        {
            "lava_still",
        };
        /// <summary>
        /// Build passes membership as the glow flag on each face it adds to the visual mesh.
        /// </summary>
        internal static readonly HashSet<string> Glowing = new HashSet<string>
        {
            "glowstone", "shroomlight", "magma", "lava_still", "nether_portal",
        };
        internal static readonly HashSet<string> GlowingPlants = new HashSet<string>
        {
            "soul_fire_0", "fire_0",
        };
        static readonly Vector3Int[] dirs =
        {
            Vector3Int.up, Vector3Int.down, Vector3Int.left, Vector3Int.right,
            Vector3Int.forward, Vector3Int.back,
        };

        public Voxels(Vector3Int min, Vector3Int max) { Min = min; Max = max; }

        /// <summary>
        /// Gives the lowest corner of a cell's block: x and z are shifted back half a block because
        /// centres sit on integer x and z. For example, cell (2,3,0) with B = 1 gives (1.5, 3,
        /// -0.5).
        /// </summary>
        public static Vector3 Corner(Vector3Int c) => new Vector3((c.x - 0.5f) * B, c.y * B, (c.z - 0.5f) * B);
        /// <summary>Maps voxel-unit coordinates to local metres.</summary>
        public static Vector3 At(float x, float y, float z) => new Vector3(x * B, y * B, z * B);

        public void Fill(int x0, int y0, int z0, int x1, int y1, int z1, string tex = null)
        {
            // The bounds may be given in either order, and both ends are included, so
            // Fill(0,0,0,1,0,0) sets two cells; no texture clears them.
            for (int x = Mathf.Min(x0, x1); x <= Mathf.Max(x0, x1); x++)
            for (int y = Mathf.Min(y0, y1); y <= Mathf.Max(y0, y1); y++)
            for (int z = Mathf.Min(z0, z1); z <= Mathf.Max(z0, z1); z++)
                Set(x, y, z, tex);
        }

        public void Set(int x, int y, int z, string tex)
        {
            var k = new Vector3Int(x, y, z);
            // Removing the key leaves the cell exactly as if it had never been set: Get returns
            // null and Solid returns false.
            if (tex == null) Cells.Remove(k);
            else Cells[k] = tex;
        }

        public string Get(int x, int y, int z) => Cells.TryGetValue(new Vector3Int(x, y, z), out var t) ? t : null;
        public bool Solid(int x, int y, int z) => Cells.TryGetValue(new Vector3Int(x, y, z), out var t) && !Open.Contains(t);

        /// <summary>
        /// Both ends are included, so a cell on Max itself counts as inside.
        /// </summary>
        bool Inside(Vector3Int c) =>
            c.x >= Min.x && c.y >= Min.y && c.z >= Min.z && c.x <= Max.x && c.y <= Max.y && c.z <= Max.z;

        /// <summary>Multi-texture blocks: nylium shows netherrack below and a
        /// side texture around; stems, bone and basalt show their end grain on
        /// top and bottom.</summary>
        static string Face(string tex, Vector3Int d)
        {
            switch (tex)
            {
                case "crimson_nylium":
                case "warped_nylium":
                    // Nylium uses its own texture on top, netherrack below, and the name plus
                    // "_side" on the four walls.
                    return d == Vector3Int.up ? tex
                         : d == Vector3Int.down ? "netherrack"
                         : tex + "_side";
                case "crimson_stem":
                case "warped_stem":
                    // Faces with nonzero y, top and bottom, use the name plus "_top", such as
                    // "crimson_stem_top"; the walls keep the plain name.
                    return d.y == 0 ? tex : tex + "_top";
                case "bone_block":
                    return d.y == 0 ? "bone_block_side" : "bone_block_top";
                case "basalt":
                    return d.y == 0 ? "basalt_side" : "basalt_top";
                default:
                    return tex;
            }
        }

        public void Build(Transform parent, string floorTag = "Concrete")
        {
            var mesh = new VoxelMesh();
            var col = new VoxelMesh();
            foreach (var kv in Cells)
            {
                bool open = Open.Contains(kv.Value);
                foreach (var d in dirs)
                {
                    var n = kv.Key + d;
                    // Faces pointing out of the bounds are dropped, so the outer walls of the
                    // region are left undrawn.
                    if (!Inside(n)) continue;
                    // A face is hidden by a solid neighbour or by the same
                    // liquid; a different liquid does not hide it.
                    if (Cells.TryGetValue(n, out string nt) && (!Open.Contains(nt) || nt == kv.Value)) continue;
                    var c = Corner(kv.Key);
                    // Open cells get their top lowered by 0.15 of a block, no bottom face and no
                    // collider faces, and they always take the glow flag.
                    if (open)
                    {
                        if (d == Vector3Int.up) mesh.Top(c + Vector3.down * 0.15f * B, kv.Value, true);
                        else if (d != Vector3Int.down) mesh.Side(c, d, kv.Value, true);
                        continue;
                    }
                    string t = Face(kv.Value, d);
                    bool glow = Glowing.Contains(kv.Value);
                    if (d == Vector3Int.up) mesh.Top(c, t, glow);
                    else mesh.Side(c, d, t, glow);
                    // The collider copies every solid visible face with the fixed texture name
                    // "c", so walkable surfaces match what is drawn.
                    if (d == Vector3Int.up) col.Top(c, "c", false);
                    else col.Side(c, d, "c", false);
                }
            }
            // A mesh object is created only if at least one face was added.
            if (mesh.Faces > 0)
            {
                var visual = new GameObject("Blocks") { layer = 8 };
                visual.transform.SetParent(parent, false);
                mesh.Apply(visual);
                visual.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            }
            if (col.Faces > 0)
            {
                // The collider carries the floorTag, "Concrete" by default, and a StepBlocks
                // component.
                var cobj = new GameObject("BlockCollider") { layer = 8, tag = floorTag };
                cobj.transform.SetParent(parent, false);
                cobj.AddComponent<MeshCollider>().sharedMesh = col.ColliderMesh();
                cobj.AddComponent<StepBlocks>();
            }
            if (Plants.Count == 0) return;
            var pm = new VoxelMesh();
            foreach (var (c, tex) in Plants)
            {
                var bmin = Corner(c);
                if (GlowingPlants.Contains(tex))
                {
                    // Crossed planes that lean outward as they rise.  Low
                    // flames stand smaller.
                    float h = LowFlames.Contains(c) ? 0.9f : 1.4f;
                    for (int axis = 0; axis < 2; axis++)
                    {
                        Vector3 P(float along, float across, float up) =>
                            bmin + (axis == 0 ? new Vector3(along, up, across)
                                              : new Vector3(across, up, along)) * B;
                        // Each pair gives the plane's bottom edge (across) and top edge (far) in
                        // block units. For example, 0.75 to 0.2 shifts the top 0.55 blocks
                        // sideways over height h, so the two planes lean away from each other.
                        foreach (var (across, far) in new[] { (0.75f, 0.2f), (0.25f, 0.8f) })
                        {
                            var n0 = P(0, across, 0);
                            var n1 = P(1, across, 0);
                            var f0 = P(0, far, h);
                            var f1 = P(1, far, h);
                            // The normal comes from the bottom edge crossed with the leaning side.
                            // The back quad reverses the winding and flips the normal so the plane
                            // shows from both sides.
                            var nrm = Vector3.Cross(n1 - n0, f0 - n0).normalized;
                            pm.Quad(n0, f0, f1, n1, -nrm, tex); // front
                            pm.Quad(n1, f1, f0, n0, nrm, tex);  // back
                        }
                    }
                    continue;
                }
                // Two crossed planes, one block in size.
                for (int axis = 0; axis < 2; axis++)
                {
                    // Axis 0 runs diagonally from block corner (0,0) to (1,1) in x and z, and axis
                    // 1 from (0,1) to (1,0), making an X.
                    Vector3 a = axis == 0 ? bmin : bmin + new Vector3(0, 0, B);
                    Vector3 b = axis == 0 ? bmin + new Vector3(B, 0, B) : bmin + new Vector3(B, 0, 0);
                    var nrm = Vector3.Cross(b - a, Vector3.up).normalized;
                    pm.Quad(a, a + Vector3.up * B, b + Vector3.up * B, b, -nrm, tex);
                    pm.Quad(b, b + Vector3.up * B, a + Vector3.up * B, a, nrm, tex);
                }
            }
            var go = new GameObject("Plants");
            go.transform.SetParent(parent, false);
            pm.Apply(go);
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = ShadowCastingMode.Off;
            // Unity returns a copy of sharedMaterials, so the slots whose names are "MC_" plus a
            // glowing plant name are replaced in this copy and then assigned back.
            var mats = mr.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
                foreach (var tex in GlowingPlants)
                    if (mats[i] != null && mats[i].name == "MC_" + tex)
                        mats[i] = FortressTiles.FireGlow(tex);
            mr.sharedMaterials = mats;
        }
    }
}
