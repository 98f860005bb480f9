/*
 * Test fixture that starts the stand-in for the care service's web server (stubs/Server) inside the
 * test process, on a free localhost port, with the certificate from stubs/Server/zertifikat/.
 *
 * Use in a test class:
 *   [Collection("Server")]
 *   public class MeineTests(StandInServer server) { ... }
 *
 *   server.Adresse              "https://localhost:<port>/api.php" - for HttpVerbundServer and HandyServer
 *   server.EinrichtungsAdresse  "https://localhost:<port>/einrichten.php" - the setup page
 *   server.Einrichtungscode     the setup code; it stays open (no "fertig" is sent)
 *   server.BueroSchluessel      a valid office key: its Pruefwert is registered at the setup page
 *   server.Post(aktion, json)   plays the phone: e.g. Post("handy_melden", new { login_id, login_geheimnis,
 *                               art, daten }) or Post("handy_paket", new { login_id, login_geheimnis })
 *                               -> (HTTP status, reply JSON); handy_paket answers {version, daten}
 *                               (version 0 and "" while there is no package).
 * Running the setup again replaces the office key, so a test that does so starts its own instance:
 *   using var eigener = new StandInServer();
 * Before the run: `bash stubs/Server/zertifikat.sh`, and SSL_CERT_FILE set to the ABSOLUTE path of
 * stubs/Server/zertifikat/vertrauen.pem (the test host runs in its output folder, so a relative path
 * does not resolve there and every HTTPS call fails with UntrustedRoot).
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PflegeApp.Dienste;
using PflegeApp.StandIn;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>Alle Tests der Sammlung „Server“ teilen sich einen Ersatz-Server.</summary>
[CollectionDefinition("Server")]
public class ServerSammlung : ICollectionFixture<StandInServer> { }

/// <summary>Der Ersatz-Server für Tests, im selben Prozess gestartet.</summary>
public sealed class StandInServer : IDisposable
{
    private static readonly HttpClient Client = new();
    private readonly WebApplication _app;

    public string Adresse { get; }
    public string EinrichtungsAdresse { get; }
    public string Einrichtungscode { get; } = ServerEinrichtung.NeuerSchluessel();
    public string BueroSchluessel { get; } = ServerEinrichtung.NeuerSchluessel();

    public StandInServer()
    {
        var ordner = Path.Combine(Wurzel(), "stubs", "Server", "zertifikat");
        if (!File.Exists(Path.Combine(ordner, "cert.pem")))
            throw new InvalidOperationException("Zertifikat fehlt: vorher `bash stubs/Server/zertifikat.sh` ausführen.");
        // A free port: the system hands one out, and it is released right before Kestrel binds it.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        _app = Programm.Starten(port, Path.Combine(ordner, "cert.pem"), Path.Combine(ordner, "key.pem"), Einrichtungscode);
        Adresse = $"https://localhost:{port}/api.php";
        EinrichtungsAdresse = $"https://localhost:{port}/einrichten.php";
        var antwort = Client.PostAsJsonAsync(EinrichtungsAdresse,
            new { code = Einrichtungscode, buero_hash = ServerEinrichtung.Pruefwert(BueroSchluessel) }).GetAwaiter().GetResult();
        antwort.EnsureSuccessStatusCode();
    }

    /// <summary>Eine Anfrage an api.php ohne Token (für die Seite des Handys).</summary>
    public async Task<(int Status, JsonElement Antwort)> Post(string aktion, object inhalt)
    {
        var antwort = await Client.PostAsJsonAsync(Adresse + "?a=" + aktion, inhalt);
        return ((int)antwort.StatusCode, JsonDocument.Parse(await antwort.Content.ReadAsStringAsync()).RootElement.Clone());
    }

    /// <summary>Der Ordner mit PflegeApp.slnx: vom Programmordner aufwärts, sonst von dieser Quelldatei aus.</summary>
    private static string Wurzel([CallerFilePath] string quelle = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(quelle) ?? "" })
            for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "PflegeApp.slnx")))
                    return d.FullName;
        throw new DirectoryNotFoundException("PflegeApp.slnx nicht gefunden.");
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }
}
