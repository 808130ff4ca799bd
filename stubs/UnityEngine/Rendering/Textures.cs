// Stand-in for the Unity engine's textures and sprites (UnityEngine): Texture2D keeps its size and
// pixels; images are read and written as PNG (a JPEG is read for its size only); nothing is drawn.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        public TextureFormat format { get; private set; } = TextureFormat.RGBA32;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored here and no mip levels are made, whereas Unity builds a mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Reinitialize(width, height);
            format = textureFormat;
        }

        void Reinitialize(int w, int h)
        {
            base.width = Math.Max(1, w);
            base.height = Math.Max(1, h);
            pixels = new Color32[base.width * base.height];
        }

        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }

        /// <summary>
        /// Apply does nothing in this stub because no pixels are ever uploaded, whereas Unity
        /// copies the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Reads from RenderTexture.active: the stand-in renders nothing, so the area reads as black.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int px = destX + x, py = destY + y;
                    // Pixels past the right or top edge are skipped silently here, whereas Unity
                    // logs an error for reading pixels out of bounds.
                    if (px < width && py < height) pixels[py * width + px] = new Color32(0, 0, 0, 255);
                }
            }
        }

        /// <summary>Reads a PNG (size and pixels) or a JPEG (size; pixels grey); false for other data.</summary>
        public bool LoadImage(byte[] data)
        {
            if (data == null || data.Length < 24) return false;
            if (Png.TryDecode(data, out int w, out int h, out Color32[] decoded))
            {
                // The format property keeps its old value after loading, whereas Unity switches
                // the texture to ARGB32 for a PNG and to RGB24 for a JPEG.
                Reinitialize(w, h);
                pixels = decoded;
                return true;
            }
            if (Jpeg.TryReadSize(data, out w, out h))
            {
                Reinitialize(w, h);
                for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(128, 128, 128, 255);
                return true;
            }
            return false;
        }

        public byte[] EncodeToPNG() => Png.Encode(width, height, pixels);
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
        /// <summary>The stand-in writes no JPEG codec: the image is encoded as PNG, which LoadImage reads back.</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => tex.EncodeToPNG();
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.LoadImage(data);
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        /// <summary>
        /// depth is ignored because the stub has no depth buffer, whereas Unity allocates one with
        /// that many bits.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Release does nothing here, whereas Unity frees the render texture's GPU resources.
        /// </summary>
        public void Release() { }
    }

    public partial class Sprite
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        /// <summary>
        /// pixelsPerUnit is neither used nor stored, so the sprite cannot report it as a Unity
        /// sprite does.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture != null ? texture.name : "" };
    }

    static class Jpeg
    {
        internal static bool TryReadSize(byte[] d, out int w, out int h)
        {
            w = h = 0;
            if (d[0] != 0xFF || d[1] != 0xD8) return false;
            int i = 2;
            while (i + 9 < d.Length)
            {
                if (d[i] != 0xFF) { i++; continue; }
                byte marker = d[i + 1];
                int length = (d[i + 2] << 8) | d[i + 3];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                {
                    h = (d[i + 5] << 8) | d[i + 6];
                    w = (d[i + 7] << 8) | d[i + 8];
                    return w > 0 && h > 0;
                }
                i += 2 + length;
            }
            return false;
        }
    }

    /// <summary>A small PNG codec: 8-bit RGB/RGBA/grey, non-interlaced.</summary>
    static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        internal static byte[] Encode(int w, int h, Color32[] px)
        {
            var raw = new MemoryStream();
            // Unity's rows go bottom-up; PNG's top-down.
            for (int y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Fastest, true)) raw.WriteTo(zs);
            var o = new MemoryStream();
            o.Write(Signature, 0, 8);
            var ihdr = new byte[13];
            Put(ihdr, 0, w); Put(ihdr, 4, h); ihdr[8] = 8; ihdr[9] = 6;
            Chunk(o, "IHDR", ihdr);
            Chunk(o, "IDAT", z.ToArray());
            Chunk(o, "IEND", new byte[0]);
            return o.ToArray();
        }

        internal static bool TryDecode(byte[] d, out int w, out int h, out Color32[] px)
        {
            w = h = 0;
            px = null;
            for (int i = 0; i < 8; i++) if (d[i] != Signature[i]) return false;
            int pos = 8, colorType = 6, depth = 8, interlace = 0;
            var idat = new MemoryStream();
            while (pos + 8 <= d.Length)
            {
                int len = Get(d, pos);
                string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
                if (type == "IHDR")
                {
                    w = Get(d, pos + 8); h = Get(d, pos + 12);
                    depth = d[pos + 16]; colorType = d[pos + 17]; interlace = d[pos + 20];
                }
                else if (type == "IDAT") idat.Write(d, pos + 8, len);
                else if (type == "IEND") break;
                pos += 12 + len;
            }
            if (w <= 0 || h <= 0) return false;
            px = new Color32[w * h];
            int channels = colorType == 6 ? 4 : colorType == 2 ? 3 : colorType == 4 ? 2 : colorType == 0 ? 1 : 0;
            // A paletted, 16-bit or interlaced PNG still gives true with its size set and every
            // pixel left transparent black, whereas Unity decodes such images.
            if (depth != 8 || interlace != 0 || channels == 0) return true;
            byte[] data;
            try
            {
                idat.Position = 0;
                using var zs = new ZLibStream(idat, CompressionMode.Decompress);
                var m = new MemoryStream();
                zs.CopyTo(m);
                data = m.ToArray();
            }
            catch (Exception)
            {
                return true;
            }
            int stride = w * channels;
            var prev = new byte[stride];
            var row = new byte[stride];
            for (int y = 0; y < h; y++)
            {
                int start = y * (stride + 1);
                if (start + stride >= data.Length + 0 && start + stride > data.Length - 1) break;
                byte filter = data[start];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int v = data[start + 1 + i];
                    switch (filter)
                    {
                        case 1: v += a; break;
                        case 2: v += b; break;
                        case 3: v += (a + b) / 2; break;
                        case 4:
                            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                            v += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                    }
                    row[i] = (byte)v;
                }
                int target = (h - 1 - y) * w;
                for (int x = 0; x < w; x++)
                {
                    int k = x * channels;
                    px[target + x] = channels switch
                    {
                        4 => new Color32(row[k], row[k + 1], row[k + 2], row[k + 3]),
                        3 => new Color32(row[k], row[k + 1], row[k + 2], 255),
                        2 => new Color32(row[k], row[k], row[k], row[k + 1]),
                        _ => new Color32(row[k], row[k], row[k], 255),
                    };
                }
                (prev, row) = (row, prev);
            }
            return true;
        }

        static void Put(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static int Get(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        static void Chunk(Stream o, string type, byte[] data)
        {
            var head = new byte[8];
            Put(head, 0, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            o.Write(head, 0, 8);
            o.Write(data, 0, data.Length);
            uint crc = Crc(head, 4, 4, 0xFFFFFFFFu);
            crc = Crc(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            Put(tail, 0, (int)crc);
            o.Write(tail, 0, 4);
        }

        static uint[] table;
        static uint Crc(byte[] b, int at, int len, uint crc)
        {
            if (table == null)
            {
                table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
            }
            for (int i = at; i < at + len; i++) crc = table[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }
    }
}
