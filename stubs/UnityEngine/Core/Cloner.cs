// Stand-in for the Unity engine's Instantiate copy: hierarchy clone, serialized-field copy, references remapped into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal enum Pose { World, Local, Given }

        internal static Object Clone(Object original, Transform parent, Pose pose, Vector3 position, Quaternion rotation)
        {
            if (original is null || original.m_destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var go = original is GameObject g ? g : ((Component)original).m_gameObject;
                var map = new Dictionary<Object, Object>();
                CloneGameObject(go, parent, pose, position, rotation, map);
                return map[original];
            }
            var copy = original.CloneAsset();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static void CloneGameObject(GameObject src, Transform parent, Pose pose, Vector3 position, Quaternion rotation, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component, Component)>();
            var created = new List<GameObject>();
            var root = CloneTree(src, null, map, pairs, created);
            root.name = src.name + "(Clone)";
            Transform st = src.m_transform, rt = root.m_transform;
            switch (pose)
            {
                case Pose.World:
                    rt.m_localPosition = st.position; rt.m_localRotation = st.rotation; rt.m_localScale = st.lossyScale;
                    if (parent is not null) rt.SetParent(parent, true);
                    break;
                case Pose.Local:
                    if (parent is not null) rt.SetParent(parent, false);
                    break;
                case Pose.Given:
                    rt.m_localPosition = position; rt.m_localRotation = rotation;
                    if (parent is not null) rt.SetParent(parent, true);
                    rt.m_localScale = st.m_localScale;
                    break;
            }
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            foreach (var g in created) g.m_building = false;
            Lifecycle.SyncTree(root);
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs, List<GameObject> created)
        {
            var g = new GameObject(src.name, src.m_transform is RectTransform) { m_building = true };
            created.Add(g);
            var t = g.m_transform;
            if (parent is not null)
            {
                SceneGraph.s_roots.RemoveAt(SceneGraph.s_roots.Count - 1);
                t.m_parent = parent;
                parent.m_children.Add(t);
            }
            g.m_activeSelf = src.m_activeSelf;
            g.layer = src.layer;
            g.tag = src.tag;
            map[src] = g;
            var st = src.m_transform;
            map[st] = t;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            if (st is RectTransform) pairs.Add((st, t));
            foreach (var c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var d = Component.Create(c.GetType(), g);
                if (c is Behaviour b) ((Behaviour)d).m_enabled = b.m_enabled;
                g.m_components.Add(d);
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var child in st.m_children.ToArray()) CloneTree(child.m_gameObject, t, map, pairs, created);
            return g;
        }

        // ---- serialized field copy ----
        static readonly Assembly s_stubs = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_serializable = new Dictionary<Type, bool>();

        static bool IsEngineBase(Type t) => t == typeof(Transform) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Object) || t == typeof(object) || t == typeof(ValueType);

        // Fields the serializer keeps: public or [SerializeField], not [NonSerialized], static, const or readonly.
        // Stand-in types (this assembly) keep all their instance data fields.
        static FieldInfo[] FieldsOf(Type t)
        {
            if (s_fields.TryGetValue(t, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var b = t; b != null && !IsEngineBase(b); b = b.BaseType)
            {
                bool stub = b.Assembly == s_stubs;
                foreach (var f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (stub || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                }
            }
            return s_fields[t] = list.ToArray();
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in FieldsOf(src.GetType()))
                if (TryCopy(f.GetValue(src), f.FieldType, map, depth, out var v)) f.SetValue(dst, v);
        }

        static bool IsFramework(Type t) => t.Assembly == typeof(object).Assembly || t.Assembly.GetName().Name.StartsWith("System");

        static bool IsSerializable(Type t)
        {
            if (s_serializable.TryGetValue(t, out var ok)) return ok;
            s_serializable[t] = false;   // guards recursion
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) ok = true;
            else if (t.IsArray) ok = t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            else if (IsList(t)) ok = IsSerializable(t.GetGenericArguments()[0]);
            else if (IsFramework(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) ok = false;
            else if (t.IsValueType) ok = t.Assembly == s_stubs || t.IsSerializable;
            else ok = t.IsSerializable;
            return s_serializable[t] = ok;
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = null;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) { result = value; return true; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                result = o is not null && map.TryGetValue(o, out var m) ? m : o;
                return true;
            }
            if (depth > 10 || !IsSerializable(type)) return false;
            if (type.IsArray)
            {
                var et = type.GetElementType();
                var a = value as Array;
                var copy = Array.CreateInstance(et, a?.Length ?? 0);
                for (int i = 0; i < copy.Length; i++)
                    if (TryCopy(a.GetValue(i), et, map, depth + 1, out var v)) copy.SetValue(v, i);
                result = copy;
                return true;
            }
            if (IsList(type))
            {
                var et = type.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(type);
                if (value is IList l)
                    foreach (var item in l) { TryCopy(item, et, map, depth + 1, out var v); list.Add(v); }
                result = list;
                return true;
            }
            if (type.IsValueType)
            {
                if (type.Assembly == s_stubs) { result = value; return true; }
                var box = value ?? Activator.CreateInstance(type);
                CopyFields(box, box, map, depth + 1);
                result = box;
                return true;
            }
            // The copy keeps the value's runtime type; Unity's serializer, without
            // SerializeReference, rebuilds a plain serializable field as its declared type.
            var rtType = value?.GetType() ?? type;
            var inst = rtType.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(rtType, true) : RuntimeHelpers.GetUninitializedObject(rtType);
            if (value != null) CopyFields(value, inst, map, depth + 1);
            result = inst;
            return true;
        }
    }
}
