// Stand-in for UnityEngine.LayerMask (Unity engine): a bit mask plus the layer-name table the host sets.
namespace UnityEngine
{
    public struct LayerMask
    {
        static readonly string[] s_names = new string[32];
        static LayerMask() => ResetNames();

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>
        /// Not a Unity API: Unity takes layer names from the project's tag manager and has no
        /// runtime setter.
        /// </summary>
        public static void SetLayerName(int layer, string name) => s_names[layer] = name;
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++) if (s_names[i] == layerName) return i;
            return -1;
        }
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }

        // The engine's built-in layers.
        internal static void ResetNames()
        {
            System.Array.Clear(s_names, 0, 32);
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
        }
    }
}
