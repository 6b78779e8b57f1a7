// Stand-in for UnityEngine.Collider and its Sphere, Box, Capsule and Mesh kinds (Unity engine): real ray intersection in world space; a mesh collider is its mesh's bounds box.
using System;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        // World-space box around the collider.
        public abstract Bounds bounds { get; }

        // This collider alone; no hit when it or its object is off, or when the ray starts inside.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive || !Intersect(ray, out float distance, out Vector3 normal) || distance > maxDistance) return false;
            hitInfo = new RaycastHit { collider = this, distance = distance, point = ray.GetPoint(distance), normal = normal };
            return true;
        }

        internal bool IsLive => this != null && m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        // Distance along the (unit) ray direction to the first surface point in front of the origin, and the world normal there.
        internal abstract bool Intersect(Ray ray, out float distance, out Vector3 normal);

        internal static float MaxAbs(float a, float b) => MathF.Max(MathF.Abs(a), MathF.Abs(b));

        // A box given in the transform's local space: the ray is taken into local space (position, rotation and scale),
        // so a local parameter is a world distance; the normal goes back by the inverse transpose.
        internal static bool IntersectLocalBox(Transform t, Vector3 center, Vector3 size, Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformVector(ray.direction);
            Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1; float sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - o[i]) / d[i], t2 = (max[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); s = 1f; }
                if (t1 > tNear) { tNear = t1; axis = i; sign = s; }
                tFar = MathF.Min(tFar, t2);
                if (tNear > tFar) return false;
            }
            if (axis < 0 || tNear < 0f) return false; // starts inside
            distance = tNear;
            var n = Vector3.zero; n[axis] = sign;
            Vector3 scale = t.lossyScale;
            var inv = new Vector3(scale.x != 0f ? n.x / scale.x : 0f, scale.y != 0f ? n.y / scale.y : 0f, scale.z != 0f ? n.z / scale.z : 0f);
            normal = t.TransformDirection(inv).normalized;
            return true;
        }

        // Unit ray against a sphere; the entry point only (no hit from inside).
        internal static bool IntersectSphere(Vector3 c, float r, Ray ray, out float distance)
        {
            distance = 0f;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), cc = Vector3.Dot(oc, oc) - r * r;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            distance = -b - MathF.Sqrt(disc);
            return distance >= 0f;
        }
    }

    public class SphereCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }

        // As in Unity, a scaled sphere stays a sphere, with the radius scaled by the largest axis.
        Vector3 WorldCenter => transform.TransformPoint(m_Center);
        float WorldRadius { get { Vector3 s = transform.lossyScale; return m_Radius * MathF.Max(MaxAbs(s.x, s.y), MathF.Abs(s.z)); } }

        public override Bounds bounds => new Bounds(WorldCenter, Vector3.one * (2f * WorldRadius));

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            normal = Vector3.zero;
            Vector3 c = WorldCenter;
            if (!IntersectSphere(c, WorldRadius, ray, out distance)) return false;
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        public override Bounds bounds => Renderer.WorldBox(transform, new Bounds(m_Center, m_Size));

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
            => IntersectLocalBox(transform, m_Center, m_Size, ray, out distance, out normal);
    }

    public class CapsuleCollider : Collider
    {
        [SerializeField] Vector3 m_Center;
        [SerializeField] float m_Radius = 0.5f;
        [SerializeField] float m_Height = 2f;
        [SerializeField] int m_Direction = 1; // 0 = X, 1 = Y, 2 = Z

        public Vector3 center { get => m_Center; set => m_Center = value; }
        public float radius { get => m_Radius; set => m_Radius = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public int direction { get => m_Direction; set => m_Direction = value; }

        // World segment ends and radius: as in Unity, the radius scales by the larger of the two cross axes, the height by its own axis.
        void World(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int d = Math.Clamp(m_Direction, 0, 2);
            r = m_Radius * MaxAbs(s[(d + 1) % 3], s[(d + 2) % 3]);
            float half = MathF.Max(m_Height * MathF.Abs(s[d]) * 0.5f - r, 0f);
            var axis = Vector3.zero; axis[d] = 1f;
            Vector3 c = transform.TransformPoint(m_Center), dir = transform.TransformDirection(axis).normalized;
            a = c - dir * half; b = c + dir * half;
        }

        public override Bounds bounds
        {
            get
            {
                World(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * (2f * r));
                box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
                return box;
            }
        }

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            distance = 0f; normal = Vector3.zero;
            World(out Vector3 a, out Vector3 b, out float r);
            Vector3 o = ray.origin, d = ray.direction, ba = b - a;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return false; // starts inside
            float best = float.PositiveInfinity;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                // Side of the cylinder between the ends.
                Vector3 oa = o - a;
                float bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba;
                float h = qb * qb - qa * qc;
                if (qa > 1e-12f && h >= 0f)
                {
                    float tc = (-qb - MathF.Sqrt(h)) / qa, y = baoa + tc * bard;
                    if (tc >= 0f && y > 0f && y < baba) best = tc;
                }
            }
            if (IntersectSphere(a, r, ray, out float ta)) best = MathF.Min(best, ta);
            if (IntersectSphere(b, r, ray, out float tb)) best = MathF.Min(best, tb);
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 p = ray.GetPoint(best);
            normal = (p - ClosestOnSegment(a, b, p)).normalized;
            return true;
        }

        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            return a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / len2, 0f, 1f);
        }
    }

    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_Mesh;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        Bounds LocalBox => m_Mesh != null ? m_Mesh.bounds : default;

        public override Bounds bounds => Renderer.WorldBox(transform, LocalBox);

        internal override bool Intersect(Ray ray, out float distance, out Vector3 normal)
        {
            if (m_Mesh == null) { distance = 0f; normal = Vector3.zero; return false; }
            return IntersectLocalBox(transform, LocalBox.center, LocalBox.size, ray, out distance, out normal);
        }
    }
}
