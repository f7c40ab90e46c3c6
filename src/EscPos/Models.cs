using System.Text.Json.Serialization;

namespace NorlaZa.PrintService.EscPos;

// Ticket completo de venta para impresora térmica ESC/POS (usado por /ticket y por el
// botón de prueba con datos de muestra).

/// <summary>
/// Cuerpo de POST /ticket y POST /test: un ticket estructurado (<see cref="Ticket"/>) o, como alternativa
/// heredada, una lista de líneas ya formateadas en <see cref="Lines"/>.
/// </summary>
public sealed class PrintTicketRequest
{
    /// <summary>Nombre de la impresora de Windows. Si se omite se usa la configurada o la predeterminada.</summary>
    public string? Printer { get; set; }

    /// <summary>Ancho del papel en mm (58 u 80). Por defecto 58.</summary>
    public int PaperWidthMm { get; set; } = 58;

    /// <summary>Número de copias (1–5). Por defecto 1.</summary>
    public int Copies { get; set; } = 1;

    /// <summary>Code page de impresión (p. ej. "CP850"). Por defecto el configurado (CP850, español LATAM).</summary>
    public string? CodePage { get; set; }

    /// <summary>Cortar el papel al final. Opcional: null usa el valor por defecto configurado.</summary>
    public bool? Cut { get; set; }

    /// <summary>Abrir la gaveta antes de cortar. Opcional: null usa el valor por defecto configurado.</summary>
    public bool? OpenDrawer { get; set; }

    /// <summary>Ticket estructurado. Si viene, se imprime este contenido.</summary>
    public TicketDocument? Ticket { get; set; }

    /// <summary>Alternativa heredada: líneas ya formateadas a imprimir tal cual.</summary>
    public List<string>? Lines { get; set; }

    /// <summary>Logo en base64. Se imprime como imagen ESC/POS centrada al inicio.</summary>
    public string? LogoBase64 { get; set; }
}

/// <summary>
/// Ticket de venta estructurado: encabezado del negocio, datos de la venta, artículos,
/// totales, pagos y pie. Con él el servicio arma el recibo listo para 58/80 mm.
/// </summary>
public sealed class TicketDocument
{
    // Encabezado del negocio.
    public string? BusinessName { get; set; }
    /// <summary>
    /// Empty or whitespace-only header fields are left out of the receipt, not printed as blank
    /// lines.
    /// </summary>
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }

    /// <summary>Texto libre adicional del encabezado (opcional).</summary>
    public string? HeaderText { get; set; }

    // Datos de la venta.
    public string? SaleNumber { get; set; }
    public string? DateTime { get; set; }
    public string? Attendant { get; set; }
    public string? Customer { get; set; }

    // Artículos.
    public List<TicketItem> Items { get; set; } = [];

    // Totales.
    public decimal? Subtotal { get; set; }
    public decimal? Discount { get; set; }
    public decimal? Tax { get; set; }
    public decimal? Total { get; set; }

    // Pagos y cierre.
    public List<TicketPayment> Payments { get; set; } = [];
    public decimal? Received { get; set; }
    public decimal? Change { get; set; }

    public string? Footer { get; set; }

    /// <summary>Mostrar línea separadora antes del pie. Por defecto true.</summary>
    public bool ShowFooterLine { get; set; } = true;

    /// <summary>Mostrar precio unitario debajo del nombre del artículo. Por defecto true.</summary>
    public bool ShowUnitPrice { get; set; } = true;
}

/// <summary>Artículo (servicio o producto) del ticket de venta.</summary>
public sealed class TicketItem
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Decimal, so fractional quantities are allowed. The composer formats it with
    /// TextLayout.Quantity.
    /// </summary>
    public decimal Quantity { get; set; } = 1;

    /// <summary>Precio unitario de referencia (opcional).</summary>
    public decimal? UnitPrice { get; set; }

    /// <summary>Total del renglón; si falta se calcula como cantidad × precio unitario.</summary>
    public decimal? LineTotal { get; set; }
}

/// <summary>Forma de pago aplicada a la venta.</summary>
public sealed class TicketPayment
{
    public string Method { get; set; } = "";
    /// <summary>
    /// Printed as sent. It is not checked against Total, Received or Change.
    /// </summary>
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}

/// <summary>Respuesta de /ticket y /test: confirmación e impresora usada.</summary>
public sealed class PrintTicketResponse
{
    /// <summary>
    /// Only Ok has an explicit JSON name; the other properties follow the serializer's naming
    /// policy.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    public string? Printer { get; set; }
    public int Copies { get; set; }
    public int WidthMm { get; set; }
    public int Columns { get; set; }
    public string? Preview { get; set; }
    public int ByteCount { get; set; }
}

/// <summary>Respuesta de /printers.</summary>
public sealed class PrinterListResponse
{
    public List<PrinterDto> Printers { get; set; } = [];
}

public sealed class PrinterDto
{
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsOnline { get; set; }
}

/// <summary>Respuesta de /health: estado del servicio y opciones efectivas.</summary>
public sealed class HealthResponse
{
    public string Status { get; set; } = "ok";
    public string Version { get; set; } = "";
    public string Listen { get; set; } = "";
    public int Port { get; set; }
    public string CodePage { get; set; } = "";
    public List<PrinterDto> Printers { get; set; } = [];
}
