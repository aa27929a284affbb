/*
 * Turns a texture's opaque pixels (alpha above 127) into a voxel-style item mesh. Build gives each
 * such pixel a box one pixel wide and one pixel deep, and collects the quads into shared vertex,
 * UV, normal and index lists. Front and back faces are always added. Side faces are added only
 * where the neighbouring pixel is empty, so touching pixels share no inner walls. The model is
 * centred on the origin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineCompany.Items
{
    internal static class ItemMesh
    {
        /// <summary>
        /// With a 16x16 texture and the default pixel of 1/16, the mesh spans -0.5 to 0.5 in x and
        /// y, and -1/32 to 1/32 in z.
        /// </summary>
        public static Mesh Build(Texture2D tex, float pixel = 1f / 16f)
        {
            var w = tex.width; var h = tex.height;
            var px = tex.GetPixels32();
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var n = new List<Vector3>(); var t = new List<int>();
            // GetPixels32 lists rows from the bottom up, so y grows upward as it does in the mesh.
            // Coordinates outside the texture count as empty, which gives border pixels their
            // outer walls.
            bool Solid(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && px[y * w + x].a > 127;
            // Each call adds four vertices in the order given and two triangles, (0,1,2) and
            // (0,2,3). u0 and u1 are opposite corners of the UV rectangle.
            void Quad(Vector3 a, Vector3 q, Vector3 r, Vector3 s, Vector3 normal, Vector2 u0, Vector2 u1)
            {
                var i = v.Count;
                v.Add(a); v.Add(q); v.Add(r); v.Add(s);
                uv.Add(u0); uv.Add(new Vector2(u0.x, u1.y)); uv.Add(u1); uv.Add(new Vector2(u1.x, u0.y));
                for (var j = 0; j < 4; j++)
                    n.Add(normal);
                t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3);
            }

            var half = pixel * 0.5f;
            var ox = w * pixel * 0.5f;
            var oy = h * pixel * 0.5f;
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    if (!Solid(x, y))
                        continue;
                    var x0 = x * pixel - ox; var x1 = x0 + pixel;
                    var y0 = y * pixel - oy; var y1 = y0 + pixel;
                    var face = new Vector2((float)x / w, (float)y / h);
                    var faceTop = new Vector2((x + 1f) / w, (y + 1f) / h);
                    // Every side-face vertex samples the pixel's centre, so a wall takes that
                    // pixel's single colour.
                    var edge = new Vector2((x + 0.5f) / w, (y + 0.5f) / h);
                    Quad(new Vector3(x0, y0, -half), new Vector3(x0, y1, -half), new Vector3(x1, y1, -half), new Vector3(x1, y0, -half), Vector3.back, face, faceTop);
                    // The back face's vertices run from x1 to x0, so its UV corners swap x. This
                    // keeps each pixel's column at the same world x as on the front.
                    Quad(new Vector3(x1, y0, half), new Vector3(x1, y1, half), new Vector3(x0, y1, half), new Vector3(x0, y0, half), Vector3.forward, new Vector2(faceTop.x, face.y), new Vector2(face.x, faceTop.y));
                    if (!Solid(x - 1, y)) Quad(new Vector3(x0, y0, half), new Vector3(x0, y1, half), new Vector3(x0, y1, -half), new Vector3(x0, y0, -half), Vector3.left, edge, edge);
                    if (!Solid(x + 1, y)) Quad(new Vector3(x1, y0, -half), new Vector3(x1, y1, -half), new Vector3(x1, y1, half), new Vector3(x1, y0, half), Vector3.right, edge, edge);
                    if (!Solid(x, y - 1)) Quad(new Vector3(x0, y0, half), new Vector3(x0, y0, -half), new Vector3(x1, y0, -half), new Vector3(x1, y0, half), Vector3.down, edge, edge);
                    if (!Solid(x, y + 1)) Quad(new Vector3(x0, y1, -half), new Vector3(x0, y1, half), new Vector3(x1, y1, half), new Vector3(x1, y1, -half), Vector3.up, edge, edge);
                }

            var mesh = new Mesh { name = tex.name + "_item" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.SetNormals(n);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateBounds();
            // Every vertex gets the same tangent, along +x with handedness 1, instead of tangents
            // derived from the UVs.
            var tan = new Vector4[v.Count];
            for (var i = 0; i < tan.Length; i++)
                tan[i] = new Vector4(1, 0, 0, 1);
            mesh.tangents = tan;
            return mesh;
        }
    }
}
