using System.Text;

namespace NorlaZa.PrintService.EscPos;

/// <summary>
/// Constructor de comandos ESC/POS puros — sin ninguna dependencia remota: es el mismo stream
/// de bytes que expone CUPS por red (raw 9100) o escribe en un dispositivo USB/serie.
/// </summary>
public sealed class EscPosEncoder
{
    public const byte Esc = 0x1B;
    public const byte Gs = 0x1D;
    public const byte Lf = 0x0A;

    /// <summary>
    /// The encoder is append-only; one instance builds one ticket and ToArray takes a snapshot of
    /// it.
    /// </summary>
    private readonly PrinterCodePage _page;
    private readonly Encoding _encoding;
    private readonly List<byte> _buffer = new();

    public EscPosEncoder(PrinterCodePage? page = null)
    {
        _page = page ?? CodePages.Cp850;
        _encoding = CodePages.GetEncoding(_page);
    }

    public PrinterCodePage CodePage => _page;

    /// <summary>ESC @ reset + página de código ESC t.</summary>
    public EscPosEncoder Init()
    {
        // Reset comes first because ESC @ also clears the code page, so ESC t must follow it.
        _buffer.Add(Esc); _buffer.Add(0x40);            // reset
        _buffer.Add(Esc); _buffer.Add(0x74);            // seleccionar página de código
        _buffer.Add(_page.EscPosTable);
        return this;
    }

    /// <summary>0 = izquierda, 1 = centro, 2 = derecha.</summary>
    public EscPosEncoder Align(int n)
    {
        // Out-of-range values are clamped, so -1 gives left and 5 gives right.
        _buffer.Add(Esc); _buffer.Add(0x61); _buffer.Add((byte)Math.Clamp(n, 0, 2));
        return this;
    }

    /// <summary>Negrita (ESC E n).</summary>
    public EscPosEncoder Bold(bool on)
    {
        _buffer.Add(Esc); _buffer.Add(0x45); _buffer.Add((byte)(on ? 1 : 0));
        return this;
    }

    public EscPosEncoder Text(string text)
    {
        // Characters missing from the code page are replaced by the encoding's fallback rather
        // than causing an error.
        if (!string.IsNullOrEmpty(text)) _buffer.AddRange(_encoding.GetBytes(text));
        return this;
    }

    public EscPosEncoder Line(string text = "")
    {
        Text(text);
        _buffer.Add(Lf);
        return this;
    }

    /// <summary>Avanza lineas en blanco (ESC d n, limitado a 0-20). Util tras el corte para dejar
    /// el ticket listo para arrancar: es "espacio en blanco entre tickets".</summary>
    public EscPosEncoder FeedLines(int lines)
    {
        var n = Math.Clamp(lines, 0, 20);
        if (n == 0) return this;
        // A clamped value of 0 writes nothing at all instead of an ESC d 0 command.
        _buffer.Add(Esc); _buffer.Add(0x64); _buffer.Add((byte)n);
        return this;
    }

    /// <summary>Corte parcial (GS V 66 0).</summary>
    public EscPosEncoder PartialCut()
    {
        _buffer.Add(Gs); _buffer.Add(0x56); _buffer.Add(0x42); _buffer.Add(0x00);
        return this;
    }

    /// <summary>Apertura de cajón vía ESC p (pin, t1 y t2 configurables).</summary>
    public EscPosEncoder OpenDrawer(byte pin = 0x00, byte t1 = 25, byte t2 = 120)
    {
        _buffer.Add(Esc); _buffer.Add(0x70); _buffer.Add(pin); _buffer.Add(t1); _buffer.Add(t2);
        return this;
    }

    /// <summary>Bytes arbitrarios — para logo raster, espaciado, etc.</summary>
    public EscPosEncoder Raw(params byte[] data)
    {
        _buffer.AddRange(data);
        return this;
    }

    /// <summary>Raster bit image GS v 0 con datos `1` = punto. widthBytes = ceil(px/8),
    /// alto en pixeles; los bits sobrantes de cada fila (widthBytes*8 - px) quedan en 0.</summary>
    public EscPosEncoder Raster(byte[] packed, int widthBytes, int height)
    {
        // Width and height are sent little-endian in two bytes each, so values above 65535 wrap;
        // for example 72 bytes becomes xL=72, xH=0.
        var xl = widthBytes & 0xFF;
        var xh = (widthBytes >> 8) & 0xFF;
        var yl = height & 0xFF;
        var yh = (height >> 8) & 0xFF;
        _buffer.Add(Gs); _buffer.Add(0x76); _buffer.Add(0x30); _buffer.Add(0x00);
        _buffer.Add((byte)xl); _buffer.Add((byte)xh); _buffer.Add((byte)yl); _buffer.Add((byte)yh);
        // packed must hold exactly widthBytes*height bytes, otherwise the printer reads following
        // commands as image data.
        _buffer.AddRange(packed);
        _buffer.Add(Lf);
        return this;
    }

    public byte[] ToArray() => _buffer.ToArray();
}
