/*
 * Stand-in for the care service's web server, not part of the program: the in-memory state and the
 * actions behind api.php and einrichten.php. Every call runs under one lock. Multi-PC actions follow
 * SpeicherVerbundServer (one global version counter, conflicts on a stale basis, tombstones kept,
 * paging by seit/max, locks with expiry, 90 s presence, single-use invitations with expiry) and
 * identify the PC by its token (unknown or blocked: 401). pc_registrieren and the phone-relay
 * actions take the office key, checked against the hash the setup page stored (SHA-256 lower hex of
 * the key's letters and digits in upper case). handy_melden and handy_paket play the phone with its
 * login id and secret. Times go out as UTC "yyyy-MM-dd HH:mm:ss".
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PflegeApp.StandIn;

/// <summary>
/// Der ganze Zustand des Ersatz-Servers im Speicher und seine Aktionen.
/// </summary>
public class ServerZustand
{
    /// <summary>Antworten behalten die Feldnamen, wie sie hier stehen.</summary>
    public static readonly JsonSerializerOptions Json = new();

    private sealed class Pc { public string Id = "", Token = "", Name = "", Wer = ""; public bool Aktiv = true; public DateTime Angelegt, Zuletzt; }
    private sealed class Satz { public string Art = "", Sid = "", Daten = ""; public long Version; public bool Geloescht; public DateTime Geaendert; }
    private sealed class Sperre { public string Inhaber = "", Wer = ""; public DateTime Bis; }
    private sealed class Einladung { public string Daten = "", Von = ""; public DateTime Bis; }
    private sealed class Zugang
    {
        public string LoginId = "", GeheimnisHash = "", BenutzerHash = "", Paket = "";
        public string? Geraet;
        public bool Aktiv = true, Angemeldet;
        public DateTime? Seit, Zuletzt;
        public long PaketVersion;
    }
    private sealed class Meldung { public long Id; public string LoginId = "", Art = "", Daten = ""; public DateTime Eingang; }

    /// <summary>A refusal: HTTP status plus the German text for "fehler".</summary>
    private sealed class Abweisung(int status, string fehler) : Exception(fehler) { public int Status { get; } = status; }

    private readonly object _sperre = new();
    private readonly Dictionary<string, Pc> _pcs = new();
    private readonly Dictionary<string, Satz> _saetze = new();
    private readonly Dictionary<string, Sperre> _sperren = new();
    private readonly Dictionary<string, Einladung> _einladungen = new();
    private readonly Dictionary<string, Zugang> _zugaenge = new();
    private readonly List<Meldung> _meldungen = new();
    private long _zaehler, _meldungZaehler;
    private string? _code;
    private string? _bueroHash;

    public ServerZustand(string einrichtungsCode) => _code = string.IsNullOrEmpty(einrichtungsCode) ? null : einrichtungsCode;

    // ---- die Einrichtungs-Seite -----------------------------------------------------------------------

    /// <summary>{code, buero_hash} trägt den Prüfwert ein; {code, aktion:"fertig"} macht den Code ungültig.</summary>
    public (int, Dictionary<string, object?>) Einrichten(string text) => Ausfuehren(() =>
    {
        var e = Lesen(text);
        // After "fertig" the page is gone, as on the real server.
        if (_code == null) throw new Abweisung(404, "Die Einrichtungs-Seite gibt es nicht (mehr).");
        if (Str(e, "code") != _code) throw new Abweisung(403, "Der Einrichtungscode stimmt nicht.");
        if (Str(e, "aktion") == "fertig")
        {
            _code = null;
            return Ok();
        }
        var hash = Str(e, "buero_hash");
        if (hash.Length != 64 || hash.Any(z => !Uri.IsHexDigit(z) || char.IsUpper(z)))
            throw new Abweisung(400, "Der Prüfwert des Büro-Schlüssels fehlt oder ist ungültig.");
        // Replaces any earlier hash: the old office key stops working at once.
        _bueroHash = hash;
        return Ok();
    });

    // ---- api.php --------------------------------------------------------------------------------------

    /// <summary>Eine Anfrage an api.php: Aktion aus „a“, Anmeldung aus „X-PA-Token“.</summary>
    public (int, Dictionary<string, object?>) Api(string aktion, string token, string geraet, string text) => Ausfuehren(() =>
    {
        var e = Lesen(text);
        var jetzt = DateTime.UtcNow;
        switch (aktion)
        {
            case "ping": return Ok();
            case "pc_registrieren":
                Buero(token);
                var neu = NeuerPc(Str(e, "name"), jetzt);
                return Ok(("pc_id", neu.Id), ("token", neu.Token));
            case "pc_beitreten":
            {
                var id = Str(e, "id");
                if (!_einladungen.TryGetValue(id, out var ein) || ein.Bis < jetzt)
                {
                    _einladungen.Remove(id);
                    throw new Abweisung(404, "Der Code ist falsch oder abgelaufen. Bitte am anderen PC einen neuen Code erzeugen.");
                }
                _einladungen.Remove(id);
                var pc = NeuerPc(Str(e, "name"), jetzt);
                return Ok(("daten", ein.Daten), ("pc_id", pc.Id), ("token", pc.Token));
            }
            case "abgleich": return Abgleich(PcVon(token), e, jetzt);
            case "schreiben": return Schreiben(PcVon(token), e, jetzt);
            case "sperren":
            {
                var pc = PcVon(token);
                var schl = Str(e, "art") + "/" + Str(e, "sid");
                if (_sperren.TryGetValue(schl, out var sp) && sp.Bis >= jetzt && sp.Inhaber != pc.Id)
                    return Ok(("gesperrt", false), ("pc_id", sp.Inhaber), ("wer", sp.Wer));
                _sperren[schl] = new Sperre { Inhaber = pc.Id, Wer = Str(e, "wer"), Bis = jetzt.AddSeconds(Sekunden(e)) };
                return Ok(("gesperrt", true), ("pc_id", pc.Id), ("wer", Str(e, "wer")));
            }
            case "entsperren":
            {
                var pc = PcVon(token);
                var schl = Str(e, "art") + "/" + Str(e, "sid");
                if (_sperren.TryGetValue(schl, out var sp) && sp.Inhaber == pc.Id) _sperren.Remove(schl);
                return Ok();
            }
            case "pc_einladen":
            {
                var pc = PcVon(token);
                var id = Str(e, "id");
                if (id == "") throw new Abweisung(400, "Die Einladung hat keine Kennung.");
                var minuten = Zahl(e, "minuten") > 0 ? Zahl(e, "minuten") : 60;
                _einladungen[id] = new Einladung { Daten = Str(e, "daten"), Von = pc.Id, Bis = jetzt.AddMinutes(minuten) };
                return Ok();
            }
            case "pc_einladung_zurueck":
            {
                var pc = PcVon(token);
                foreach (var k in _einladungen.Where(x => x.Value.Von == pc.Id).Select(x => x.Key).ToList())
                    _einladungen.Remove(k);
                return Ok();
            }
            case "pcs":
            {
                var ich = PcVon(token);
                return Ok(("pcs", _pcs.Values.OrderBy(p => p.Angelegt).Select(p => D(
                    ("pc_id", p.Id), ("name", p.Name), ("wer", p.Wer), ("aktiv", p.Aktiv),
                    ("angelegt", Zeit(p.Angelegt)), ("zuletzt", Zeit(p.Zuletzt)), ("ich", p.Id == ich.Id))).ToList()));
            }
            case "pc_name":
                PcVon(token).Name = Str(e, "name");
                return Ok();
            case "pc_sperren":
            {
                PcVon(token);
                // Unknown ids are ignored; a blocked PC loses its locks.
                if (_pcs.TryGetValue(Str(e, "pc_id"), out var ziel))
                {
                    ziel.Aktiv = false;
                    foreach (var k in _sperren.Where(x => x.Value.Inhaber == ziel.Id).Select(x => x.Key).ToList())
                        _sperren.Remove(k);
                }
                return Ok();
            }

            // ---- phone relay, office side (office key) ----
            case "status":
                Buero(token);
                return Ok(("geraete", _zugaenge.Count), ("meldungen", _meldungen.Count));
            case "geraet_setzen":
            {
                Buero(token);
                var id = Str(e, "login_id");
                var geheimnis = Str(e, "login_geheimnis");
                if (id == "" || geheimnis == "") throw new Abweisung(400, "Kennung oder Geheimnis des Handy-Zugangs fehlt.");
                // A new code starts a fresh login: nobody signed in, no package yet.
                _zugaenge[id] = new Zugang { LoginId = id, GeheimnisHash = Hash(geheimnis), BenutzerHash = Str(e, "benutzer_hash") };
                return Ok();
            }
            case "geraet_entfernen":
            {
                var z = ZugangVon(token, e, 400);
                _zugaenge.Remove(z.LoginId);
                _meldungen.RemoveAll(m => m.LoginId == z.LoginId);
                return Ok();
            }
            case "geraet_sperren":
            {
                var z = ZugangVon(token, e, 400);
                z.Aktiv = false;
                z.Angemeldet = false;
                z.Paket = "";
                return Ok();
            }
            case "geraete":
                Buero(token);
                return Ok(("geraete", _zugaenge.Values.Select(z => D(
                    ("login_id", z.LoginId), ("angemeldet", z.Angemeldet), ("aktiv", z.Aktiv), ("geraet", z.Geraet),
                    ("seit", Zeit(z.Seit)), ("zuletzt", Zeit(z.Zuletzt)), ("passwort", false),
                    ("hat_benutzer", z.BenutzerHash != ""))).ToList()));
            case "benutzer_setzen":
                ZugangVon(token, e, 404).BenutzerHash = Str(e, "benutzer_hash");
                return Ok();
            case "meldungen":
                Buero(token);
                return Ok(("meldungen", _meldungen.OrderBy(m => m.Id).Select(m => D(
                    ("id", m.Id), ("login_id", m.LoginId), ("art", m.Art), ("daten", m.Daten),
                    ("eingang", Zeit(m.Eingang)))).ToList()));
            case "meldungen_bestaetigen":
            {
                Buero(token);
                var ids = Liste(e, "ids").Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt64(out _))
                    .Select(x => x.GetInt64()).ToHashSet();
                _meldungen.RemoveAll(m => ids.Contains(m.Id));
                return Ok();
            }
            case "pakete":
                Buero(token);
                foreach (var p in Liste(e, "pakete"))
                {
                    // The newest package per login wins; unknown or blocked logins get nothing.
                    if (_zugaenge.TryGetValue(Str(p, "login_id"), out var z) && z.Aktiv && Zahl(p, "version") >= z.PaketVersion)
                    {
                        z.PaketVersion = Zahl(p, "version");
                        z.Paket = Str(p, "daten");
                    }
                }
                return Ok();

            // ---- phone side (login id and secret) ----
            case "handy_melden":
            {
                var z = Handy(e, geraet, jetzt);
                if (Str(e, "art") == "" || Str(e, "daten") == "") throw new Abweisung(400, "Die Meldung ist leer.");
                var m = new Meldung { Id = ++_meldungZaehler, LoginId = z.LoginId, Art = Str(e, "art"), Daten = Str(e, "daten"), Eingang = jetzt };
                _meldungen.Add(m);
                return Ok(("id", m.Id));
            }
            case "handy_paket":
            {
                var z = Handy(e, geraet, jetzt);
                return Ok(("version", z.PaketVersion), ("daten", z.Paket));
            }
            default:
                throw new Abweisung(400, "Unbekannte Aktion „" + aktion + "“.");
        }
    });

    private Dictionary<string, object?> Abgleich(Pc pc, JsonElement e, DateTime jetzt)
    {
        pc.Wer = Str(e, "wer");
        pc.Zuletzt = jetzt;
        foreach (var s in Liste(e, "sperren"))
            if (_sperren.TryGetValue(Str(s, "art") + "/" + Str(s, "sid"), out var sp) && sp.Inhaber == pc.Id)
                sp.Bis = jetzt.AddSeconds(Sekunden(s));
        var seit = Zahl(e, "seit");
        var max = Zahl(e, "max") > 0 ? (int)Math.Min(Zahl(e, "max"), int.MaxValue) : 500;
        // Tombstones included; the caller's own writes too (it drops them by version).
        var liste = _saetze.Values.Where(s => s.Version > seit).OrderBy(s => s.Version).Take(max).ToList();
        var bis = liste.Count > 0 ? liste[^1].Version : seit;
        foreach (var k in _sperren.Where(x => x.Value.Bis < jetzt).Select(x => x.Key).ToList())
            _sperren.Remove(k);
        return Ok(
            ("saetze", liste.Select(s => D(("art", s.Art), ("sid", s.Sid), ("version", s.Version), ("daten", s.Daten),
                ("geloescht", s.Geloescht), ("geaendert", Zeit(s.Geaendert)))).ToList()),
            ("bis", bis),
            ("mehr", _saetze.Values.Any(s => s.Version > bis)),
            ("hoechste", _zaehler),
            ("anwesend", _pcs.Values.Where(p => p.Aktiv && p.Zuletzt >= jetzt.AddSeconds(-90)).Select(p => D(
                ("pc_id", p.Id), ("name", p.Name), ("wer", p.Wer), ("zuletzt", Zeit(p.Zuletzt)), ("ich", p.Id == pc.Id))).ToList()),
            ("sperren", _sperren.Select(x => D(
                ("art", x.Key[..x.Key.IndexOf('/')]), ("sid", x.Key[(x.Key.IndexOf('/') + 1)..]), ("pc_id", x.Value.Inhaber),
                ("wer", x.Value.Wer), ("bis", Zeit(x.Value.Bis)), ("ich", x.Value.Inhaber == pc.Id))).ToList()));
    }

    private Dictionary<string, object?> Schreiben(Pc pc, JsonElement e, DateTime jetzt)
    {
        var ergebnisse = new List<Dictionary<string, object?>>();
        foreach (var s in Liste(e, "saetze"))
        {
            string art = Str(s, "art"), sid = Str(s, "sid");
            if (art == "" || sid == "" || art.Contains('/'))
            {
                ergebnisse.Add(D(("art", art), ("sid", sid), ("ok", false), ("konflikt", false), ("fehler", "Satz ohne gültige Art oder Kennung.")));
                continue;
            }
            var schl = art + "/" + sid;
            _saetze.TryGetValue(schl, out var da);
            var stand = da?.Version ?? 0;
            // Each record on its own: a stale basis is a conflict carrying the server's copy.
            if (Zahl(s, "basis") != stand)
            {
                ergebnisse.Add(D(("art", art), ("sid", sid), ("ok", false), ("konflikt", true), ("version", stand),
                    ("daten", da?.Daten ?? ""), ("geloescht", da == null || da.Geloescht)));
                continue;
            }
            var geloescht = Wahr(s, "geloescht");
            var satz = new Satz { Art = art, Sid = sid, Version = ++_zaehler, Daten = geloescht ? "" : Str(s, "daten"), Geloescht = geloescht, Geaendert = jetzt };
            _saetze[schl] = satz;
            ergebnisse.Add(D(("art", art), ("sid", sid), ("ok", true), ("konflikt", false), ("version", satz.Version)));
        }
        return Ok(("ergebnisse", ergebnisse));
    }

    // ---- Anmeldung ------------------------------------------------------------------------------------

    private Pc NeuerPc(string name, DateTime jetzt)
    {
        var pc = new Pc
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(10)).ToLowerInvariant(),
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant(),
            Name = name, Angelegt = jetzt, Zuletzt = jetzt,
        };
        _pcs[pc.Id] = pc;
        return pc;
    }

    /// <summary>The PC is known by its token alone; unknown or blocked gives 401.</summary>
    private Pc PcVon(string token)
        => _pcs.Values.FirstOrDefault(p => token != "" && p.Token == token) is { Aktiv: true } pc
            ? pc : throw new Abweisung(401, "Dieser PC ist nicht (mehr) angemeldet.");

    private void Buero(string schluessel)
    {
        if (_bueroHash == null) throw new Abweisung(401, "Der Server ist noch nicht eingerichtet.");
        var normal = new string(schluessel.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        if (normal == "" || Hash(normal) != _bueroHash) throw new Abweisung(401, "Der Büro-Schlüssel stimmt nicht.");
    }

    private Zugang ZugangVon(string schluessel, JsonElement e, int statusUnbekannt)
    {
        Buero(schluessel);
        return _zugaenge.TryGetValue(Str(e, "login_id"), out var z) ? z
            : throw new Abweisung(statusUnbekannt, "Diesen Handy-Zugang gibt es auf dem Server nicht.");
    }

    /// <summary>The phone's own sign-in: login id plus secret; a blocked login is refused.</summary>
    private Zugang Handy(JsonElement e, string geraet, DateTime jetzt)
    {
        if (!_zugaenge.TryGetValue(Str(e, "login_id"), out var z) || z.GeheimnisHash != Hash(Str(e, "login_geheimnis")))
            throw new Abweisung(401, "Anmeldung abgelehnt. Bitte den Anmelde-Code im Büro neu geben lassen.");
        if (!z.Aktiv) throw new Abweisung(401, "Dieses Handy ist gesperrt.");
        z.Angemeldet = true;
        z.Seit ??= jetzt;
        z.Zuletzt = jetzt;
        z.Geraet = Str(e, "geraet") is { Length: > 0 } g ? g : geraet;
        return z;
    }

    // ---- Hilfen ---------------------------------------------------------------------------------------

    private (int, Dictionary<string, object?>) Ausfuehren(Func<Dictionary<string, object?>> arbeit)
    {
        try
        {
            lock (_sperre) return (200, arbeit());
        }
        catch (Abweisung a)
        {
            return (a.Status, D(("ok", false), ("fehler", a.Message)));
        }
    }

    private static JsonElement Lesen(string text)
    {
        try
        {
            var e = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text).RootElement.Clone();
            return e.ValueKind == JsonValueKind.Object ? e : throw new Abweisung(400, "Die Anfrage ist kein JSON-Objekt.");
        }
        catch (JsonException)
        {
            throw new Abweisung(400, "Die Anfrage ist kein gültiges JSON.");
        }
    }

    private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static int Sekunden(JsonElement e) => Zahl(e, "sekunden") is > 0 and < 86400 and var s ? (int)s : 180;

    private static Dictionary<string, object?> D(params (string name, object? wert)[] felder)
        => felder.ToDictionary(f => f.name, f => f.wert);

    private static Dictionary<string, object?> Ok(params (string name, object? wert)[] felder)
        => D([("ok", true), .. felder]);

    private static string? Zeit(DateTime? t) => t?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static long Zahl(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;

    private static bool Wahr(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static List<JsonElement> Liste(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray().ToList() : new();
}
