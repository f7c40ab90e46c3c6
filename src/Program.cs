/*
 * Starts the print service or, with --preview, only renders a sample ticket. In service mode it
 * creates folders, seeds the settings file when it is absent, resolves options and the port, and
 * sets up logging. It then hosts the HTTP endpoints as a Windows service bound to loopback. The
 * printer adapter is chosen by operating system, and one options instance is shared by the
 * container, CORS and the origin guard. Main returns 0 after a normal shutdown and 1 when startup
 * throws.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Serilog;
using NorlaZa.PrintService.Api;
using NorlaZa.PrintService.Configuration;
using NorlaZa.PrintService.EscPos;
using NorlaZa.PrintService.Hosting;
using NorlaZa.PrintService.Printing;

namespace NorlaZa.PrintService;

public class Program
{
    public static int Main(string[] args)
    {
        // Necesario para decodificar CP850 en .NET Core
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // The check runs first, so preview mode creates no folders, writes no logs and starts no
        // host.
        if (args.Any(a => string.Equals(a, "--preview", StringComparison.OrdinalIgnoreCase)))
        {
            return RunPreview(args);
        }

        try
        {
            ConfigPaths.EnsureDirectories();
            EnsureProgramDataSettings();

            // These hand-read options are the fallback when the configuration section below binds
            // to null.
            var options = LoadOptions();
            var port = PrintServiceOptions.ClampPort(options.Port);

            // The logger is built before the host so that startup errors in catch are recorded.
            // The file sink rolls daily and keeps 14 files.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.FromLogContext()
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File(
                    Path.Combine(ConfigPaths.LogsDirectory(), "print-service-.log"),
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    encoding: Encoding.UTF8,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            var builder = WebApplication.CreateBuilder(args);
            builder.Host.UseSerilog();
            builder.Host.UseWindowsService(opt => opt.ServiceName = "NorlaZaPrint");

            // reloadOnChange only refreshes configuration. The options object below is a snapshot
            // and the Kestrel port is fixed at startup, so a port change needs a restart.
            builder.Configuration.AddJsonFile(ConfigPaths.AppSettingsPath(), optional: true, reloadOnChange: true);
            builder.Services.Configure<PrintServiceOptions>(builder.Configuration.GetSection(PrintServiceOptions.SectionName));
            options = builder.Configuration.GetSection(PrintServiceOptions.SectionName).Get<PrintServiceOptions>() ?? options;
            port = PrintServiceOptions.ClampPort(options.Port);

            // Port precedence: a parsable NORLAZA_PRINT_PORT beats the file, and the file beats
            // the defaults. Every source is clamped.
            var portEnv = Environment.GetEnvironmentVariable("NORLAZA_PRINT_PORT");
            // An unset or non-numeric variable fails TryParse and leaves the file port in place.
            // For example, a value of 8080 yields ClampPort(8080).
            if (int.TryParse(portEnv, out var portFromEnv))
            {
                port = PrintServiceOptions.ClampPort(portFromEnv);
            }

            options.Port = port;

            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));

            builder.Services.AddSingleton(options);
            // Driver real (winspool) en Windows; en otros sistemas, FilePrinterPort para pruebas.
            if (OperatingSystem.IsWindows())
            {
                builder.Services.AddSingleton<IPrinterPort, WinspoolPrinterPort>();
            }
            else
            {
                builder.Services.AddSingleton<IPrinterPort, FilePrinterPort>();
            }

            builder.AddNorlazaCors(options);
            builder.Services.ConfigureHttpJsonOptions(json =>
            {
                json.SerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
                json.SerializerOptions.PropertyNameCaseInsensitive = true;
            });

            var app = builder.Build();
            // The guard is registered before the endpoints are mapped and gets the same options
            // instance as the CORS setup.
            app.UseNorlazaOriginGuard(options);
            app.MapPrintEndpoints();

            Log.Information("NorlaZa Print Service {Version} escuchando en http://127.0.0.1:{Port}",
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version, port);

            app.Run();
            return 0;
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "El servicio no pudo iniciar");
            // Any exception from startup or from Run ends here as exit code 1.
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>
    /// Reads only the PrintService section. A missing file or section, invalid JSON or a read error
    /// all yield default options instead of an exception.
    /// </summary>
    private static PrintServiceOptions LoadOptions()
    {
        try
        {
            var path = ConfigPaths.AppSettingsPath();
            if (!File.Exists(path))
            {
                return new PrintServiceOptions();
            }

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty(PrintServiceOptions.SectionName, out var section))
            {
                return new PrintServiceOptions();
            }

            return JsonSerializer.Deserialize<PrintServiceOptions>(
                section.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new PrintServiceOptions();
        }
        catch
        {
            return new PrintServiceOptions();
        }
    }

    /// <summary>
    /// Never overwrites an existing settings file. It copies the appsettings.json shipped beside
    /// the executable, or writes built-in defaults when none is shipped.
    /// </summary>
    private static void EnsureProgramDataSettings()
    {
        var dest = ConfigPaths.AppSettingsPath();
        if (File.Exists(dest))
        {
            return;
        }

        var source = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(source))
        {
            File.Copy(source, dest);
        }
        else
        {
            File.WriteAllText(dest, """
            {
              "PrintService": {
                "Port": 3000,
                "AllowedOrigins": [ "https://app.salon-suite.example", "https://panel.salon-suite.example" ],
                "AllowLocalhostAnyPort": true,
                "CodePage": "CP850",
                "DefaultPrinter": "",
                "DefaultPaperWidthMm": 58,
                "FeedLinesBeforeCut": 4,
                "CutByDefault": true,
                "OpenDrawerByDefault": false
              }
            }
            """);
        }
    }

    /// <summary>
    /// Any argument equal to "80" selects 80 mm, otherwise 58. The value after the first --out
    /// names the output file, so "--preview --out 80" both selects 80 mm and writes to a file named
    /// 80.
    /// </summary>
    private static int RunPreview(string[] args)
    {
        const int defaultPaperWidthMm = 58;
        var width = args.Contains("80") ? 80 : defaultPaperWidthMm;
        var request = TicketComposer.SampleRequest(width);
        // The code page, four feed lines, cut on and drawer off match the seeded settings
        // defaults.
        var built = TicketComposer.Compose(request, "CP850", 4, cutDefault: true, openDrawerDefault: false);

        // When --out is absent or is the last argument, outPath is null and the preview is written
        // to the console.
        var outPath = args.SkipWhile(a => !string.Equals(a, "--out", StringComparison.OrdinalIgnoreCase)).Skip(1).FirstOrDefault();
        if (!string.IsNullOrWhiteSpace(outPath))
        {
            File.WriteAllText(outPath, built.Preview);
        }
        else
        {
            Console.OutputEncoding = Encoding.UTF8;
            Console.Write(built.Preview);
        }

        return 0;
    }
}
