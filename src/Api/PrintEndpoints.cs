/*
 * Maps the service's local HTTP API: /health and /printers report installed printers and effective
 * settings, while /ticket and /test both hand off to PrintAsync. /test first substitutes the
 * sample ticket when the body has nothing to print. PrintAsync checks for content, clamps copies
 * and picks a printer via ResolvePrinter from the port's list. It then composes the ESC/POS bytes
 * once with TicketComposer and sends them once per copy, answering 400, 404 or 503 with ok = false
 * on failure.
 */
using NorlaZa.PrintService.Configuration;
using NorlaZa.PrintService.EscPos;
using NorlaZa.PrintService.Printing;

namespace NorlaZa.PrintService.Api;

public static class PrintEndpoints
{
    public static WebApplication MapPrintEndpoints(this WebApplication app)
    {
        // Health also lists the printers and resolves the code page, so a bad CodePage setting
        // shows up here under the name that will actually be used.
        // The startup snapshot holds the port that the service really listens on.
        app.MapGet("/health", (IPrinterPort printers, PrintServiceOptions opts) =>
        {
            return Results.Ok(new HealthResponse
            {
                Status = "ok",
                Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0",
                Listen = $"127.0.0.1:{opts.Port}",
                Port = opts.Port,
                CodePage = CodePages.Resolve(opts.CodePage).Name,
                Printers = ToDto(printers.ListPrinters())
            });
        });

        app.MapGet("/printers", (IPrinterPort printers) =>
            Results.Ok(new PrinterListResponse { Printers = ToDto(printers.ListPrinters()) }));

        // Imprime un ticket de venta estructurado (encabezado, artículos, totales, pagos, pie).
        app.MapPost("/ticket", async (PrintTicketRequest request, IPrinterPort printers, Microsoft.Extensions.Options.IOptions<PrintServiceOptions> options, ILoggerFactory logs, CancellationToken ct) =>
            await PrintAsync(request, printers, options.Value, logs.CreateLogger("Ticket"), sample: false, ct));

        // Prueba de impresora: sin ticket ni líneas imprime el ticket de muestra.
        app.MapPost("/test", async (PrintTicketRequest? request, IPrinterPort printers, Microsoft.Extensions.Options.IOptions<PrintServiceOptions> options, ILoggerFactory logs, CancellationToken ct) =>
        {
            var opts = options.Value;
            var logger = logs.CreateLogger("Test");
            // A missing body is treated as an empty request, so its defaults (58 mm, one copy, no
            // printer) apply below.
            var raw = request ?? new PrintTicketRequest();

            // The sample replaces the request only when there is nothing to print; a body with a
            // ticket or lines is printed as given, though still logged as a test.
            if (raw.Ticket is null && raw.Lines is null or { Count: 0 })
            {
                // Only an explicit 80 is honoured; any other value, including the request default
                // of 58, takes DefaultPaperWidthMm, which Compose later maps to 58 unless it is
                // 80.
                var paper = raw.PaperWidthMm == 80 ? 80 : opts.DefaultPaperWidthMm;
                var cut = raw.Cut ?? opts.CutByDefault;
                var drawer = raw.OpenDrawer ?? false;
                var sample = TicketComposer.SampleRequest(paper, cut, drawer);
                // Printer and code page come from the original body, so without a body they stay
                // null and PrintAsync falls back to configuration.
                sample.Printer = request?.Printer;
                sample.CodePage = request?.CodePage;
                sample.Copies = request is { Copies: > 0 } r ? r.Copies : 1;
                raw = sample;
            }

            return await PrintAsync(raw, printers, opts, logger, sample: true, ct);
        });

        return app;
    }

    // Punto único de impresión: los endpoints /ticket y /test solo preparan los datos.
    private static async Task<IResult> PrintAsync(
        PrintTicketRequest request,
        IPrinterPort printers,
        PrintServiceOptions options,
        ILogger logger,
        bool sample,
        CancellationToken ct)
    {
        var hasTicket = request.Ticket is not null;
        var hasLines = request.Lines is { Count: > 0 };

        if (!hasTicket && !hasLines)
        {
            return Results.BadRequest(new { ok = false, error = "Envía un ticket estructurado o una lista de líneas." });
        }

        // Non-positive counts become 1 and larger ones are capped, so Copies = 9 prints 5 times
        // and Copies = -2 prints once.
        var copies = Math.Clamp(request.Copies <= 0 ? 1 : request.Copies, 1, 5);
        var available = printers.ListPrinters();
        var printerName = ResolvePrinter(request.Printer, options.DefaultPrinter, available);
        if (printerName is null)
        {
            return Results.Json(new { ok = false, error = "No hay una impresora disponible. Indica el nombre en 'printer' o configura DefaultPrinter." }, statusCode: 404);
        }

        // Composition happens once and the same byte array goes out for every copy; the configured
        // code page only backs up the request's own.
        var composed = TicketComposer.Compose(request, options.CodePage, options.FeedLinesBeforeCut, options.CutByDefault, options.OpenDrawerByDefault);

        try
        {
            // Copies are sent one after another; if one fails, earlier copies have already printed
            // and the response still reports 503.
            for (var copy = 0; copy < copies; copy++)
            {
                await printers.PrintRawAsync(printerName, composed.Bytes, ct);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Falló la impresión en {Printer}", printerName);

            return Results.Json(new
            {
                ok = false,
                error = "No se pudo imprimir: " + ex.Message,
                printer = printerName
            }, statusCode: 503);
        }

        logger.LogInformation(
            "{Kind} impreso en {Printer} ({Copies} copia(s), {Width} mm, {Bytes} bytes)",
            sample ? "Prueba" : "Ticket", printerName, copies, composed.WidthMm, composed.Bytes.Length);

        return Results.Ok(new PrintTicketResponse
        {
            Ok = true,
            Printer = printerName,
            Copies = copies,
            WidthMm = composed.WidthMm,
            Columns = composed.Columns,
            Preview = composed.Preview,
            ByteCount = composed.Bytes.Length
        });
    }

    private static string? ResolvePrinter(
        string? requested,
        string? configuredDefault,
        IReadOnlyList<WindowsPrinterInfo> available)
    {
        // With no installed printers nothing resolves, even when a name was requested, and the
        // caller answers 404.
        if (available.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(requested))
        {
            var match = available.FirstOrDefault(p => string.Equals(p.Name, requested, StringComparison.OrdinalIgnoreCase));
            // A requested name is matched case-insensitively and replaced by the list's spelling;
            // an unlisted name is still returned as written and handed to the port.
            return match?.Name ?? requested;
        }

        // The configured default counts only when it appears in the list; otherwise resolution
        // falls through to the system default.
        if (!string.IsNullOrWhiteSpace(configuredDefault))
        {
            var match = available.FirstOrDefault(p => string.Equals(p.Name, configuredDefault, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                return match.Name;
            }
        }

        // Last resort: the printer flagged as system default, else the first one listed.
        return available.FirstOrDefault(p => p.IsDefault)?.Name ?? available[0].Name;
    }

    private static List<PrinterDto> ToDto(IReadOnlyList<WindowsPrinterInfo> list) =>
        list.Select(p => new PrinterDto { Name = p.Name, IsDefault = p.IsDefault, IsOnline = p.IsOnline }).ToList();
}
