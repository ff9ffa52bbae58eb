/*
 * Paints each weather effect as an array of packed texels, with alpha in the top byte and then
 * red, green and blue, and encodes finished arrays as PNG. Per-pane effects grow from a step. A
 * seeded pattern records when each texel gets covered, and a front computed from the step decides
 * which texels are covered now, so a higher step only ever adds cover. Patterns are built once per
 * size and pattern number and kept in dictionaries. Effects are drawn from game tiles that
 * LoadGameTextures can replace, and most of them then pass through VanillaFinish for relief and
 * grain. Rain and damp use their own fixed 32-texel square fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using SkiaSharp;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace UniversalDisplayLib
{
    /// <summary>
    /// Paints the weather effects shown on display panes: frost, grime, snow, rain, damp and
    /// festive frost, each as an RGBA image, one pattern per pane.
    /// </summary>
    public static class PaneArt
    {
        /// <summary>Texels per block of the painted images.</summary>
        public const int TexelsPerBlock = 32;

        /// <summary>
        /// Painting resolution as a multiple of <see cref="TexelsPerBlock"/>: the patterns are
        /// laid out at this multiple and read back at the pane's own texels.
        /// </summary>
        private const int Fine = 2;
        /// <summary>
        /// Equals TexelsPerBlock times Fine, 32 × 2.
        /// </summary>
        private const int FineTexelsPerBlock = 64;
        /// <summary>
        /// Frost fronts are step / FrostSteps × 1.02. At step 16 the front is 1.02, which lies past
        /// the highest rank even with edge jitter, so every texel is covered.
        /// </summary>
        public const int FrostSteps = 16;
        public const int SnowSteps = 16;
        private const double Scale = 2;
        /// <summary>
        /// Upper clamp on either image side in SizeFor; a 10-block pane still gets 256 texels, not
        /// 320.
        /// </summary>
        private const int MaxSize = 256;
        /// <summary>
        /// Distance inwards from the frame, in texels of the fine grid, over which the ice rim
        /// fades to nothing.
        /// </summary>
        private const double IceThickTexels = 16;
        private const double IceMostAlpha = 0.95;
        /// <summary>
        /// Wobble noise is centred before scaling, so sampled positions shift by at most ±6 texels.
        /// </summary>
        private const double WobbleTexels = 12;
        /// <summary>
        /// Hash jitter is (h − 0.5) × 0.05, so it moves each texel's threshold by less than ±0.025.
        /// </summary>
        private const double EdgeJitter = 0.05;
        /// <summary>
        /// Thickness arrives as 0..7 and is divided by 7, so eight levels map onto 0..1 and higher
        /// values clamp to 1.
        /// </summary>
        public const int FrostThickLevels = 8;
        private const int FrostThinSpots = 2;
        private const double ThinSpotAlpha = 0.35;
        /// <summary>
        /// A finger starts with a length of between half and all of min(half-size, 13) texels.
        /// </summary>
        private const double FingerReachTexels = 13;
        public const int GrimeSteps = 16;
        public const int GrimeThickLevels = 8;
        private const double ThinDustAlpha = 0.3;
        /// <summary>
        /// Added to the pattern number so that grime's cover order differs from frost's for the
        /// same pattern. Together with fingers being off, this also gives it a separate cache key.
        /// </summary>
        private const int GrimeOrderSeed = 100;
        /// <summary>
        /// Height over which snow climbs the side walls: one texel up adds 1/12 to the wall
        /// distance.
        /// </summary>
        private const double SideSnowUpTexels = 12;

        /// <summary>Size in texels of an image for a pane of the given size in blocks.</summary>
        public static (int W, int H) SizeFor(float widthBlocks, float heightBlocks) =>
            (Math.Clamp((int)Math.Round(widthBlocks * TexelsPerBlock), 1, MaxSize),
             Math.Clamp((int)Math.Round(heightBlocks * TexelsPerBlock), 1, MaxSize));

        /// <summary>
        /// t is not clamped, so values outside 0..1 extrapolate.
        /// </summary>
        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        /// <summary>Encodes an image as an RGBA PNG.</summary>
        public static byte[] ToPng(int[] bgra, int w, int h)
        {
            // Each row starts with filter type 0.
            var raw = new byte[h * (w * 4 + 1)];
            // Every PNG scanline is one filter byte followed by w RGBA quadruples, which is why
            // each row is w × 4 + 1 bytes long.
            for (int y = 0, at = 0; y < h; y++)
            {
                // Filter type 0 stores the row bytes unchanged.
                raw[at++] = 0;
                for (int x = 0; x < w; x++)
                {
                    int c = bgra[y * w + x];
                    // Reorders the packed int into PNG's R, G, B, A byte order: red from bits
                    // 16–23, green from 8–15, blue from 0–7, and alpha from the top byte written
                    // last.
                    raw[at++] = (byte)(c >> 16);
                    raw[at++] = (byte)(c >> 8);
                    raw[at++] = (byte)c;
                    raw[at++] = (byte)(c >> 24);
                }
            }
            // IDAT data must be a zlib stream, which ZLibStream produces, header and checksum
            // included.
            byte[] packed;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true and the compressor's using ends before ToArray. Disposing it
                // writes the final block, and ms has to stay open for that.
                using (var z = new ZLibStream(ms, CompressionLevel.Fastest, true))
                    z.Write(raw, 0, raw.Length);
                packed = ms.ToArray();
            }
            using var png = new MemoryStream();
            // The fixed eight-byte signature every PNG file begins with.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            // IHDR holds width, height, bit depth and colour type, then compression, filter and
            // interlace bytes, which stay zero.
            var header = new byte[13];
            WriteBig(header, 0, w);
            WriteBig(header, 4, h);
            header[8] = 8;   // bit depth
            // Colour type 6 is truecolour with alpha. Together with bit depth 8 this matches the
            // four bytes per texel written above.
            header[9] = 6;   // RGBA
            Chunk(png, "IHDR", header);
            // The whole compressed image goes into a single IDAT chunk.
            Chunk(png, "IDAT", packed);
            // IEND carries no data but still gets a length and a CRC.
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        /// <summary>
        /// Writes one PNG chunk: a big-endian data length, the four-letter type, the data, then a
        /// CRC computed over type and data but not the length.
        /// </summary>
        private static void Chunk(Stream s, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBig(length, 0, data.Length);
            s.Write(length);
            var name = Encoding.ASCII.GetBytes(type);
            s.Write(name);
            s.Write(data);
            // Starts the CRC with all bits set, chains it through the name and then the data, and
            // inverts the result at the end, as the PNG CRC requires.
            uint crc = Crc(Crc(uint.MaxValue, name), data) ^ uint.MaxValue;
            var tail = new byte[4];
            // The cast to int keeps all 32 bits, so WriteBig emits the CRC unchanged.
            WriteBig(tail, 0, (int)crc);
            s.Write(tail);
        }

        /// <summary>
        /// Stores v big-endian at b[at..at+3]; PNG lengths, sizes and CRCs are all big-endian.
        /// </summary>
        private static void WriteBig(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        /// <summary>
        /// Builds the 256-entry lookup table for the CRC-32 that PNG uses. Entry n is byte n after
        /// eight rounds of shift and conditional xor, handling the low bit first.
        /// </summary>
        private static uint[] MakeCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        private static uint Crc(uint crc, byte[] data)
        {
            // Processes one byte per table lookup and returns the running value without inverting
            // it, so calls can be chained.
            foreach (byte b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        /// <summary>
        /// Decode the game's own block textures, so painted panes carry the frost, mold,
        /// ice, rust and snow the game draws rather than flat stand-ins. Each tile keeps its alpha.
        /// </summary>
        public static void LoadGameTextures(Func<string, byte[]> read)
        {
            // Each group replaces its current tiles only if at least one numbered file decodes.
            // Otherwise the earlier tiles, at first the one-texel colours, stay in use.
            frostTiles = Decode(read, "textures/block/liquid/frost/frost{0}.png", 3, frostTiles);
            iceTiles = Decode(read, "textures/block/liquid/ice/packedglacier{0}.png", 4, iceTiles);
            // Numbered mold tiles and the single spotty mold are pooled, and moldTiles changes
            // only if the pool ends up non-empty.
            var molds = new List<GameTile>(Decode(read, "textures/block/overlay/mold/mold{0}.png", 3, Array.Empty<GameTile>()));
            var spottyMold = Decode(read("textures/block/overlay/spottymold/spottymold1.png"));
            if (spottyMold != null) molds.Add(spottyMold);
            if (molds.Count > 0) moldTiles = molds.ToArray();
            // A missing or unreadable single tile leaves the previous one in place.
            rustTile = Decode(read("textures/block/overlay/rust.png")) ?? rustTile;
            grimeTile = Decode(read("textures/block/overlay/grime.png")) ?? grimeTile;
            snowTiles = Decode(read, "textures/block/liquid/snow/normal{0}.png", 6, snowTiles);
        }

        /// <summary>
        /// Tries format with the numbers 1..count. Files that fail are skipped, so the result can
        /// be shorter than count; callers index with pattern % Length, which stays valid for any
        /// non-negative pattern.
        /// </summary>
        private static GameTile[] Decode(Func<string, byte[]> read, string format, int count, GameTile[] fallback)
        {
            var found = new List<GameTile>();
            for (int i = 1; i <= count; i++)
            {
                var tile = Decode(read(string.Format(format, i)));
                if (tile != null) found.Add(tile);
            }
            return found.Count > 0 ? found.ToArray() : fallback;
        }

        /// <summary>
        /// One texture tile in straight-alpha RGBA. W and H start at 1 so that the four-byte
        /// constructor makes a one-texel tile that At tiles everywhere.
        /// </summary>
        private sealed class GameTile
        {
            // Straight alpha, 4 bytes per texel. GameTile(r,g,b,a) is a one-texel tile.
            public byte[] Rgba;
            public int W = 1, H = 1;

            public GameTile(int w, int h, byte[] rgba)
            {
                W = w;
                H = h;
                Rgba = rgba;
            }

            public GameTile(byte r, byte g, byte b, byte a) { Rgba = new[] { r, g, b, a }; }

            /// <summary>
            /// Returns colour channels as 0..255 and alpha as 0..1. Coordinates wrap on both axes,
            /// so any x or y, negative ones included, repeats the tile.
            /// </summary>
            public (double R, double G, double B, double A) At(int x, int y)
            {
                // Double modulo handles negatives: for W 32, x = −1 gives (−1 + 32) % 32 = 31.
                int i = (((y % H + H) % H) * W + ((x % W + W) % W)) * 4;
                return (Rgba[i], Rgba[i + 1], Rgba[i + 2], Rgba[i + 3] / 255.0);
            }
        }

        /// <summary>
        /// Returns null for null or empty input, a zero size, a failed decode or any thrown
        /// exception, so that a broken file falls back to the existing tile.
        /// </summary>
        private static GameTile Decode(byte[] png)
        {
            if (png == null || png.Length == 0) return null;
            try
            {
                // Reads the size first so the bitmap can be decoded straight into 8-bit RGBA with
                // unpremultiplied alpha, the layout GameTile indexes.
                var info = SKBitmap.DecodeBounds(png);
                if (info.Width <= 0 || info.Height <= 0) return null;
                using var decoded = SKBitmap.Decode(png,
                    new SKImageInfo(info.Width, info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
                return decoded == null ? null : new GameTile(decoded.Width, decoded.Height, decoded.Bytes);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Gives a repeatable value in [0, 1) for each (x, y, seed), made from the low 24 bits of a
        /// mixed integer. Callers pass different seed offsets so jitter, glints and specks do not
        /// line up.
        /// </summary>
        private static double Hash01(int x, int y, int seed)
        {
            uint n = (uint)(x * 73856093 ^ y * 19349663 ^ seed * 83492791);
            n ^= n >> 13;
            n *= 1540483477u;
            n ^= n >> 15;
            return (n & 0xFFFFFF) / 16777216.0;
        }

        /// <summary>Adds relief, grain, glints, dark specks and a rim shadow to a painted image.</summary>
        private static int[] VanillaFinish(int[] px, int w, int h, Finish f, int seed)
        {
            // Alpha and luminance are captured for the whole image first, so neighbour heights
            // read the painted values and not ones already changed by this pass.
            var alpha = new double[w * h];
            var lum = new double[w * h];
            for (int i = 0; i < w * h; i++)
            {
                int c = px[i];
                alpha[i] = ((c >> 24) & 0xFF) / 255.0;
                // Luminance is the plain average of the three channels: 765 is 3 × 255.
                lum[i] = (((c >> 16) & 0xFF) + ((c >> 8) & 0xFF) + (c & 0xFF)) / 765.0;
            }
            // A texel's height: its cover, raised where it is light. Outside the image, the given height.
            double Height(int cx, int cy, double here) =>
                cx < 0 || cx >= w || cy < 0 || cy >= h ? here
                : 0.65 * alpha[cy * w + cx] + 0.35 * lum[cy * w + cx] * alpha[cy * w + cx];

            // Texels whose alpha ends below 0.02 stay zero, that is fully transparent.
            var output = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int k = y * w + x;
                    int c = px[k];
                    double a = alpha[k];
                    double r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
                    // Same formula as Height. It is also the value Height returns outside the
                    // image, so a texel's border neighbours count as level with it.
                    double here = 0.65 * a + 0.35 * lum[k] * a;
                    // Height difference across the texel: the diagonal pair has weight 0.5 and
                    // each axis pair 0.25. The slope is positive where the surface rises towards
                    // the lower right, and such texels are lit. For example, with Light 0.9 and
                    // slope 0.2 the shade is 1.18 before grain.
                    double slope = (Height(x + 1, y + 1, here) - Height(x - 1, y - 1, here)) * 0.5
                        + (Height(x + 1, y, here) - Height(x - 1, y, here)) * 0.25
                        + (Height(x, y + 1, here) - Height(x, y - 1, here)) * 0.25;
                    // Grain adds a fixed per-texel offset of up to ±Grain to the shade factor.
                    double shade = 1 + f.Light * slope + f.Grain * (Hash01(x, y, seed) * 2 - 1);
                    r = Math.Clamp(r * shade, 0, 255);
                    g = Math.Clamp(g * shade, 0, 255);
                    b = Math.Clamp(b * shade, 0, 255);
                    // Glints go only on well covered texels (alpha above 140/255) that are already
                    // light (luminance above 0.6), on a fraction f.Glint of them, and brighten by
                    // 25 % plus 25.
                    if (f.Glint > 0 && a > 140 / 255.0 && lum[k] > 0.6 && Hash01(x, y, seed + 7) < f.Glint)
                    {
                        r = Math.Min(255, r * 1.25 + 25);
                        g = Math.Min(255, g * 1.25 + 25);
                        b = Math.Min(255, b * 1.25 + 25);
                    }
                    // Dark specks take 5 % of the well covered texels down to 60 % brightness.
                    if (f.DarkSpecks && a > 140 / 255.0 && Hash01(x, y, seed + 9) < 0.05)
                    {
                        r *= 0.6;
                        g *= 0.6;
                        b *= 0.6;
                    }
                    // Rim shadow falls only on nearly clear texels (alpha below 90/255) whose
                    // upper, left or upper-left neighbour is more than 45 % covered.
                    if (f.Rim > 0 && a < 90 / 255.0)
                    {
                        double above = Math.Max(y > 0 ? alpha[k - w] : 0,
                            Math.Max(x > 0 ? alpha[k - 1] : 0, x > 0 && y > 0 ? alpha[k - w - 1] : 0));
                        if (above > 0.45)
                        {
                            // The shadow takes the upper-left neighbour's colour at 45 %
                            // brightness. On row 0 or column 0 the index clamps to that row or
                            // column.
                            int casting = px[Math.Max(0, y - 1) * w + Math.Max(0, x - 1)];
                            double sr = ((casting >> 16) & 0xFF) * 0.45;
                            double sg = ((casting >> 8) & 0xFF) * 0.45;
                            double sb = (casting & 0xFF) * 0.45;
                            double rim = f.Rim * above;
                            // The texel is composited over the shadow. With a = 0.1, Rim 0.35 and
                            // above = 1: rim = 0.35 and total = 0.1 + 0.35 × 0.9 = 0.415.
                            double total = a + rim * (1 - a);
                            r = (r * a + sr * rim * (1 - a)) / total;
                            g = (g * a + sg * rim * (1 - a)) / total;
                            b = (b * a + sb * rim * (1 - a)) / total;
                            a = total;
                        }
                    }
                    if (a >= 0.02) output[k] = ColorUtil.ToRgba((int)(a * 255), (int)r, (int)g, (int)b);
                }
            return output;
        }

        /// <summary>
        /// Smooth value noise in 0..1, indexed [x, y]. Random lattice values every cell texels are
        /// blended with smoothstep weights. The draws come from rnd in a fixed order, so the
        /// caller's sequence of calls decides every later value.
        /// </summary>
        private static float[,] ValueNoise(int w, int h, int cell, Random rnd)
        {
            // Two extra lattice points per axis keep ix + 1 and iy + 1 in range at the last texel:
            // with w 64 and cell 14, ix reaches 4 and cw is 6.
            int cw = w / cell + 2, ch = h / cell + 2;
            var grid = new double[cw, ch];
            for (int i = 0; i < cw; i++)
                for (int j = 0; j < ch; j++) grid[i, j] = rnd.NextDouble();
            var noise = new float[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    double gx = (double)x / cell, gy = (double)y / cell;
                    int ix = (int)gx, iy = (int)gy;
                    double tx = gx - ix, ty = gy - iy;
                    // Smoothstep on the cell fraction removes visible creases at cell borders.
                    tx = tx * tx * (3 - 2 * tx);
                    ty = ty * ty * (3 - 2 * ty);
                    double top = grid[ix, iy] * (1 - tx) + grid[ix + 1, iy] * tx;
                    double bottom = grid[ix, iy + 1] * (1 - tx) + grid[ix + 1, iy + 1] * tx;
                    noise[x, y] = (float)(top * (1 - ty) + bottom * ty);
                }
            return noise;
        }

        /// <summary>Distance from the frame, in half-sizes, with the corners weighted per pane.</summary>
        private static double FrameDistance(int w, int h, double x, double y, double half, double[] cornerWeight)
        {
            // Distance to the nearest side, in units of half the shorter side: 0 on the frame and
            // 1 at the middle of a square pane.
            double side = Math.Min(Math.Min(x, y), Math.Min(w - 1 - x, h - 1 - y)) / half;
            double corner = double.MaxValue;
            for (int c = 0; c < 4; c++)
            {
                // Corners are numbered 0 top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
                double dx = x - (c % 2 == 0 ? 0 : w - 1);
                double dy = y - (c < 2 ? 0 : h - 1);
                // A corner weight below 1 shrinks the distance, so cover reaches that corner
                // earlier.
                corner = Math.Min(corner, Math.Sqrt(dx * dx + dy * dy) / (half * 1.6) * cornerWeight[c]);
            }
            // Corners win near the frame. With a 64-texel square (half 32) at (4, 4) and weight 1,
            // side is 0.125 but corner is 5.66 / 51.2 × 0.85 ≈ 0.094.
            return Math.Min(side, corner * 0.85);
        }

        /// <summary>
        /// The order in which a pane's texels are covered, from the frame inwards with noise,
        /// late spots and fingers reaching in from the edges, ranked to 0..1.
        /// </summary>
        private static FrostPattern FrostPatternFor(int w, int h, int pattern, bool fingers = true)
        {
            // The key includes fingers, so frost and grime patterns of the same size never share
            // an entry.
            var key = (w, h, pattern, fingers);
            // The lock covers only lookup and store. Two threads may both build a missing pattern,
            // but building is deterministic, so either result is the same.
            lock (frostPatterns)
            {
                if (frostPatterns.TryGetValue(key, out var cached)) return cached;
            }
            // Fixed seed mixed with pattern and size: the same inputs always give the same
            // pattern.
            var rnd = new Random(2112026 + pattern * 7 + w * 131 + h * 7919);
            double half = 0.5 * Math.Min(w, h);
            var cornerWeight = new double[4];
            // Corner weights lie in 0.7..1.2, so each pane's corners fill at slightly different
            // times.
            for (int i = 0; i < 4; i++) cornerWeight[i] = 0.7 + rnd.NextDouble() * 0.5;
            var coarse = ValueNoise(w, h, 14, rnd);
            var medium = ValueNoise(w, h, 6, rnd);
            var small = ValueNoise(w, h, 3, rnd);
            var wobbleX = ValueNoise(w, h, 10, rnd);
            var wobbleY = ValueNoise(w, h, 10, rnd);
            var lateSpots = new List<(double X, double Y, double Radius, double Delay)>();
            // At least 3 late spots; a 128 × 128 fine grid gets 16384 / 450 = 36.
            int spotCount = Math.Max(3, w * h / 450);
            for (int i = 0; i < spotCount; i++)
                lateSpots.Add((half * 0.5 + rnd.NextDouble() * Math.Max(1, w - half),
                    half * 0.5 + rnd.NextDouble() * Math.Max(1, h - half),
                    3 + rnd.NextDouble() * 6, 0.3 + rnd.NextDouble() * 0.35));

            var order = new float[w, h];
            var edge = new float[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    // The position used for frame distance is shifted by up to ±6 texels and
                    // clamped inside the grid, which makes the front ragged.
                    double wx = Math.Clamp(x + (wobbleX[x, y] - 0.5) * WobbleTexels, 0, w - 1);
                    double wy = Math.Clamp(y + (wobbleY[x, y] - 0.5) * WobbleTexels, 0, h - 1);
                    // The weights add up to 1, so subtracting 0.5 centres the noise near zero.
                    double noise = 0.55 * coarse[x, y] + 0.3 * medium[x, y] + 0.15 * small[x, y] - 0.5;
                    double late = 0;
                    foreach (var (sx, sy, radius, delay) in lateSpots)
                    {
                        double d = Math.Sqrt((x - sx) * (x - sx) + (y - sy) * (y - sy)) / radius;
                        if (d < 1)
                        {
                            double t = 1 - d;
                            // Inside a spot the delay rises smoothly from 0 at its radius to the
                            // full value at its centre; overlapping spots keep the larger delay.
                            late = Math.Max(late, delay * t * t * (3 - 2 * t));
                        }
                    }
                    // Raw order: frame distance, noise and late delay. It is ranked below, so only
                    // the relative sizes matter.
                    order[x, y] = (float)(FrameDistance(w, h, wx, wy, half, cornerWeight) * 0.65 + noise * 0.8 + late);
                    // Edge is the unwobbled frame distance converted back to texels, and it is
                    // never ranked. Cover code uses it for the ice rim.
                    edge[x, y] = (float)(FrameDistance(w, h, x, y, half, cornerWeight) * half);
                }

            // Finger count grows with the perimeter: w + h = 256 gives 13 + 2 = 15. When fingers
            // is false there are none.
            int fingerCount = fingers ? (int)(6.0 * (w + h) / 112) + 2 : 0;
            for (int i = 0; i < fingerCount; i++)
            {
                // Picks a start side and an inward heading, with y growing downwards: top points
                // down (π/2), bottom points up, left points right (0), right points left (π).
                var (fx, fy, angle) = rnd.Next(4) switch
                {
                    0 => (rnd.NextDouble() * w, 0.0, Math.PI / 2),
                    1 => (rnd.NextDouble() * w, h - 1.0, -Math.PI / 2),
                    2 => (0.0, rnd.NextDouble() * h, 0.0),
                    _ => (w - 1.0, rnd.NextDouble() * h, Math.PI),
                };
                // Heading varies by up to ±0.6 radians.
                angle += rnd.NextDouble() * 1.2 - 0.6;
                var branches = new Stack<(double X, double Y, double Angle, double Length, double Depth)>();
                // Initial depth 0.38 is how much the first step lowers the order.
                branches.Push((fx, fy, angle, (0.5 + rnd.NextDouble() * 0.5) * Math.Min(half, FingerReachTexels), 0.38));
                while (branches.Count > 0)
                {
                    var (bx, by, heading, length, depth) = branches.Pop();
                    // Walks one texel per step and lowers the order along the path, tapering
                    // linearly to nothing at its end, so fingers frost before their surroundings.
                    // Off-grid steps are skipped.
                    for (int s = 0; s < (int)length; s++)
                    {
                        int ix = (int)bx, iy = (int)by;
                        if (ix >= 0 && ix < w && iy >= 0 && iy < h)
                            order[ix, iy] -= (float)(depth * (1 - s / length));
                        bx += Math.Cos(heading);
                        by += Math.Sin(heading);
                        // The heading drifts by up to ±0.15 radians per step.
                        heading += rnd.NextDouble() * 0.3 - 0.15;
                        // Only branches longer than 6 spawn children, each at half length, 0.8
                        // depth and turned 0.5..0.9 radians. So a 13-texel finger gives 6.5-texel
                        // children whose own 3.25-texel children cannot branch.
                        if (rnd.NextDouble() < 0.06 && length > 6)
                            branches.Push((bx, by, heading + (rnd.Next(2) == 0 ? -1 : 1) * (0.5 + rnd.NextDouble() * 0.4),
                                length * 0.5, depth * 0.8));
                    }
                }
            }

            // Flattening to (value, x, y) and sorting gives every texel a rank.
            var ranked = new (float Value, int X, int Y)[w * h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++) ranked[x * h + y] = (order[x, y], x, y);
            Array.Sort(ranked, (a, b) => a.Value.CompareTo(b.Value));
            // Ranks replace the values as (i + 0.5) / n, spread evenly in (0, 1); four texels get
            // 0.125, 0.375, 0.625 and 0.875. A front of t therefore covers about a fraction t of
            // the grid, whatever the raw values were.
            for (int i = 0; i < ranked.Length; i++) order[ranked[i].X, ranked[i].Y] = (i + 0.5f) / ranked.Length;
            var made = new FrostPattern { Order = order, Edge = edge };
            lock (frostPatterns)
            {
                frostPatterns[key] = made;
            }
            return made;
        }

        /// <summary>
        /// Frost at full strength; CoverPixels with cover 1.
        /// </summary>
        public static int[] Frost(int w, int h, int step, int pattern, int thick) => CoverPixels(w, h, step, pattern, thick, 1);

        /// <summary>
        /// Turns the cover arrays into texels, dropping alpha below 0.02, then applies the frost
        /// finish.
        /// </summary>
        private static int[] CoverPixels(int w, int h, int step, int pattern, int thick, double cover)
        {
            var (alpha, red, green, blue) = FrostCover(w, h, step, pattern, thick, cover);
            var px = new int[w * h];
            for (int i = 0; i < w * h; i++)
                if (alpha[i] >= 0.02)
                    px[i] = ColorUtil.ToRgba((int)(alpha[i] * 255), (int)red[i], (int)green[i], (int)blue[i]);
            return VanillaFinish(px, w, h, FrostFinish, pattern * 7 + 21);
        }

        private static (double[] A, double[] R, double[] G, double[] B) FrostCover(int w, int h, int step, int pattern, int thick, double cover)
        {
            // The pattern lives on the fine grid and is read at x × Fine, y × Fine, the top-left
            // fine texel of each pane texel.
            var frost = FrostPatternFor(w * Fine, h * Fine, pattern, true);
            // pattern must be non-negative, because its remainder picks the tile.
            var frostTile = frostTiles[pattern % frostTiles.Length];
            var iceTile = iceTiles[pattern % iceTiles.Length];
            // Step 8 gives a front of 8 / 16 × 1.02 = 0.51, so about half the texels are covered.
            double front = step / (double)FrostSteps * 1.02;
            double thickness = Math.Clamp(thick / 7.0, 0, 1);
            // Thin spots are laid out at pane size, not fine size.
            var gaps = FrostGapsFor(w, h, pattern);
            var alpha = new double[w * h];
            var red = new double[w * h];
            var green = new double[w * h];
            var blue = new double[w * h];
            // With no cover, all four arrays come back zero, which means fully transparent.
            if (cover <= 0) return (alpha, red, green, blue);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double ahead = front - frost.Order[x * Fine, y * Fine] + (Hash01(x, y, pattern * 7 + 1) - 0.5) * EdgeJitter;
                    if (ahead <= 0) continue;
                    double thin = ThinSpot(gaps, x, y, pattern);
                    // Texels just behind the front start thin; grown reaches 1 once the front has
                    // passed 0.3 beyond them.
                    double grown = Math.Min(1, ahead / 0.3);
                    // rim is 1 on the frame and falls to 0 at IceThickTexels fine texels inwards.
                    double rim = Math.Pow(Math.Clamp(1 - frost.Edge[x * Fine, y * Fine] / IceThickTexels, 0, 1), 0.9);
                    var f = frostTile.At(x, y);
                    var ice = iceTile.At(x, y);
                    // Share of ice over frost. At thickness 1, fully grown on the frame, it is 1,
                    // pure ice; at thickness 0 it is 0, pure frost. Thin spots below cut it by up
                    // to 60 %.
                    double toIce = thickness * (0.35 + 0.65 * grown) * (0.7 + 0.3 * rim);
                    // Frost takes its alpha from its tile. The fallback tile's 80/255 gives about
                    // 0.22 at thickness 0.
                    double frostAlpha = f.A * (0.7 + 0.5 * thickness);
                    double iceAlpha = 0.25 + 0.65 * thickness;
                    toIce *= 1 - 0.6 * thin;
                    int i = y * w + x;
                    // Alpha blends from frost to ice, is capped at 0.95, and is then reduced by up
                    // to 65 % in thin spots and scaled by cover.
                    alpha[i] = Math.Min(IceMostAlpha, frostAlpha + (iceAlpha - frostAlpha) * toIce) * (1 - 0.65 * thin) * cover;
                    red[i] = Lerp(f.R, ice.R, toIce);
                    green[i] = Lerp(f.G, ice.G, toIce);
                    blue[i] = Lerp(f.B, ice.B, toIce);
                }
            return (alpha, red, green, blue);
        }

        /// <summary>Spots where the frost stays thin, by pane size.</summary>
        private static List<(double X, double Y, double Radius)> FrostGapsFor(int w, int h, int pattern)
        {
            var gaps = new List<(double X, double Y, double Radius)>();
            // At most FrostThinSpots spots, scaled by area: a 32 × 32 pane gives round(2.56) = 3,
            // capped to 2; an 8 × 8 pane gives round(0.16) = 0.
            int count = Math.Min(FrostThinSpots, (int)Math.Round(FrostThinSpots * w * h / 800.0));
            var rnd = new Random(1112026 + pattern * 19 + w * 131 + h * 7919);
            for (int i = 0; i < count; i++)
                gaps.Add((w * (0.2 + 0.6 * rnd.NextDouble()), h * (0.2 + 0.6 * rnd.NextDouble()), 1.5 + rnd.NextDouble() * 1.5));
            return gaps;
        }

        /// <summary>
        /// Returns 0..1 for how thin the frost stays at a texel: the strongest effect among the
        /// spots, measured from texel centres.
        /// </summary>
        private static double ThinSpot(List<(double X, double Y, double Radius)> gaps, int x, int y, int pattern)
        {
            double thin = 0;
            foreach (var (gx, gy, radius) in gaps)
            {
                double dx = x + 0.5 - gx;
                double dy = y + 0.5 - gy;
                double d = Math.Sqrt(dx * dx + dy * dy) + (Hash01(x, y, pattern * 7 + 3) - 0.5) * 1.2;
                // Full thinness within radius − 1 of a spot, falling to 0 at radius + 1, with the
                // distance jittered by ±0.6. For radius 2: d = 0.5 gives 1, d = 2 gives 0.5, d = 3
                // gives 0.
                thin = Math.Max(thin, Math.Clamp((radius + 1 - d) / 2, 0, 1));
            }
            return thin;
        }

        private static float[,] GrimeClustersFor(int w, int h, int pattern)
        {
            var key = (w, h, pattern);
            lock (grimeClusters)
            {
                if (grimeClusters.TryGetValue(key, out var cached)) return cached;
            }
            // Cached noise with 8-texel cells that marks where mold clusters.
            var clusters = ValueNoise(w, h, 8, new Random(31102026 + pattern * 13 + w * 131 + h * 7919));
            lock (grimeClusters)
            {
                grimeClusters[key] = clusters;
            }
            return clusters;
        }

        private static float[,] GrimeThinFor(int w, int h, int pattern)
        {
            var key = (w, h, pattern);
            lock (grimeThinPatches)
            {
                if (grimeThinPatches.TryGetValue(key, out var cached)) return cached;
            }
            // Seeded apart from the other patterns, so dusty patches do not follow the mold or
            // cover order.
            var rnd = new Random(2112027 + pattern * 29 + w * 131 + h * 7919);
            var broad = ValueNoise(w, h, 7, rnd);
            var grain = ValueNoise(w, h, 2, rnd);
            var thin = new float[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++) thin[x, y] = 0.68f * broad[x, y] + 0.32f * grain[x, y];
            lock (grimeThinPatches)
            {
                grimeThinPatches[key] = thin;
            }
            return thin;
        }

        /// <summary>
        /// Clamps to 0..1 before smoothstep, so inputs beyond either end give exactly 0 or 1.
        /// </summary>
        private static double Smooth01(double t)
        {
            t = Math.Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }

        /// <summary>Rust and grime spreading over a pane, with mold in clusters and thin dusty patches.</summary>
        public static int[] StormGrime(int w, int h, int step, int pattern, int thick)
        {
            // Grime uses the frost cover order without fingers and with a shifted pattern, so rust
            // creeps in from the frame but not in finger shapes.
            var grime = FrostPatternFor(w * Fine, h * Fine, pattern + GrimeOrderSeed, false);
            var clusters = GrimeClustersFor(w * Fine, h * Fine, pattern);
            var thinPatches = GrimeThinFor(w * Fine, h * Fine, pattern);
            double thickness = Math.Clamp(thick / 7.0, 0, 1);
            var mold = moldTiles[pattern % moldTiles.Length];
            // Same front scale as frost: step 16 covers every texel.
            double front = step / (double)GrimeSteps * 1.02;
            var px = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double ahead = front - grime.Order[x * Fine, y * Fine] + (Hash01(x, y, pattern * 7 + 2) - 0.5) * EdgeJitter;
                    if (ahead <= 0) continue;
                    // Grime matures more slowly than frost, over 0.35 of the order behind the
                    // front.
                    double grown = Math.Min(1, ahead / 0.35);
                    double rim = Math.Pow(Math.Clamp(1 - grime.Edge[x * Fine, y * Fine] / 16.0, 0, 1), 0.9);
                    var rust = rustTile.At(x, y);
                    var dirt = grimeTile.At(x, y);
                    // Dust appears where the thin-patch noise, jittered by ±0.06, rises above a
                    // threshold of 0.53..0.61. The threshold goes up with thickness, so thicker
                    // grime leaves fewer dusty patches; the smoothstep spans 0.1.
                    double dust = Smooth01((thinPatches[x * Fine, y * Fine] + (Hash01(x, y, pattern * 7 + 4) - 0.5) * 0.12
                        - (0.53 + 0.08 * thickness)) / 0.1);
                    // A fixed 30 % of texels keep only 35 % of their dust, which breaks patches
                    // into specks.
                    if (Hash01(x, y, pattern * 7 + 5) < 0.3) dust *= 0.35;
                    // Dusty texels keep an alpha of between 0.18 and 0.45.
                    double dustAlpha = ThinDustAlpha * (0.6 + 0.9 * Hash01(x, y, pattern * 7 + 6));
                    // Nearly opaque rust, fading towards dustAlpha as dust rises. Rust alpha 0.7
                    // gives 0.976; full dust with dustAlpha 0.3 then gives 0.976 × 0.3 ≈ 0.29.
                    double a = (0.92 + 0.08 * rust.A) * (1 - (1 - dustAlpha) * dust);
                    // At most 45 % of the colour turns from rust to dirt, only as the texel
                    // matures and not in dust.
                    double toGrime = dirt.A * 0.45 * grown * (1 - dust);
                    double r = Lerp(rust.R, dirt.R, toGrime);
                    double g = Lerp(rust.G, dirt.G, toGrime);
                    double b = Lerp(rust.B, dirt.B, toGrime);
                    // The mold threshold drops as growth, frame closeness and thickness rise: from
                    // 0.8 to 0.8 − 0.2 − 0.14 − 0.3 = 0.16 when all three are 1. Multiplying by
                    // grown keeps fresh texels clear.
                    double moldCover = Smooth01((clusters[x * Fine, y * Fine] - (0.8 - 0.2 * grown - 0.14 * rim - 0.3 * thickness)) / 0.22) * grown;
                    var m = mold.At(x, y);
                    double toMold = m.A * Math.Min(1, moldCover * 1.4) * (1 - dust) * (0.5 + 0.5 * thickness);
                    r = Lerp(r, m.R, toMold);
                    g = Lerp(g, m.G, toMold);
                    b = Lerp(b, m.B, toMold);
                    // Mold adds cover as well as colour.
                    a += (1 - a) * toMold;
                    // Every covered texel is written, with no minimum alpha; VanillaFinish later
                    // clears the ones below 0.02.
                    px[y * w + x] = ColorUtil.ToRgba((int)(a * 255), (int)r, (int)g, (int)b);
                }
            return VanillaFinish(px, w, h, GrimeFinish, pattern * 7 + 41);
        }

        /// <summary>Reads a fine image back at pane texels: the strongest cover of each block of fine texels, coloured by the tile.</summary>
        private static int[] FromFine(int[] fine, int w, int h, GameTile[] tiles, int pattern)
        {
            // pattern % Length picks one tile for the whole image.
            var tile = tiles[pattern % tiles.Length];
            var px = new int[w * h];
            int fineW = w * Fine;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Takes the strongest alpha in each Fine × Fine block, so a feature one fine
                    // texel wide still shows at full strength.
                    int a = 0;
                    for (int dy = 0; dy < Fine; dy++)
                        for (int dx = 0; dx < Fine; dx++)
                            a = Math.Max(a, (fine[(y * Fine + dy) * fineW + x * Fine + dx] >> 24) & 0xFF);
                    if (a == 0) continue;
                    // Only alpha survives from the fine image; colour comes from the tile at pane
                    // coordinates.
                    var c = tile.At(x, y);
                    px[y * w + x] = ColorUtil.ToRgba(a, (int)c.R, (int)c.G, (int)c.B);
                }
            return px;
        }

        /// <summary>Snow lying from the bottom up, heaped at the sides, with flakes stuck above it.</summary>
        private static SnowPattern SnowPatternFor(int w, int h, int pattern)
        {
            var key = (w, h, pattern);
            lock (snowPatterns)
            {
                if (snowPatterns.TryGetValue(key, out var cached)) return cached;
            }
            // Seeded by pattern and size, so the same pane always gets the same drift.
            var rnd = new Random(29102027 + pattern * 17 + w * 131 + h * 7919);
            var waves = new (double Frequency, double Phase, double Amplitude)[3];
            // The rnd draws happen in a fixed order: side heaps, waves, drift, grain, flakes, then
            // the two noises. Changing that order changes every pattern.
            var sideHeap = new[] { 0.8 + rnd.NextDouble() * 0.5, 0.8 + rnd.NextDouble() * 0.5 };
            // One drift factor per row, indexed by y modulo the length, makes the wall snow
            // ragged.
            var drift = new double[Math.Max(w, h)];
            var snow = new SnowPattern
            {
                Order = new float[w, h],
                Grain = new double[w, h],
                Flakes = new List<(int X, int Y, bool Big)>(),
            };
            for (int i = 0; i < 3; i++)
                waves[i] = (0.6 + rnd.NextDouble(), rnd.NextDouble() * 2 * Math.PI, 0.6 + rnd.NextDouble() * 0.8);
            for (int i = 0; i < drift.Length; i++) drift[i] = 0.6 + rnd.NextDouble() * 0.8;
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++) snow.Grain[x, y] = rnd.NextDouble();
            // Flake count scales with area: a 128 × 128 fine grid gets 30 × 4 + 1 = 121.
            int flakeCount = (int)Math.Round(30.0 * w * h / 4096) + 1;
            // Flakes sit at least 16 texels above the bottom once h exceeds 19, so they land above
            // the lying snow; very short panes keep the range at 1..2.
            int flakeBottom = Math.Max(3, h - 16);
            for (int i = 0; i < flakeCount; i++)
                snow.Flakes.Add((rnd.Next(1, Math.Max(2, w - 2)), rnd.Next(1, flakeBottom), rnd.NextDouble() < 0.3));
            var lumps = ValueNoise(w, h, 6, rnd);
            var grain = ValueNoise(w, h, 2, rnd);
            // Lying depth, side heap depth and wall reach, all in fine texels.
            double depth = 7.6, sideDepth = 12.4, sideReach = 4;
            for (int x = 0; x < w; x++)
            {
                double wave = 0;
                foreach (var (frequency, phase, amplitude) in waves)
                    wave += amplitude * Math.Sin(frequency * x / w * 2 * Math.PI + phase);
                wave /= 3;
                double lying = depth * (1 + 0.35 * wave);
                for (int side = 0; side < 2; side++)
                {
                    // Within 35 % of the width from a side, snow heaps quadratically towards that
                    // wall, up to 12.4 × heap at the wall itself.
                    double d = Math.Abs(x - (side == 0 ? 0 : w - 1)) / (w * 0.35);
                    if (d < 1) lying = Math.Max(lying, sideDepth * sideHeap[side] * (1 - d) * (1 - d));
                }
                int fromSide = Math.Min(x, w - 1 - x);
                for (int y = 0; y < h; y++)
                {
                    int up = h - 1 - y;
                    // 1 at the lying height and 0 on the bottom row.
                    double fromBottom = up / lying;
                    // Wall snow rises with nearness to the side and thins upwards, reaching 1
                    // after SideSnowUpTexels.
                    double fromWall = fromSide / (sideReach * drift[y % drift.Length]) + up / SideSnowUpTexels;
                    // Whichever of floor and wall would cover the texel first wins, with lumps
                    // adding ±0.12 and grain ±0.04. The order is not ranked, so the front acts on
                    // these height-like values directly.
                    snow.Order[x, y] = (float)(Math.Min(fromBottom, fromWall * 1.05) * 0.9
                        + (lumps[x, y] - 0.5) * 0.24 + (grain[x, y] - 0.5) * 0.08);
                }
            }
            lock (snowPatterns)
            {
                snowPatterns[key] = snow;
            }
            return snow;
        }

        /// <summary>Clumps of snow stuck on a board, more of them as the step rises.</summary>
        public static int[] BoardSnow(int w, int h, int step, int pattern) =>
            VanillaFinish(FromFine(BoardSnowFine(w * Fine, h * Fine, step, pattern), w, h, snowTiles, pattern), w, h, SnowFinish, pattern * 7 + 61);

        private static int[] BoardSnowFine(int w, int h, int step, int pattern)
        {
            // Seeded by pattern and fine size, so clumps keep their places across steps.
            var rnd = new Random(31102026 + pattern * 13 + w * 131 + h * 7919);
            // Area in units of 64 × 64 fine texels.
            double area = w * h / 4096.0;
            double grown = step / (double)SnowSteps;
            // All clumps are rolled even when hidden, so clump i has the same place and shape at
            // every step and a higher step only reveals more of them. On 128 × 128 fine at step 8:
            // 89 clumps, 45 shown.
            int clumps = (int)Math.Round(22 * area) + 1;
            int shown = (int)Math.Round(22 * grown * area) + 1;
            // Clumps grow from 70 % to full size as the step rises.
            double size = 0.7 + 0.3 * grown;
            var cover = new double[w, h];
            var tones = new int[w, h];
            for (int i = 0; i < clumps; i++)
            {
                double cx = rnd.NextDouble() * w;
                double cy = rnd.NextDouble() * h;
                double rx = (1.5 + rnd.NextDouble() * 2.5) * size;
                double ry = (1 + rnd.NextDouble() * 1.2) * size;
                double phase3 = rnd.NextDouble() * 6.28;
                double phase5 = rnd.NextDouble() * 6.28;
                int tone = rnd.Next(10);
                if (i >= shown) continue;
                // Scans the clump's box widened by two texels on each side.
                for (int x = (int)(cx - rx - 2); x <= (int)(cx + rx + 2); x++)
                    for (int y = (int)(cy - ry - 2); y <= (int)(cy + ry + 2); y++)
                    {
                        if (x < 0 || y < 0 || x >= w || y >= h) continue;
                        double dx = (x + 0.5 - cx) / rx;
                        double dy = (y + 0.5 - cy) / ry;
                        double angle = Math.Atan2(dy, dx);
                        // Three- and five-lobed ripples make the outline radius vary between 0.6
                        // and 1.4 of the ellipse.
                        double reach = 1 + 0.25 * Math.Sin(3 * angle + phase3) + 0.15 * Math.Sin(5 * angle + phase5);
                        double d = Math.Sqrt(dx * dx + dy * dy) / reach;
                        if (d >= 1.15) continue;
                        // Three bands: core 0.92 inside 0.75, body 0.7 inside 1, and a faint
                        // fringe 0.35 up to 1.15.
                        double a = d < 0.75 ? 0.92 : d < 1 ? 0.7 : 0.35;
                        // Overlapping clumps keep the strongest cover.
                        if (a > cover[x, y])
                        {
                            cover[x, y] = a;
                            tones[x, y] = tone;
                        }
                    }
            }
            var px = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    if (cover[x, y] <= 0) continue;
                    int tone = tones[x, y];
                    // Only alpha carries on, since FromFine recolours from the snow tiles.
                    px[y * w + x] = ColorUtil.ToRgba((int)(cover[x, y] * 255), 242 - tone, 246 - tone, 252 - tone / 2);
                }
            return px;
        }

        /// <summary>
        /// Lying snow: painted on the fine grid, reduced to pane texels with snow-tile colours,
        /// then finished.
        /// </summary>
        public static int[] Snow(int w, int h, int step, int pattern) =>
            VanillaFinish(FromFine(SnowFine(w * Fine, h * Fine, step, pattern), w, h, snowTiles, pattern), w, h, SnowFinish, pattern * 7 + 61);

        private static int[] SnowFine(int w, int h, int step, int pattern)
        {
            // Order, grain and flakes all come from the cached pattern for this fine size.
            var snow = SnowPatternFor(w, h, pattern);
            double grown = step / (double)SnowSteps;
            // Step 0 gives −0.04, so nothing is covered; step 16 gives 1.01.
            double front = grown * 1.05 - 0.04;
            var cover = new double[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    double ahead = front - snow.Order[x, y];
                    if (ahead <= 0) continue;
                    // Cover ramps from 0.45 at the front edge to 0.92 once 0.25 behind it, varied
                    // by up to 10 % by grain.
                    double edge = Math.Min(1, ahead / 0.05);
                    double deep = Math.Min(1, ahead / 0.25);
                    cover[x, y] = edge * (0.45 + 0.47 * deep) * (0.9 + 0.1 * snow.Grain[x, y]);
                }
            // Stuck flakes appear in list order as the step rises: 128 × 128 fine at step 16 shows
            // 100 of 121.
            int flakes = (int)Math.Round(25 * grown * w * h / 4096);
            for (int i = 0; i < Math.Min(flakes, snow.Flakes.Count); i++)
            {
                var (fx, fy, big) = snow.Flakes[i];
                // A flake keeps whatever snow is already stronger there.
                cover[fx, fy] = Math.Max(cover[fx, fy], 0.8);
                // Big flakes add a weaker texel to the right and one below, when those are inside
                // the grid.
                if (big && fx + 1 < w && fy + 1 < h)
                {
                    cover[fx + 1, fy] = Math.Max(cover[fx + 1, fy], 0.55);
                    cover[fx, fy + 1] = Math.Max(cover[fx, fy + 1], 0.55);
                }
            }
            var px = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double a = cover[x, y];
                    // Only alpha matters downstream; FromFine replaces this colour.
                    if (a < 0.03) continue;
                    int dim = a > 0.7 ? 0 : 8;
                    px[y * w + x] = ColorUtil.ToRgba((int)(Math.Min(1, a) * 255), 240 - dim, 244 - dim, 250 - dim / 2);
                }
            return px;
        }

        /// <summary>Side of the square rain image, in texels.</summary>
        public const int RainSize = 32;

        /// <summary>
        /// Levels 0..2 index RainStreakCounts and RainDropCounts.
        /// </summary>
        public const int RainLevels = 3;

        public const int RainPatterns = 3;

        /// <summary>
        /// Layouts are built for the largest count, and lower levels draw a prefix of the same
        /// streaks and drops.
        /// </summary>
        private static readonly int[] RainStreakCounts = { 4, 7, 10 };
        private static readonly int[] RainDropCounts = { 6, 16, 28 };
        /// <summary>
        /// Tail, bead and glint colours, from dimmest to brightest.
        /// </summary>
        private static readonly (int R, int G, int B) RainTrail = (140, 180, 232);
        private static readonly (int R, int G, int B) RainBead = (184, 212, 248);
        private static readonly (int R, int G, int B) RainGlint = (222, 236, 255);
        private static readonly Finish RainFinish = new Finish { Light = 0.6, Grain = 0.04, Rim = 0, Glint = 0.15 };

        /// <summary>How many times each drop appears within one cycle of the shower.</summary>
        private const int RainLives = 2;

        /// <summary>
        /// Drops is indexed by drop, and each entry holds that drop's lives, up to RainLives.
        /// </summary>
        private sealed record RainLayout(List<RainStreak> Streaks, List<List<RainDropLife>> Drops);

        private static readonly Dictionary<int, RainLayout> rainLayouts =
            new Dictionary<int, RainLayout>();

        /// <summary>One streak running down the pane, in texels.</summary>
        private sealed record RainStreak(int X, int Start, int Speed, int Length, double Strength);
        /// <summary>
        /// A drop life starts at frame Start of the 32-frame cycle and is visible for 1 + Hold +
        /// Fade frames.
        /// </summary>
        private sealed record RainDropLife(int X, int Y, int Start, int Hold, int Fade, double Strength);

        /// <summary>
        /// Composites a colour with straight alpha over whatever is already at a wrapped position,
        /// so a streak leaving the bottom reappears at the top.
        /// </summary>
        private static void RainPut(int[] px, int x, int y,
            (int R, int G, int B) colour, double a)
        {
            int i = RainWrap(y) * RainSize + RainWrap(x);
            int o = px[i];
            a = Math.Clamp(a, 0, 1);
            double a0 = ((o >> 24) & 0xFF) / 255.0;
            // Standard over: a = 0.5 over an existing 0.5 gives 0.75. Both being zero leaves the
            // texel untouched.
            double total = a + a0 * (1 - a);
            if (total <= 0) return;
            int Mix(int c, int c0) => (int)((c * a + c0 * a0 * (1 - a)) / total);
            px[i] = ColorUtil.ToRgba((int)(total * 255), Mix(colour.R, (o >> 16) & 0xFF),
                Mix(colour.G, (o >> 8) & 0xFF), Mix(colour.B, o & 0xFF));
        }

        /// <summary>One painted frame: the field, by its level and the frame since the shower began.</summary>
        public static int[] Rain(int level, int pattern, int frame)
        {
            var lay = RainLayoutFor(pattern);
            var px = new int[RainSize * RainSize];
            // Drops first, streaks over them.
            for (int i = 0; i < RainDropCounts[level]; i++)
                foreach (var d in lay.Drops[i])
                {
                    // Frames since this life began, wrapped into 0..31 so the shower repeats every
                    // 32 frames: frame 5 with Start 30 gives 7.
                    int t = ((frame - d.Start) % RainSize + RainSize) % RainSize;
                    if (t >= 1 + d.Hold + d.Fade) continue;   // dried away, or not yet arrived
                    // On its first frame a drop flashes as a glint at 1.5 times its strength.
                    if (t == 0) RainPut(px, d.X, d.Y, RainGlint, Math.Min(1, d.Strength * 1.5));
                    else
                    {
                        // After Hold frames the bead fades linearly over Fade + 1 frames: Hold 8,
                        // Fade 3 and t = 10 give half strength.
                        double a = t > d.Hold ? d.Strength * (1 - (t - d.Hold) / (double)(d.Fade + 1)) : d.Strength;
                        RainPut(px, d.X, d.Y, RainBead, a);
                    }
                }
            // Streaks are drawn after drops so that they run over them.
            for (int i = 0; i < RainStreakCounts[level]; i++)
            {
                var s = lay.Streaks[i];
                // The head moves Speed texels per frame; RainPut wraps it around the field.
                int y = s.Start + frame * s.Speed;   // its head
                // The tail fades with distance from the head, curved by the 1.3 power.
                double fade(int offset) => Math.Pow(1 - offset / (double)(s.Length + 1), 1.3);
                for (int o = 1; o <= s.Length; o++)
                    RainPut(px, s.X, y - o, RainTrail, s.Strength * fade(o));
                RainPut(px, s.X, y, RainBead, s.Strength + 0.2);
                RainPut(px, s.X, y - 1, RainGlint, s.Strength * 0.6);
            }
            return VanillaFinish(px, RainSize, RainSize, RainFinish, (pattern + 1) * 7 + 81);
        }

        /// <summary>
        /// Modulo that maps negative values into 0..31 as well.
        /// </summary>
        private static int RainWrap(int v) => ((v % RainSize) + RainSize) % RainSize;

        /// <summary>Distance between two positions on the wrapping field.</summary>
        internal static int RainCircleGap(int d) => Math.Min(RainWrap(d), RainWrap(-d));

        /// <summary>0..n-1 in an order that keeps splitting the widest gap, so any prefix is spread evenly.</summary>
        private static List<int> SpreadOrder(int n)
        {
            // Starts at 0 and adds, each round, the midpoint of the widest gap between chosen
            // values. For 10 this gives 0, 5, 7, 2, 8 and so on.
            var order = new List<int> { 0 };
            while (order.Count < n)
            {
                var sorted = new List<int>(order);
                sorted.Sort();
                int widest = -1, from = -1;
                for (int i = 0; i < sorted.Count; i++)
                {
                    // Gaps are measured around the circle, so the gap from the largest value wraps
                    // back to the smallest.
                    int gap = ((sorted[(i + 1) % sorted.Count] - sorted[i]) % n + n) % n;
                    // With a single value the gap is the whole circle, n.
                    if (gap == 0) gap = n;
                    // Ties go to the gap that starts later, which fixes the order.
                    if (gap > widest || gap == widest && sorted[i] > from)
                    {
                        widest = gap;
                        from = sorted[i];
                    }
                }
                order.Add((from + widest / 2) % n);
            }
            return order;
        }

        /// <summary>Each pattern's streaks and drops, computed once.</summary>
        private static RainLayout RainLayoutFor(int pattern)
        {
            // Built once per pattern and reused for every frame and level.
            if (rainLayouts.TryGetValue(pattern, out var made)) return made;
            var rnd = new Random(7310 + 101 * (pattern + 1));
            // Hills where drops settle more readily.
            var blobs = new (double X, double Y, double T)[3];
            // Three Gaussian hills with widths of 5..10 texels, placed on the wrapping field.
            for (int i = 0; i < blobs.Length; i++)
                blobs[i] = (rnd.NextDouble() * RainSize, rnd.NextDouble() * RainSize, 5 + rnd.NextDouble() * 5);
            var columns = new List<int>();
            var taken = new List<(int X, int Y)>();

            // Settling is 0.7 plus the hills, using wrapped distances, so it ranges from about 0.7
            // up.
            double Settling(int x, int y)
            {
                double v = 0.7;
                foreach (var (bx, by, t) in blobs)
                {
                    double dx = Math.Abs(x - bx), dy = Math.Abs(y - by);
                    dx = Math.Min(dx, RainSize - dx); dy = Math.Min(dy, RainSize - dy);
                    v += Math.Exp(-(dx * dx + dy * dy) / (2 * t * t));
                }
                return v;
            }

            // Not on a streak, and not next to a drop already placed.
            bool CellFree(int x, int y)
            {
                foreach (int c in columns)
                    if (RainCircleGap(x - c) == 0) return false;
                foreach (var (tx, ty) in taken)
                    if (RainCircleGap(x - tx) <= 1 && RainCircleGap(y - ty) <= 1) return false;
                return true;
            }

            // Ten columns, spaced 3.2 texels apart.
            int count = RainStreakCounts[2];
            double spacing = RainSize / (double)count;
            // One rotation and one shift of 0..2 texels move the whole column set for each
            // pattern.
            int offset = rnd.Next(count), jitter = rnd.Next((int)spacing);
            // Columns are added in SpreadOrder, so the first 4 or 7 used at lower levels are
            // already spread across the field.
            foreach (int k in SpreadOrder(count))
                columns.Add(((int)(((k + offset) % count) * spacing + 0.5 * spacing) + jitter) % RainSize);
            var streaks = new List<RainStreak>();
            for (int i = 0; i < columns.Count; i++)
            {
                // Every third streak is a torrent: speed 4 and length 6..10, against speed 2 and
                // length 10..21 for the others.
                bool torrent = i % 3 == 2;
                int startY = rnd.Next(RainSize);
                int length = torrent ? rnd.Next(6, 11) : rnd.Next(10, 22);
                streaks.Add(new RainStreak(columns[i], startY, torrent ? 4 : 2, length,
                    0.3 + rnd.NextDouble() * 0.16));
            }

            // Each drop is tried up to 2000 times; the first 1001 tries are weighed against the
            // settling field, the rest only need a free cell.
            int height = RainSize, half = height / 2;
            var drops = new List<List<RainDropLife>>();
            for (int d = 0; d < RainDropCounts[2]; d++)
            {
                // The first life starts at a random frame and the second half a cycle, 16 frames,
                // later.
                int arrival = rnd.Next(height);
                var lives = new List<RainDropLife>();
                for (int life = 0; life < RainLives; life++)
                {
                    int cx = -1, cy = -1;
                    for (int attempt = 0; attempt < 2000; attempt++)
                    {
                        int x = rnd.Next(RainSize), y = rnd.Next(RainSize);
                        // For the first 1001 tries a free cell is kept with probability Settling /
                        // 1.6. That is certain on hills reaching 1.6, and at least 0.44 elsewhere.
                        if (CellFree(x, y) && (attempt > 1000 || rnd.NextDouble() * 1.6 <= Settling(x, y)))
                        {
                            cx = x;
                            cy = y;
                            break;
                        }
                    }
                    // If no free cell turns up, this life is dropped and the drop has fewer lives.
                    if (cx < 0) continue;
                    // Both lives of every drop block their neighbourhoods, even though they appear
                    // at different times.
                    taken.Add((cx, cy));
                    int hold = rnd.Next(6, 11);
                    // Hold is at most 10, so half − 2 − hold ≥ 4 and fade is 3 or 4. A life lasts
                    // at most 15 frames, so a drop's two lives never overlap.
                    int fade = rnd.Next(3, Math.Min(4, half - 2 - hold) + 1);
                    lives.Add(new RainDropLife(cx, cy, (arrival + life * half) % height, hold, fade,
                        0.3 + rnd.NextDouble() * 0.2));
                }
                drops.Add(lives);
            }
            // Caches the layout and returns it.
            return rainLayouts[pattern] = new RainLayout(streaks, drops);
        }

        /// <summary>Damp spreading over a pane as a translucent brown film.</summary>
        public const int DampSize = 32;
        public const int DampSteps = 16;
        public const int DampPatterns = 3;
        private const double DampAlpha = 0.42;
        /// <summary>
        /// Wetness ramps from 0 to 1 over 0.12 of rank behind the front.
        /// </summary>
        private const double DampFrontRamp = 0.12;
        /// <summary>
        /// Fresh wet texels at the front get up to 30 % more alpha.
        /// </summary>
        private const double DampEdge = 0.3;

        private static readonly (int R, int G, int B) DampColour = (30, 21, 12);
        /// <summary>
        /// Per pattern: ranked wet order, fine noise and streak noise.
        /// </summary>
        private static readonly Dictionary<int, (float[] Order, float[] Fine, float[] Streaks)> dampPatterns =
            new Dictionary<int, (float[], float[], float[])>();

        /// <summary>Smooth noise over the damp field that wraps at its edges.</summary>
        private static float[] TilingNoise(int cellsX, int cellsY, Random rnd)
        {
            // A cellsX × cellsY lattice of random values spread over the 32-texel field.
            var cells = new double[cellsX * cellsY];
            for (int i = 0; i < cells.Length; i++) cells[i] = rnd.NextDouble();
            var noise = new float[DampSize * DampSize];
            for (int y = 0; y < DampSize; y++)
                for (int x = 0; x < DampSize; x++)
                {
                    double gx = x * cellsX / (double)DampSize;
                    double gy = y * cellsY / (double)DampSize;
                    int ix = (int)gx, iy = (int)gy;
                    // Neighbour cells wrap, so the noise joins seamlessly across the field's edges
                    // and the damp image can repeat.
                    int nx = (ix + 1) % cellsX, ny = (iy + 1) % cellsY;
                    double tx = Smooth01(gx - ix), ty = Smooth01(gy - iy);
                    double top = Lerp(cells[iy * cellsX + ix], cells[iy * cellsX + nx], tx);
                    double bottom = Lerp(cells[ny * cellsX + ix], cells[ny * cellsX + nx], tx);
                    noise[y * DampSize + x] = (float)Lerp(top, bottom, ty);
                }
            return noise;
        }

        private static (float[] Order, float[] Fine, float[] Streaks) DampPatternFor(int pattern)
        {
            if (dampPatterns.TryGetValue(pattern, out var made)) return made;
            var rnd = new Random(7112026 + 131 * (pattern + 1));
            var broad = TilingNoise(4, 4, rnd);
            var medium = TilingNoise(8, 8, rnd);
            // Sixteen cells across but only two down stretch this noise vertically into streaks.
            var streaks = TilingNoise(16, 2, rnd);
            var fineNoise = TilingNoise(16, 16, rnd);
            var order = new float[broad.Length];
            for (int i = 0; i < order.Length; i++)
                order[i] = (float)(0.45 * broad[i] + 0.35 * (1f - streaks[i]) + 0.2 * medium[i]);
            var byOrder = new int[order.Length];
            for (int i = 0; i < byOrder.Length; i++) byOrder[i] = i;
            // Sorts texel indices by order so that ranks can be assigned.
            Array.Sort(byOrder, (p, q) => order[p].CompareTo(order[q]));
            var rank = new float[order.Length];
            // Ranks run evenly from exactly 0 to exactly 1.
            for (int i = 0; i < byOrder.Length; i++) rank[byOrder[i]] = (float)i / (byOrder.Length - 1);
            return dampPatterns[pattern] = (rank, fineNoise, streaks);
        }

        /// <summary>
        /// Damp film at a step: texels wet in rank order as the front advances.
        /// </summary>
        public static int[] Damp(int step, int pattern)
        {
            var (order, fineNoise, streaks) = DampPatternFor(pattern);
            var px = new int[DampSize * DampSize];
            // Step 16 gives a front of 1.12, so even rank 1 is 0.12 behind it and fully wet. Step
            // 0 leaves everything dry.
            double front = step / (double)DampSteps * 1.12;
            for (int y = 0; y < DampSize; y++)
                for (int x = 0; x < DampSize; x++)
                {
                    int i = y * DampSize + x;
                    double wet = Smooth01((front - order[i]) / DampFrontRamp);
                    if (wet <= 0) continue;
                    // 4w(1 − w) peaks at 1 where wet is 0.5, darkening the advancing edge. It is
                    // dropped at the last step so full cover is even.
                    double edge = step < DampSteps ? 4 * wet * (1 - wet) : 0;
                    // Fully wet alpha is 0.42, varied by fine noise, streaks and a per-texel hash
                    // to roughly 0.34..0.46.
                    double a = wet * DampAlpha * (1 + DampEdge * edge)
                        * (0.85 + 0.15 * fineNoise[i] + 0.1 * (streaks[i] - 0.5))
                        * (0.96 + 0.08 * Hash01(x, y, pattern * 19 + 3));
                    px[i] = ColorUtil.ToRgba((int)(Math.Clamp(a, 0, 1) * 255), DampColour.R, DampColour.G, DampColour.B);
                }
            return px;
        }

        /// <summary>
        /// At cold 0, only the first 45 % of flakes in layout order ever appear.
        /// </summary>
        private const double CrystalShareLight = 0.45;
        /// <summary>
        /// From cold 0.43 the share reaches 1 and every flake can appear.
        /// </summary>
        private const double CrystalShareAllAt = 0.43;
        private const double CrystalGrowSpan = 0.15;
        /// <summary>
        /// Flakes may start up to two texels outside the pane and are cropped there.
        /// </summary>
        private const int FlakeOverhang = 2;
        /// <summary>
        /// Flake shapes: '.' is empty, '@' the centre, '#' the arms and '+' the side twigs;
        /// FlakeLevel turns each into a cover level.
        /// </summary>
        private static readonly string[][] ChristmasFlakes = {
            new[] {
                "...#...",
                ".+.#.+.",
                "..+#+..",
                "###@###",
                "..+#+..",
                ".+.#.+.",
                "...#...",
            },
            new[] {
                "..#..",
                ".+#+.",
                "##@##",
                ".+#+.",
                "..#..",
            },
        };
        private static readonly Dictionary<(int W, int H, int Pattern), (int X, int Y, int Flake, double Strength, double Tint, double Bright, double Order)[]> christmasLayouts =
            new Dictionary<(int, int, int), (int, int, int, double, double, double, double)[]>();

        /// <summary>
        /// Centre strongest, arms next, everything else faint.
        /// </summary>
        private static double FlakeLevel(char c) => c switch
        {
            '@' => 0.72,
            '#' => 0.6,
            _ => 0.34,
        };

        private static readonly Dictionary<(int W, int H, int Pattern), float[,]> iceFilms =
            new Dictionary<(int, int, int), float[,]>();

        private static readonly (int R, int G, int B) IceTint = (196, 226, 250);
        private static readonly (int R, int G, int B) IceLit = (250, 254, 255);
        private static readonly (int R, int G, int B) IceShade = (96, 140, 196);

        private const double IceBodyAlpha = 0.2;
        private const double IceLitAlpha = 0.62;
        private const double IceShadeAlpha = 0.38;
        /// <summary>
        /// Tint offsets added to red and green: towards cyan for negative hue and towards violet
        /// for positive.
        /// </summary>
        private const double IceTintCyanR = -26, IceTintCyanG = 6, IceTintVioletR = 16, IceTintVioletG = -14;
        /// <summary>
        /// Per-flake brightness factor range.
        /// </summary>
        private const double IceBrightLow = 0.9, IceBrightHigh = 1.05;
        /// <summary>
        /// Film alpha is 0.2 at cold 0 and 0.4 at cold 1, before the front and noise.
        /// </summary>
        private const double IceFilmBase = 0.2, IceFilmCold = 0.2;
        /// <summary>
        /// Flake alpha boost runs from 0.9 at cold 0 to 1.2 at cold 1.
        /// </summary>
        private const double IceColdBase = 0.9, IceColdMore = 0.3;

        /// <summary>
        /// Festive frost: a thin ice film over the pane with snowflake crystals growing on it,
        /// lit on their upper-left edges and shaded on the lower-right.
        /// </summary>
        public static int[] ChristmasFrost(int w, int h, int step, int pattern, int thick, out int pw, out int ph)
        {
            // The output size is always the input size.
            pw = w;
            ph = h;
            double front = step / (double)FrostSteps * 1.02;
            // thick 0..7 maps to cold 0..1.
            double cold = Math.Clamp(thick / 7.0, 0, 1);
            var (flakes, tints, brights) = ChristmasFlakesAt(w, h, pattern, front, cold);
            double boost = IceColdBase + IceColdMore * cold;
            var film = IceFilmFor(w, h, pattern);
            // The film thickens with the front until the front reaches 1, then holds.
            double filmAlpha = (IceFilmBase + IceFilmCold * cold) * Math.Min(1, front);
            var ice = iceTiles[pattern % iceTiles.Length];
            var px = new int[w * h];
            // A neighbour counts as clear only inside the pane and with almost no flake. Texels at
            // the border therefore see the outside as not clear.
            bool Clear(int cx, int cy) => cx >= 0 && cx < w && cy >= 0 && cy < h && flakes[cy * w + cx] < 0.05;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var tile = ice.At(x, y);
                    // Film noise scales alpha by 0.3..1.7: with cold 0, front 1 and noise 0.5 the
                    // film alpha is 0.2.
                    double a = filmAlpha * (0.3 + 1.4 * film[x, y]);
                    double r = tile.R, g = tile.G, b = tile.B;
                    int i = y * w + x;
                    double flake = flakes[i];
                    if (flake > 0.02)
                    {
                        // Lit means clear to the left or above; shaded means clear to the right or
                        // below.
                        bool lit = Clear(x - 1, y) || Clear(x, y - 1);
                        bool shaded = Clear(x + 1, y) || Clear(x, y + 1);
                        (int R, int G, int B) colour;
                        double fa;
                        // Lit-only edges get bright ice, shaded-only edges dark ice, one-texel
                        // strands with both get the midway colour at 0.5, and interiors with
                        // neither get the faint body tint.
                        if (lit && !shaded)
                        {
                            colour = IceLit;
                            fa = IceLitAlpha;
                        }
                        else if (shaded && !lit)
                        {
                            colour = IceShade;
                            fa = IceShadeAlpha;
                        }
                        else if (lit)
                        {
                            colour = ((IceLit.R + IceShade.R) / 2, (IceLit.G + IceShade.G) / 2, (IceLit.B + IceShade.B) / 2);
                            fa = 0.5;
                        }
                        else
                        {
                            colour = IceTint;
                            fa = IceBodyAlpha;
                        }
                        // Alpha scales with the texel's flake level up to 0.6, then with the cold
                        // boost. A lit arm at level 0.6 with cold 1 gives 0.62 × 1 × 1.2 = 0.744.
                        fa = Math.Min(1, fa * Math.Min(1, flake / 0.6) * boost);
                        double hue = tints[i];
                        double light = brights[i];
                        // Hue −0.5 lowers red by 13 and raises green by 3. Blue changes only with
                        // brightness.
                        double fr = Math.Clamp((colour.R + (hue < 0 ? IceTintCyanR * -hue : IceTintVioletR * hue)) * light, 0, 255);
                        double fg = Math.Clamp((colour.G + (hue < 0 ? IceTintCyanG * -hue : IceTintVioletG * hue)) * light, 0, 255);
                        double fb = Math.Clamp(colour.B * light, 0, 255);
                        // The flake is composited over the film and tile colour already in r, g, b
                        // and a.
                        double under = a * (1 - fa);
                        double total = fa + under;
                        r = (fr * fa + r * under) / total;
                        g = (fg * fa + g * under) / total;
                        b = (fb * fa + b * under) / total;
                        a = total;
                    }
                    // Film texels below 0.02 alpha stay fully transparent.
                    if (a >= 0.02) px[i] = ColorUtil.ToRgba((int)(Math.Min(1, a) * 255), (int)r, (int)g, (int)b);
                }
            return px;
        }

        private static float[,] IceFilmFor(int w, int h, int pattern)
        {
            var key = (w, h, pattern);
            lock (iceFilms)
            {
                if (iceFilms.TryGetValue(key, out var cached)) return cached;
            }
            // Film noise with 5-texel cells, seeded by pattern and size.
            var film = ValueNoise(w, h, 5, new Random(4112026 + pattern * 7 + w * 131 + h * 7919));
            lock (iceFilms)
            {
                iceFilms[key] = film;
            }
            return film;
        }

        /// <summary>Where the flakes sit on a pane, none touching another, in the order they appear.</summary>
        private static (int X, int Y, int Flake, double Strength, double Tint, double Bright, double Order)[] ChristmasLayoutFor(int w, int h, int pattern)
        {
            var key = (w, h, pattern);
            lock (christmasLayouts)
            {
                if (christmasLayouts.TryGetValue(key, out var cached)) return cached;
            }
            // Seeded by pattern and size, so the same pane always gets the same flakes.
            var rnd = new Random(2512026 + pattern * 7 + w * 131 + h * 7919);
            var candidates = new List<(double Order, int X, int Y, int Flake)>();
            // Every position of every shape, overhang included, gets a random key. Sorting by key
            // shuffles the candidates so that the greedy placement below is random but repeatable.
            for (int flake = 0; flake < ChristmasFlakes.Length; flake++)
            {
                int size = ChristmasFlakes[flake].Length;
                for (int y = -FlakeOverhang; y <= h - size + FlakeOverhang; y++)
                    for (int x = -FlakeOverhang; x <= w - size + FlakeOverhang; x++)
                        candidates.Add((rnd.NextDouble(), x, y, flake));
            }
            candidates.Sort((a, b) => a.Order.CompareTo(b.Order));
            var taken = new bool[w, h];
            // Texels outside the pane never count as taken, so cropped parts of flakes do not
            // block others.
            bool Taken(int cx, int cy) => cx >= 0 && cx < w && cy >= 0 && cy < h && taken[cx, cy];
            var placed = new List<(int X, int Y, int Flake)>();
            foreach (var (_, fx, fy, flake) in candidates)
            {
                var rows = ChristmasFlakes[flake];
                bool blocked = false;
                // A candidate is rejected if any solid cell lands on, or beside, a taken texel.
                // Flakes may touch diagonally but never side to side.
                for (int row = 0; row < rows.Length && !blocked; row++)
                    for (int col = 0; col < rows[row].Length && !blocked; col++)
                    {
                        if (rows[row][col] == '.') continue;
                        int x = fx + col, y = fy + row;
                        blocked = Taken(x, y) || Taken(x - 1, y) || Taken(x + 1, y) || Taken(x, y - 1) || Taken(x, y + 1);
                    }
                if (blocked) continue;
                for (int row = 0; row < rows.Length; row++)
                    for (int col = 0; col < rows[row].Length; col++)
                    {
                        int x = fx + col, y = fy + row;
                        // Only in-pane solid cells are marked.
                        if (rows[row][col] != '.' && x >= 0 && x < w && y >= 0 && y < h) taken[x, y] = true;
                    }
                placed.Add((fx, fy, flake));
            }
            // Each placed flake gets strength 0.8..1.1, hue −1..1, brightness 0.9..1.05, and an
            // order (i + 0.5) / count that follows placement.
            var layout = new (int X, int Y, int Flake, double Strength, double Tint, double Bright, double Order)[placed.Count];
            for (int i = 0; i < placed.Count; i++)
                layout[i] = (placed[i].X, placed[i].Y, placed[i].Flake, 0.8 + rnd.NextDouble() * 0.3,
                    rnd.NextDouble() * 2 - 1, IceBrightLow + rnd.NextDouble() * (IceBrightHigh - IceBrightLow),
                    (i + 0.5) / placed.Count);
            lock (christmasLayouts)
            {
                christmasLayouts[key] = layout;
            }
            return layout;
        }

        /// <summary>Flake cover, tint and brightness per texel at the given front and cold.</summary>
        private static (double[] Level, double[] Tint, double[] Bright) ChristmasFlakesAt(int w, int h, int pattern, double front, double cold)
        {
            var level = new double[w * h];
            var tint = new double[w * h];
            var bright = new double[w * h];
            // Cold 0.2 gives 0.45 + 0.55 × 0.465 ≈ 0.71 of the flakes.
            double share = CrystalShareLight + 0.55 * Math.Min(1, cold / CrystalShareAllAt);
            foreach (var (fx, fy, flake, strength, hue, light, order) in ChristmasLayoutFor(w, h, pattern))
            {
                // Flakes past the share never appear at this cold, whatever the front.
                if (order > share) continue;
                // Each shown flake starts when the front reaches order / share × 0.85 and is full
                // 0.15 later. Order 0.3 at share 0.6 starts at 0.425 and is full at 0.575, so
                // every shown flake is full by front 1.
                double grown = (front - order / share * 0.85) / CrystalGrowSpan;
                if (grown <= 0) continue;
                var rows = ChristmasFlakes[flake];
                double mid = (rows.Length - 1) / 2.0;
                for (int row = 0; row < rows.Length; row++)
                    for (int col = 0; col < rows[row].Length; col++)
                    {
                        char c = rows[row][col];
                        if (c == '.') continue;
                        // Distance from the shape's centre, scaled so the corners of the 7-wide
                        // shape sit at about 0.89.
                        double d = Math.Sqrt((col - mid) * (col - mid) + (row - mid) * (row - mid)) / (mid * 1.42 + 0.5);
                        // Flakes grow outward from their centres as grown rises.
                        if (d > grown * 1.05) continue;
                        int x = fx + col, y = fy + row;
                        if (x < 0 || x >= w || y < 0 || y >= h) continue;
                        int i = y * w + x;
                        // Overlaps keep the stronger level.
                        level[i] = Math.Max(level[i], FlakeLevel(c) * strength);
                        tint[i] = hue;
                        bright[i] = light;
                    }
            }
            return (level, tint, bright);
        }

        /// <summary>
        /// Lookup table for Crc, built once when the class is first used.
        /// </summary>
        private static readonly uint[] crcTable = MakeCrcTable();

        /// <summary>Frost tiles.</summary>
        private static GameTile[] frostTiles = {
            new GameTile(200, 210, 212, 80)
        };

        /// <summary>Ice tiles: packed glacier ice, fully opaque.</summary>
        private static GameTile[] iceTiles = {
            new GameTile(176, 212, 235, 255)
        };

        /// <summary>Mold tiles laid over the grime.</summary>
        private static GameTile[] moldTiles = {
            new GameTile(20, 19, 12, 100)
        };

        /// <summary>
        /// Rust and grime fallbacks, one texel each; StormGrime reads both at every texel.
        /// </summary>
        private static GameTile rustTile = new GameTile(120, 81, 66, 179);
        private static GameTile grimeTile = new GameTile(45, 23, 0, 175);
        /// <summary>
        /// Snow fallback: opaque, one texel.
        /// </summary>
        private static GameTile[] snowTiles = {
            new GameTile(236, 240, 246, 255)
        };

        /// <summary>Relief, grain, rim shadow and glints added over a painted image.</summary>
        private readonly record struct Finish(double Light, double Grain, double Rim, double Glint, bool DarkSpecks);

        /// <summary>
        /// Frost gets strong relief, a rim shadow and a few glints.
        /// </summary>
        private static readonly Finish FrostFinish = new Finish { Light = 0.9, Grain = 0.08, Rim = 0.35, Glint = 0.03 };
        /// <summary>
        /// Grime gets heavier grain and dark specks, and no glints.
        /// </summary>
        private static readonly Finish GrimeFinish = new Finish { Light = 0.8, Grain = 0.12, Rim = 0.3, DarkSpecks = true };
        /// <summary>
        /// Snow gets no rim shadow.
        /// </summary>
        private static readonly Finish SnowFinish = new Finish { Light = 0.7, Grain = 0.06, Rim = 0.0, Glint = 0.05 };

        /// <summary>
        /// Caches keyed by size and pattern. Each is read and written under its own lock.
        /// </summary>
        private static readonly Dictionary<(int W, int H, int Pattern, bool Fingers), FrostPattern> frostPatterns =
            new Dictionary<(int, int, int, bool), FrostPattern>();
        private static readonly Dictionary<(int W, int H, int Pattern), float[,]> grimeClusters =
            new Dictionary<(int, int, int), float[,]>();
        private static readonly Dictionary<(int W, int H, int Pattern), float[,]> grimeThinPatches =
            new Dictionary<(int, int, int), float[,]>();
        private static readonly Dictionary<(int W, int H, int Pattern), SnowPattern> snowPatterns =
            new Dictionary<(int, int, int), SnowPattern>();

        /// <summary>
        /// Order holds ranks in (0, 1); Edge holds frame distance in texels of the grid it was
        /// built on.
        /// </summary>
        private sealed class FrostPattern
        {
            public float[,] Order;
            public float[,] Edge;
        }

        /// <summary>
        /// Order holds raw height-like values, not ranks. Grain is 0..1 per texel, and Flakes are
        /// listed in the order they are revealed.
        /// </summary>
        private sealed class SnowPattern
        {
            public float[,] Order;
            public double[,] Grain;
            public List<(int X, int Y, bool Big)> Flakes;
        }
    }
}
