// Stand-in for the game's BitmapExternal (a bitmap decoded from PNG bytes): only what the mod calls. Decodes
// 8-bit, non-interlaced PNGs (grey, grey+alpha, RGB, RGBA, palette) into ARGB ints.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using Vintagestory.API.Common;

namespace Vintagestory.API.Client
{
    public partial class BitmapExternal : IBitmap, IDisposable
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int[] Pixels { get; private set; }

        public BitmapExternal(byte[] png)
        {
            int type = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= png.Length;)
            {
                int len = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(p));
                string name = System.Text.Encoding.ASCII.GetString(png, p + 4, 4);
                var data = png.AsSpan(p + 8, len);
                if (name == "IHDR")
                {
                    Width = BinaryPrimitives.ReadInt32BigEndian(data);
                    Height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                    // Bit depths other than 8 and interlaced images throw here, while the game's
                    // class decodes them through its image library.
                    if (data[8] != 8 || data[12] != 0) throw new NotSupportedException("only 8-bit non-interlaced PNG");
                    type = data[9];
                }
                else if (name == "PLTE") palette = data.ToArray();
                else if (name == "tRNS") alpha = data.ToArray();
                else if (name == "IDAT") idat.Write(data);
                p += 12 + len;
            }
            int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 }, stride = Width * bpp;
            idat.Position = 0;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
            byte[] src = raw.ToArray(), prev = new byte[stride], line = new byte[stride];
            Pixels = new int[Width * Height];
            for (int y = 0; y < Height; y++)
            {
                int o = y * (stride + 1), filter = src[o];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = src[o + 1 + i];
                    line[i] = (byte)(filter switch { 1 => x + a, 2 => x + b, 3 => x + (a + b) / 2, 4 => x + Paeth(a, b, c), _ => x });
                }
                for (int px = 0; px < Width; px++)
                {
                    int k = px * bpp, r, g, bl, al = 255;
                    switch (type)
                    {
                        case 0: r = g = bl = line[k]; break;
                        case 4: r = g = bl = line[k]; al = line[k + 1]; break;
                        case 2: r = line[k]; g = line[k + 1]; bl = line[k + 2]; break;
                        case 3: int e = line[k]; r = palette[e * 3]; g = palette[e * 3 + 1]; bl = palette[e * 3 + 2]; al = alpha != null && e < alpha.Length ? alpha[e] : 255; break;
                        default: r = line[k]; g = line[k + 1]; bl = line[k + 2]; al = line[k + 3]; break;
                    }
                    Pixels[y * Width + px] = al << 24 | r << 16 | g << 8 | bl;
                }
                (prev, line) = (line, prev);
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        public void Dispose() => Pixels = null;
    }
}
