/*
 * Turns each server call into one JSON POST and maps the JSON reply back into the app's record,
 * presence, lock and PC types. Every public method builds a dictionary of parameters and hands it
 * to Senden. Senden adds the action to the address, attaches the token header when one is set, and
 * throws HandyFehler for network failures, unreadable replies or any answer without a true "ok".
 * Replies are then read field by field through Liste, Text, Lang, Wahr and Zeitpunkt, which turn
 * missing or mistyped fields into empty values instead of errors. The only shared state is one
 * static HttpClient used by all instances.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PflegeApp.Dienste;

/// <summary>
/// Der Abgleich zwischen PCs übers Internet: jede Anfrage geht als JSON per POST an den Server,
/// die Aktion steht im Parameter „a“, die Anmeldung im Kopf „X-PA-Token“.
/// </summary>
public class HttpVerbundServer : IVerbundServer
{
    private readonly string _adresse;
    private readonly string _token;

    /// <summary>
    /// One client serves all instances and calls, so connections are reused; its 60-second timeout
    /// is what surfaces as TaskCanceledException in Senden.
    /// </summary>
    private static readonly HttpClient Client = NeuerClient();

    private static HttpClient NeuerClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("PflegeApp/1.0 (Windows; Mehrplatz)");
        return c;
    }

    /// <summary>
    /// Null address or token become empty strings; with an empty token, requests go out without the
    /// token header.
    /// </summary>
    public HttpVerbundServer(string adresse, string token)
    {
        _adresse = (adresse ?? "").Trim();
        _token = (token ?? "").Trim();
    }

    // ---- die Anfragen ------------------------------------------------------------------------------------

    public async Task<(string pcId, string token)> PcRegistrieren(string nameBlob)
    {
        // The returned id and token are empty strings if the reply lacks them, since Text never
        // throws.
        var antwort = await Senden("pc_registrieren", new Dictionary<string, object> { ["name"] = nameBlob ?? "" });
        return (Text(antwort, "pc_id"), Text(antwort, "token"));
    }

    public async Task<VerbundAbruf> Abgleich(long seit, string werBlob,
        IList<(string art, string sid)> sperrenVerlaengern, int max)
    {
        // Every lock the caller still holds is sent with a fixed extension of 180 seconds; a null
        // list sends an empty array.
        var sperren = (sperrenVerlaengern ?? new List<(string, string)>())
            .Select(s => new Dictionary<string, object> { ["art"] = s.art, ["sid"] = s.sid, ["sekunden"] = 180 })
            .ToList();
        var a = await Senden("abgleich", new Dictionary<string, object>
        {
            ["seit"] = seit, ["wer"] = werBlob ?? "", ["sperren"] = sperren, ["max"] = max,
        });
        // Bis, Mehr and Hoechste default to 0 and false when missing, so a reply without them
        // reads as a round with nothing more to fetch.
        var ab = new VerbundAbruf
        {
            Bis = Lang(a, "bis"),
            Mehr = Wahr(a, "mehr"),
            Hoechste = Lang(a, "hoechste"),
        };
        foreach (var s in Liste(a, "saetze"))
            ab.Saetze.Add(new VerbundSatzRoh
            {
                Art = Text(s, "art"), Sid = Text(s, "sid"), Version = Lang(s, "version"),
                Daten = Text(s, "daten"), Geloescht = Wahr(s, "geloescht"), Geaendert = Zeitpunkt(s, "geaendert"),
            });
        foreach (var p in Liste(a, "anwesend"))
            ab.Anwesend.Add(new VerbundAnwesendRoh
            {
                PcId = Text(p, "pc_id"), Name = Text(p, "name"), Wer = Text(p, "wer"),
                Zuletzt = Zeitpunkt(p, "zuletzt"), Ich = Wahr(p, "ich"),
            });
        foreach (var s in Liste(a, "sperren"))
            ab.Sperren.Add(new VerbundSperreRoh
            {
                Art = Text(s, "art"), Sid = Text(s, "sid"), PcId = Text(s, "pc_id"),
                Wer = Text(s, "wer"), Bis = Zeitpunkt(s, "bis"), Ich = Wahr(s, "ich"),
            });
        return ab;
    }

    public async Task<List<VerbundErgebnis>> Schreiben(IList<VerbundAusgang> saetze)
    {
        // A deletion sends empty data and lets the flag carry the deletion; basis is the version
        // the change was made on, which the server compares to detect conflicts.
        var liste = saetze.Select(s => new Dictionary<string, object>
        {
            ["art"] = s.Art, ["sid"] = s.Sid, ["basis"] = s.Basis,
            ["daten"] = s.Geloescht ? "" : s.Daten, ["geloescht"] = s.Geloescht,
        }).ToList();
        var a = await Senden("schreiben", new Dictionary<string, object> { ["saetze"] = liste });
        var ergebnisse = new List<VerbundErgebnis>();
        // Results come back per record, so one batch can mix accepted writes and conflicts.
        foreach (var e in Liste(a, "ergebnisse"))
            ergebnisse.Add(new VerbundErgebnis
            {
                Art = Text(e, "art"), Sid = Text(e, "sid"), Ok = Wahr(e, "ok"),
                Konflikt = Wahr(e, "konflikt"), Version = Lang(e, "version"),
                Daten = Text(e, "daten"), Geloescht = Wahr(e, "geloescht"),
                Fehler = Text(e, "fehler"),
            });
        return ergebnisse;
    }

    public async Task<VerbundSperrErgebnis> Sperren(string art, string sid, string werBlob, int sekunden)
    {
        var a = await Senden("sperren", new Dictionary<string, object>
        {
            ["art"] = art, ["sid"] = sid, ["wer"] = werBlob ?? "", ["sekunden"] = sekunden,
        });
        return new VerbundSperrErgebnis
        {
            Gesperrt = Wahr(a, "gesperrt"),
            PcId = Text(a, "pc_id"),
            Wer = Text(a, "wer"),
        };
    }

    public Task Entsperren(string art, string sid)
        => Senden("entsperren", new Dictionary<string, object> { ["art"] = art, ["sid"] = sid });

    public Task Einladen(string id, string daten, int minuten)
        => Senden("pc_einladen", new Dictionary<string, object>
        {
            ["id"] = id, ["daten"] = daten, ["minuten"] = minuten,
        });

    public Task EinladungZurueck() => Senden("pc_einladung_zurueck", new Dictionary<string, object>());

    public async Task<(string daten, string pcId, string token)> Beitreten(string id, string nameBlob)
    {
        // Joining authenticates by the invitation id rather than a token and returns the
        // invitation data together with the new PC's id and token.
        var a = await Senden("pc_beitreten", new Dictionary<string, object>
        {
            ["id"] = id, ["name"] = nameBlob ?? "",
        });
        return (Text(a, "daten"), Text(a, "pc_id"), Text(a, "token"));
    }

    public async Task<List<VerbundPcRoh>> Pcs()
    {
        var a = await Senden("pcs", new Dictionary<string, object>());
        // Every PC in the reply is mapped, and missing fields become empty values.
        return Liste(a, "pcs").Select(p => new VerbundPcRoh
        {
            PcId = Text(p, "pc_id"), Name = Text(p, "name"), Wer = Text(p, "wer"),
            Aktiv = Wahr(p, "aktiv"), Angelegt = Zeitpunkt(p, "angelegt"),
            Zuletzt = Zeitpunkt(p, "zuletzt"), Ich = Wahr(p, "ich"),
        }).ToList();
    }

    public Task PcName(string nameBlob)
        => Senden("pc_name", new Dictionary<string, object> { ["name"] = nameBlob ?? "" });

    public Task PcSperren(string pcId)
        => Senden("pc_sperren", new Dictionary<string, object> { ["pc_id"] = pcId });

    // ---- das Gespräch ------------------------------------------------------------------------------------

    internal async Task<JsonElement> Senden(string aktion, object inhalt)
    {
        string fehler;
        // An address rejected by HandyServer.AdresseOk fails before any request, with status 0
        // like every failure that has no HTTP answer.
        if (!HandyServer.AdresseOk(_adresse, out fehler))
            throw new HandyFehler(fehler, 0);
        // Keeps an existing query string: an address without "?" gets "?a=" plus the action, one
        // that already has a query gets "&a=" plus the action.
        var teil = _adresse.Contains("?") ? "&" : "?";
        var anfrage = new HttpRequestMessage(HttpMethod.Post, _adresse + teil + "a=" + aktion);
        if (!string.IsNullOrEmpty(_token))
            anfrage.Headers.TryAddWithoutValidation("X-PA-Token", _token);
        anfrage.Content = new StringContent(
            JsonSerializer.Serialize(inhalt), Encoding.UTF8, "application/json");

        HttpResponseMessage antwort;
        string text;
        try
        {
            // Timeouts from the client limit arrive as TaskCanceledException, network failures as
            // HttpRequestException; both become HandyFehler with status 0.
            antwort = await Client.SendAsync(anfrage);
            text = await antwort.Content.ReadAsStringAsync();
        }
        catch (TaskCanceledException e)
        {
            throw new HandyFehler("Der Server antwortet nicht (Zeitüberschreitung). Internet prüfen.", 0, e);
        }
        catch (HttpRequestException e)
        {
            throw new HandyFehler("Keine Verbindung zum Server. Ist der PC im Internet? ("
                + e.Message + ")", 0, e);
        }

        JsonElement json;
        try
        {
            // An empty body is read as an empty object, so it fails the ok check below rather than
            // the parser; Clone detaches the root from the parsed document.
            json = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone();
        }
        catch (JsonException e)
        {
            throw new HandyFehler("Der Server hat unerwartet geantwortet (HTTP "
                + (int)antwort.StatusCode + "). Ist die neue Server-Version hochgeladen?", (int)antwort.StatusCode, e);
        }

        // Success needs both a 2xx status and a literal true in "ok"; "ok": 1, a string or a
        // missing field counts as failure.
        var ok = json.ValueKind == JsonValueKind.Object
            && json.TryGetProperty("ok", out var flag) && flag.ValueKind == JsonValueKind.True;
        if (!ok || !antwort.IsSuccessStatusCode)
        {
            // The server's own "fehler" text is preferred; otherwise a generic message names the
            // status code.
            var grund = json.ValueKind == JsonValueKind.Object ? Text(json, "fehler") : "";
            if (string.IsNullOrWhiteSpace(grund))
                grund = "Fehler vom Server (HTTP " + (int)antwort.StatusCode + ").";
            throw new HandyFehler(grund, (int)antwort.StatusCode);
        }
        return json;
    }

    // ---- Lesen, ohne zu stolpern -------------------------------------------------------------------------
    // Ein fehlendes oder anders geartetes Feld ist kein Fehler, sondern das leere Gegenstück.

    internal static IEnumerable<JsonElement> Liste(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().ToList() : new List<JsonElement>();

    /// <summary>
    /// Only JSON strings count; a number or null in the field yields an empty string.
    /// </summary>
    internal static string Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Fractional or out-of-range numbers also give 0.
    /// </summary>
    internal static long Lang(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)
            ? n : 0;

    /// <summary>
    /// Only literal true counts; false, a missing field or "true" as a string give false.
    /// </summary>
    internal static bool Wahr(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    // Der Server schreibt Zeitpunkte in UTC und ohne Zeitzone; das Gerät hier denkt lokal.
    internal static DateTime? Zeitpunkt(JsonElement e, string name)
    {
        // Only text in the exact year-month-day hours:minutes:seconds form is read, taken as UTC
        // and returned in local time; empty or differently formatted text gives null.
        var s = Text(e, name);
        return string.IsNullOrWhiteSpace(s) ? null
            : DateTime.TryParseExact(s, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
                ? DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime()
            : null;
    }
}
