/*
 * End-to-end tests of the service's jobs. One starts the built PrintService.dll as a child process
 * with its own HOME and port. Most host Program in memory with WebApplicationFactory. The last
 * calls Program.Main for the command-line preview. They share the temporary HOME that TestSupport
 * sets before any test, plus the settings and output folders ConfigPaths derives from it. Jobs go
 * to the default printer port, which here lists one printer and leaves each print as a file in the
 * output folder. Tests run one at a time because of that shared state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using NorlaZa.PrintService.Configuration;
using NorlaZa.PrintService.EscPos;
using NorlaZa.PrintService.Printing;

namespace NorlaZa.PrintService.Tests;

/// <summary>One test for each job in JOBS.md, through the real Program.</summary>
public sealed class JobTests
{
    [Fact]
    public async Task Start_SeedsTheSettingsFolderLogsAndListensOnTheEnvironmentPort()
    {
        // The child process gets its own empty HOME, so it must create its settings folder from
        // nothing.
        var home = TestSupport.NewTempDirectory();
        // Binding to port 0 lets the OS pick a free port, which is released so the service can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PrintService.dll"))
        {
            RedirectStandardOutput = true
        };
        // HOME decides where the child keeps settings, output and logs.
        start.Environment["HOME"] = home;
        // The environment variable sets the listening port, which the health check then confirms.
        start.Environment["NORLAZA_PRINT_PORT"] = port.ToString();
        using var service = Process.Start(start)!;
        // Reading stdout asynchronously keeps the child from blocking on a full pipe.
        service.BeginOutputReadLine();
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HealthResponse? health = null;
            // Connection failures are retried every 200 ms, up to 150 tries (about 30 s), while
            // the service starts.
            for (var attempt = 0; health is null && attempt < 150; attempt++)
            {
                try
                {
                    health = await http.GetFromJsonAsync<HealthResponse>("/health");
                }
                catch (HttpRequestException)
                {
                    await Task.Delay(200);
                }
            }

            Assert.Equal((port, $"127.0.0.1:{port}"), (health!.Port, health.Listen));
            var root = Path.Combine(home, ".norlaza", "print-service");
            // The seeded settings file still holds Port 3000, so the environment port takes effect
            // without being written back.
            Assert.Contains("\"Port\": 3000", File.ReadAllText(Path.Combine(root, "appsettings.json")));
            Assert.True(Directory.Exists(Path.Combine(root, "output")));
            // The log file name uses the local date in yyyyMMdd form.
            Assert.True(File.Exists(Path.Combine(root, "logs", $"print-service-{DateTime.Now:yyyyMMdd}.log")));
        }
        finally
        {
            // Killing the child in finally keeps it from outliving a failed assertion.
            service.Kill();
        }
    }

    [Fact]
    public async Task Health_ReportsTheClampedPortAndTheCodePageReallyUsed()
    {
        Directory.CreateDirectory(ConfigPaths.RootDirectory());
        // Writes settings with port 80 and code page windows-1252 in the shared folder.
        File.WriteAllText(ConfigPaths.AppSettingsPath(), """{ "PrintService": { "Port": 80, "CodePage": "windows-1252" } }""");
        try
        {
            using var factory = new WebApplicationFactory<Program>();
            var health = await factory.CreateClient().GetFromJsonAsync<HealthResponse>("/health");

            // Port 80 is reported as 3000, and the code page appears under the name the encoder
            // actually used, not as written.
            Assert.Equal(("ok", 3000, "127.0.0.1:3000", "WPC1252"), (health!.Status, health.Port, health.Listen, health.CodePage));
        }
        finally
        {
            // Deleting the file means later tests start from default settings again.
            File.Delete(ConfigPaths.AppSettingsPath());
        }
    }

    [Fact]
    public async Task Printers_ListsThePrinterPortsPrinters()
    {
        using var factory = new WebApplicationFactory<Program>();
        var list = await factory.CreateClient().GetFromJsonAsync<PrinterListResponse>("/printers");

        // The default port lists exactly one printer, marked default and online.
        var printer = Assert.Single(list!.Printers);
        Assert.Equal((FilePrinterPort.FakePrinterName, true, true), (printer.Name, printer.IsDefault, printer.IsOnline));
    }

    [Fact]
    public async Task Ticket_PrintsEveryCopyToItsOwnFile()
    {
        using var factory = new WebApplicationFactory<Program>();
        var client = factory.CreateClient();
        // Files already there are taken out, so only this request's output is counted.
        var before = Directory.GetFiles(ConfigPaths.OutputDirectory());

        var response = await client.PostAsJsonAsync("/ticket", new PrintTicketRequest
        {
            PaperWidthMm = 80,
            Copies = 5,
            Ticket = new TicketDocument { BusinessName = "Salón Luna", Items = [new TicketItem { Name = "Corte", UnitPrice = 250m }], Total = 250m }
        });
        var printed = await response.Content.ReadFromJsonAsync<PrintTicketResponse>();

        Assert.True(printed!.Ok);
        // An 80 mm paper width gives 48 columns. With no width given, the /test rows show 32.
        Assert.Equal((5, 80, 48), (printed.Copies, printed.WidthMm, printed.Columns));
        // An item with no quantity prints as x1.
        Assert.Contains("Corte x1\n", printed.Preview);
        var files = Directory.GetFiles(ConfigPaths.OutputDirectory()).Except(before).ToList();
        Assert.Equal(5, files.Count);
        Assert.All(files, file =>
        {
            var bytes = File.ReadAllBytes(file);
            // Every copy is the same length reported in ByteCount and starts with init plus the
            // default code page, the same prefix as the CP850 compose row.
            Assert.Equal(printed.ByteCount, bytes.Length);
            Assert.Equal([0x1B, 0x40, 0x1B, 0x74, 2], bytes[..5]);
        });
    }

    /// <summary>
    /// An absent body, a JSON null, or a body with only options prints the sample. Sending lines
    /// replaces the sample, while paperWidthMm still changes the columns.
    /// </summary>
    [Theory]
    [InlineData(null, 32, "Spa Ejemplo")]
    [InlineData("null", 32, "Spa Ejemplo")]
    [InlineData("""{"paperWidthMm":80}""", 48, "Spa Ejemplo")]
    [InlineData("""{"lines":["Prueba"]}""", 32, "Prueba")]
    public async Task Test_PrintsTheSampleUnlessSomethingIsSent(string? body, int columns, string printedText)
    {
        using var factory = new WebApplicationFactory<Program>();
        // Null content sends the POST with no body at all.
        var content = body is null ? null : new StringContent(body, Encoding.UTF8, "application/json");
        var response = await factory.CreateClient().PostAsync("/test", content);
        var printed = await response.Content.ReadFromJsonAsync<PrintTicketResponse>();

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(columns, printed!.Columns);
        Assert.Contains(printedText, printed.Preview);
    }

    /// <summary>
    /// The first origin is accepted by the default settings. Localhost and the IPv6 loopback are
    /// accepted on any port, and any other origin gets 403.
    /// </summary>
    [Theory]
    [InlineData("https://panel.salon-suite.example", HttpStatusCode.OK)]
    [InlineData("http://localhost:5173", HttpStatusCode.OK)]
    [InlineData("http://[::1]:5173", HttpStatusCode.OK)]
    [InlineData("https://otro-salon.example", HttpStatusCode.Forbidden)]
    public async Task Origins_AreCheckedBeforeAnyEndpoint(string origin, HttpStatusCode status)
    {
        using var factory = new WebApplicationFactory<Program>();
        var request = new HttpRequestMessage(HttpMethod.Get, "/printers");
        request.Headers.Add("Origin", origin);
        var response = await factory.CreateClient().SendAsync(request);

        Assert.Equal(status, response.StatusCode);
        // Access-Control-Allow-Origin echoes the origin only on success and is absent on a
        // refusal.
        var allowOrigin = response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null;
        Assert.Equal(status == HttpStatusCode.OK ? origin : null, allowOrigin);
    }

    [Fact]
    public void Preview_WritesTheSampleAt80mmWithoutCreatingFolders()
    {
        // HOME is saved and restored in finally, because other tests rely on the temporary one.
        var home = Environment.GetEnvironmentVariable("HOME");
        var previewHome = TestSupport.NewTempDirectory();
        Environment.SetEnvironmentVariable("HOME", previewHome);
        try
        {
            var output = Path.Combine(previewHome, "preview.txt");
            // Main returns 0 for a preview written to the --out path.
            Assert.Equal(0, Program.Main(["--preview", "80", "--out", output]));

            var lines = File.ReadAllLines(output);
            // The fourth line is a rule as wide as the 48 columns.
            Assert.Equal(new string('-', 48), lines[3]);
            // "TOTAL" (5), 34 spaces and "$3,040.00" (9) fill exactly 48 columns.
            Assert.Contains("TOTAL" + new string(' ', 34) + "$3,040.00", lines);
            // Only the preview file appears, so a preview creates no settings, output or log
            // folders.
            Assert.Equal(["preview.txt"], Directory.GetFileSystemEntries(previewHome).Select(Path.GetFileName));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }
}
