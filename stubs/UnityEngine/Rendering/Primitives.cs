// Stand-in for UnityEngine.GameObject.CreatePrimitive (Unity engine): a named object with a small real mesh, a renderer with the default material and the matching collider.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();
        static Material s_defaultMaterial;

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!s_primitiveMeshes.TryGetValue(type, out var mesh) || mesh == null)
                s_primitiveMeshes[type] = mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (s_defaultMaterial == null) s_defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = s_defaultMaterial;
            // Only these three types exist here. Unity also makes Capsule, Plane and Quad
            // primitives: the capsule gets a CapsuleCollider and the other two get MeshColliders.
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;           // radius 0.5
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;                // size 1
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;        // radius 0.5, height 2, along Y
            }
            return go;
        }

        /// <summary>
        /// These meshes hold only positions, triangles and computed normals. The sphere and
        /// cylinder are far coarser than Unity's built-in primitive meshes, which also carry UVs
        /// and tangents.
        /// </summary>
        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var t = new List<int>();
            void Quad(int a, int b, int c, int d) { t.Add(a); t.Add(b); t.Add(c); t.Add(a); t.Add(c); t.Add(d); }
            const int seg = 16;
            switch (type)
            {
                case PrimitiveType.Sphere: // radius 0.5, rings of latitude from the south pole up
                    const int rings = 8;
                    for (int r = 0; r <= rings; r++)
                    {
                        float lat = MathF.PI * r / rings - MathF.PI / 2f;
                        for (int s = 0; s <= seg; s++)
                        {
                            float lon = 2f * MathF.PI * s / seg;
                            v.Add(new Vector3(MathF.Cos(lat) * MathF.Cos(lon), MathF.Sin(lat), MathF.Cos(lat) * MathF.Sin(lon)) * 0.5f);
                        }
                    }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < seg; s++)
                        {
                            int a = r * (seg + 1) + s, b = a + seg + 1;
                            Quad(a, b, b + 1, a + 1);
                        }
                    break;
                case PrimitiveType.Cube: // 1 x 1 x 1, four vertices per face
                    Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
                    foreach (var f in n)
                    {
                        Vector3 u = MathF.Abs(f.y) > 0.5f ? Vector3.right : Vector3.up;
                        Vector3 w = Vector3.Cross(f, u);
                        int i = v.Count;
                        v.Add((f - u - w) * 0.5f); v.Add((f + u - w) * 0.5f); v.Add((f + u + w) * 0.5f); v.Add((f - u + w) * 0.5f);
                        Quad(i, i + 1, i + 2, i + 3);
                    }
                    break;
                case PrimitiveType.Cylinder: // radius 0.5, from y = -1 to y = 1, with caps
                    for (int s = 0; s <= seg; s++)
                    {
                        float a = 2f * MathF.PI * s / seg;
                        var p = new Vector3(MathF.Cos(a) * 0.5f, 0f, MathF.Sin(a) * 0.5f);
                        v.Add(p + Vector3.down); v.Add(p + Vector3.up);
                    }
                    for (int s = 0; s < seg; s++) Quad(2 * s, 2 * s + 1, 2 * s + 3, 2 * s + 2);
                    int bottom = v.Count, top = v.Count + 1;
                    v.Add(Vector3.down); v.Add(Vector3.up);
                    for (int s = 0; s < seg; s++)
                    {
                        t.Add(bottom); t.Add(2 * s); t.Add(2 * s + 2);
                        t.Add(top); t.Add(2 * s + 3); t.Add(2 * s + 1);
                    }
                    break;
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
