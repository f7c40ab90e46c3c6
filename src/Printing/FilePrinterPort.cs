using NorlaZa.PrintService.Configuration;

namespace NorlaZa.PrintService.Printing;

/// <summary>
/// Adaptador de desarrollo: guarda los bytes en disco en lugar de enviarlos a la impresora.
/// </summary>
public sealed class FilePrinterPort : IPrinterPort
{
    public const string FakePrinterName = "Archivo local (pruebas)";

    private readonly string _outputDir;
    private readonly ILogger<FilePrinterPort> _logger;

    public FilePrinterPort(ILogger<FilePrinterPort> logger)
    {
        _logger = logger;
        _outputDir = ConfigPaths.OutputDirectory();
        // Created up front so each write can rely on the folder existing.
        Directory.CreateDirectory(_outputDir);
    }

    /// <summary>
    /// A single fake printer, reported as default and online, so callers always have a target.
    /// </summary>
    public IReadOnlyList<WindowsPrinterInfo> ListPrinters() =>
        new[] { new WindowsPrinterInfo(FakePrinterName, IsDefault: true, IsOnline: true) };

    public async Task PrintRawAsync(string printerName, byte[] data, CancellationToken cancellationToken = default)
    {
        // printerName is only logged. Every print job goes to its own file, named by UTC time to
        // the millisecond plus a unique suffix, since copies go out within the same millisecond.
        var fileName = $"ticket-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.bin";
        var path = Path.Combine(_outputDir, fileName);
        await File.WriteAllBytesAsync(path, data, cancellationToken);
        _logger.LogInformation("Ticket RAW escrito en {Path} ({Bytes} bytes) para {Printer}", path, data.Length, printerName);
    }
}
