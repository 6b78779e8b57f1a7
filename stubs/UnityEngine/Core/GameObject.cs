// Stand-in for UnityEngine.GameObject (Unity engine): component lists, active state, layers, tags, lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_building;       // being filled by Instantiate: no messages yet
        internal bool m_destroying;
        int m_layer;
        string m_tag = "Untagged";

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (var t in components)
                if (t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            m_transform = rect ? new RectTransform() : new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            SceneGraph.s_roots.Add(m_transform);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_transform; t is not null; t = t.m_parent)
                {
                    var g = t.m_gameObject;
                    if (!g.m_activeSelf || g.m_destroying || g.m_destroyed) return false;
                }
                return true;
            }
        }

        public int layer
        {
            get => m_layer;
            set
            {
                if (value < 0 || value > 31) throw new ArgumentException("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                m_layer = value;
            }
        }
        /// <summary>
        /// Any string is taken as a tag here, while Unity throws for a tag that is not defined in
        /// the tag manager.
        /// </summary>
        public string tag { get => m_tag; set => m_tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_tag == tag;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            Lifecycle.SyncTree(this);
        }

        // ---- AddComponent ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed) throw new NullReferenceException("The object of type 'GameObject' has been destroyed.");
            if (type == typeof(RectTransform))
            {
                if (!(m_transform is RectTransform)) m_transform.SwapForRect();
                return m_transform;
            }
            if (type == typeof(Transform)) { Debug.LogError("Can't add component 'Transform' because one is already present"); return null; }
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) { Debug.LogError($"Can't add component of type '{type.Name}'"); return null; }
            if (Attribute.IsDefined(type, typeof(DisallowMultipleComponent), true) && HasComponentOfKind(type))
            {
                Debug.LogError($"Can't add component '{type.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null && !r.IsAbstract) AddComponent(r);
            var c = Component.Create(type, this);
            m_components.Add(c);
            Lifecycle.SyncComponent(c);
            return c;
        }

        bool HasComponentOfKind(Type type)
        {
            foreach (var c in m_components)
            {
                var ct = c.GetType();
                if (ct == type || ct.IsSubclassOf(type) || type.IsSubclassOf(ct) && Attribute.IsDefined(ct, typeof(DisallowMultipleComponent), true)) return true;
            }
            return false;
        }

        // ---- GetComponent family (T may be an interface) ----
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_components) if (!c.m_destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        internal Component GetComponentInChildren(Type type, bool includeInactive)
        {
            Component found = null;
            WalkChildren(this, includeInactive, g => (found = g.GetComponent(type)) != null);
            return found;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            WalkChildren(this, includeInactive, g => { foreach (var c in g.m_components) if (!c.m_destroyed && c is T t) list.Add(t); return false; });
            return list.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        internal Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t is not null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_gameObject.activeInHierarchy) continue;
                var c = t.m_gameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        // Depth-first, self first; stops when visit returns true.
        internal static bool WalkChildren(GameObject g, bool includeInactive, Func<GameObject, bool> visit)
        {
            if (!includeInactive && !g.activeInHierarchy) return false;
            if (visit(g)) return true;
            var kids = g.m_transform.m_children;
            for (int i = 0; i < kids.Count; i++)
                if (WalkChildren(kids[i].m_gameObject, includeInactive, visit)) return true;
            return false;
        }

        // Active scene objects only.
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            GameObject found = null;
            foreach (var root in SceneGraph.SceneRootTransforms())
                if (WalkChildren(root.m_gameObject, false, g => { if (g.name == name) { found = g; return true; } return false; })) break;
            return found;
        }
    }
}

