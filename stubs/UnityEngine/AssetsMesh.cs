// Stand-in for the Unity engine's Mesh (UnityEngine) and UnityEngine.Rendering.IndexFormat. Plain data: the mesh
// keeps its arrays (handed out as copies, as Unity does), its sub-meshes and its bounds; RecalculateNormals,
// RecalculateBounds and RecalculateTangents really compute. Nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public sealed class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Vector2[] m_Uv = new Vector2[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        readonly List<MeshTopology> topologies = new List<MeshTopology> { MeshTopology.Triangles };

        public Mesh() { }

        // Copy for Object.Instantiate.
        Mesh(Mesh source)
        {
            name = source.name;
            m_Vertices = Copy(source.m_Vertices);
            m_Normals = Copy(source.m_Normals);
            m_Tangents = Copy(source.m_Tangents);
            m_Uv = Copy(source.m_Uv);
            subMeshes.Clear();
            foreach (var s in source.subMeshes) subMeshes.Add(Copy(s));
            topologies.Clear();
            topologies.AddRange(source.topologies);
            indexFormat = source.indexFormat;
            bounds = source.bounds;
        }

        /// <summary>
        /// No vertex limit follows from UInt16 here, where Unity rejects vertex counts too large
        /// for 16-bit indices.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        /// <summary>
        /// Always true here, where in Unity a mesh imported without read/write access reports false
        /// and its arrays can't be read.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;

        static T[] Copy<T>(T[] a) => (T[])a.Clone();
        static T[] Copy<T>(IList<T> a)
        {
            if (a == null) return new T[0];
            var r = new T[a.Count];
            a.CopyTo(r, 0);
            return r;
        }

        public Vector3[] vertices
        {
            get => Copy(m_Vertices);
            set { m_Vertices = Copy((IList<Vector3>)value); RecalculateBounds(); }
        }

        public Vector3[] normals => Copy(m_Normals);
        public Vector4[] tangents { get => Copy(m_Tangents); set => m_Tangents = Copy((IList<Vector4>)value); }
        public Vector2[] uv => Copy(m_Uv);

        // All sub-meshes' indices, one after the other; setting it makes one sub-mesh.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in subMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                subMeshCount = 1;
                SetTriangles(value, 0);
            }
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative");
                while (subMeshes.Count < value) { subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); }
                if (subMeshes.Count > value)
                {
                    subMeshes.RemoveRange(value, subMeshes.Count - value);
                    topologies.RemoveRange(value, topologies.Count - value);
                }
            }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = Copy((IList<Vector3>)inVertices); }

        public void SetNormals(List<Vector3> inNormals) { m_Normals = Copy((IList<Vector3>)inNormals); }

        // Only channel 0 is kept.
        public void SetUVs(int channel, List<Vector2> uvs) => SetUv(channel, Copy((IList<Vector2>)uvs));

        void SetUv(int channel, Vector2[] uvs)
        {
            if (channel == 0) m_Uv = uvs;
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(Copy((IList<int>)triangles), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(Copy((IList<int>)triangles), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // Unity reports these mistakes and leaves the mesh as it was
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            var copy = new int[indices?.Length ?? 0];
            for (int i = 0; i < copy.Length; i++)
            {
                int v = indices[i] + baseVertex;
                if (v < 0 || v >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
                copy[i] = v;
            }
            subMeshes[submesh] = copy;
            topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => GetIndices(submesh);

        public int[] GetIndices(int submesh)
        {
            if (submesh < 0 || submesh >= subMeshes.Count)
            {
                Debug.LogError("Failed getting indices. Submesh index is out of bounds.");
                return new int[0];
            }
            return Copy(subMeshes[submesh]);
        }

        /// <summary>
        /// keepVertexLayout is ignored, and every array is emptied either way.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Uv = new Vector2[0];
            for (int i = 0; i < subMeshes.Count; i++) subMeshes[i] = new int[0];
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 lo = m_Vertices[0], hi = m_Vertices[0];
            foreach (var v in m_Vertices) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            var b = new Bounds();
            b.SetMinMax(lo, hi);
            bounds = b;
        }

        // Each vertex gets the sum of its triangles' face normals (area weighted), normalised. Unity's front faces are
        // clockwise, so the face normal is (b - a) x (c - a).
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 a = m_Vertices[t[i]], b = m_Vertices[t[i + 1]], c = m_Vertices[t[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        // Tangents from the first UV channel (the direction of increasing u), w = handedness.
        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            bool hasUv = m_Uv.Length == count;
            if (hasUv)
            {
                for (int s = 0; s < subMeshes.Count; s++)
                {
                    if (topologies[s] != MeshTopology.Triangles) continue;
                    int[] t = subMeshes[s];
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        int i0 = t[i], i1 = t[i + 1], i2 = t[i + 2];
                        Vector3 e1 = m_Vertices[i1] - m_Vertices[i0], e2 = m_Vertices[i2] - m_Vertices[i0];
                        Vector2 d1 = m_Uv[i1] - m_Uv[i0], d2 = m_Uv[i2] - m_Uv[i0];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                        tan[i0] += sdir; tan[i1] += sdir; tan[i2] += sdir;
                        bit[i0] += tdir; bit[i1] += tdir; bit[i2] += tdir;
                    }
                }
            }
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = tan[i] - n * Vector3.Dot(n, tan[i]);
                if (t.sqrMagnitude < 1e-12f)
                {
                    // no usable UVs: any direction perpendicular to the normal
                    t = Vector3.Cross(n, Math.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right);
                }
                t = t.normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }
    }
}
