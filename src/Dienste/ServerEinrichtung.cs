/*
 * Sets up server access from a setup file. DateiFinden looks for the file in three folders, and
 * Ausfuehren reads an https address and a setup code from it. Ausfuehren then creates a fresh
 * random office key and posts only its Pruefwert hash to the server through Senden, with the code
 * as proof. Only after the server accepts is the key stored in the Handy settings and saved
 * through the caller's callback; then a status probe runs, the server is told setup is finished,
 * and the file is deleted. Gesperrt turns the whole path off, because DateiFinden then returns
 * null and Ausfuehren does nothing.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Richtet den Server-Zugang vom PC aus ein – für Menschen, die keine Konsole bedienen können.
///
/// So funktioniert es: Wenn die PflegeApp eine Datei <c>server_einrichten.txt</c> findet,
/// erledigt sie alles selbst:
///   1. erzeugt einen neuen Büro-Schlüssel (zufällig, 32 Zeichen) und meldet dessen Prüfwert dem Server –
///      gegen den Einrichtungscode aus der Datei,
///   2. speichert den neuen Schlüssel in der Programmdatenbank,
///   3. holt den Stand vom Server und sagt Bescheid,
///   4. schließt die Einrichtung beim Server ab und löscht die Datei.
///
/// Dadurch ist der alte Schlüssel wirkungslos. Und abgetippt wird gar nichts mehr.
/// </summary>
public static class ServerEinrichtung
{
    public const string DateiName = "server_einrichten.txt";

    /// <summary>Ist sie gesetzt, arbeitet die Einrichtung gar nicht.</summary>
    public static bool Gesperrt { get; set; }

    /// <summary>Behält nur Buchstaben und Ziffern und schreibt sie groß.</summary>
    public static string Normal(string code)
    {
        var sb = new StringBuilder();
        var text = code ?? "";
        foreach (var z in text)
        {
            // Only ASCII letters and digits survive, so umlauts, spaces and dashes vanish and null
            // yields an empty string; for example "ab-12 c" becomes "AB12C".
            if ((z >= 'A' && z <= 'Z') || (z >= 'a' && z <= 'z') || (z >= '0' && z <= '9'))
                sb.Append(char.ToUpperInvariant(z));
        }
        return sb.ToString();
    }

    /// <summary>SHA-256 des normalisierten Schlüssels als kleingeschriebener Hex-Text.
    /// Kleinschreibung, Leerzeichen oder andere Zeichen ändern den Wert darum nicht.</summary>
    public static string Pruefwert(string schluessel)
    {
        // The lowercase hex of a 32-byte digest is always 64 characters, and Ausfuehren sends only
        // this value to the server while the key itself stays local.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Normal(schluessel)))).ToLowerInvariant();
    }

    /// <summary>Einmalige Zugangsnummer – 32 Zeichen, Großbuchstaben und Ziffern, zufällig.</summary>
    public static string NeuerSchluessel()
    {
        const string Zeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // ohne 0/O/1/I – Abtippfehler vermeiden
        var sb = new StringBuilder(32);
        // Each of the 32 positions is drawn uniformly from 32 symbols, 5 bits each, giving 160
        // bits; every symbol already passes Normal unchanged, so Pruefwert hashes exactly this
        // string.
        for (var i = 0; i < 32; i++)
            sb.Append(Zeichen[RandomNumberGenerator.GetInt32(Zeichen.Length)]);
        return sb.ToString();
    }

    /// <summary>
    /// One shared client serves every Senden call; each request gives up after 30 seconds, which
    /// surfaces as TaskCanceledException.
    /// </summary>
    private static readonly HttpClient Client = NeuerClient();

    private static HttpClient NeuerClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("PflegeApp/1.0 (Windows)");
        return c;
    }

    /// <summary>Sucht die Einrichtungsdatei – im Programmordner (neben der .exe), im Ordner darüber
    /// (bei der Entwicklung) und im PflegeApp-Datenordner.</summary>
    public static string? DateiFinden()
    {
        if (Gesperrt) return null;
        var ordner = new List<string>();
        var bin = AppContext.BaseDirectory;
        ordner.Add(bin);
        // BaseDirectory ends with a separator, and GetParent on such a path returns the same
        // folder, so the separator is trimmed first to reach the real parent; a drive root has no
        // parent and is skipped.
        var hoch = Directory.GetParent(bin.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (hoch != null) ordner.Add(hoch.FullName);
        ordner.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PflegeApp"));
        // Folders are tried in this order and the first existing file wins; a folder whose check
        // throws is skipped.
        foreach (var o in ordner)
        {
            try
            {
                var p = Path.Combine(o, DateiName);
                if (File.Exists(p)) return p;
            }
            catch { }
        }
        return null;
    }

    /// <summary>Richtet die Verbindung ein. Rückgabe: eine fertige Erfolgsmeldung – oder
    /// null, wenn gar keine Einrichtungsdatei da ist. Fehler werden als <see cref="HandyFehler"/> geworfen.</summary>
    public static async Task<string?> Ausfuehren(Datenbestand daten, Func<bool> speichern)
    {
        var pfad = DateiFinden();
        if (pfad == null) return null;

        string adresse = "", code = "";
        // Every line is trimmed and matched by prefix regardless of case; later lines overwrite
        // earlier ones and unknown lines are ignored.
        foreach (var zeile in File.ReadAllLines(pfad))
        {
            var z = zeile.Trim();
            if (z.StartsWith("adresse=", StringComparison.OrdinalIgnoreCase)) adresse = z[8..].Trim();
            else if (z.StartsWith("code=", StringComparison.OrdinalIgnoreCase)) code = z[5..].Trim();
        }
        // Only an absolute https address and a code of at least 16 characters pass, so anything
        // else aborts before any request is sent.
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || code.Length < 16)
            throw new HandyFehler("Die Datei " + DateiName + " ist unvollständig (Adresse oder Code fehlt).", 0, null);

        // The key is created before the first request so its hash can be registered; if that
        // request throws, nothing local has changed and the file stays for another attempt.
        var neuerSchluessel = NeuerSchluessel();

        // 1) den neuen Büro-Schlüssel auf dem Server eintragen (Einrichtungscode als Nachweis)
        await ServerEinrichtung.Senden(uri, new Dictionary<string, object?>
        {
            ["code"] = code,
            ["buero_hash"] = Pruefwert(neuerSchluessel)
        });

        // 2) in die Programmdatenbank übernehmen
        var h = daten.Handy;
        // The previous key is kept only to decide whether the final message says it no longer
        // applies.
        var alt = h.BueroSchluessel;
        h.BueroSchluessel = neuerSchluessel;
        // An empty server address gets a fixed default so the probe below has a target.
        if (string.IsNullOrWhiteSpace(h.Server)) h.Server = "https://server.example/api.php";
        // At this point the server already expects the new key, so a failed save leaves server and
        // program out of step, which the message asks the user to report.
        if (!speichern())
            throw new HandyFehler("Der neue Büro-Schlüssel ist auf dem Server, konnte aber hier nicht gespeichert werden. Bitte die PflegeApp nicht schließen und im Büro Bescheid geben.", 0, null);

        // 3) kurze Probe mit dem neuen Schlüssel
        var verbindung = new HandyServer(h.Server, neuerSchluessel);
        // If the probe throws, the finishing request and the file deletion are never reached, so
        // the setup file remains in place.
        var (geraete, meldungen) = await verbindung.Status();

        // 4) Einrichtung beim Server abschließen, damit der Code nichts mehr bewirken kann.
        //    Scheitert nur das, ist die Einrichtung trotzdem gelungen.
        try { await ServerEinrichtung.Senden(uri, new Dictionary<string, object?> { ["code"] = code, ["aktion"] = "fertig" }); }
        catch { }

        // 5) die Einrichtungsdatei entfernen
        try { File.Delete(pfad); } catch { }

        return
            $"Die Verbindung zum Server ist eingerichtet ✓\n\n" +
            $"Die PflegeApp hat einen neuen Büro-Schlüssel erzeugt und sicher gespeichert – abtippen oder aufschreiben ist nicht nötig.\n\n" +
            $"Auf dem Server: {geraete} Handy-Zugänge, {meldungen} neue Meldungen." +
            (string.IsNullOrWhiteSpace(alt) ? "" : "\n\nDer alte Büro-Schlüssel gilt nicht mehr.");
    }

    private static async Task Senden(Uri uri, Dictionary<string, object?> inhalt)
    {
        var json = JsonSerializer.Serialize(inhalt);
        using var req = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        HttpResponseMessage antwort;
        string inhaltText;
        // Timeouts and connection failures become HandyFehler with status 0, since no HTTP status
        // exists.
        try
        {
            antwort = await Client.SendAsync(req);
            inhaltText = await antwort.Content.ReadAsStringAsync();
        }
        catch (TaskCanceledException nt) { throw new HandyFehler("Der Server antwortet nicht (Zeitüberschreitung). Internet prüfen.", 0, nt); }
        catch (HttpRequestException ne) { throw new HandyFehler("Keine Verbindung zum Server. Ist der PC im Internet? (" + ne.Message + ")", 0, ne); }

        var ok = false;
        var fehler = "";
        try
        {
            // An empty body is read as an empty object and a body that is not JSON is ignored, so
            // both leave ok false.
            using var d = JsonDocument.Parse(string.IsNullOrWhiteSpace(inhaltText) ? "{}" : inhaltText);
            var r = d.RootElement;
            if (r.ValueKind == JsonValueKind.Object)
            {
                ok = r.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                if (r.TryGetProperty("fehler", out var fe) && fe.ValueKind == JsonValueKind.String)
                    fehler = fe.GetString() ?? "";
            }
        }
        catch (JsonException) { }
        // Success needs both a 2xx status and "ok": true in the body, so a 200 without that flag
        // still throws; a fehler text from the server wins over the generic 404 or status
        // messages.
        if (!ok || !antwort.IsSuccessStatusCode)
        {
            if (string.IsNullOrWhiteSpace(fehler))
                fehler = antwort.StatusCode == HttpStatusCode.NotFound
                    ? "Die Einrichtungs-Seite auf dem Server gibt es nicht (mehr). Bitte eine neue anlegen lassen."
                    : $"Fehler vom Server (HTTP {(int)antwort.StatusCode}).";
            throw new HandyFehler(fehler, (int)antwort.StatusCode, null);
        }
    }
}
