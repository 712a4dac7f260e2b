// Stand-in for the Unity engine (UnityEngine): textures and ImageConversion.LoadImage.
// Pixels are kept on the CPU in Unity's bottom-up row order; PNG images are decoded with StbImageSharp.
// Stand-in only: none.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum FilterMode { Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        bool mipChain, linear;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("A texture needs a width and height above zero.");
            this.width = width;
            this.height = height;
            format = textureFormat;
            this.mipChain = mipChain;
            this.linear = linear;
            pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        Color32[] Readable()
        {
            if (!isReadable) throw new UnityException(name + " was made non-readable; its pixels are gone.");
            return pixels;
        }
        void Check(int length, string call)
        {
            Readable();
            if (length != width * height) throw new UnityException(call + " takes " + width * height + " pixels, not " + length + ".");
        }

        public Color32[] GetPixels32() => (Color32[])Readable().Clone();
        public void SetPixels32(Color32[] colors)
        {
            Check(colors?.Length ?? -1, "SetPixels32");
            pixels = (Color32[])colors.Clone();
        }
        public void SetPixels(Color[] colors)
        {
            Check(colors?.Length ?? -1, "SetPixels");
            for (int i = 0; i < colors.Length; i++)
            {
                Color c = colors[i];
                pixels[i] = new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
            }
        }
        static byte Byte(float v) => (byte)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);

        // Uploads the pixels; with makeNoLongerReadable the CPU copy is dropped and reading throws after.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            // Nothing is sent to the GPU in this stub and updateMipmaps is ignored, so only
            // makeNoLongerReadable has an effect; Unity uploads the pixels and rebuilds mipmaps
            // when asked.
            Readable();
            if (makeNoLongerReadable) { isReadable = false; pixels = null; }
        }

        // Compression keeps the pixels here; only the format changes, to DXT1 without alpha and DXT5 with it.
        public void Compress(bool highQuality)
        {
            Readable();
            if (format == TextureFormat.RGB24) format = TextureFormat.DXT1;
            else if (format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32) format = TextureFormat.DXT5;
        }

        internal void Load(int w, int h, Color32[] data, bool markNonReadable)
        {
            width = w;
            height = h;
            // Every image becomes ARGB32 in this stub; Unity loads PNG data as ARGB32 but JPG data
            // as RGB24.
            format = TextureFormat.ARGB32;
            pixels = data;
            isReadable = true;
            if (markNonReadable) Apply(mipChain, true);
        }

        protected internal override Object CloneData()
        {
            var copy = new Texture2D(width, height, format, mipChain, linear)
            {
                filterMode = filterMode, wrapMode = wrapMode, anisoLevel = anisoLevel, isReadable = isReadable,
                pixels = pixels == null ? null : (Color32[])pixels.Clone()
            };
            return copy;
        }
    }

    public static class ImageConversion
    {
        // Replaces the texture's size and pixels with the decoded image (PNG files load as ARGB32).
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // The decoder gives rows top-down; Unity keeps them bottom-up.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int s = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[s], image.Data[s + 1], image.Data[s + 2], image.Data[s + 3]);
                }
            tex.Load(w, h, pixels, markNonReadable);
            return true;
        }
    }

    public class UnityException : SystemException
    {
        public UnityException(string message) : base(message) { }
    }
}
