/*
 * Builds a two-part box mesh for a crimson door, either standing alone or replacing the look of an
 * existing door leaf. Build and Over each make a child object and pass Mesh a center plus width,
 * height and depth vectors. Mesh puts the lower half in submesh 0 with the bottom material and the
 * upper half in submesh 1 with the top material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Nether;

internal static class McDoor
{
    /// <summary>
    /// Places the door so that its base sits at bottom. The object is centered half a height up,
    /// and the mesh is centered on the object with a depth of 0.1875 times the width.
    /// </summary>
    internal static GameObject Build(Transform parent, Vector3 bottom, Quaternion rot, float width, float height)
    {
        GameObject go = new GameObject("CrimsonDoor") { layer = 8 };
        go.transform.SetParent(parent, false);
        go.transform.SetPositionAndRotation(bottom + Vector3.up * height / 2f, rot);
        Mesh(go, Vector3.zero, Vector3.right * width, Vector3.up * height, Vector3.forward * (width * 0.1875f));
        return go;
    }

    /// <summary>
    /// Returns false and changes nothing when the leaf has no mesh or already has a CrimsonDoor
    /// child, so calling it again is harmless.
    /// </summary>
    internal static bool Over(MeshRenderer leaf)
    {
        var src = leaf.GetComponent<MeshFilter>();
        if (src == null || src.sharedMesh == null || leaf.transform.Find("CrimsonDoor") != null)
            return false;

        Bounds b = src.sharedMesh.bounds;
        Transform t = leaf.transform;
        Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };

        // h picks the local axis that points most nearly up in world space, and a tie keeps the
        // earlier axis. Of the other two axes, the smaller bounds size becomes thickness and the
        // larger becomes width. For a leaf whose local forward points up, h is 2, w is 0 and d is
        // 1.
        int h = 0;
        for (int i = 1; i < 3; i++)
            if (Mathf.Abs(Vector3.Dot(t.TransformDirection(axes[i]), Vector3.up))
                > Mathf.Abs(Vector3.Dot(t.TransformDirection(axes[h]), Vector3.up)))
                h = i;
        int w = (h + 1) % 3, d = (h + 2) % 3;
        int thin = b.size[w] < b.size[d] ? w : d, wide = thin == w ? d : w;
        Vector3 normal = axes[h] * Mathf.Sign(Vector3.Dot(t.TransformDirection(axes[h]), Vector3.up));
        // Depth points the way that keeps width, height and depth a right, up, forward frame, as
        // in Build; a mirrored frame would wind every quad backwards.
        Vector3 depth = axes[thin] * Mathf.Sign(Vector3.Dot(Vector3.Cross(axes[wide], normal), axes[thin]));

        var go = new GameObject("CrimsonDoor") { layer = leaf.gameObject.layer };
        go.transform.SetParent(t, false);
        // Thickness is held to at least 0.05, so a flat leaf still gets side faces.
        Mesh(go, b.center, axes[wide] * b.size[wide], normal * b.size[h], depth * Mathf.Max(b.size[thin], 0.05f));

        // Inactive children are included, so their renderers stay hidden if they are switched on
        // later.
        leaf.enabled = false;
        foreach (var r in leaf.GetComponentsInChildren<MeshRenderer>(true))
            if (r.gameObject != go)
                r.enabled = false;
        return true;
    }

    private static void Mesh(GameObject go, Vector3 c, Vector3 w, Vector3 h, Vector3 d)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var uv = new List<Vector2>();

        // Each quad gets its own four vertices, so normals stay flat per face. p maps to (u0, v0)
        // and p + up maps to (u0, v1).
        void Quad(Vector3 p, Vector3 right, Vector3 up, Vector3 normal,
                  List<int> into, float u0, float u1, float v0, float v1)
        {
            int i = v.Count;
            v.Add(p); v.Add(p + up); v.Add(p + up + right); v.Add(p + right);
            for (int k = 0; k < 4; k++) n.Add(normal);
            uv.Add(new Vector2(u0, v0)); uv.Add(new Vector2(u0, v1));
            uv.Add(new Vector2(u1, v1)); uv.Add(new Vector2(u1, v0));
            into.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
        }

        var bottomTris = new List<int>();
        var topTris = new List<int>();
        Vector3 origin = c - w / 2 - h / 2 - d / 2;
        Vector3 nd = d.normalized, nw = w.normalized, nh = h.normalized;

        // Each half spans h/2 and stretches the full 0 to 1 V range, so each texture fills one
        // half. The narrow sides use only 0 to 0.1875 of U.
        foreach ((int half, List<int> tris) in new[] { (0, bottomTris), (1, topTris) })
        {
            Vector3 start = origin + h / 2 * half;
            Quad(start + d + w, -w, h / 2, nd, tris, 0f, 1f, 0f, 1f);
            Quad(start, w, h / 2, -nd, tris, 0f, 1f, 0f, 1f);
            Quad(start + w, d, h / 2, nw, tris, 0f, 0.1875f, 0f, 1f);
            Quad(start + d, -d, h / 2, -nw, tris, 0f, 0.1875f, 0f, 1f);
        }
        // The top cap goes into the top submesh and the bottom cap into the bottom submesh. Both
        // use only the first 0.1875 of V, and wind outward like the sides.
        Quad(origin + h, w, d, nh, topTris, 0f, 1f, 0f, 0.1875f);
        Quad(origin + d, w, -d, -nh, bottomTris, 0f, 1f, 0f, 0.1875f);

        var mesh = new Mesh { name = "CrimsonDoor" };
        mesh.SetVertices(v);
        mesh.SetNormals(n);
        mesh.SetUVs(0, uv);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(bottomTris, 0);
        mesh.SetTriangles(topTris, 1);
        var tan = new Vector4[v.Count];
        for (int i = 0; i < tan.Length; i++) tan[i] = new Vector4(1, 0, 0, 1);
        mesh.tangents = tan;
        mesh.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Material order matches submesh index: bottom for 0, top for 1.
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] {
            NetherWorld.Mat("crimson_door_bottom", false),
            NetherWorld.Mat("crimson_door_top", false)
        };
    }
}
