// Stand-in for UnityEngine.Resources (Unity engine): returns the assets the host registered under a path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> s_assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static void Register(string path, Object asset) => s_assets[path] = asset;
        public static Object Load(string path) => path != null && s_assets.TryGetValue(path, out var o) && o != null ? o : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;
    }
}
