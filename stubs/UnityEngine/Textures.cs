// Stand-in for UnityEngine (engine, not rebuilt): textures holding real pixels, render textures, Blit, sprites and materials.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        // Rows from the bottom, as Unity counts them: pixel (x, y) is pixels[y * width + x].
        internal Color32[] pixels = Array.Empty<Color32>();
        internal int w, h;
        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal override void AfterCopy() => pixels = (Color32[])pixels.Clone();

        internal void Resize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture size must not be negative.");
            w = width; h = height;
            pixels = new Color32[width * height];
        }

        // Nearest pixel at uv, clamped to the edges.
        internal Color32 Sample(float u, float v)
        {
            if (w == 0 || h == 0) return default;
            int x = Mathf.Clamp((int)Math.Floor(u * w), 0, w - 1), y = Mathf.Clamp((int)Math.Floor(v * h), 0, h - 1);
            return pixels[y * w + x];
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        /// <summary>
        /// The mipChain argument is ignored, so this texture never has a mip chain, while Unity
        /// builds mip levels when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            format = textureFormat;
            // A new Unity texture starts grey: 205 in every channel.
            Array.Fill(pixels, new Color32(205, 205, 205, 205));
        }

        private static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(_white.pixels, new Color32(255, 255, 255, 255));
                }
                return _white;
            }
        }

        public bool Reinitialize(int width, int height) { Resize(width, height); return true; }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException($"SetPixels32 needs {pixels.Length} pixels, got {colors?.Length}.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public Color[] GetPixels() => GetPixels(0, 0, w, h);
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > w || y + blockHeight > h)
                throw new ArgumentException($"GetPixels({x}, {y}, {blockWidth}, {blockHeight}) is outside the {w}x{h} texture.");
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = pixels[(y + j) * w + x + i];
            return result;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (colors == null || colors.Length != blockWidth * blockHeight || x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h)
                throw new ArgumentException("SetPixels: the block does not fit the texture or the array size is wrong.");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, regardless of wrapMode, while Unity
        /// clamps or repeats them according to wrapMode.
        /// </summary>
        public Color GetPixel(int x, int y) => w == 0 || h == 0 ? Color.clear : pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
        }

        /// <summary>
        /// Both overloads do nothing because readers here use the pixel array directly, while in
        /// Unity Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from RenderTexture.active (a rect with a bottom-left origin) to (destX, destY) here.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active ?? throw new InvalidOperationException("ReadPixels needs an active RenderTexture (the screen is not simulated).");
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int fx = sx + i, fy = sy + j, tx = destX + i, ty = destY + j;
                    if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = from.pixels[fy * from.w + fx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        private static readonly List<RenderTexture> Pool = new();

        public int depth { get; private set; }
        public RenderTextureFormat format { get; private set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            Resize(width, height);
            this.depth = depth;
            this.format = format;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.ARGB32)
        {
            int i = Pool.FindIndex(t => t && t.w == width && t.h == height && t.depth == depthBuffer && t.format == format);
            if (i < 0) return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            RenderTexture found = Pool[i];
            Pool.RemoveAt(i);
            return found;
        }
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !Pool.Contains(temp)) Pool.Add(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        // Destination pixel (x, y) takes the source pixel at uv = (x + 0.5) / size * scale + offset.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            RenderTexture target = dest ?? RenderTexture.active;
            if (source == null || target == null) return;
            var result = new Color32[target.w * target.h];
            for (int y = 0; y < target.h; y++)
                for (int x = 0; x < target.w; x++)
                    result[y * target.w + x] = source.Sample((x + 0.5f) / target.w * scale.x + offset.x, (y + 0.5f) / target.h * scale.y + offset.y);
            target.pixels = result;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
                throw new ArgumentException($"Sprite rect {rect} is outside the {texture.width}x{texture.height} texture.");
            // Unity takes the pivot as a fraction of the rect and keeps it in pixels.
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;
    }
}
