// Stand-in for Unity's Texture, Texture2D (real pixels, PNG through BigGustave; no renderer, so the screen
// reads as black) and Sprite (stand-in-only ctor for a named blank sprite).
using System;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat
    {
        ARGB32 = 5,
        RGB24 = 3,
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }

        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// The format and mipmap arguments are ignored in this stub, while Unity creates the
        /// texture in the given format and with or without mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            Resize(width, height);
        }

        public Color[] GetPixels()
        {
            return (Color[])m_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != m_pixels.Length)
            {
                throw new ArgumentException("Array size must be width*height");
            }
            Array.Copy(colors, m_pixels, colors.Length);
        }

        public bool Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color[width * height];
            return true;
        }

        /// <summary>
        /// An empty body in this stub, whereas Unity's Apply uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply()
        {
        }

        /// <summary>
        /// This stub fills the region with black, while Unity copies pixels from the active render
        /// target.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
            {
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                {
                    m_pixels[(destY + y) * width + destX + x] = Color.black;
                }
            }
        }

        public byte[] EncodeToPNG()
        {
            PngBuilder png = PngBuilder.Create(width, height, true);
            for (int i = 0; i < m_pixels.Length; i++)
            {
                Color c = m_pixels[i];
                png.SetPixel(new Pixel(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a), false), i % width, height - 1 - i / width);
            }
            return png.Save();
        }

        public bool LoadImage(byte[] data)
        {
            Png png;
            try
            {
                png = Png.Open(data);
            }
            catch (Exception)
            {
                return false;
            }
            Resize(png.Width, png.Height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Pixel p = png.GetPixel(x, height - 1 - y);
                    m_pixels[y * width + x] = new Color(p.R / 255f, p.G / 255f, p.B / 255f, p.A / 255f);
                }
            }
            return true;
        }

        private static byte ToByte(float f)
        {
            return (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255);
        }
    }

    public class Sprite : Object
    {
        public Sprite(string name)
        {
            this.name = name;
        }
    }
}
