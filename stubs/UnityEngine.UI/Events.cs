// Stand-in for UnityEngine.Events (UnityAction, UnityEvent, UnityEvent<T>): runtime listeners called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Runtime listener list; Invoke works on a snapshot, so listeners may add or remove listeners meanwhile.</summary>
    public abstract class UnityEventBase
    {
        private List<Delegate> _calls;
        private List<Delegate> Calls => _calls ??= new List<Delegate>();

        protected void Add(Delegate call) { if (call != null) Calls.Add(call); }
        protected void Remove(Delegate call) { if (call != null) Calls.RemoveAll(d => d.Equals(call)); }
        public void RemoveAllListeners() => Calls.Clear();
        protected Delegate[] Snapshot() => Calls.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (var d in Snapshot()) ((UnityAction)d)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0); }
    }
}
