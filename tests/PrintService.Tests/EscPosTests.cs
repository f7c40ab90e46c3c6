/*
 * These tests cover the ESC/POS layer: TextLayout line wrapping, two-column alignment and money
 * formatting, TicketComposer's byte output for code page, drawer, feed and cut, and RasterLogo
 * decoding of PNG logos. The logo inputs come from the Png helper, which builds minimal greyscale
 * PNGs from hand-filtered rows. They also cover a deflate stream padded with zeros far past the
 * image data, and inputs that must be dropped rather than throw.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using NorlaZa.PrintService.EscPos;

namespace NorlaZa.PrintService.Tests;

public sealed class EscPosTests
{
    [Fact]
    public void Wrap_BreaksAtSpacesButCutsWhenTheBreakWouldWasteTheLine()
    {
        // A newline always breaks. A word longer than 10 is cut at 10. In "a Aromaterapia",
        // breaking at the space would leave "a" alone on a 10-column line, so the text is cut at
        // the width instead.
        Assert.Equal(["Masaje", "relajante"], TextLayout.Wrap("Masaje\nrelajante", 10));
        Assert.Equal(["Aromaterap", "ia"], TextLayout.Wrap("Aromaterapia", 10));
        Assert.Equal(["a Aromater", "apia"], TextLayout.Wrap("a Aromaterapia", 10));
    }

    [Fact]
    public void TwoColumns_KeepsTheAmountWhole()
    {
        // "Corte" (5) plus "$250.00" (7) is 12, so 4 spaces pad it to 16 columns.
        Assert.Equal("Corte    $250.00", TextLayout.TwoColumns("Corte", TextLayout.Money(250m), 16));
        // "$1,234.50" takes 9 of 17 columns, and the label is cut to "Corte d" plus one space so
        // the two columns never touch.
        Assert.Equal("Corte d $1,234.50", TextLayout.TwoColumns("Corte de pelo", TextLayout.Money(1234.5m), 17));
        // "$1,234,567.00" is 13 characters, wider than 10, so the label disappears and only the
        // amount's last 10 characters remain.
        Assert.Equal("234,567.00", TextLayout.TwoColumns("TOTAL", TextLayout.Money(1234567m), 10));
    }

    /// <summary>
    /// Rows change one setting at a time. The request's CodePage replaces the CP850 passed to
    /// Compose and changes the byte written for ñ. The drawer group appears only when OpenDrawer is
    /// set, and with Cut false the output ends right after the text line.
    /// </summary>
    [Theory]
    [InlineData("windows-1252", true, true, 3, "1B401B7410 536EF1 0A 1B70001978 1B6403 1D564200")]
    [InlineData(null, false, true, 0, "1B401B7402 536EA4 0A 1B6401 1D564200")]
    [InlineData(null, false, false, 0, "1B401B7402 536EA4 0A")]
    public void Compose_SendsInitCodePageTextDrawerFeedAndCut(string? codePage, bool drawer, bool cut, int feed, string hex)
    {
        var request = new PrintTicketRequest { Lines = ["Sn\u00f1"], CodePage = codePage, OpenDrawer = drawer, Cut = cut };

        // The defaults passed as false show that the request's OpenDrawer and Cut values take
        // precedence over them.
        var composed = TicketComposer.Compose(request, "CP850", feed, cutDefault: false, openDrawerDefault: false);

        Assert.Equal(Convert.FromHexString(hex.Replace(" ", "")), composed.Bytes);
    }

    [Fact]
    public void Logo_IsDecodedAndPrintedCenteredBeforeTheText()
    {
        // 16x2 grey: the first row is Sub-filtered (8 black, 8 white), the second Up-filtered (same).
        byte[] rows = [1, 0, 0, 0, 0, 0, 0, 0, 0, 255, 0, 0, 0, 0, 0, 0, 0, 2, .. new byte[16]];
        var request = new PrintTicketRequest
        {
            Lines = ["x"],
            Cut = false,
            LogoBase64 = "data:image/png;base64," + Convert.ToBase64String(Png(16, 8, rows))
        };

        var composed = TicketComposer.Compose(request, "CP850", 0, cutDefault: false, openDrawerDefault: false);

        // Expected order: init and code page, then the centred raster logo, then the "x" line.
        // There is no feed or cut, because feed is 0 and Cut is false.
        Assert.Equal(Convert.FromHexString("1B401B7402" + "1B6101" + "1D763000" + "02000200" + "FF00FF00" + "0A" + "1B6100" + "780A"), composed.Bytes);

        // Data that inflates past the rows is not read: the same logo prints without holding 64 MB.
        request.LogoBase64 = Convert.ToBase64String(Png(16, 8, rows, trailingZeros: 64 << 20));
        // The allocation counter covers only this thread, so it measures Compose alone. A 4 MB cap
        // against 64 MB of padding shows decoding stops once the image rows are read.
        var allocated = GC.GetAllocatedBytesForCurrentThread();
        var padded = TicketComposer.Compose(request, "CP850", 0, cutDefault: false, openDrawerDefault: false);
        Assert.InRange(GC.GetAllocatedBytesForCurrentThread() - allocated, 0, 4 << 20);
        Assert.Equal(composed.Bytes, padded.Bytes);
    }

    [Fact]
    public void Logo_ThatCannotBeRead_IsLeftOut()
    {
        // An input that is not base64, base64 that is not a PNG, and a 16-bit PNG (one row of 2
        // pixels) all give null rather than an exception.
        Assert.Null(RasterLogo.FromBase64("no es base64", 58));
        Assert.Null(RasterLogo.FromBase64(Convert.ToBase64String(Encoding.ASCII.GetBytes("GIF89a no es un PNG")), 58));
        Assert.Null(RasterLogo.FromBase64(Convert.ToBase64String(Png(2, 16, [0, 0, 0, 0, 0])), 58));
    }

    /// <summary>A greyscale PNG of the given width holding the given filtered rows, and any zeros compressed
    /// after them (CRCs left at zero).</summary>
    private static byte[] Png(int width, byte bitDepth, byte[] filteredRows, int trailingZeros = 0)
    {
        // Only width, height and bit depth are set. The remaining header bytes stay zero, which in
        // PNG means greyscale, deflate, no filter method variant and no interlace.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        // Height is the number of rows: each row is width times depth over 8 bytes plus a filter
        // byte. For example, 16 wide at depth 8 is 17 bytes per row, so 34 bytes make 2 rows.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), filteredRows.Length / (width * bitDepth / 8 + 1));
        header[8] = bitDepth;
        var compressed = new MemoryStream();
        // ZLibStream adds the zlib wrapper that IDAT data needs. leaveOpen keeps the MemoryStream
        // readable after disposal flushes the compressed tail.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(filteredRows);
            // The padding goes inside the same deflate stream, so it only shows up when inflated.
            zlib.Write(new byte[trailingZeros]);
        }

        var png = new MemoryStream();
        // The fixed eight-byte PNG signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // Each chunk is written as length, type, data and CRC. The logo test still decodes with
        // zero CRCs, so the decoder does not reject them.
        foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", compressed.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            png.Write(length);
            png.Write(Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write(new byte[4]);
        }

        return png.ToArray();
    }
}
