/*
 * Stand-in for the care service's web server, not part of the program. It serves, over HTTPS on
 * localhost, the two pages the PflegeApp talks to: POST /api.php?a=<aktion> (multi-PC sync, phone
 * relay and the few phone-side calls a test needs to play the phone) and POST /einrichten.php (the
 * setup page that takes the office key's hash against a setup code). Starten runs it inside a
 * test process; Main runs it on its own. All state lives in one ServerZustand in memory.
 */
using System.Security.Cryptography.X509Certificates;

namespace PflegeApp.StandIn;

/// <summary>
/// Start des Ersatz-Servers: im Testprozess über <see cref="Starten"/>, allein über Main.
/// </summary>
public static class Programm
{
    /// <summary>
    /// Aufruf: Server [--port 5443] [--zertifikat zertifikat/cert.pem] [--schluessel zertifikat/key.pem]
    /// [--code Einrichtungscode]. Ohne Code wird einer erzeugt und angezeigt.
    /// </summary>
    public static int Main(string[] args)
    {
        string Wert(string name, string vorgabe)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : vorgabe;
        }
        var port = int.Parse(Wert("--port", "5443"));
        var code = Wert("--code", Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)));
        var app = Starten(port, Wert("--zertifikat", "zertifikat/cert.pem"), Wert("--schluessel", "zertifikat/key.pem"), code);
        Console.WriteLine($"Ersatz-Server läuft: https://localhost:{port}/api.php, Einrichtung https://localhost:{port}/einrichten.php, Code {code}");
        app.WaitForShutdown();
        return 0;
    }

    /// <summary>
    /// Startet den Server auf https://localhost:<paramref name="port"/> mit dem Zertifikat aus den
    /// beiden PEM-Dateien und gibt ihn laufend zurück (beenden mit StopAsync/DisposeAsync).
    /// </summary>
    public static WebApplication Starten(int port, string zertifikatPem, string schluesselPem, string einrichtungsCode)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        var zertifikat = X509Certificate2.CreateFromPemFile(zertifikatPem, schluesselPem);
        builder.WebHost.ConfigureKestrel(k =>
        {
            // Sync bodies can exceed 2 MB; one oversized record goes alone.
            k.Limits.MaxRequestBodySize = 256L * 1024 * 1024;
            k.ListenLocalhost(port, l => l.UseHttps(zertifikat));
        });
        var app = builder.Build();
        var zustand = new ServerZustand(einrichtungsCode);

        app.MapPost("/api.php", async (HttpContext c) =>
        {
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var (status, antwort) = zustand.Api(c.Request.Query["a"].ToString(),
                c.Request.Headers["X-PA-Token"].ToString(), c.Request.Headers.UserAgent.ToString(), text);
            return Results.Json(antwort, ServerZustand.Json, statusCode: status);
        });
        app.MapPost("/einrichten.php", async (HttpContext c) =>
        {
            var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
            var (status, antwort) = zustand.Einrichten(text);
            return Results.Json(antwort, ServerZustand.Json, statusCode: status);
        });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
