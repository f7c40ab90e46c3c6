using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NorlaZa.PrintService.Configuration;

namespace NorlaZa.PrintService.Hosting;

public static class OriginGuard
{
    public static bool IsAllowed(string? origin, PrintServiceOptions options)
    {
        // Solicitudes no-navegador (curl, monitoreo, otras tools) no traen Origin — dejar pasar.
        if (string.IsNullOrWhiteSpace(origin)) return true;
        foreach (var allowed in options.AllowedOrigins ?? Array.Empty<string>())
            if (string.Equals(allowed.TrimEnd('/'), origin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                return true;
        // Reached only when no configured entry matched, so the localhost rule adds to the list
        // and never replaces it.
        return options.AllowLocalhostAnyPort && IsLocalhostOrigin(origin);
    }

    public static bool IsLocalhostOrigin(string origin)
    {
        // An origin that is not an absolute URI, such as the literal "null", fails here and is
        // rejected.
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        var host = uri.Host;
        // Uri.Host gives IPv6 addresses in brackets, hence "[::1]".
        return host == "localhost" || host == "127.0.0.1" || host == "[::1]";
    }

    public static WebApplicationBuilder AddNorlazaCors(this WebApplicationBuilder builder, PrintServiceOptions options)
    {
        // Blank entries are dropped and duplicates that differ only by case or a trailing slash
        // are collapsed.
        var origins = (options.AllowedOrigins ?? Array.Empty<string>())
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The policy only adds CORS headers; rejected origins are blocked earlier by
        // UseNorlazaOriginGuard with a 403.
        builder.Services.AddCors(cors => cors.AddPolicy("norlaza", policy =>
        {
            if (origins.Length > 0) policy.SetIsOriginAllowed(origin => IsAllowed(origin, options));
            else policy.SetIsOriginAllowed(origin => IsAllowed(origin, options));
            policy.AllowAnyHeader().AllowAnyMethod().SetPreflightMaxAge(TimeSpan.FromHours(2));
        }));
        return builder;
    }

    public static WebApplication UseNorlazaOriginGuard(this WebApplication app, PrintServiceOptions options)
    {
        app.Use(async (ctx, next) =>
        {
            var origin = ctx.Request.Headers.Origin.ToString();
            // Missing Origin headers skip the check, matching the rule in IsAllowed.
            if (!string.IsNullOrEmpty(origin) && !IsAllowed(origin, options))
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                await ctx.Response.WriteAsJsonAsync(new { ok = false, error = "Origen no permitido." });
                return;
            }

            // PNA (Private Network Access, Chrome) para llamadas desde https publico al localhost.
            // Sin esto el navegador aborta el preflight antes de tocar nuestro CORS.
            if (HttpMethods.IsOptions(ctx.Request.Method)
                && ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
            {
                ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            }

            await next();
        });
        // Added after the guard middleware, so the CORS policy only runs for requests that passed
        // the origin check.
        app.UseCors("norlaza");
        return app;
    }
}
