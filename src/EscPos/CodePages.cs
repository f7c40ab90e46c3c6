namespace NorlaZa.PrintService.EscPos;

/// <summary>Direccion de codificación para la impresora: página de código + tabla para ESC t.</summary>
public sealed record PrinterCodePage(string Name, int EncodingCode, byte EscPosTable);

/// <summary>
/// Maps a configured name to one of three fixed pages; the encoding code and the ESC t table number
/// must describe the same character set or accented text prints wrong.
/// </summary>
public static class CodePages
{
    /// <summary>CP850 (Latin-1 profesional) — Xprinter y la mayoría de impresoras térmicas.</summary>
    public static readonly PrinterCodePage Cp850 = new("CP850", 850, 2);

    /// <summary>CP858 — CP850 + símbolo € (algunas impresoras).</summary>
    public static readonly PrinterCodePage Cp858 = new("CP858", 858, 19);

    /// <summary>Windows-1252 — Epson TM y compatibles.</summary>
    public static readonly PrinterCodePage Wpc1252 = new("WPC1252", 1252, 16);

    public static PrinterCodePage Resolve(string? name)
    {
        // Hyphens and underscores are stripped, so "CP-858", "windows_1252" and "1252" all match;
        // null, empty or unknown names fall back to CP850.
        return (name ?? "CP850").Trim().ToUpperInvariant().Replace("-", "").Replace("_", "") switch
        {
            "CP858" or "IBM00858" or "858" => Cp858,
            "WPC1252" or "CP1252" or "WINDOWS1252" or "1252" => Wpc1252,
            _ => Cp850,
        };
    }

    public static System.Text.Encoding GetEncoding(PrinterCodePage page)
    {
        // Registration is needed before code pages 850, 858 and 1252 can be obtained on .NET 8;
        // calling it again on each lookup does no harm.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(page.EncodingCode);
    }
}
