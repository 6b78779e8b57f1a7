// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine): owner object, lookups, enabled state, coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        [ThreadStatic] static GameObject s_constructing;
        internal GameObject m_gameObject;
        internal bool m_awoken, m_enabledState, m_started;

        /// <summary>
        /// A component created with new, outside Create, gets a null gameObject and no warning
        /// here, while Unity warns that a MonoBehaviour must not be created with new.
        /// </summary>
        public Component() { m_gameObject = s_constructing; s_constructing = null; }

        internal static Component Create(Type type, GameObject owner)
        {
            s_constructing = owner;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_gameObject = owner;
                return c;
            }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_constructing = null; }
        }

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.m_transform;
        internal override string GetName() => m_gameObject is not null ? m_gameObject.name : "";
        internal override void SetName(string value) { if (m_gameObject is not null) m_gameObject.name = value; }
        public string tag { get => m_gameObject.tag; set => m_gameObject.tag = value; }
        public bool CompareTag(string tag) => m_gameObject.CompareTag(tag);

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; m_enabled = value; Lifecycle.SyncComponent(this); }
        }
        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal List<Coroutine> m_coroutines;
        internal bool m_inLive;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_destroyed || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_owner == this) Coroutines.Stop(routine); }
        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var c in Coroutines.s_running.ToArray())
                if (c.m_owner == this && c.m_root == routine) Coroutines.Stop(c);
        }
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }
}
