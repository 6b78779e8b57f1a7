// Stand-in for UnityEngine.Mesh and UnityEngine.CombineInstance (Unity engine): vertex data with real bounds, normals and mesh combining.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector3[] m_normals = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors = new Color[0];
        List<int[]> m_subMeshes = new List<int[]> { new int[0] };

        public Mesh() { }

        protected override Object CloneObject()
        {
            var copy = (Mesh)MemberwiseClone();
            copy.m_vertices = (Vector3[])m_vertices.Clone();
            copy.m_normals = (Vector3[])m_normals.Clone();
            copy.m_uv = (Vector2[])m_uv.Clone();
            copy.m_colors = (Color[])m_colors.Clone();
            copy.m_subMeshes = m_subMeshes.ConvertAll(t => (int[])t.Clone());
            return copy;
        }

        /// <summary>
        /// Setting indexFormat has no effect here: the stub never limits vertex or index counts. In
        /// Unity, a mesh with IndexFormat.UInt16 cannot hold more than 65535 vertices, and
        /// assigning more gives an error.
        /// </summary>
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get; set; }
        public int vertexCount => m_vertices.Length;
        public int subMeshCount => m_subMeshes.Count;
        public int[] GetTriangles(int submesh) => (int[])m_subMeshes[submesh].Clone();

        // Like Unity, getters and setters copy the arrays.
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set => m_vertices = Copy(value); }
        public Vector3[] normals { get => (Vector3[])m_normals.Clone(); set => m_normals = Copy(value); }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = Copy(value); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = Copy(value); }
        public Color32[] colors32
        {
            get => Array.ConvertAll(m_colors, c => (Color32)c);
            set => m_colors = value == null ? new Color[0] : Array.ConvertAll(value, c => (Color)c);
        }

        // All sub-meshes' triangles in order; setting them makes one sub-mesh and recalculates the bounds, as Unity does.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var t in m_subMeshes) all.AddRange(t); return all.ToArray(); }
            set
            {
                var tris = Copy(value);
                foreach (int i in tris)
                    if (i < 0 || i >= m_vertices.Length)
                    {
                        Debug.LogError($"Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: {tris.Length}, VertexCount: {m_vertices.Length}");
                        return;
                    }
                m_subMeshes = new List<int[]> { tris };
                RecalculateBounds();
            }
        }

        static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

        public void Clear()
        {
            m_vertices = new Vector3[0]; m_normals = new Vector3[0]; m_uv = new Vector2[0]; m_colors = new Color[0];
            m_subMeshes = new List<int[]> { new int[0] };
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = m_vertices[0], max = m_vertices[0];
            foreach (var v in m_vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            var b = new Bounds(); b.SetMinMax(min, max); bounds = b;
        }

        // Smooth normals: each vertex gets the area-weighted sum of the faces that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_vertices.Length];
            foreach (var tris in m_subMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_normals = n;
        }

        // Appends each instance's vertices (moved by its transform when useMatrices) and the triangles of its
        // subMeshIndex, as one sub-mesh (mergeSubMeshes) or one sub-mesh per instance.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>();
            var uvs = new List<Vector2>(); var cols = new List<Color>();
            var subs = new List<int[]>(); var merged = new List<int>();
            bool anyNormals = false, anyUv = false, anyColors = false;
            foreach (var ci in combine)
                if (ci.mesh != null)
                {
                    anyNormals |= ci.mesh.m_normals.Length > 0; anyUv |= ci.mesh.m_uv.Length > 0; anyColors |= ci.mesh.m_colors.Length > 0;
                }

            foreach (var ci in combine)
            {
                Mesh m = ci.mesh;
                if (m == null) continue;
                int offset = verts.Count;
                Matrix4x4 normalMatrix = ci.transform.inverse.transpose;
                for (int i = 0; i < m.m_vertices.Length; i++)
                {
                    verts.Add(useMatrices ? ci.transform.MultiplyPoint3x4(m.m_vertices[i]) : m.m_vertices[i]);
                    if (anyNormals)
                    {
                        Vector3 nv = i < m.m_normals.Length ? m.m_normals[i] : Vector3.zero;
                        norms.Add(useMatrices ? normalMatrix.MultiplyVector(nv).normalized : nv);
                    }
                    if (anyUv) uvs.Add(i < m.m_uv.Length ? m.m_uv[i] : default);
                    if (anyColors) cols.Add(i < m.m_colors.Length ? m.m_colors[i] : Color.white);
                }
                int[] src = m.m_subMeshes[Math.Clamp(ci.subMeshIndex, 0, m.m_subMeshes.Count - 1)];
                var shifted = new int[src.Length];
                for (int i = 0; i < src.Length; i++) shifted[i] = src[i] + offset;
                if (mergeSubMeshes) merged.AddRange(shifted); else subs.Add(shifted);
            }

            m_vertices = verts.ToArray(); m_normals = norms.ToArray(); m_uv = uvs.ToArray(); m_colors = cols.ToArray();
            m_subMeshes = mergeSubMeshes || subs.Count == 0 ? new List<int[]> { merged.ToArray() } : subs;
            RecalculateBounds();
        }
    }
}
