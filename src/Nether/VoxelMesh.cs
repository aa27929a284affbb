/*
 * Collects quads into one shared vertex list, with a triangle list per texture name, and turns
 * them into a Unity mesh. Top and Side build cube faces of size NetherWorld.B from a corner and
 * pass them to Quad. Apply makes one submesh and material per texture, while ColliderMesh merges
 * every texture's triangles into a single submesh.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MineCompany.Nether;

internal class VoxelMesh
{
    private readonly List<Vector3> v = [], n = [];
    private readonly List<Vector2> uv = [];

    /// <summary>
    /// Each key becomes one submesh in Apply, and materials come from the same key list, so submesh
    /// i matches material i.
    /// </summary>
    private readonly Dictionary<string, List<int>> tris = [];

    /// <summary>
    /// Once any quad marks a texture as glowing, every face using that texture gets the glowing
    /// material.
    /// </summary>
    private readonly HashSet<string> glowing = [];

    public int Faces;

    public void Top(Vector3 c, string tex, bool glow = false)
    {
        float s = NetherWorld.B;
        Quad(c + new Vector3(0, s, 0), c + new Vector3(0, s, s), c + new Vector3(s, s, s), c + new Vector3(s, s, 0), Vector3.up, tex, glow);
    }

    public void Side(Vector3 c, Vector3 dir, string tex, bool glow = false)
    {
        float s = NetherWorld.B;
        Vector3 a, b, d, e;
        if (dir == Vector3.right) { a = c + new Vector3(s, 0, 0); b = c + new Vector3(s, s, 0); d = c + new Vector3(s, s, s); e = c + new Vector3(s, 0, s); }
        else if (dir == Vector3.left) { a = c + new Vector3(0, 0, s); b = c + new Vector3(0, s, s); d = c + new Vector3(0, s, 0); e = c; }
        else if (dir == Vector3.forward) { a = c + new Vector3(s, 0, s); b = c + new Vector3(s, s, s); d = c + new Vector3(0, s, s); e = c + new Vector3(0, 0, s); }
        else if (dir == Vector3.back) { a = c; b = c + new Vector3(0, s, 0); d = c + new Vector3(s, s, 0); e = c + new Vector3(s, 0, 0); }
        else { a = c + new Vector3(0, 0, s); b = c; d = c + new Vector3(s, 0, 0); e = c + new Vector3(s, 0, s); }
        Quad(a, b, d, e, dir, tex, glow);
    }

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, string tex, bool glow = false)
        => Quad(a, b, c, d, normal, tex, glow, Vector2.zero, Vector2.one);

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, string tex, bool glow, Vector2 uv0, Vector2 uv1)
    {
        if (!tris.TryGetValue(tex, out List<int> t)) tris[tex] = t = [];
        if (glow) glowing.Add(tex);
        // Indices point into v, so the first new vertex is the count before adding; the two
        // triangles are (i, i+1, i+2) and (i, i+2, i+3).
        int i = v.Count;
        v.Add(a); v.Add(b); v.Add(c); v.Add(d);
        for (int k = 0; k < 4; k++) n.Add(normal);
        // With the default range the four corners get (0,0), (0,1), (1,1) and (1,0).
        uv.Add(uv0); uv.Add(new Vector2(uv0.x, uv1.y)); uv.Add(uv1); uv.Add(new Vector2(uv1.x, uv0.y));
        t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
        Faces++;
    }

    public Mesh ColliderMesh()
    {
        // 16-bit indices cap a mesh at 65536 vertices, which is 16384 quads; UInt32 lifts that
        // cap.
        Mesh m = new Mesh { name = "Collider", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.SetVertices(v);
        m.SetTriangles(tris.Values.SelectMany(x => x).ToList(), 0);
        m.RecalculateBounds();
        return m;
    }

    public void Apply(GameObject go, bool collider = false)
    {
        Mesh m = new Mesh { name = go.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        m.SetVertices(v);
        m.SetNormals(n);
        m.SetUVs(0, uv);
        List<string> keys = tris.Keys.ToList();
        m.subMeshCount = keys.Count;
        for (int i = 0; i < keys.Count; i++) m.SetTriangles(tris[keys[i]], i);
        Vector4[] tangents = new Vector4[v.Count];
        // Every tangent is +X with w = 1 rather than derived from the UVs.
        for (int i = 0; i < tangents.Length; i++) tangents[i] = new Vector4(1, 0, 0, 1);
        m.tangents = tangents;
        m.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = m;
        go.AddComponent<MeshRenderer>().sharedMaterials = keys.Select(k => NetherWorld.Mat(k, glowing.Contains(k))).ToArray();
        if (collider) go.AddComponent<MeshCollider>().sharedMesh = m;
    }
}
