// Stand-in for the Unity engine's script lifecycle: messages found by name, Awake/OnEnable/OnDisable/OnDestroy, destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy;
        }

        static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();

        internal static Messages For(Type type)
        {
            if (s_cache.TryGetValue(type, out var m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
            };
            s_cache[type] = m;
            return m;
        }

        static bool IsEngineBase(Type t) => t == typeof(MonoBehaviour) || t == typeof(Behaviour) || t == typeof(Component)
            || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object);

        // The most derived parameterless instance method of that name, private ones and inherited ones included.
        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && !IsEngineBase(t); t = t.BaseType)
                foreach (var mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == 0 && !mi.IsGenericMethodDefinition) return mi;
            return null;
        }

        // Calls a message; exceptions are logged and the caller goes on, as in the engine.
        internal static object Call(Object target, MethodInfo method)
        {
            if (method == null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        // Brings one component's awake/enabled state in line with its object and enabled flag.
        internal static void SyncComponent(Component c)
        {
            var go = c.m_gameObject;
            if (c.m_destroyed || go is null || go.m_building) return;
            bool active = go.activeInHierarchy;
            var mb = c as MonoBehaviour;
            if (active && !c.m_awoken)
            {
                c.m_awoken = true;
                if (mb is not null) Call(mb, For(mb.GetType()).Awake);
                if (c.m_destroyed) return;
                active = go.activeInHierarchy;
            }
            bool shouldEnable = active && (!(c is Behaviour b) || b.m_enabled);
            if (shouldEnable && !c.m_enabledState)
            {
                c.m_enabledState = true;
                if (mb is not null)
                {
                    FrameRunner.OnEnabled(mb);
                    Call(mb, For(mb.GetType()).OnEnable);
                }
            }
            else if (!shouldEnable && c.m_enabledState)
            {
                c.m_enabledState = false;
                if (mb is not null) Call(mb, For(mb.GetType()).OnDisable);
            }
            if (!active && mb is not null) Coroutines.StopAll(mb);
        }

        internal static void SyncTree(GameObject go)
        {
            if (go.m_building || go.m_destroyed) return;
            foreach (var c in go.m_components.ToArray()) SyncComponent(c);
            foreach (var child in go.m_transform.m_children.ToArray()) SyncTree(child.m_gameObject);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_destroyed) return;
            switch (o)
            {
                case GameObject g: DestroyGameObject(g); break;
                case Transform t: Debug.LogError($"Destroying the transform component of '{t.name}' is not permitted. Destroy the GameObject instead."); break;
                case Component c: DestroyComponent(c); break;
                case ScriptableObject so:
                    var m = For(so.GetType());
                    Call(so, m.OnDisable); Call(so, m.OnDestroy);
                    so.m_destroyed = true;
                    break;
                default: o.m_destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject g)
        {
            var all = new List<GameObject>();
            GameObject.WalkChildren(g, true, x => { all.Add(x); return false; });
            foreach (var x in all) x.m_destroying = true;
            foreach (var x in all) foreach (var c in x.m_components.ToArray()) SyncComponent(c);   // OnDisable, coroutines stop
            foreach (var x in all)
                foreach (var c in x.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) Call(mb, For(mb.GetType()).OnDestroy);
            var t = g.m_transform;
            t.SiblingList().Remove(t);
            t.m_parent = null;
            foreach (var x in all)
            {
                foreach (var c in x.m_components) c.m_destroyed = true;
                x.m_destroyed = true;
            }
        }

        static void DestroyComponent(Component c)
        {
            var mb = c as MonoBehaviour;
            if (c.m_enabledState)
            {
                c.m_enabledState = false;
                if (mb is not null) Call(mb, For(mb.GetType()).OnDisable);
            }
            if (mb is not null)
            {
                Coroutines.StopAll(mb);
                if (mb.m_awoken) Call(mb, For(mb.GetType()).OnDestroy);
            }
            c.m_gameObject?.m_components.Remove(c);
            c.m_destroyed = true;
        }
    }

    internal static class SceneGraph
    {
        internal static readonly List<Transform> s_roots = new List<Transform>();

        internal static List<Transform> SceneRootTransforms()
        {
            var list = new List<Transform>();
            foreach (var t in s_roots)
                if (!t.m_destroyed && !ReferenceEquals(t.m_gameObject, PrefabStore.s_root)) list.Add(t);
            return list;
        }

        // Depth-first over the scene (prefabs excluded); stops when add returns true.
        internal static void Collect(Type type, bool includeInactive, Func<Object, bool> add)
        {
            foreach (var root in SceneRootTransforms())
            {
                bool stop = GameObject.WalkChildren(root.m_gameObject, includeInactive, g =>
                {
                    if (type == typeof(GameObject) || type == typeof(Object)) { if (add(g)) return true; if (type == typeof(GameObject)) return false; }
                    foreach (var c in g.m_components.ToArray())
                        if (!c.m_destroyed && type.IsInstanceOfType(c) && add(c)) return true;
                    return false;
                });
                if (stop) return;
            }
        }
    }
}
