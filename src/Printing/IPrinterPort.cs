namespace NorlaZa.PrintService.Printing;

/// <summary>
/// Puerto de impresión local: lista las impresoras disponibles y envía bytes crudos a una de ellas.
/// </summary>
public interface IPrinterPort
{
    IReadOnlyList<WindowsPrinterInfo> ListPrinters();

    /// <summary>
    /// Throws on failure; PrintAsync turns that into a 503 with the message.
    /// </summary>
    Task PrintRawAsync(string printerName, byte[] data, CancellationToken cancellationToken = default);
}
