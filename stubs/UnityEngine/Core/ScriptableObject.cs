// Stand-in for UnityEngine.ScriptableObject (Unity engine): data objects made by CreateInstance, with Awake/OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => Wake((ScriptableObject)Activator.CreateInstance(type, true));

        internal static ScriptableObject Wake(ScriptableObject so)
        {
            var m = Lifecycle.For(so.GetType());
            Lifecycle.Call(so, m.Awake);
            Lifecycle.Call(so, m.OnEnable);
            return so;
        }

        // Instantiate: a fresh instance with the serialized fields copied.
        protected override Object CloneObject()
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            Cloner.CopyFields(this, copy, new System.Collections.Generic.Dictionary<Object, Object>());
            return Wake(copy);
        }
    }
}
