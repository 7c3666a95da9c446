// Stand-in for the Unity engine: a 2D texture, state only.
using System;

namespace UnityEngine
{
    /// <summary>A 2D image whose pixels are held as state; Apply uploads nothing.</summary>
    public class Texture2D : Texture
    {
        private Color32[] pixels;

        // For Addressables' blank placeholders.
        internal Texture2D()
        {
            pixels = Array.Empty<Color32>();
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void Apply()
        {
        }
    }
}
