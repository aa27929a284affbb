using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Voxel
{
    // A cube of the given size standing on its origin: one quad per face, each textured from
    // the atlas, with each face's tangents along its texture.
    public static class BlockModel
    {
        public static Mesh Cube(float size, string top, string bottom, string front, string back, string left, string right)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var n = new List<Vector3>();
            var t = new List<int>();
            var tan = new List<Vector4>();
            // Each face centre is offset up by h as well, so the cube spans y from 0 to size and x
            // and z from -h to h.
            float h = size * 0.5f;
            void Face(Vector3 normal, Vector3 u, Vector3 w, string tex)
            {
                var c = normal * h + Vector3.up * h;
                var q = Atlas.Uv(tex);
                int start = v.Count;
                v.Add(c - u * h - w * h); v.Add(c - u * h + w * h);
                v.Add(c + u * h + w * h); v.Add(c + u * h - w * h);
                uv.Add(new(q.x, q.y)); uv.Add(new(q.x, q.w));
                uv.Add(new(q.z, q.w)); uv.Add(new(q.z, q.y));
                // The texture's u runs along u and its v along w; the sign makes normal x tangent
                // point along w.
                for (int i = 0; i < 4; i++) { n.Add(normal); tan.Add(new Vector4(u.x, u.y, u.z, Vector3.Dot(Vector3.Cross(normal, u), w))); }
                t.Add(start); t.Add(start + 1); t.Add(start + 2);
                t.Add(start); t.Add(start + 2); t.Add(start + 3);
            }
            // u and w set each face's winding and its texture direction; swapping them flips the
            // face and mirrors the texture.
            Face(Vector3.forward, Vector3.left, Vector3.up, front);
            Face(Vector3.back, Vector3.right, Vector3.up, back);
            Face(Vector3.left, Vector3.back, Vector3.up, left);
            Face(Vector3.right, Vector3.forward, Vector3.up, right);
            Face(Vector3.up, Vector3.right, Vector3.forward, top);
            Face(Vector3.down, Vector3.right, Vector3.back, bottom);
            var m = new Mesh { name = "MineCompanyBlock_" + front };
            m.SetVertices(v); m.SetUVs(0, uv); m.SetNormals(n); m.SetTriangles(t, 0);
            m.tangents = tan.ToArray();
            m.RecalculateBounds();
            return m;
        }
    }
}
