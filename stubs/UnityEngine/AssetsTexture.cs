// Stand-in for the Unity engine's textures (UnityEngine): Texture, Texture2D, RenderTexture, Sprite, ImageConversion
// and their enums. Texture2D keeps its pixels (row 0 is the bottom row, as in Unity); LoadImage decodes PNG/JPG through
// StbImageSharp and EncodeToPNG writes a real PNG. Nothing is uploaded or rendered: a RenderTexture stays empty and
// ReadPixels reads black.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3, RGBA32 = 4, RGB565 = 7
    }

    public enum FilterMode { Point = 0, Bilinear = 1 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        protected int m_Width, m_Height;

        public virtual int width { get => m_Width; set => m_Width = value; }
        public virtual int height { get => m_Height; set => m_Height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Every format keeps full 8-bit RGBA here, so RGB24 and RGB565 textures keep the alpha and
        /// precision that Unity would drop.
        /// </summary>
        Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored: no mip levels are kept and colours are stored as given.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        // Copy for Object.Instantiate.
        Texture2D(Texture2D source)
        {
            name = source.name;
            format = source.format;
            m_Width = source.m_Width;
            m_Height = source.m_Height;
            pixels = (Color32[])source.pixels.Clone();
            filterMode = source.filterMode;
            wrapModeU = source.wrapModeU; wrapModeV = source.wrapModeV;
        }

        void Allocate(int w, int h)
        {
            m_Width = Math.Max(1, w);
            m_Height = Math.Max(1, h);
            pixels = new Color32[m_Width * m_Height];
        }

        public TextureFormat format { get; private set; }

        static Texture2D white;

        public static Texture2D whiteTexture => white ??= Filled("UnityWhite", new Color32(255, 255, 255, 255));

        static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c;
            return t;
        }

        // Texel lookup following the wrap mode, as GetPixel does for coordinates outside the texture.
        int Wrap(int i, int size, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    i %= size;
                    return i < 0 ? i + size : i;
                case TextureWrapMode.Mirror:
                {
                    int period = size * 2;
                    i %= period;
                    if (i < 0) i += period;
                    return i < size ? i : period - 1 - i;
                }
                case TextureWrapMode.MirrorOnce:
                    if (i < 0) i = -1 - i;
                    return Math.Min(i, size - 1);
                default:
                    return i < 0 ? 0 : i >= size ? size - 1 : i;
            }
        }

        Color32 Texel(int x, int y) => pixels[Wrap(y, m_Height, wrapModeV) * m_Width + Wrap(x, m_Width, wrapModeU)];

        public Color GetPixel(int x, int y) => Texel(x, y);

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            pixels[y * m_Width + x] = color;
        }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            var r = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = pixels[(y + j) * m_Width + x + i];
            return r;
        }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels(Color[] colors) => SetPixels(0, 0, m_Width, m_Height, colors);

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than array size");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    pixels[(y + j) * m_Width + x + i] = colors[j * blockWidth + i];
        }

        public void SetPixels32(Color32[] colors) => SetPixels32(0, 0, m_Width, m_Height, colors);

        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            CheckBlock(x, y, blockWidth, blockHeight);
            if (colors == null || colors.Length < blockWidth * blockHeight)
                throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than array size");
            for (int j = 0; j < blockHeight; j++)
                Array.Copy(colors, j * blockWidth, pixels, (y + j) * m_Width + x, blockWidth);
        }

        void CheckBlock(int x, int y, int w, int h)
        {
            if (x < 0 || y < 0 || w < 0 || h < 0 || x + w > m_Width || y + h > m_Height)
                throw new ArgumentException($"Texture rectangle is out of bounds ({x}, {y}, {w}, {h} in {m_Width}x{m_Height})");
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Does nothing, so with makeNoLongerReadable the pixels stay readable, where Unity drops
        /// its CPU copy and later reads fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Nothing is ever rendered here, so the screen or render target reads as opaque black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // Only the rectangle's size is used: its x and y are ignored, and texels falling
            // outside this texture are dropped without an error.
            int w = (int)source.width, h = (int)source.height;
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    SetPixel(destX + i, destY + j, Color.black);
        }

        // Used by ImageConversion.
        internal bool Decode(byte[] data)
        {
            // Bad data leaves the texture unchanged here, where Unity replaces it with a small red
            // question-mark image.
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try
            {
                // StbImageSharp also decodes formats such as BMP, TGA and GIF, which Unity's
                // LoadImage does not accept.
                img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (img == null || img.Data == null || img.Width <= 0 || img.Height <= 0) return false;
            int w = img.Width, h = img.Height;
            Allocate(w, h);
            format = TextureFormat.RGBA32;
            // the image's first row is its top; Unity's row 0 is the bottom
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4;
                for (int x = 0; x < w; x++, src += 4)
                    pixels[y * w + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2], img.Data[src + 3]);
            }
            return true;
        }

        // A real PNG: 8-bit RGBA (RGB for RGB24), rows top first.
        internal byte[] Png()
        {
            bool alpha = format != TextureFormat.RGB24 && format != TextureFormat.RGB565;
            int channels = alpha ? 4 : 3;
            var raw = new byte[(m_Width * channels + 1) * m_Height];
            int k = 0;
            for (int y = m_Height - 1; y >= 0; y--)
            {
                raw[k++] = 0; // no filter
                for (int x = 0; x < m_Width; x++)
                {
                    Color32 c = pixels[y * m_Width + x];
                    raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b;
                    if (alpha) raw[k++] = c.a;
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78); zlib.WriteByte(0x9C);
            using (var deflate = new DeflateStream(zlib, CompressionLevel.Fastest, true)) deflate.Write(raw, 0, raw.Length);
            WriteBE(zlib, Adler32(raw));

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            var ihdr = new MemoryStream();
            WriteBE(ihdr, (uint)m_Width); WriteBE(ihdr, (uint)m_Height);
            ihdr.WriteByte(8); ihdr.WriteByte((byte)(alpha ? 6 : 2)); ihdr.WriteByte(0); ihdr.WriteByte(0); ihdr.WriteByte(0);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", zlib.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteBE(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteBE(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Array.Copy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            WriteBE(s, Crc32(body));
        }

        static uint[] crcTable;

        static uint Crc32(byte[] data)
        {
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    t[n] = c;
                }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }
            return (b << 16) | a;
        }
    }

    public static class ImageConversion
    {
        // Decodes PNG (or JPG) bytes into the texture, resizing it; false (texture untouched) on bad data.
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Decode(data);
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.Png();
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// depth and format are ignored: only the size is kept, and no GPU memory is made.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
        }

        public static RenderTexture active { get; set; }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Only the texture's name is kept; rect, pivot and pixelsPerUnit are dropped.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite
            {
                name = texture != null ? texture.name : "",
            };
    }
}
