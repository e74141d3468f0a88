// Stand-in for the Unity engine: textures. A Texture2D or Texture2DArray keeps its pixels as the
// raw bytes of each mip; a RenderTexture keeps a buffer of its mip 0 that nothing draws into.
using System;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32,
        RGBAHalf,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
        ARGBHalf,
        ARGBFloat,
        RFloat,
        DefaultHDR,
    }

    public enum RenderTextureReadWrite
    {
        Default,
        Linear,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public class Texture : Object
    {
        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public int anisoLevel { get; set; } = 1;

        public float mipMapBias { get; set; }

        // A full chain halves the larger side down to 1: 512 gives 10 levels.
        internal static int Levels(int width, int height)
        {
            int levels = 1;
            for (int side = Math.Max(width, height); side > 1; side /= 2) levels++;
            return levels;
        }

        internal static int BytesPerPixel(TextureFormat format)
        {
            return format == TextureFormat.RGBAHalf ? 8 : 4;
        }

        // The bytes of a mip level's pixels, side by side with the level's size.
        internal static byte[][] Chain(int width, int height, int levels, TextureFormat format)
        {
            var mips = new byte[levels][];
            for (int m = 0; m < levels; m++)
                mips[m] = new byte[Math.Max(1, width >> m) * Math.Max(1, height >> m) * BytesPerPixel(format)];
            return mips;
        }

        internal static void Fill<T>(byte[] mip, T[] data, string what) where T : struct
        {
            ReadOnlySpan<byte> from = MemoryMarshal.AsBytes(data.AsSpan());
            if (from.Length != mip.Length)
                throw new ArgumentException(what + ": " + from.Length + " bytes given for a mip of " + mip.Length);
            from.CopyTo(mip);
        }

        // Each level from the one above it, each pixel the mean of the 2x2 it covers (the edge
        // pixel standing in where an odd side has no partner).
        internal static void MakeMips(byte[][] mips, int width, int height, TextureFormat format)
        {
            for (int m = 1; m < mips.Length; m++)
            {
                int w = Math.Max(1, width >> m), h = Math.Max(1, height >> m);
                int uw = Math.Max(1, width >> (m - 1)), uh = Math.Max(1, height >> (m - 1));
                byte[] up = mips[m - 1], down = mips[m];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int x0 = Math.Min(2 * x, uw - 1), x1 = Math.Min(2 * x + 1, uw - 1);
                        int y0 = Math.Min(2 * y, uh - 1), y1 = Math.Min(2 * y + 1, uh - 1);
                        for (int c = 0; c < 4; c++)
                        {
                            float sum = Channel(up, (y0 * uw + x0) * 4 + c, format) + Channel(up, (y0 * uw + x1) * 4 + c, format)
                                + Channel(up, (y1 * uw + x0) * 4 + c, format) + Channel(up, (y1 * uw + x1) * 4 + c, format);
                            SetChannel(down, (y * w + x) * 4 + c, format, sum * 0.25f);
                        }
                    }
            }
        }

        // Channel i of a pixel row as a float: bytes run 0..255, half floats are read as they are.
        internal static float Channel(byte[] data, int i, TextureFormat format)
        {
            if (format == TextureFormat.RGBAHalf)
                return (float)BitConverter.UInt16BitsToHalf((ushort)(data[2 * i] | data[2 * i + 1] << 8));
            return data[i];
        }

        internal static void SetChannel(byte[] data, int i, TextureFormat format, float value)
        {
            if (format == TextureFormat.RGBAHalf)
            {
                ushort bits = BitConverter.HalfToUInt16Bits((Half)value);
                data[2 * i] = (byte)bits;
                data[2 * i + 1] = (byte)(bits >> 8);
            }
            else data[i] = (byte)Math.Min(255, Math.Max(0, (int)Math.Round(value)));
        }
    }

    public class Texture2D : Texture
    {
        private readonly TextureFormat format;
        private readonly byte[][] mips;
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        // linear only says how a renderer would read the colours; the bytes kept are the same.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : base(width, height)
        {
            format = textureFormat;
            mips = Chain(width, height, mipChain ? Levels(width, height) : 1, textureFormat);
        }

        private void Readable()
        {
            if (!readable) throw new InvalidOperationException("the texture '" + name + "' is no longer readable");
        }

        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct
        {
            Readable();
            Fill(mips[mipLevel], data, "SetPixelData on '" + name + "' mip " + mipLevel);
        }

        public void SetPixels(Color[] colors)
        {
            Readable();
            if (colors.Length < width * height) throw new ArgumentException("SetPixels: " + colors.Length + " colours for " + width * height + " pixels");
            byte[] mip = mips[0];
            for (int i = 0; i < width * height; i++)
            {
                Color c = colors[i];
                // Colours go in as they are for half floats, as 0..1 scaled to bytes for RGBA32.
                float scale = format == TextureFormat.RGBAHalf ? 1f : 255f;
                SetChannel(mip, 4 * i, format, c.r * scale);
                SetChannel(mip, 4 * i + 1, format, c.g * scale);
                SetChannel(mip, 4 * i + 2, format, c.b * scale);
                SetChannel(mip, 4 * i + 3, format, c.a * scale);
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors.Length < width * height) throw new ArgumentException("SetPixels32: " + colors.Length + " colours for " + width * height + " pixels");
            byte[] mip = mips[0];
            for (int i = 0; i < width * height; i++)
            {
                Color32 c = colors[i];
                float scale = format == TextureFormat.RGBAHalf ? 1f / 255f : 1f;
                SetChannel(mip, 4 * i, format, c.r * scale);
                SetChannel(mip, 4 * i + 1, format, c.g * scale);
                SetChannel(mip, 4 * i + 2, format, c.b * scale);
                SetChannel(mip, 4 * i + 3, format, c.a * scale);
            }
        }

        // A view of the texture's own mip 0: what is written through it is in the texture.
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            Readable();
            return new NativeArray<T>(mips[0]);
        }

        // The bytes fill mip 0 and then each smaller mip in turn.
        public void LoadRawTextureData(byte[] data)
        {
            Readable();
            int total = 0;
            foreach (byte[] mip in mips) total += mip.Length;
            if (data.Length < total) throw new ArgumentException("LoadRawTextureData: " + data.Length + " bytes for a texture of " + total);
            int at = 0;
            foreach (byte[] mip in mips)
            {
                Array.Copy(data, at, mip, 0, mip.Length);
                at += mip.Length;
            }
        }

        // Nothing is sent anywhere: the kept bytes are what a renderer would read.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            Readable();
            if (updateMipmaps) MakeMips(mips, width, height, format);
            if (makeNoLongerReadable) readable = false;
        }
    }

    public class Texture2DArray : Texture
    {
        private readonly TextureFormat format;
        private readonly byte[][][] elements;

        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear)
            : base(width, height)
        {
            format = textureFormat;
            elements = new byte[depth][][];
            for (int e = 0; e < depth; e++)
                elements[e] = Chain(width, height, mipChain ? Levels(width, height) : 1, textureFormat);
        }

        public void SetPixelData<T>(T[] data, int mipLevel, int element) where T : struct
        {
            Fill(elements[element][mipLevel], data, "SetPixelData on '" + name + "' element " + element + " mip " + mipLevel);
        }

        public void Apply(bool updateMipmaps)
        {
            if (updateMipmaps)
                foreach (byte[][] mips in elements) MakeMips(mips, width, height, format);
        }
    }

    public class RenderTexture : Texture
    {
        private readonly RenderTextureFormat format;
        private byte[] pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(width, height, depth, format, RenderTextureReadWrite.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : base(width, height)
        {
            this.format = format;
        }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; } = true;

        public int mipmapCount => useMipMap ? Levels(width, height) : 1;

        // The bytes of mip 0, row by row from the bottom; all zeros, as no pass draws any pixel.
        // Made on first use when Create was not called, as the engine does.
        public byte[] Pixels
        {
            get
            {
                if (pixels == null) Create();
                return pixels;
            }
        }

        public bool Create()
        {
            if (pixels == null) pixels = new byte[width * height * BytesPerPixel()];
            return true;
        }

        public void Release()
        {
            pixels = null;
        }

        // The mips would be drawn by the renderer from mip 0, and no renderer runs here.
        public void GenerateMips()
        {
        }

        private int BytesPerPixel()
        {
            switch (format)
            {
                case RenderTextureFormat.ARGBHalf:
                case RenderTextureFormat.DefaultHDR:
                    return 8;
                case RenderTextureFormat.ARGBFloat:
                    return 16;
                default:
                    return 4;
            }
        }
    }
}
