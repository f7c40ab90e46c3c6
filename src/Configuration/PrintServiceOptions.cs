namespace NorlaZa.PrintService.Configuration;

/// <summary>
/// Opciones del servicio de impresión local (sección "PrintService" en appsettings.json).
/// Se leen de <see cref="ConfigPaths.AppSettingsPath"/> (<c>%ProgramData%\NorlaZa\PrintService\appsettings.json</c> en Windows).
/// </summary>
public sealed class PrintServiceOptions
{
    /// <summary>
    /// Must match the name of the section in appsettings.json.
    /// </summary>
    public const string SectionName = "PrintService";
    public const int DefaultPort = 3000;
    public const int MinPort = 1024;
    public const int MaxPort = 65535;

    /// <summary>Devuelve el puerto si está en el rango permitido; si no, el puerto por defecto.</summary>
    public static int ClampPort(int port)
    {
        if (port >= MinPort && port <= MaxPort)
        {
            return port;
        }

        return DefaultPort;
    }

    /// <summary>Puerto de escucha en 127.0.0.1. Por defecto 3000.</summary>
    public int Port { get; set; } = DefaultPort;

    /// <summary>Orígenes permitidos (CORS) de la aplicación web en producción.</summary>
    public string[] AllowedOrigins { get; set; } =
    [
        "https://app.salon-tickets.example",
        "https://portal.salon-vendor.example"
    ];

    /// <summary>Acepta cualquier puerto de localhost (desarrollo con Vite/Next: :5173, :3000, etc.).</summary>
    public bool AllowLocalhostAnyPort { get; set; } = true;

    /// <summary>Code page por defecto (español LATAM): <c>CP850</c> o <c>CP865</c>. Se puede sobreescribir por solicitud.</summary>
    public string CodePage { get; set; } = "CP850";

    /// <summary>Ancho por defecto del papel en mm para el ticket de prueba cuando la solicitud no indica 80.</summary>
    public int DefaultPaperWidthMm { get; set; } = 58;

    /// <summary>Líneas en blanco (feed) antes del corte. Por defecto 4.</summary>
    public int FeedLinesBeforeCut { get; set; } = 4;

    /// <summary>Cortar el papel al final del ticket cuando la solicitud no indica lo contrario. Por defecto true.</summary>
    public bool CutByDefault { get; set; } = true;

    /// <summary>Si true, abre la gaveta (pulso ESC p) antes de cortar, por defecto.</summary>
    public bool OpenDrawerByDefault { get; set; }

    /// <summary>Impresora por omisión (nombre exacto de la cola de Windows). Vacío usa la predeterminada del sistema.</summary>
    public string? DefaultPrinter { get; set; }
}
