// Stand-in for UnityEngine.Object (Unity engine): null semantics of destroyed objects, names, ids, Instantiate, Destroy, Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_nextId;
        readonly int m_instanceId = ++s_nextId;
        internal int m_cloneId;          // a fresh id given by Instantiate to memberwise clones
        internal bool m_destroyed;
        internal bool m_pendingDestroy;
        string m_name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_name;
        internal virtual void SetName(string value) => m_name = value;

        public int GetInstanceID() => m_cloneId != 0 ? m_cloneId : m_instanceId;

        public override string ToString() => m_destroyed ? "null" : $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => GetInstanceID();

        static bool IsNull(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Hook for plain assets (Mesh, Material, ...): the copy Instantiate returns. Default: a shallow copy.
        protected virtual Object CloneObject() => (Object)MemberwiseClone();

        // ---- Instantiate ----
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, Cloner.Pose.World, default, default);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Cloner.Clone(original, parent, instantiateInWorldSpace ? Cloner.Pose.World : Cloner.Pose.Local, default, default);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
            => Cloner.Clone(original, null, Cloner.Pose.Given, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
            => Cloner.Clone(original, parent, Cloner.Pose.Given, position, rotation);
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        internal Object CloneAsset()
        {
            Object copy = CloneObject();
            if (!ReferenceEquals(copy, this) && copy.m_instanceId == m_instanceId) copy.m_cloneId = ++s_nextId;
            copy.m_destroyed = false; copy.m_pendingDestroy = false;
            return copy;
        }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj) || obj.m_pendingDestroy) return;
            obj.m_pendingDestroy = true;
            FrameRunner.s_pendingDestroys.Add((obj, Time.time + Math.Max(0f, t)));
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) Lifecycle.DestroyNow(obj); }
        /// <summary>
        /// Does nothing in this stub. In Unity, it keeps the object alive through later scene
        /// loads; this host never loads another scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Find ----
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var list = new List<T>();
            SceneGraph.Collect(typeof(T), includeInactive, o => { list.Add((T)o); return false; });
            return list.ToArray();
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            T found = null;
            SceneGraph.Collect(typeof(T), includeInactive, o => { found = (T)o; return true; });
            return found;
        }
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>(false);
    }
}
