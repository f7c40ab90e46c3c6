/*
 * Immutable description of one printer as a printer port reports it.
 */
namespace NorlaZa.PrintService.Printing;

public sealed record WindowsPrinterInfo(
    string Name,
    bool IsDefault,
    bool IsOnline);
