// Stand-in for UnityEngine.Texture and Texture2D (Unity engine): a pixel array kept as data.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int m_width, m_height;
        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored here; Unity allocates mipmaps when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            m_width = width; m_height = height;
            format = textureFormat;
            m_pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        protected override Object CloneObject()
        {
            var copy = (Texture2D)MemberwiseClone();
            copy.m_pixels = (Color[])m_pixels.Clone();
            return copy;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture size.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        /// <summary>
        /// Empty here; Unity's Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }
}
