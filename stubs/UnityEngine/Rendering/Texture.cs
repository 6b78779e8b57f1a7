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

        // Rows run from the bottom (y = 0) up, as in Unity.
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => m_pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != m_pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture size.");
            Array.Copy(colors, m_pixels, colors.Length);
        }

        public Color[] GetPixels() => (Color[])m_pixels.Clone();
        public void Apply() { }
    }
}
