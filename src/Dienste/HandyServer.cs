/*
 * The office's client for the phone part of the web server. It uses the same endpoint and the same
 * way of talking as the multi-PC client: each call is one JSON POST with the action in "a" and the
 * office key in the header "X-PA-Token", so the sending and reading is left to HttpVerbundServer.
 * The server only relays: it keeps the logins with their first-login secret and user-name hash,
 * hands the phones their encrypted packages and holds their encrypted reports until the office
 * confirms them. AdresseOk is the one address check for both clients.
 */
using System.Text.Json;

namespace PflegeApp.Dienste;

/// <summary>Ein Handy-Zugang, wie ihn der Server kennt.</summary>
public class HandyGeraetRoh
{
    public string LoginId { get; set; } = "";
    public bool Angemeldet { get; set; }
    public bool Aktiv { get; set; }
    /// <summary>Beschreibung des Geräts, z. B. „Android (…)“.</summary>
    public string? Geraet { get; set; }
    public DateTime? Seit { get; set; }
    public DateTime? Zuletzt { get; set; }
    /// <summary>Am Handy ist ein eigenes Passwort gesetzt.</summary>
    public bool Passwort { get; set; }
    /// <summary>Der Server kennt eine Prüfsumme des Benutzernamens.</summary>
    public bool HatBenutzer { get; set; }
}

/// <summary>Eine verschlüsselte Meldung eines Handys, die auf dem Server wartet.</summary>
public class HandyMeldungRoh
{
    public long Id { get; set; }
    public string LoginId { get; set; } = "";
    public string? Art { get; set; }
    public string Daten { get; set; } = "";
    /// <summary>Eingang beim Server, Ortszeit.</summary>
    public DateTime Eingang { get; set; }
}

/// <summary>
/// Der Handy-Teil des Servers: Zugänge verwalten, Meldungen abholen, Pakete hochladen.
/// Fehler kommen als <see cref="HandyFehler"/> mit dem HTTP-Status (0 = keine Antwort).
/// </summary>
public class HandyServer
{
    private readonly HttpVerbundServer _verbindung;

    public HandyServer(string adresse, string bueroSchluessel)
        => _verbindung = new HttpVerbundServer(adresse, bueroSchluessel);

    /// <summary>Nur eine vollständige https-Adresse ist erlaubt; sonst steht in fehler, warum nicht.</summary>
    public static bool AdresseOk(string? adresse, out string fehler)
    {
        fehler = "";
        if (string.IsNullOrWhiteSpace(adresse))
        {
            fehler = "Bitte die Server-Adresse eintragen.";
            return false;
        }
        if (!Uri.TryCreate(adresse.Trim(), UriKind.Absolute, out var uri))
        {
            fehler = "Die Server-Adresse ist ungültig (Beispiel: https://server.example/api.php).";
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            fehler = "Die Server-Adresse muss mit https:// beginnen, damit die Verbindung verschlüsselt ist.";
            return false;
        }
        return true;
    }

    /// <summary>Antwortet der Server überhaupt? (geht auch ohne Büro-Schlüssel)</summary>
    public Task Ping() => Senden("ping");

    /// <summary>Zahl der Handy-Zugänge und der wartenden Meldungen; ein falscher Schlüssel wirft.</summary>
    public async Task<(int geraete, int meldungen)> Status()
    {
        var a = await Senden("status");
        return ((int)HttpVerbundServer.Lang(a, "geraete"), (int)HttpVerbundServer.Lang(a, "meldungen"));
    }

    /// <summary>Neuen Zugang anlegen: Kennung, Geheimnis für die erste Anmeldung, Prüfsumme des Benutzernamens.</summary>
    public Task GeraetSetzen(string loginId, string loginGeheimnis, string benutzerHash)
        => Senden("geraet_setzen", new() { ["login_id"] = loginId, ["login_geheimnis"] = loginGeheimnis, ["benutzer_hash"] = benutzerHash });

    /// <summary>Zugang mit allem, was dazu auf dem Server liegt, löschen; unbekannt = Status 400.</summary>
    public Task GeraetEntfernen(string loginId)
        => Senden("geraet_entfernen", new() { ["login_id"] = loginId });

    /// <summary>Zugang für immer sperren.</summary>
    public Task GeraetSperren(string loginId)
        => Senden("geraet_sperren", new() { ["login_id"] = loginId });

    public async Task<List<HandyGeraetRoh>> Geraete()
    {
        var a = await Senden("geraete");
        return HttpVerbundServer.Liste(a, "geraete").Select(g => new HandyGeraetRoh
        {
            LoginId = HttpVerbundServer.Text(g, "login_id"),
            Angemeldet = HttpVerbundServer.Wahr(g, "angemeldet"),
            Aktiv = HttpVerbundServer.Wahr(g, "aktiv"),
            Geraet = HttpVerbundServer.Text(g, "geraet"),
            Seit = HttpVerbundServer.Zeitpunkt(g, "seit"),
            Zuletzt = HttpVerbundServer.Zeitpunkt(g, "zuletzt"),
            Passwort = HttpVerbundServer.Wahr(g, "passwort"),
            HatBenutzer = HttpVerbundServer.Wahr(g, "hat_benutzer"),
        }).ToList();
    }

    /// <summary>Prüfsumme des Benutzernamens setzen oder ersetzen; unbekannter Zugang = Status 404.</summary>
    public Task BenutzerSetzen(string loginId, string benutzerHash)
        => Senden("benutzer_setzen", new() { ["login_id"] = loginId, ["benutzer_hash"] = benutzerHash });

    /// <summary>Alle wartenden Meldungen dieses Büros.</summary>
    public async Task<List<HandyMeldungRoh>> MeldungenHolen()
    {
        var a = await Senden("meldungen");
        return HttpVerbundServer.Liste(a, "meldungen").Select(m => new HandyMeldungRoh
        {
            Id = HttpVerbundServer.Lang(m, "id"),
            LoginId = HttpVerbundServer.Text(m, "login_id"),
            Art = HttpVerbundServer.Text(m, "art"),
            Daten = HttpVerbundServer.Text(m, "daten"),
            // A missing arrival time counts as now.
            Eingang = HttpVerbundServer.Zeitpunkt(m, "eingang") ?? DateTime.Now,
        }).ToList();
    }

    /// <summary>Abgeholte Meldungen auf dem Server löschen.</summary>
    public Task MeldungenBestaetigen(IEnumerable<long> ids)
        => Senden("meldungen_bestaetigen", new() { ["ids"] = ids.ToList() });

    /// <summary>Verschlüsselte Pakete hochladen; der Server behält je Zugang das neueste.</summary>
    public Task PaketeHochladen(IEnumerable<(string LoginId, long Version, string Daten)> pakete)
        => Senden("pakete", new()
        {
            ["pakete"] = pakete.Select(p => new Dictionary<string, object>
            {
                ["login_id"] = p.LoginId, ["version"] = p.Version, ["daten"] = p.Daten,
            }).ToList(),
        });

    private Task<JsonElement> Senden(string aktion, Dictionary<string, object>? inhalt = null)
        => _verbindung.Senden(aktion, inhalt ?? new Dictionary<string, object>());
}
