/*
 * These tests run the real Program in memory through WebApplicationFactory, mostly with
 * TestSupport.WithPrinters swapping in a FakePrinterPort whose Printed list records each
 * successful print. They check how /ticket picks a printer, that it rejects a request with nothing
 * to print, that a CORS preflight grants private network access, and how OriginGuard applies the
 * settings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using NorlaZa.PrintService.Configuration;
using NorlaZa.PrintService.Hosting;
using NorlaZa.PrintService.Printing;

namespace NorlaZa.PrintService.Tests;

public sealed class EndpointRuleTests
{
    /// <summary>
    /// Row by row: a null printer falls back to the default "Barra"; "caja" matches "Caja" despite
    /// its case; "Oficina" is not installed, so the fake port throws and the response is 503 but
    /// still names "Oficina"; with no printers at all the result is 404 with no printer field.
    /// </summary>
    [Theory]
    [InlineData(true, null, 200, "Barra")]
    [InlineData(true, "caja", 200, "Caja")]
    [InlineData(true, "Oficina", 503, "Oficina")]
    [InlineData(false, "Caja", 404, null)]
    public async Task Ticket_ChoosesThePrinter(bool installed, string? requested, int status, string? printer)
    {
        var port = installed
            ? new FakePrinterPort(new("Caja", IsDefault: false, IsOnline: true), new("Barra", IsDefault: true, IsOnline: true))
            : new FakePrinterPort();
        using var factory = TestSupport.WithPrinters(port);

        var response = await factory.CreateClient().PostAsJsonAsync("/ticket", new { printer = requested, lines = new[] { "a" } });
        var body = await response.Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal(status, (int)response.StatusCode);
        // A missing "printer" property counts as null, which is what the 404 row expects.
        Assert.Equal(printer, body.TryGetProperty("printer", out var used) ? used.GetString() : null);
        // Printed only grows when PrintRawAsync succeeds, so only the 200 rows expect one entry,
        // the same name the response reported.
        Assert.Equal(status == 200 ? [printer!] : [], port.Printed);
    }

    [Fact]
    public async Task Ticket_WithNeitherTicketNorLines_Is400()
    {
        var port = new FakePrinterPort(new WindowsPrinterInfo("Caja", IsDefault: true, IsOnline: true));
        using var factory = TestSupport.WithPrinters(port);

        // Neither a ticket nor any line is sent, so the copy count alone does not make the request
        // printable.
        var response = await factory.CreateClient().PostAsJsonAsync("/ticket", new { copies = 2, lines = Array.Empty<string>() });

        Assert.Equal(400, (int)response.StatusCode);
        Assert.Empty(port.Printed);
    }

    [Fact]
    public async Task Preflight_AskingForPrivateNetworkAccess_IsGranted()
    {
        // Uses the unmodified Program and its own printer port, since a preflight never reaches a
        // printer.
        using var factory = new WebApplicationFactory<Program>();
        var request = new HttpRequestMessage(HttpMethod.Options, "/ticket");
        request.Headers.Add("Origin", "http://localhost:5173");
        request.Headers.Add("Access-Control-Request-Method", "POST");
        request.Headers.Add("Access-Control-Request-Private-Network", "true");

        var response = await factory.CreateClient().SendAsync(request);

        // The service answers the private-network request header and echoes the exact origin
        // rather than a wildcard.
        Assert.Equal(["true"], response.Headers.GetValues("Access-Control-Allow-Private-Network"));
        Assert.Equal(["http://localhost:5173"], response.Headers.GetValues("Access-Control-Allow-Origin"));
    }

    [Fact]
    public void OriginRules_FollowTheSettings()
    {
        // The listed origin ends in "/" and the checked one has an uppercase host, so a match
        // shows that host case and the trailing slash are ignored.
        var options = new PrintServiceOptions { AllowedOrigins = ["https://app.salon.example/"], AllowLocalhostAnyPort = false };

        // A request with no Origin header is allowed.
        Assert.True(OriginGuard.IsAllowed(null, options));
        Assert.True(OriginGuard.IsAllowed("https://APP.salon.example", options));
        // With AllowLocalhostAnyPort off, localhost passes only if it is listed.
        Assert.False(OriginGuard.IsAllowed("http://localhost:5173", options));
        // Only web schemes count as localhost, so an ftp URL on localhost does not.
        Assert.False(OriginGuard.IsLocalhostOrigin("ftp://localhost:21"));
    }
}
