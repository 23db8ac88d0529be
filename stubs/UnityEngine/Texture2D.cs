// Stand-in for the Unity engine's textures and its renderer. Texture2D keeps its pixels in memory
// and hands JPEG and PNG to StbImageSharp and StbImageWriteSharp; ScreenCapture, with nothing
// drawn by this stand-in, gives a blank texture of the screen's size.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// Four bytes a pixel, red, green, blue and alpha, row after row.
        /// </summary>
        private byte[] _data;
        private readonly TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _format = textureFormat;
            _data = new byte[width * height * 4];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; }

        /// <summary>
        /// Decodes JPEG or PNG bytes and takes the image's size.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            var image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            width = image.Width;
            height = image.Height;
            _data = image.Data;
            return true;
        }

        /// <summary>
        /// At the engine's default quality, 75.
        /// </summary>
        public byte[] EncodeToJPG()
        {
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(_data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, 75);
            return stream.ToArray();
        }

        /// <summary>
        /// Takes raw pixels in the texture's format and size.
        /// </summary>
        public void LoadRawTextureData(byte[] data)
        {
            if (data.Length < _data.Length)
                throw new ArgumentException("LoadRawTextureData: not enough data provided");
            // ARGB32 holds alpha first, so each channel is read one byte further on.
            var shift = _format == TextureFormat.ARGB32 ? 1 : 0;
            for (var i = 0; i < _data.Length; i++)
                _data[i] = data[(i & ~3) + ((i & 3) + shift) % 4];
        }

        /// <summary>
        /// The engine uploads the pixels to the graphics card here; this stand-in has none.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>
        /// Blends the four texels around (u, v), both from 0 to 1, clamped at the edges.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            var top = Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), x - x0);
            var bottom = Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), x - x0);
            return Color.Lerp(top, bottom, y - y0);
        }

        public void SetPixels(Color[] colors)
        {
            for (var i = 0; i < colors.Length; i++)
            {
                _data[i * 4] = ToByte(colors[i].r);
                _data[i * 4 + 1] = ToByte(colors[i].g);
                _data[i * 4 + 2] = ToByte(colors[i].b);
                _data[i * 4 + 3] = ToByte(colors[i].a);
            }
        }

        private Color Texel(int x, int y)
        {
            var i = (Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)) * 4;
            return new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f);
        }

        private static byte ToByte(float value) => (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
    }

    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture(int superSize) =>
            new Texture2D(Screen.width * superSize, Screen.height * superSize);
    }
}
