using System.Text;

namespace NorlaZa.PrintService.EscPos;

/// <summary>
/// Layout de texto monoespaciado para un ancho de papel dado (58 mm ≈ 32 columnas, 80 mm ≈ 48).
/// Sirve para el ticket y, sin ESC/POS, para la previsualización plain-text del recibo.
/// </summary>
public static class TextLayout
{
    /// <summary>
    /// Any width other than 80 mm is treated as 58 mm.
    /// </summary>
    public static int ColumnsForWidth(int paperWidthMm) => paperWidthMm == 80 ? 48 : 32;

    public static string Separator(int columns, char ch = '-') => new(ch, columns);

    public static string Center(string text, int columns)
    {
        text = text.Trim();
        // Text that is too long is cut on the right, not wrapped.
        if (text.Length >= columns) return text[..columns];
        var pad = columns - text.Length;
        var left = pad / 2;
        return new string(' ', left) + text + new string(' ', pad - left);
    }

    /// <summary>Parte en líneas de ≤ columns respetando saltos de palabra.</summary>
    public static IEnumerable<string> Wrap(string text, int columns)
    {
        text = text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (text.Length > columns)
        {
            var slice = text[..columns];
            var breakAt = slice.LastIndexOf(' ');
            // A break in the first third of the slice would waste too much of the line, so the
            // word is cut hard at `columns` instead.
            if (breakAt < columns / 3)
            {
                yield return slice;
                // Trimming stops the next line from starting with the space that was cut.
                text = text[columns..].TrimStart();
            }
            else
            {
                yield return slice[..breakAt];
                text = text[breakAt..].TrimStart();
            }
        }
        if (text.Length > 0) yield return text;
    }

    public static string TwoColumns(string left, string right, int columns)
    {
        left = left.Trim();
        right = right.Trim();
        // The right column wins: if it fills the width it keeps its rightmost characters, so
        // totals keep their last digits.
        if (right.Length >= columns) return right[^columns..];
        var leftWidth = columns - right.Length - 1;
        // With no room for a separator and a left part, only the right-aligned value is printed.
        if (leftWidth < 1) return right.PadLeft(columns);
        if (left.Length > leftWidth) left = left[..leftWidth];
        return left.PadRight(leftWidth) + " " + right;
    }

    /// <summary>
    /// Fixed es-MX culture gives the same "$1,234.50" on any host locale.
    /// </summary>
    public static string Money(decimal amount) => amount.ToString("C2",
        System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    public static string Quantity(decimal qty) =>
        qty == decimal.Truncate(qty) ? decimal.Truncate(qty).ToString("0",
            System.Globalization.CultureInfo.InvariantCulture) : qty.ToString("0.##",
            System.Globalization.CultureInfo.InvariantCulture);

    public static string JoinLines(IEnumerable<string> lines)
    {
        var sb = new StringBuilder();
        // Lines are joined with LF only, and trailing padding is removed to match the printed
        // output.
        foreach (var line in lines) { sb.Append(line.TrimEnd()); sb.Append('\n'); }
        return sb.ToString();
    }
}

/// <summary>
/// Resultado de una composición de impresión: los bytes ESC/POS (Bytes) y su volcado como
/// texto (Preview), producidos por el mismo método de composición.
/// </summary>
public sealed class TicketComposition
{
    public required byte[] Bytes { get; init; }
    public required string Preview { get; init; }
    public required int Columns { get; init; }
    public required int WidthMm { get; init; }
}
