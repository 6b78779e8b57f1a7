// Stand-in for UnityEngine.Material and UnityEngine.Shader (Unity engine): data only (colours, numbers, keywords); Shader.Find gives a blank named placeholder.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_byName = new Dictionary<string, Shader>();

        // Never null: any name gets one placeholder shader, the same object for the same name.
        public static Shader Find(string name)
        {
            // Unity's Shader.Find returns null for a name it cannot find; this stub makes a
            // placeholder instead.
            name ??= "";
            if (!s_byName.TryGetValue(name, out var shader) || shader == null)
                s_byName[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        // Properties every material answers to (those of Unity's built-in "Standard" shader that the game sets).
        static readonly HashSet<string> s_wellKnown = new HashSet<string>
            { "_Color", "_EmissionColor", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull" };

        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        Dictionary<string, float> m_floats = new Dictionary<string, float>();
        HashSet<string> m_keywords = new HashSet<string>();
        int m_renderQueue = -1;

        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader), "shader is null");
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            CopyFrom(source);
            name = source.name;
        }

        void CopyFrom(Material source)
        {
            shader = source.shader;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_floats = new Dictionary<string, float>(source.m_floats);
            m_keywords = new HashSet<string>(source.m_keywords);
            m_renderQueue = source.m_renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
        }

        protected override Object CloneObject()
        {
            var copy = (Material)MemberwiseClone();
            copy.CopyFrom(this);
            return copy;
        }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }

        // -1 means "the shader's queue"; the placeholder shaders all use the opaque geometry queue.
        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : (int)Rendering.RenderQueue.Geometry;
            set => m_renderQueue = value;
        }

        /// <summary>
        /// Unity answers from the shader's declared properties; here the fixed names and any name
        /// set before answer true, whatever the shader is.
        /// </summary>
        public bool HasProperty(string name) =>
            s_wellKnown.Contains(name) || m_colors.ContainsKey(name) || m_floats.ContainsKey(name);

        public void SetColor(string name, Color value) => m_colors[name] = value;
        public Color GetColor(string name) =>
            m_colors.TryGetValue(name, out var c) ? c : name == "_Color" ? Color.white : default;

        public void SetFloat(string name, float value) => m_floats[name] = value;
        public float GetFloat(string name) => m_floats.TryGetValue(name, out var f) ? f : 0f;
        public void SetInt(string name, int value) => m_floats[name] = value;

        /// <summary>
        /// Keywords are only stored and affect nothing here, unlike Unity, where they pick shader
        /// variants.
        /// </summary>
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }
}
