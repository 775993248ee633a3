// Stand-in for the engine's textures and sprites (UnityEngine): pixels kept in memory, rows counted from the bottom as in the engine.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;
        private Color32[] _pixels;

        public TextureFormat format { get; private set; }
        public int applyCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored here and no mip levels are kept, whereas the engine allocates a mip
        /// chain when it is true; pixels are held as Color32 whatever the format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            name = "";
            Reinitialize(width, height);
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_white == null)
                {
                    s_white = new Texture2D(4, 4) { name = "UnityWhite" };
                    var px = s_white._pixels;
                    for (int i = 0; i < px.Length; i++) px[i] = new Color32(255, 255, 255, 255);
                }
                return s_white;
            }
        }

        public bool Reinitialize(int width, int height)
        {
            if (width <= 0 || height <= 0) return false;
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
            return true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            _pixels[y * width + x] = color;
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than provided");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        /// <summary>
        /// Only counts calls here; updateMipmaps and makeNoLongerReadable are ignored, so pixels
        /// stay readable afterwards, unlike the engine, where makeNoLongerReadable set to true
        /// drops the CPU copy of the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            applyCount++;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite
            {
                texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit, name = texture.name,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
            };
        }
    }
}
