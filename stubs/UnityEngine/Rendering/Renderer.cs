// Stand-in for UnityEngine.Renderer, MeshRenderer, MeshFilter and SpriteRenderer (Unity engine): data only; per-renderer material and per-filter mesh copies as Unity makes them; world bounds from mesh and transform.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material[] m_Materials = new Material[0];
        [SerializeField] ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] bool m_ReceiveShadows = true;
        [SerializeField] int m_SortingOrder;
        // Materials this renderer made (or was given through material/materials); not copied by Instantiate, so a clone copies again.
        readonly HashSet<Material> m_owned = new HashSet<Material>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? new Material[0] : (Material[])value.Clone();
        }

        // The renderer's own copy of its first material, made on first access.
        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = Own(m_Materials[0]);
                return m_Materials[0];
            }
            set { sharedMaterial = value; if (value != null) m_owned.Add(value); }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) m_Materials[i] = Own(m_Materials[i]);
                return (Material[])m_Materials.Clone();
            }
            set
            {
                sharedMaterials = value;
                foreach (var m in m_Materials) if (m != null) m_owned.Add(m);
            }
        }

        Material Own(Material m)
        {
            if (m != null && m_owned.Contains(m)) return m;
            var copy = m != null ? new Material(m) : new Material(Shader.Find("Standard"));
            copy.name = (m != null ? m.name : "Default-Material") + " (Instance)";
            m_owned.Add(copy);
            return copy;
        }

        // World-space box around what the renderer draws: its mesh bounds under the transform (an empty box at the position without a mesh).
        public Bounds bounds => WorldBounds();

        internal virtual Bounds WorldBounds()
        {
            var filter = GetComponent<MeshFilter>();
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            return mesh != null ? WorldBox(transform, mesh.bounds) : new Bounds(transform.position, Vector3.zero);
        }

        // The axis-aligned world box around a local box under a transform.
        internal static Bounds WorldBox(Transform t, Bounds local)
        {
            Vector3 c = local.center, e = local.extents;
            var world = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return world;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer { }

    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        [System.NonSerialized] Mesh m_ownedMesh; // the copy this filter made or was given through mesh; a clone copies again

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; m_ownedMesh = null; } }

        // The filter's own copy of its mesh, made on first access (an empty mesh when it has none).
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null || !ReferenceEquals(m_Mesh, m_ownedMesh))
                {
                    Mesh copy = m_Mesh != null ? Instantiate(m_Mesh) : new Mesh();
                    copy.name = (m_Mesh != null ? m_Mesh.name : "") + " Instance";
                    m_Mesh = m_ownedMesh = copy;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_ownedMesh = value; }
        }
    }
}
