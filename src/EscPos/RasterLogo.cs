using System.Buffers.Binary;
using System.IO.Compression;

namespace NorlaZa.PrintService.EscPos;

/// <summary>
/// Reductor de PNG (con alfa) a bitmap ESC/POS GS v 0. Tiene su propio decodificador PNG
/// (zlib vía inflate de la BCL + defiltrado de cada scanline) para no depender de System.Drawing.
/// Solo soporta PNG de 8 bits sin interlace (gris, RGB o RGBA);
/// cualquier otro formato simplemente se imprime sin logo (defensivo, no rompe la impresión).
/// </summary>
public static class RasterLogo
{
    /// <summary>
    /// Devuelve (bits packed MSB-first sin padding de fila adicional, anchoBytes, altoPixels) o null
    /// si el PNG no se puede interpretar. paperWidthMm: 58 → hasta 384 px; 80 → hasta 576 px.
    /// </summary>
    public static (byte[] Packed, int WidthBytes, int HeightPixels)? FromBase64(string? base64, int paperWidthMm)
    {
        // Null, blank, bad base64 or an unsupported PNG all return null, so the ticket prints
        // without a logo.
        if (string.IsNullOrWhiteSpace(base64)) return null;
        var text = base64.Trim();
        // Tolera un data-URI completo ("data:image/png;base64,....") si el cliente decide mandarlo así.
        var comma = text.IndexOf(',');
        if (text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma >= 0) text = text[(comma + 1)..];

        byte[] png;
        try { png = Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
        if (!TryDecodePng(png, out var width, out var height, out var pixels)) return null;

        // Any paper width other than 80 uses the 58 mm limit of 384 dots.
        var maxWidthPx = paperWidthMm == 80 ? 576 : 384;
        var targetWidth = Math.Min(width, maxWidthPx);
        // The width is rounded down to a whole byte with at least 8 dots, e.g. 300 px becomes 296
        // and a 5 px image is stretched to 8.
        targetWidth = Math.Max(8, (targetWidth / 8) * 8);
        // Height keeps the aspect ratio and is then capped at 400 rows, which can squash tall
        // logos; for example 600x900 on 58 mm gives 384 wide and 576 high, cut to 400.
        var targetHeight = Math.Max(1, (int)Math.Round(height * (targetWidth / (double)width)));
        targetHeight = Math.Min(targetHeight, 400);

        // Muestreo nearest-neighbor: un pixel de origen por punto; los transparentes quedan en blanco.
        var widthBytes = targetWidth / 8;
        var packed = new byte[widthBytes * targetHeight];
        for (var y = 0; y < targetHeight; y++)
        {
            // Integer nearest-neighbour mapping; the Min guards against rounding past the last
            // source row.
            var srcY = Math.Min(height - 1, y * height / targetHeight);
            for (var x = 0; x < targetWidth; x++)
            {
                var srcX = Math.Min(width - 1, x * width / targetWidth);
                var i = (srcY * width + srcX) * 4;
                var r = pixels[i]; var g = pixels[i + 1]; var b = pixels[i + 2]; var a = pixels[i + 3];
                // Pixels that are almost fully transparent (alpha below 16) stay unset, which
                // means white paper.
                if (a < 16) continue;
                // Integer Rec. 601 luma in the 0 to 255 range; anything darker than 140 becomes a
                // black dot.
                var lum = ((r * 299) + (g * 587) + (b * 114)) / 1000;
                // Bits are packed MSB-first, so x=0 is bit 0x80 of the first byte in the row.
                if (lum < 140) packed[y * widthBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        }
        return (packed, widthBytes, targetHeight);
    }

    // PNG row filters (PNG spec §9) — algoritmo Paeth.
    private static byte Paeth(byte a, byte b, byte c)
    {
        // Paeth picks whichever of left, up or up-left is closest to a+b-c, with ties going to a,
        // then b.
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        if (pb <= pc) return b;
        return c;
    }

    private static bool TryDecodePng(byte[] png, out int width, out int height, out byte[] pixels)
    {
        width = height = 0;
        pixels = Array.Empty<byte>();
        ReadOnlySpan<byte> signature = stackalloc byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
        // 24 bytes is the signature plus the IHDR chunk header and its width and height fields.
        if (png.Length < 24 || !png.AsSpan(0, 8).SequenceEqual(signature)) return false;

        var offset = 8;
        byte[]? ihdr = null;
        var idat = new MemoryStream();

        // Each chunk is 4 bytes of length, 4 of type, the data and 4 of CRC; the CRC is not
        // checked, and IDAT pieces are joined in the order they appear.
        while (offset + 12 <= png.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(offset));
            // A negative or overflowing length rejects the whole file instead of throwing later.
            if (length < 0 || length > png.Length - offset - 12) return false;
            var type = System.Text.Encoding.ASCII.GetString(png, offset + 4, 4);
            var data = png.AsSpan(offset + 8, length);
            if (type == "IHDR") ihdr = data.ToArray();
            else if (type == "IDAT") idat.Write(data);
            else if (type == "IEND") break;
            offset += 12 + length;
        }

        if (ihdr is null || ihdr.Length < 13) return false;
        width = BinaryPrimitives.ReadInt32BigEndian(ihdr.AsSpan(0, 4));
        height = BinaryPrimitives.ReadInt32BigEndian(ihdr.AsSpan(4, 4));
        var bitDepth = ihdr[8];
        var colorType = ihdr[9];
        // The 2000 px limit bounds the RGBA buffer at 16 MB per decode.
        if (width <= 0 || height <= 0 || width > 2000 || height > 2000) return false;
        if (bitDepth != 8 || colorType is not (0 or 2 or 6)) return false;
        if (ihdr[10] != 0 || ihdr[11] != 0 || ihdr[12] != 0) return false;  // compression / filter / interlace

        var channels = colorType switch { 0 => 1, 2 => 3, _ => 4 };
        var stride = width * channels;

        byte[] raw;
        // The inflated size is known in advance: one filter byte plus stride bytes per row, and
        // inflation stops there.
        try { raw = ZlibDecompress(idat.ToArray(), (stride + 1) * height); }
        catch { return false; }

        var unfiltered = Unfilter(raw, width, height, channels);
        if (unfiltered is null) return false;

        pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var row = unfiltered[y];
            for (var x = 0; x < width; x++)
            {
                var dst = (y * width + x) * 4;
                switch (colorType)
                {
                    case 0:  // gris
                        pixels[dst] = pixels[dst + 1] = pixels[dst + 2] = row[x];
                        pixels[dst + 3] = 255;
                        break;
                    case 2:  // RGB
                        pixels[dst] = row[x * 3];
                        pixels[dst + 1] = row[x * 3 + 1];
                        pixels[dst + 2] = row[x * 3 + 2];
                        pixels[dst + 3] = 255;
                        break;
                    default:  // RGBA
                        pixels[dst] = row[x * 4];
                        pixels[dst + 1] = row[x * 4 + 1];
                        pixels[dst + 2] = row[x * 4 + 2];
                        pixels[dst + 3] = row[x * 4 + 3];
                        break;
                }
            }
        }
        return true;
    }

    // PNG data = zlib stream (RFC 1950: CMF/FLG, deflate, adler32) — System.IO.Compression.DeflateStream
    // es raw deflate, así que se quita el header de 2 bytes y el trailer adler32.
    private static byte[] ZlibDecompress(byte[] zlib, int maxLength)
    {
        // 6 bytes is the 2-byte zlib header plus the 4-byte adler32 trailer, and the adler32 is
        // not verified.
        if (zlib.Length < 6) throw new InvalidDataException();
        using var rawInput = new MemoryStream(zlib, 2, zlib.Length - 6);
        using var inflate = new DeflateStream(rawInput, CompressionMode.Decompress);
        var output = new byte[maxLength];
        var read = inflate.ReadAtLeast(output, maxLength, throwOnEndOfStream: false);
        return output[..read];
    }

    private static byte[][]? Unfilter(byte[] raw, int width, int height, int channels)
    {
        var stride = width * channels;
        var expected = (stride + 1) * height;
        // Extra trailing bytes are ignored; a short stream is rejected.
        if (raw.Length < expected) return null;
        var rows = new byte[height][];
        var p = 0;
        for (var y = 0; y < height; y++)
        {
            var filter = raw[p++];
            var row = new byte[stride];
            Array.Copy(raw, p, row, 0, stride);
            p += stride;
            // The first row filters against an all-zero previous row, as PNG requires.
            var prev = y > 0 ? rows[y - 1] : new byte[stride];
            switch (filter)
            {
                case 0:
                    break;
                case 1:
                    // Sub and the other filters work per byte, and "left" means the same channel
                    // one pixel back, which is `channels` bytes earlier.
                    for (var i = channels; i < stride; i++) row[i] = (byte)(row[i] + row[i - channels]);
                    break;
                case 2:
                    for (var i = 0; i < stride; i++) row[i] = (byte)(row[i] + prev[i]);
                    break;
                case 3:
                    for (var i = 0; i < stride; i++)
                    {
                        var left = i >= channels ? row[i - channels] : (byte)0;
                        // Average is computed in int before the division, so the sum cannot
                        // overflow; only the final add wraps mod 256.
                        row[i] = (byte)(row[i] + ((left + prev[i]) / 2));
                    }
                    break;
                case 4:
                    for (var i = 0; i < stride; i++)
                    {
                        var left = i >= channels ? row[i - channels] : (byte)0;
                        var up = prev[i];
                        var upleft = i >= channels ? prev[i - channels] : (byte)0;
                        row[i] = (byte)(row[i] + Paeth(left, up, upleft));
                    }
                    break;
                default:
                    return null;
            }
            rows[y] = row;
        }
        return rows;
    }
}
