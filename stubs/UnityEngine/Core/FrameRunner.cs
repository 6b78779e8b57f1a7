// Stand-in for the Unity player loop: the host runs frames with FrameRunner; prefabs live in PrefabStore.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class FrameRunner
    {
        public static float StepSeconds { get; set; } = 1f / 60f;
        public static bool QuitRequested { get; internal set; }
        public static event Action FrameStarting;
        public static event Action FrameEnded;
        // Raised by ResetWorld so other stand-ins can clear their static state.
        public static event Action WorldReset;

        static readonly List<MonoBehaviour> s_live = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float due)> s_pendingDestroys = new List<(Object, float)>();

        internal static void OnEnabled(MonoBehaviour mb)
        {
            if (!mb.m_inLive) { mb.m_inLive = true; s_live.Add(mb); }
            if (!mb.m_started) s_pendingStart.Add(mb);
        }

        public static void Step()
        {
            Time.s_frameCount++;
            FrameStarting?.Invoke();

            // Starts (also of behaviours enabled by another Start in this phase).
            while (s_pendingStart.Count > 0)
            {
                var batch = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                foreach (var mb in batch)
                {
                    if (mb.m_started || mb.m_destroyed || !mb.m_enabledState) continue;
                    mb.m_started = true;
                    var r = Lifecycle.Call(mb, Lifecycle.For(mb.GetType()).Start);
                    if (r is System.Collections.IEnumerator e && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy) mb.StartCoroutine(e);
                }
            }

            s_live.RemoveAll(mb => { if (mb.m_enabledState && !mb.m_destroyed) return false; mb.m_inLive = false; return true; });
            var live = s_live.ToArray();
            // Step has no FixedUpdate phase, while Unity's player loop also calls FixedUpdate at a
            // fixed timestep before Update.
            foreach (var mb in live)
            {
                var m = Lifecycle.For(mb.GetType()).Update;
                if (m != null && mb.m_enabledState && mb.m_started && !mb.m_destroyed) Lifecycle.Call(mb, m);
            }
            Coroutines.ResumeFrame();
            foreach (var mb in live)
            {
                var m = Lifecycle.For(mb.GetType()).LateUpdate;
                if (m != null && mb.m_enabledState && mb.m_started && !mb.m_destroyed) Lifecycle.Call(mb, m);
            }
            Coroutines.ResumeEndOfFrame();

            float end = (float)Time.s_time + StepSeconds * 0.999f;
            while (true)
            {
                var due = s_pendingDestroys.FindAll(d => d.due <= end);
                if (due.Count == 0) break;
                s_pendingDestroys.RemoveAll(d => d.due <= end);
                foreach (var d in due) { d.obj.m_pendingDestroy = false; Object.DestroyImmediate(d.obj); }
            }

            Time.s_time += StepSeconds;
            FrameEnded?.Invoke();
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Step(); }
        public static void RunSeconds(float seconds) => Run((int)Math.Ceiling(seconds / StepSeconds - 1e-3));

        public static IReadOnlyList<GameObject> SceneRoots() => SceneGraph.SceneRootTransforms().ConvertAll(t => t.m_gameObject);

        // Destroys every object (prefabs included) and clears the stand-in's static state; for tests.
        public static void ResetWorld()
        {
            foreach (var t in SceneGraph.s_roots.ToArray()) Object.DestroyImmediate(t.m_gameObject);
            SceneGraph.s_roots.Clear();
            PrefabStore.s_root = null;
            s_live.Clear(); s_pendingStart.Clear(); s_pendingDestroys.Clear();
            foreach (var co in Coroutines.s_running.ToArray()) Coroutines.Stop(co);
            Time.s_time = 0; Time.s_frameCount = 0;
            QuitRequested = false;
            LayerMask.ResetNames();
            Resources.s_assets.Clear();
            WorldReset?.Invoke();
        }
    }

    public static class PrefabStore
    {
        internal static GameObject s_root;

        // An inactive object outside the scene: objects under it are never awakened, updated or found.
        public static Transform Root
        {
            get
            {
                if (s_root is null || s_root.m_destroyed)
                {
                    s_root = new GameObject("PrefabStore");
                    s_root.m_activeSelf = false;
                }
                return s_root.m_transform;
            }
        }

        public static GameObject Add(GameObject go) { go.transform.SetParent(Root, false); return go; }
    }
}
