// Stand-in for UnityEngine.LineRenderer (Unity engine): data only (points, widths, drawing options).
using System;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] bool m_UseWorldSpace = true;
        [SerializeField] float m_StartWidth = 1f, m_EndWidth = 1f;
        [SerializeField] int m_NumCapVertices;
        [SerializeField] LineTextureMode m_TextureMode;
        [SerializeField] LineAlignment m_Alignment;

        public int positionCount
        {
            get => m_Positions.Length;
            set { var p = m_Positions; Array.Resize(ref p, Math.Max(0, value)); m_Positions = p; }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions) => Array.Copy(positions, m_Positions, Math.Min(positions.Length, m_Positions.Length));

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public int numCapVertices { get => m_NumCapVertices; set => m_NumCapVertices = value; }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }
        public LineAlignment alignment { get => m_Alignment; set => m_Alignment = value; }

        // The world box around the points.
        internal override Bounds WorldBounds()
        {
            // The box covers only the points and leaves out the line widths, whereas Unity's line
            // bounds take in the drawn width.
            if (m_Positions.Length == 0) return new Bounds(transform.position, Vector3.zero);
            Bounds b = default;
            for (int i = 0; i < m_Positions.Length; i++)
            {
                Vector3 p = useWorldSpace ? m_Positions[i] : transform.TransformPoint(m_Positions[i]);
                if (i == 0) b = new Bounds(p, Vector3.zero); else b.Encapsulate(p);
            }
            return b;
        }
    }
}
