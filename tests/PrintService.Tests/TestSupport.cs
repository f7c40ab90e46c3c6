using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using NorlaZa.PrintService.Printing;

// HOME and the settings file are shared by the whole process, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NorlaZa.PrintService.Tests;

internal static class TestSupport
{
    private static readonly string Root = Directory.CreateTempSubdirectory("print-service-tests-").FullName;

    /// <summary>
    /// Points HOME at a temporary folder before any test runs, so no test reads or leaves a
    /// settings file in the real settings folder.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        Environment.SetEnvironmentVariable("HOME", NewTempDirectory());
        // Every folder the tests create lies under one root, removed when the test run ends.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }

    internal static string NewTempDirectory() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>The real Program, with its printer port replaced.</summary>
    internal static WebApplicationFactory<Program> WithPrinters(IPrinterPort printers) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(web =>
            web.ConfigureTestServices(services => services.AddSingleton(printers)));
}

/// <summary>
/// Printer port for tests: lists the given printers and fails for a name that is not among them.
/// </summary>
internal sealed class FakePrinterPort(params WindowsPrinterInfo[] printers) : IPrinterPort
{
    public List<string> Printed { get; } = [];

    public IReadOnlyList<WindowsPrinterInfo> ListPrinters() => printers;

    public Task PrintRawAsync(string printerName, byte[] data, CancellationToken cancellationToken = default)
    {
        if (printers.All(p => p.Name != printerName))
        {
            throw new IOException("La impresora no responde.");
        }

        Printed.Add(printerName);
        return Task.CompletedTask;
    }
}
