/*
 * Decodes a PNG held in memory into its width, height and an RGBA array with four bytes per pixel.
 * Decode walks the chunks to collect the header fields, the palette, the transparency table and
 * the joined IDAT data. It then inflates the zlib stream and undoes each row's filter against the
 * previous reconstructed row. Finally it expands every pixel to RGBA, with Paeth serving the
 * filter step and Be reading big-endian chunk fields.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Obtalor.RefereeKits;

// A compact PNG decoder.
// Handles non-interlaced 8-bit images in colour types 0/2/3/4/6.
// Every filter type is reconstructed, so a mask a normal image editor wrote
// decodes exactly.
internal static class Png
{
    /// <summary>
    /// Rgba holds W*H pixels of four bytes each, row by row.
    /// </summary>
    public sealed class Image { public int W, H; public byte[] Rgba; }

    /// <summary>
    /// With flip true, rows keep file order; with false, the file's first row is stored last.
    /// </summary>
    public static Image Decode(byte[] b, bool flip)
    {
        // 33 bytes is the 8-byte signature plus a whole IHDR chunk (4 length + 4 type + 13 data +
        // 4 CRC); only the first two signature bytes are compared.
        if (b.Length < 33 || b[0] != 137 || b[1] != 80) throw new InvalidDataException("not a PNG");
        int p = 8, width = 0, height = 0, depth = 0, colour = 0, interlace = 0;
        byte[] plte = null, trns = null;
        var idat = new MemoryStream();
        while (p + 8 <= b.Length)
        {
            int len = Be(b, p);
            string type = System.Text.Encoding.ASCII.GetString(b, p + 4, 4);
            int o = p + 8;
            // Be yields a negative value when the top bit is set, so len < 0 rejects lengths over
            // int.MaxValue, and comparing against b.Length - o avoids overflow in o + len.
            if (len < 0 || len > b.Length - o) throw new InvalidDataException("bad chunk length");
            if (type == "IHDR")
            {
                if (len < 13) throw new InvalidDataException("bad IHDR");
                width = Be(b, o); height = Be(b, o + 4);
                depth = b[o + 8]; colour = b[o + 9]; interlace = b[o + 12];
            }
            else if (type == "PLTE") plte = b[o..(o + len)];
            else if (type == "tRNS") trns = b[o..(o + len)];
            else if (type == "IDAT") idat.Write(b, o, len);
            else if (type == "IEND") break;
            // Steps over the data and the 4-byte CRC that follows it.
            p = o + len + 4;
        }
        if (depth != 8 || interlace != 0)
            throw new InvalidDataException($"PNG must be 8-bit, non-interlaced (got {depth}-bit, interlace {interlace})");
        int chans = colour switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new InvalidDataException("colour type " + colour) };
        if (width <= 0 || height <= 0) throw new InvalidDataException("bad image size");
        if (colour == 3 && plte == null) throw new InvalidDataException("missing palette");
        // Each row carries one filter-type byte before its pixel bytes; for example, a 10x2 RGB
        // image needs 2*(30+1) = 62 bytes.
        long need = (long)height * ((long)width * chans + 1);
        // The second test bounds the RGBA output array.
        if (need > int.MaxValue || (long)width * height * 4 > int.MaxValue)
            throw new InvalidDataException("image too large");
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            var buf = new byte[81920];
            int n;
            // Reading stops once need bytes are held, so any surplus inflated data is ignored.
            while (raw.Length < need && (n = z.Read(buf, 0, (int)Math.Min(buf.Length, need - raw.Length))) > 0)
                raw.Write(buf, 0, n);
        }
        var src = raw.ToArray();
        if (src.Length < need) throw new InvalidDataException("truncated image data");

        int stride = width * chans;
        var prev = new byte[stride];
        var cur = new byte[stride];
        var rgba = new byte[width * height * 4];
        int sp = 0;
        for (int y = 0; y < height; y++)
        {
            int f = src[sp++];
            Buffer.BlockCopy(src, sp, cur, 0, stride);
            sp += stride;
            for (int x = 0; x < stride; x++)
            {
                // Neighbours are chans bytes back, the same channel of the previous pixel, and
                // count as zero before the first pixel; prev starts zeroed, so the first row sees
                // up = 0.
                int left = x < chans ? 0 : cur[x - chans];
                int up = prev[x];
                int upLeft = x < chans ? 0 : prev[x - chans];
                // The byte cast wraps the sum modulo 256, which reconstruction relies on.
                cur[x] = (byte)(f switch
                {
                    0 => cur[x],
                    1 => cur[x] + left,
                    2 => cur[x] + up,
                    3 => cur[x] + ((left + up) >> 1),
                    4 => cur[x] + Paeth(left, up, upLeft),
                    _ => throw new InvalidDataException("filter " + f),
                });
            }
            int yOut = flip ? y : height - 1 - y;
            for (int x = 0; x < width; x++)
            {
                int o = (yOut * width + x) * 4;
                int i = x * chans;
                byte r, g, bl, a = 255;
                switch (colour)
                {
                    case 0: r = g = bl = cur[i]; break;
                    case 2: r = cur[i]; g = cur[i + 1]; bl = cur[i + 2]; break;
                    case 3:
                        // Palette entries are 3 bytes, so index 5 starts at offset 15.
                        int pi = cur[i] * 3;
                        if (pi + 2 >= plte.Length) throw new InvalidDataException("palette index out of range");
                        r = plte[pi]; g = plte[pi + 1]; bl = plte[pi + 2];
                        // Indices past the end of tRNS keep alpha 255.
                        if (trns != null && cur[i] < trns.Length) a = trns[cur[i]];
                        break;
                    case 4: r = g = bl = cur[i]; a = cur[i + 1]; break;
                    // Only colour type 6 reaches here, since the chans switch rejected other
                    // values.
                    default: r = cur[i]; g = cur[i + 1]; bl = cur[i + 2]; a = cur[i + 3]; break;
                }
                rgba[o] = r; rgba[o + 1] = g; rgba[o + 2] = bl; rgba[o + 3] = a;
            }
            (prev, cur) = (cur, prev);
        }
        return new Image { W = width, H = height, Rgba = rgba };
    }

    private static int Paeth(int a, int b, int c)
    {
        int pr = a + b - c, pa = Math.Abs(pr - a), pb = Math.Abs(pr - b), pc = Math.Abs(pr - c);
        // Ties favour a, then b; for a=10, b=20, c=15: pr=15, pa=5, pb=5, pc=0, so c wins.
        return pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
    }

    /// <summary>
    /// Reads four bytes as a big-endian int.
    /// </summary>
    private static int Be(byte[] b, int p) => (b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3];
}
