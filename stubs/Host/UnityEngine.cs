// Stand-in for the game's engine (Unity): only the types and members that the mod calls, with
// plain behaviour (colours, vectors, CPU-side textures that really encode to PNG). Not Unity.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        /// <summary>
        /// Unity compares colours approximately in ==, but this stub compares exactly.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 p, Vector3 q) => new Vector3(p.x + q.x, p.y + q.y, p.z + q.z);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 position => new Vector2(x, y);
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int Clamp(int v, int min, int max) => Math.Min(Math.Max(v, min), max);
        public static float Clamp01(float v) => Math.Min(Math.Max(v, 0f), 1f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        /// <summary>
        /// Unlike Unity's float Range, whose maximum is inclusive, this stub never returns max,
        /// because NextDouble stays below 1.
        /// </summary>
        public static float Range(float min, float max) { lock (rng) return min + (float)rng.NextDouble() * (max - min); }
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { ARGB32, RGBA32 }
    public enum RenderTextureFormat { Default }
    public enum RenderTextureReadWrite { Default, Linear }

    public static class GUI
    {
        public static Color color = Color.white;
        /// <summary>The last texture drawn, as it stands on the screen.</summary>
        public static Texture lastDrawn;
        public static void DrawTexture(Rect position, Texture image)
        {
            lastDrawn = image;
            Verse.HostInput.Print($"texture {image.width}x{image.height} at ({position.x}, {position.y})");
        }
    }

    public class Object
    {
        /// <summary>
        /// Does nothing here, while Unity destroys the object.
        /// </summary>
        public static void Destroy(Object obj) { }
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        internal Color[] pixels;
        protected void Allocate(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Allocate(width, height); }
        /// <summary>
        /// Ignores the format and mipChain arguments that Unity honours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Allocate(width, height); }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        /// <summary>
        /// Does nothing here, while Unity uploads pixel changes to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies the active render texture's pixels inside the rect to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // Throws when no render texture is active, while Unity then reads from the screen.
            var rt = RenderTexture.active ?? throw new InvalidOperationException("No active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, rt.pixels[sy * rt.width + sx]);
                }
        }

        /// <summary>Writes the pixels as an 8-bit RGBA PNG (rows top to bottom, zlib-compressed).</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color c = pixels[y * width + x];
                    foreach (float v in new[] { c.r, c.g, c.b, c.a }) raw.WriteByte((byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255));
                }
            }
            var zipped = new MemoryStream();
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal, true)) raw.WriteTo(z);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new MemoryStream();
            WriteInt(ihdr, width); WriteInt(ihdr, height);
            ihdr.Write(new byte[] { 8, 6, 0, 0, 0 });
            WriteChunk(png, "IHDR", ihdr.ToArray());
            WriteChunk(png, "IDAT", zipped.ToArray());
            WriteChunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        private static void WriteChunk(Stream s, string type, byte[] data)
        {
            WriteInt(s, data.Length);
            byte[] head = System.Text.Encoding.ASCII.GetBytes(type);
            s.Write(head); s.Write(data);
            uint crc = 0xFFFFFFFF;
            foreach (byte[] part in new[] { head, data })
                foreach (byte b in part)
                {
                    crc ^= b;
                    for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            WriteInt(s, (int)~crc);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        private RenderTexture(int w, int h) { Allocate(w, h); }
        /// <summary>
        /// Ignores depth, format and readWrite and always allocates, while Unity may reuse pooled
        /// textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        /// <summary>
        /// Does nothing here, while Unity returns the texture to its pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        /// <summary>Scales the source onto the destination by nearest-pixel sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Always samples nearest pixels whatever the filterMode, and unlike Unity it leaves
            // RenderTexture.active unchanged.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }
}
