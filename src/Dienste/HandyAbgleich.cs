/*
 * Moves data between the office records and staff phones through a server that only stores
 * encrypted blobs. A run first refreshes each stored login entry from the server's device list,
 * then decrypts and applies phone reports, then builds, hashes and encrypts a package per person
 * for upload. Reports are confirmed on the server only after the office data has been saved, so a
 * failed save leaves them there for the next run. The static flag `Laeuft` is shared by
 * `Abgleichen`, `Abholen` and `NurHochladen` and keeps any two of them from overlapping. Processed
 * report keys and package hashes are stored in `daten.Handy` and persist between runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Sammelt die Meldungen der Handys im Büro-Datenbestand ein und verteilt die
/// Tourenpläne in Paketen – alles Ende-zu-Ende verschlüsselt über den Server.
///
/// Ablauf:
///  1. Geräteliste vom Server holen, Zugänge im Büro-Datenbestand entsprechend anpassen
///  2. Meldungen abholen und verarbeiten
///  3. neue Pakete (verschlüsselter Tourenplan + Dienstplan) hochladen
/// </summary>
public static class HandyAbgleich
{
    /// <summary>Formatversion der Pakete, die ans Handy gehen.</summary>
    public const int PaketVersion = 1;

    /// <summary>
    /// Set at the start of each of the three sync entry points and cleared in their `finally`
    /// blocks, so a thrown exception never leaves it stuck at true.
    /// </summary>
    public static bool Laeuft { get; private set; }

    /// <summary>Der Server zum gemerkten Büro-Schlüssel.</summary>
    public static HandyServer Server(Datenbestand daten)
        => new(daten.Handy.Server, daten.Handy.BueroSchluessel);

    /// <summary>
    /// Die Adresse, die am Handy eingetragen wird: der Server plus "app/".
    /// </summary>
    public static string AppAdresse(string server)
    {
        // A null server string becomes empty, which then fails the absolute-URI check and yields
        // an empty address.
        var basis = (server ?? "").Trim();
        if (!Uri.TryCreate(basis, UriKind.Absolute, out _))
        {
            return "";
        }
        return new Uri(new Uri(basis), "app/").ToString();
    }

    /// <summary>
    /// Returns the first entry for the person, or null when the person is null or has no entry.
    /// </summary>
    public static HandyZugang? ZugangVon(Datenbestand daten, Mitarbeiter? person)
        => person == null ? null : daten.Handy.Zugaenge.FirstOrDefault(z => z.MitarbeiterId == person.Id);

    // ── Anmelde-Code einer Person ─────────────────────────────────────────

    /// <summary>
    /// Erstellt (oder erneuert) den Anmelde-Code einer Person. Ein erneuter Code
    /// ersetzt den alten auf dem Server, damit der alte sofort ungültig wird.
    /// </summary>
    public static async Task<string> CodeErstellen(Datenbestand daten, Mitarbeiter person, Func<bool> speichern)
    {
        var server = Server(daten);
        // An existing entry is removed from both the server and the list before the new one is
        // added, so a person never ends up with two entries.
        var alt = ZugangVon(daten, person);
        if (alt is not null)
        {
            // Status 400 means the server no longer knows this login, which counts as already
            // removed. Any other failure propagates and the old entry stays.
            try { await server.GeraetEntfernen(alt.LoginId); }
            catch (HandyFehler e) when (e.Status == 400) { /* war auf dem Server schon weg */ }
            daten.Handy.Zugaenge.Remove(alt);
        }

        // The plain code is only returned to the caller. The stored entry holds only the derived
        // login id and key.
        var code = HandyKrypto.NeuerCode();
        // The derivation runs on the thread pool so it does not block the calling thread.
        var ableitung = await Task.Run(() => HandyKrypto.Ableiten(code));
        // Einen schon festgelegten Benutzernamen nicht ändern (die Leute haben ihn evtl. im Handy)
        var benutzer = !string.IsNullOrWhiteSpace(alt?.Benutzer)
            ? alt!.Benutzer
            : NeuerBenutzername(daten, person);
        // The server receives the login id, the login secret and only a hash of the username,
        // never the name itself.
        await server.GeraetSetzen(ableitung.LoginId, ableitung.LoginGeheimnis, HandyKrypto.BenutzerHash(benutzer));

        // `PasswortGesetzt` starts false. The next `Abgleichen` copies the real value from the
        // server's device list.
        var zugang = new HandyZugang
        {
            MitarbeiterId = person.Id,
            LoginId = ableitung.LoginId,
            Schluessel = Convert.ToBase64String(ableitung.Schluessel),
            Erstellt = DateTime.Now,
            ErstelltVon = Sitzung.Name,
            Benutzer = benutzer,
            PasswortGesetzt = false,
        };
        daten.Handy.Zugaenge.Add(zugang);
        Sitzung.Protokoll(daten, "Handy-Anmeldecode erstellt für " + person.Name);
        // The new login already exists on the server at this point, so a failed save is reported
        // by throwing before any package is sent.
        if (!speichern())
        {
            throw new HandyFehler("Die Daten konnten nicht gespeichert werden.");
        }

        // Den ersten Plan gleich hinterher schicken, damit das Handy nach der
        // Anmeldung nicht leer bleibt (klappt das nicht, kommt er beim nächsten Abgleich)
        try
        {
            // `immer: true` forces the upload even if the hash matches. The result object is
            // thrown away because only the side effect matters here.
            await PaketeSenden(daten, server, new[] { zugang }, immer: true, new AbgleichErgebnis());
            speichern();
        }
        catch (HandyFehler) { }

        // The caller must show this code to the person. It cannot be recovered later from the
        // stored entry.
        return code;
    }

    /// <summary>
    /// Der Benutzername beim Anmelden am Handy.
    ///
    /// Der Vorname, alles klein, Umlaute und Sonderzeichen ausgeschrieben
    /// (bei "Nachname, Vorname" der Teil nach dem Komma). Ist er schon vergeben,
    /// kommen ein Punkt und der erste Buchstabe des Nachnamens dahinter,
    /// und ist auch das vergeben, eine Zahl (vorname2).
    /// </summary>
    public static string NeuerBenutzername(Datenbestand daten, Mitarbeiter? person)
    {
        // Lower-cases the text and keeps only a–z, 0–9 and '-'. For example "Jörg-René" becomes
        // "joerg-rene".
        string Einfach(string text)
        {
            var s = new StringBuilder();
            foreach (var z in (text ?? "").Trim().ToLowerInvariant())
            {
                switch (z)
                {
                    // German umlauts and ß are spelled out before normalisation, because
                    // decomposition alone would drop them to plain vowels ("ä" would become "a").
                    case 'ä': s.Append("ae"); continue;
                    case 'ö': s.Append("oe"); continue;
                    case 'ü': s.Append("ue"); continue;
                    case 'ß': s.Append("ss"); continue;
                }
                // Form D splits accented letters into a base letter and a combining mark. The
                // filter below keeps the base letter and drops the mark, so "é" becomes "e".
                foreach (var r in z.ToString().Normalize(NormalizationForm.FormD))
                {
                    if ((r >= 'a' && r <= 'z') || (r >= '0' && r <= '9') || r == '-')
                    {
                        s.Append(r);
                    }
                }
            }
            return s.ToString();
        }

        // Spaces and commas both split the name. For example "Müller, Anna" gives ["Müller",
        // "Anna"] and "Anna Maria Müller" gives three parts.
        var teile = (person?.Name ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var mitKomma = (person?.Name ?? "").Contains(',');
        // With a comma, the second part is the first name. Otherwise the first part is. "Müller,
        // Anna" gives vorname "anna" and nachname "mueller". "Anna Maria Müller" gives "anna" and
        // "mueller", because the last part is taken.
        var vorname = Einfach(teile.Length == 0 ? "" : (mitKomma && teile.Length > 1 ? teile[1] : teile[0]));
        var nachname = Einfach(teile.Length < 2 ? "" : (mitKomma ? teile[0] : teile[^1]));
        // An empty or fully filtered name falls back to a fixed placeholder, so the result is
        // never empty.
        if (vorname.Length == 0)
        {
            vorname = "mitarbeiter";
        }
        if (vorname.Length > 24)
        {
            vorname = vorname[..24];
        }
        // Collects the normalised usernames of every other person's entry. The person's own entry
        // is excluded, so renewing a code can give back the same name.
        var vergeben = daten.Handy.Zugaenge
            .Where(z => z.MitarbeiterId != person?.Id && !string.IsNullOrWhiteSpace(z.Benutzer))
            .Select(z => HandyKrypto.BenutzerNormal(z.Benutzer))
            .ToHashSet();
        if (!vergeben.Contains(vorname))
        {
            return vorname;
        }
        // For example, if "anna" is taken, the next candidate is "anna.m". A single-part name
        // skips this step.
        if (nachname.Length > 0)
        {
            var mit = vorname + "." + nachname[0];
            if (!vergeben.Contains(mit))
            {
                return vorname + "." + nachname[0];
            }
        }
        // The loop tries "anna2", "anna3" and so on. It always ends because the set of taken names
        // is finite.
        for (var i = 2; ; i++)
        {
            var versuch = vorname + i;
            if (!vergeben.Contains(versuch))
            {
                return versuch;
            }
        }
    }

    public static async Task Sperren(Datenbestand daten, HandyZugang zugang, bool sperren, Func<bool> speichern)
    {
        // The server call comes first, so a failed lock throws before any local flag changes.
        if (sperren)
        {
            await Server(daten).GeraetSperren(zugang.LoginId);
        }
        zugang.Gesperrt = sperren;
        if (sperren)
        {
            // A locked phone counts as logged out at once. The next device list may set this again
            // only for unlocked entries that are still active there.
            zugang.Angemeldet = false;
        }

        var person = daten.Mitarbeiter.FirstOrDefault(m => m.Id == zugang.MitarbeiterId);
        Sitzung.Protokoll(daten, (sperren ? "Handy gesperrt: " : "Handy entsperrt: ") + (person?.Name ?? "?"));
        speichern();
    }

    public static async Task Entfernen(Datenbestand daten, HandyZugang zugang, Func<bool> speichern)
    {
        // As in `CodeErstellen`, a 400 means the login is already gone on the server. The local
        // entry is removed either way.
        try { await Server(daten).GeraetEntfernen(zugang.LoginId); }
        catch (HandyFehler e) when (e.Status == 400) { }
        daten.Handy.Zugaenge.Remove(zugang);

        var person = daten.Mitarbeiter.FirstOrDefault(m => m.Id == zugang.MitarbeiterId);
        Sitzung.Protokoll(daten, "Handy-Zugang gelöscht: " + (person?.Name ?? "?"));
        speichern();
    }

    // ── Der Abgleich ──────────────────────────────────────────────────────

    /// <summary>
    /// Der vollständige Lauf: erst Meldungen holen (und verarbeiten), dann neue
    /// Tourenpläne verteilen. Wirft <see cref="HandyFehler"/> bei Netzfehlern.
    /// Läuft schon ein Abgleich, kommt null zurück.
    /// </summary>
    public static async Task<AbgleichErgebnis?> Abgleichen(Datenbestand daten, Func<bool> speichern)
    {
        // Returns null instead of throwing so callers can tell that a run was already in progress.
        if (Laeuft)
        {
            return null;
        }
        Laeuft = true;
        var handy = daten.Handy;
        try
        {
            // Thrown inside the try, so this error is also recorded in the status fields below.
            if (!handy.IstEingerichtet)
            {
                throw new HandyFehler("Server und Büro-Schlüssel sind noch nicht eingetragen.");
            }
            var server = Server(daten);
            var ergebnis = new AbgleichErgebnis();

            // 1) Geräteliste – was ist auf dem Server, wer ist angemeldet?
            var geraete = await server.Geraete();
            // Entries missing from the server get `AufServer` false, and their other fields keep
            // the last known values. That flag later excludes them from username sync and package
            // sending.
            foreach (var z in handy.Zugaenge)
            {
                var geraet = geraete.FirstOrDefault(g => g.LoginId == z.LoginId);
                z.AufServer = geraet is not null;
                if (geraet is not null)
                {
                    // Shown as logged in only if the server reports both logged in and active.
                    z.Angemeldet = geraet.Angemeldet && geraet.Aktiv;
                    z.Geraet = geraet.Geraet ?? "";
                    z.AngemeldetSeit = geraet.Seit;
                    z.Zuletzt = geraet.Zuletzt;
                    z.PasswortGesetzt = geraet.Passwort;
                }
            }

            // 1b) Benutzernamen nachtragen, wo das Büro noch keinen hat oder der
            // Server noch keinen kennt. Kennt der Server den Zugang nicht (404),
            // wird das Nachtragen abgebrochen.
            foreach (var z in handy.Zugaenge.Where(z => z.AufServer && !z.Gesperrt))
            {
                var geraet = geraete.FirstOrDefault(g => g.LoginId == z.LoginId);
                var person = daten.Mitarbeiter.FirstOrDefault(m => m.Id == z.MitarbeiterId);
                if (geraet is null || person is null)
                {
                    continue;
                }
                // An entry without a username gets a generated one now. This also runs during the
                // sync, not only in `CodeErstellen`.
                var neu = string.IsNullOrWhiteSpace(z.Benutzer);
                if (neu)
                {
                    z.Benutzer = NeuerBenutzername(daten, person);
                }
                // The name is sent only if it was just generated or the server reports no username
                // hash for this login.
                if (!(neu || !geraet.HatBenutzer))
                {
                    continue;
                }
                try
                {
                    await server.BenutzerSetzen(z.LoginId, HandyKrypto.BenutzerHash(z.Benutzer));
                }
                catch (HandyFehler e)
                {
                    // A 404 stops the username loop for all remaining entries, not just this one.
                    // Other errors only add a note and the loop continues.
                    if (e.Status == 404)
                    {
                        break;
                    }
                    ergebnis.Hinweise.Add($"Benutzername für {person.Name} nicht gespeichert: {e.Message}");
                }
            }

            // 2) Meldungen
            await MeldungenEintragen(daten, server, speichern, ergebnis, nurOhneKonflikt: false);

            // 3) Pläne
            await PaketeSenden(daten, server, handy.Zugaenge, immer: false, ergebnis);

            // Only the note is added here. Those entries keep their state until someone creates a
            // new code.
            if (handy.Zugaenge.Any(z => !z.AufServer))
            {
                ergebnis.Hinweise.Add("Mindestens ein Handy-Zugang fehlt auf dem Server – bitte für diese Person einen neuen Anmeldecode erstellen.");
            }

            // The status fields are written only after all three steps succeed, and are then saved
            // together.
            handy.LetzterAbgleich = DateTime.Now;
            handy.LetztesErgebnis = ergebnis.Text;
            handy.LetzterFehler = false;
            speichern();
            return ergebnis;
        }
        catch (HandyFehler e)
        {
            // On failure the status fields are updated in memory but not saved here, and the
            // exception is rethrown to the caller.
            handy.LetzterAbgleich = DateTime.Now;
            handy.LetztesErgebnis = e.Message;
            handy.LetzterFehler = true;
            throw;
        }
        finally
        {
            Laeuft = false;
        }
    }

    /// <summary>Meldungen holen, ohne auch Pakete zu verteilen.</summary>
    public static async Task<AbgleichErgebnis?> Abholen(Datenbestand daten, Func<bool> speichern, bool nurOhneKonflikt)
    {
        // Returns null when another run is active, the server is not configured, or every entry is
        // locked.
        if (Laeuft || !daten.Handy.IstEingerichtet
            || !daten.Handy.Zugaenge.Any(z => !z.Gesperrt))
        {
            return null;
        }
        Laeuft = true;
        try
        {
            var ergebnis = new AbgleichErgebnis();
            // Only reports are fetched and applied. Package hashes and the last-sync status stay
            // unchanged.
            await MeldungenEintragen(daten, Server(daten), speichern, ergebnis, nurOhneKonflikt);
            return ergebnis;
        }
        finally
        {
            Laeuft = false;
        }
    }

    /// <summary>
    /// Meldungen holen und ins Büro übernehmen. Bestätigt wird erst, wenn der
    /// Bestand gespeichert hat – sonst kommen sie beim nächsten Mal wieder.
    /// </summary>
    private static async Task MeldungenEintragen(Datenbestand daten, HandyServer server, Func<bool> speichern,
        AbgleichErgebnis ergebnis, bool nurOhneKonflikt)
    {
        var handy = daten.Handy;
        // Fetches every pending report for the office key. The server keeps each report until its
        // id is confirmed.
        var meldungen = await server.MeldungenHolen();
        var bestaetigen = new List<long>();
        // Reports are applied oldest first. `LiveSetzen` ignores older states, so this order lets
        // the latest report per person win.
        foreach (var meldung in meldungen.OrderBy(x => x.Eingang).ThenBy(x => x.Id))
        {
            // Types not in `OhneKonflikt` are neither applied nor confirmed, so a later full run
            // picks them up.
            if (nurOhneKonflikt && !OhneKonflikt.Contains(meldung.Art ?? ""))
            {
                ergebnis.Zurueckgestellt++;     // bleibt auf dem Server
                continue;
            }
            // A report whose login has no local entry is counted as unreadable but not confirmed,
            // so it stays on the server.
            var zugang = handy.Zugaenge.FirstOrDefault(z => z.LoginId == meldung.LoginId);
            if (zugang is null)
            {
                ergebnis.Unlesbar++;            // kommt von keinem unserer Handys
                continue;
            }
            // The entry's key, its login id and the report type all go into decryption. A null
            // result means decryption or verification failed.
            var json = HandyKrypto.Entschluesseln(Convert.FromBase64String(zugang.Schluessel), zugang.LoginId, meldung.Art, meldung.Daten);
            if (json is null)
            {
                ergebnis.Unlesbar++;            // falscher Schlüssel (zurückgesetzt?) – wird nicht erneut versucht
                bestaetigen.Add(meldung.Id);
                continue;
            }
            MeldungVerarbeiten(daten, zugang, meldung.Art, json, meldung.Eingang, ergebnis);
            bestaetigen.Add(meldung.Id);
        }
        // Nothing is saved or confirmed when no report was handled, for example when all were
        // deferred.
        if (bestaetigen.Count > 0)
        {
            // Confirming only after a successful save means a crash between the two steps leads to
            // redelivery. Redelivered reports are then caught by the `Verarbeitet` key check.
            if (!speichern())
            {
                throw new HandyFehler("Speichern hat nicht geklappt – die Meldungen bleiben auf dem Server und kommen beim nächsten Mal.");
            }
            await server.MeldungenBestaetigen(bestaetigen);
        }
    }

    /// <summary>
    /// Nur neue Pläne hochladen, ohne Meldungen zu holen. Läuft gerade ein
    /// Abgleich, passiert nichts. Gibt die Zahl der gesendeten Pakete zurück.
    /// </summary>
    public static async Task<int> NurHochladen(Datenbestand daten, Func<bool> speichern)
    {
        // This guard also requires at least one unlocked entry that exists on the server, because
        // `PaketeSenden` would skip all others.
        if (Laeuft || !daten.Handy.IstEingerichtet
            || !daten.Handy.Zugaenge.Any(z => z.AufServer && !z.Gesperrt))
        {
            return 0;
        }
        Laeuft = true;
        try
        {
            var ergebnis = new AbgleichErgebnis();
            await PaketeSenden(daten, Server(daten), daten.Handy.Zugaenge, immer: false, ergebnis);
            // Saving is needed only when a package was sent, because only then did hashes and send
            // times change.
            if (ergebnis.PaketeGesendet > 0)
            {
                speichern();
            }
            return ergebnis.PaketeGesendet;
        }
        finally
        {
            Laeuft = false;
        }
    }

    private static async Task PaketeSenden(Datenbestand daten, HandyServer server,
        IEnumerable<HandyZugang> zugaenge, bool immer, AbgleichErgebnis ergebnis)
    {
        // Caches the tour plan per day, so `Tourenplaner.Plane` runs once per day for all people
        // in this call instead of once per person.
        var plaene = new Dictionary<DateTime, List<TourEinsatz>>();

        // 1-2) Inhalt je Handy bauen und, wenn er sich geändert hat oder zu alt ist, verschlüsseln
        var senden = new List<(HandyZugang Zugang, string Hash, string Verschluesselt, long Version, int Patienten)>();
        // Iterates a copy, so the collection passed in (often `handy.Zugaenge` itself) can change
        // during the loop without breaking it.
        foreach (var zugang in zugaenge.ToList())
        {
            if (zugang.Gesperrt || !zugang.AufServer)
            {
                continue;
            }
            var person = daten.Mitarbeiter.FirstOrDefault(m => m.Id == zugang.MitarbeiterId);
            if (person is null)
            {
                continue;
            }
            // The plan cache is passed in and filled inside `PaketInhalt`. `patienten` returns the
            // number of distinct tour patients for the log entry.
            var inhalt = PaketInhalt(daten, person, DateTime.Today, plaene, out var patienten);
            // The hash covers only the content, not the wrapper from `Paket`. The wrapper holds
            // timestamps and would change the hash on every run.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(inhalt)));
            // A package counts as stale after 12 hours. For example, one sent 13 hours ago is sent
            // again even if its content is unchanged.
            var alt = !zugang.PaketGesendet.HasValue || (DateTime.Now - zugang.PaketGesendet.Value).TotalHours >= 12;
            // The package is skipped only if it is not forced, not stale and the content hash
            // matches the last sent one.
            if (!immer && !alt && hash == zugang.PaketHash)
            {
                ergebnis.PaketeGleich++;
                continue;
            }

            // Die Version ist der Zeitstempel in Millisekunden
            var version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Every package gets its own millisecond version, taken at the moment its entry is
            // processed.
            var klartext = Paket(inhalt, version);
            // Encrypted with the same per-entry key and login id as incoming reports, with "paket"
            // in place of the report type.
            var verschluesselt = HandyKrypto.Verschluesseln(Convert.FromBase64String(zugang.Schluessel), zugang.LoginId, "paket", klartext);
            senden.Add((zugang, hash, verschluesselt, version, patienten));
        }
        // No upload happens when every package was skipped, and the result counts only skipped
        // packages.
        if (senden.Count == 0)
        {
            return;
        }

        // 3) Die fertigen Pläne hochladen
        await server.PaketeHochladen(senden.Select(s => (s.Zugang.LoginId, s.Version, s.Verschluesselt)).ToList());

        // 4) Hash und Zeitpunkt der gesendeten Pakete merken
        foreach (var (zugang, hash, _, _, patienten) in senden)
        {
            // Hash and send time are updated only after the whole batch upload succeeded. A failed
            // upload therefore changes nothing, and the next run tries again.
            var geaendert = hash != zugang.PaketHash;
            zugang.PaketHash = hash;
            zugang.PaketGesendet = DateTime.Now;
            if (geaendert)
            {
                var person = daten.Mitarbeiter.FirstOrDefault(m => m.Id == zugang.MitarbeiterId);
                Sitzung.Protokoll(daten, $"Tourenplan verschlüsselt ans Handy: {person?.Name} ({patienten} Patienten)");
            }
        }
        // Added to the existing count, because the same result object can already hold counts from
        // earlier steps.
        ergebnis.PaketeGesendet += senden.Count;
    }

    /// <summary>
    /// Die Klartext-Fassung, die ans Handy geht: Formatversion, Erstellzeitpunkt,
    /// Paketversion und der Inhalt aus <see cref="PaketInhalt"/>.
    /// </summary>
    public static string Paket(string inhalt, long version)
    {
        // The content is parsed and embedded as a JSON object, not as an escaped string. The
        // `using` disposes the document after serialization has read the root element.
        using var plan = JsonDocument.Parse(inhalt);
        // "erstellt" uses local time in a fixed invariant format. "version" is the millisecond
        // timestamp from `PaketeSenden`.
        return JsonSerializer.Serialize(new { v = PaketVersion, erstellt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), version, daten = plan.RootElement }, Json);
    }

    /// <summary>
    /// Used for weekday names and all dd.MM dates and numbers sent to the phone, so they come out
    /// in German format with a decimal comma.
    /// </summary>
    private static readonly CultureInfo Deutsch = new("de-DE");
    private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Der Inhalt für das Handy einer Person: die Einsätze der nächsten Tage,
    /// der Dienstplan ab Monatsanfang über drei Monate, die Akten der
    /// Tourpatienten (wenn eingeschaltet), Wunschfrei, Leistungskatalog und Fahrzeuge.
    /// </summary>
    public static string PaketInhalt(Datenbestand daten, Mitarbeiter person, DateTime heute,
        Dictionary<DateTime, List<TourEinsatz>> plaene, out int patienten)
    {
        // The setting is limited to 1–7 days. For example 0 gives 1 and 10 gives 7.
        var vorausTage = Math.Clamp(daten.Handy.TageVoraus, 1, 7);
        var touren = new List<object>();
        var tourPatienten = new HashSet<Guid>();
        for (var i = 0; i < vorausTage; i++)
        {
            var tag = heute.Date.AddDays(i);
            // Uses the shared cache from `PaketeSenden`, so repeated calls for other people reuse
            // a day's plan.
            if (!plaene.TryGetValue(tag, out var diePlaene))
            {
                diePlaene = Tourenplaner.Plane(daten, tag);
                plaene[tag] = diePlaene;
            }
            // Die eigenen Einsätze des Tages, die nicht ausfallen, nach Beginn
            var meine = diePlaene
                .Where(e => e.Mitarbeiter?.Id == person.Id
                    && e.Status != EinsatzStatus.FaelltAus
                    && e.Patient != null
                    && e.Besuch != null)
                .OrderBy(e => e.Beginn)
                .ToList();
            // Collects patient ids over all days, so a patient seen on several days counts once
            // and gets one record.
            foreach (var einsatz in meine)
            {
                tourPatienten.Add(einsatz.Patient.Id);
            }
            var dienst = daten.Dienstplan.FirstOrDefault(d => d.MitarbeiterId == person.Id && d.Datum.Date == tag);
            // `Art` is called with a possibly null shift. A null result leaves "zeit" empty.
            var schichtArt = daten.Dienstplanung.Art(dienst?.Schicht);
            touren.Add(new
            {
                datum = tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                wochentag = tag.ToString("dddd", Deutsch),
                schicht = dienst?.Schicht ?? "",
                zeit = schichtArt?.ZeitText ?? "",
                abwesend = person.IstAbwesend(tag) ? person.AbwesenheitsGrund(tag) : "",
                einsaetze = meine.Select(e => Einsatz(e, daten.Handy.Medikamente)).ToList(),
            });
        }

        // Die Schichten vom Monatsanfang an drei Monate lang
        var monatErster = new DateTime(heute.Year, heute.Month, 1);
        // The range runs from the first of the current month to the last day of the second
        // following month. For example, a day in the fourth month gives the first of the fourth
        // month through the last day of the sixth.
        var monatLetzter = monatErster.AddMonths(3).AddDays(-1);
        var schichten = new List<object>();
        for (var tag = monatErster; tag <= monatLetzter; tag = tag.AddDays(1))
        {
            var d = daten.Dienstplan.FirstOrDefault(e => e.MitarbeiterId == person.Id && e.Datum.Date == tag);
            // An absence on a day overrides the planned shift. Its reason is sent in the shift
            // field.
            var f = person.Fehlzeiten?.FirstOrDefault(x => x.Gilt(tag));
            // Days with neither an absence nor a shift are left out of the list entirely.
            var schicht = f is not null ? f.Grund : d?.Schicht ?? "";
            if (string.IsNullOrWhiteSpace(schicht))
            {
                continue;
            }
            // Absences and shifts are looked up differently. The short label falls back from a
            // tour short text to the shift's code, and then to the raw shift text.
            var art = f is not null ? daten.Dienstplanung.AusFehlzeit(f.Grund) : daten.Dienstplanung.Art(schicht);
            schichten.Add(new
            {
                datum = tag.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                schicht,
                kuerzel = art?.IstTour == true ? art.KurzText : (string.IsNullOrWhiteSpace(art?.Kuerzel) ? schicht : art!.Kuerzel),
                zeit = art?.ZeitText ?? "",
                farbe = string.IsNullOrWhiteSpace(art?.Farbe) ? "#FFFFFF" : art!.Farbe,
                dienst = art?.IstDienst ?? false,
            });
        }

        // Set before the records are built, so the count is reported even when record sharing is
        // switched off.
        patienten = tourPatienten.Count;
        var akten = new Dictionary<string, object>();
        // Patient records go into the package only when the `Akte` setting is on. They are keyed
        // by the patient id as a string.
        if (daten.Handy.Akte)
        {
            foreach (var id in tourPatienten)
            {
                var patient = daten.Patienten.FirstOrDefault(x => x.Id == id);
                if (patient is not null)
                {
                    akten[id.ToString()] = Akte(patient, heute.Date);
                }
            }
        }
        // The serialized content is deterministic for unchanged data, which lets the SHA-256
        // comparison in `PaketeSenden` detect real changes.
        return JsonSerializer.Serialize(new
        {
            mitarbeiter = person.Name,
            benutzer = ZugangVon(daten, person)?.Benutzer ?? "",
            qualifikation = person.Qualifikation ?? "",
            einrichtung = daten.Einrichtung?.Name ?? "",
            telefon = daten.Einrichtung?.Telefon ?? "",
            tage = touren,
            dienstplan = schichten,
            wunschfrei = new
            {
                proMonat = Math.Max(0, daten.Dienstplanung.Regeln.WunschfreiProMonat),
                frist = Math.Max(0, daten.Dienstplanung.Regeln.WunschfreiFrist),
                liste = Wunschfrei.Stand(daten, person, heute)
                    .Select(w => new { datum = w.Datum.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), status = w.Status, text = w.Text })
                    .ToList(),
            },
            akten,
            katalog = (daten.Abrechnung?.Katalog == null ? new List<KatalogLeistung>() : Leistungskatalog.Auswahl(daten.Abrechnung))
                .Select(l => new { nr = l.Kuerzel ?? "", name = l.Bezeichnung ?? "" })
                .ToList(),
            // Für das Fahrtenbuch: welches Auto (Kennzeichen, Bezeichnung, letzter Km-Stand)
            fahrzeuge = daten.Fahrzeuge.Where(f => f.Aktiv && !string.IsNullOrWhiteSpace(f.Kennzeichen))
                .OrderBy(f => f.Kennzeichen)
                .Select(f => new { id = f.Id.ToString(), kennzeichen = f.Kennzeichen, bezeichnung = f.Bezeichnung ?? "", tour = f.Tour ?? "", km = Fahrtenbuecher.LetzterKm(daten, f) })
                .ToList(),
        }, Json);
    }

    /// <summary>Die Kurzfassung der Pflegeakte eines Patienten für das Handy.</summary>
    private static object Akte(Patient p, DateTime heute)
    {
        // A missing care plan becomes an empty one, so the sections below produce empty lists
        // instead of null errors.
        var plan = p.Pflegeplanung ?? new Pflegeplanung();
        var diagnosen = (p.Diagnosen ?? Enumerable.Empty<Diagnose>())
            .Where(d => !string.IsNullOrWhiteSpace(d.Bezeichnung))
            .Select(d => string.IsNullOrWhiteSpace(d.IcdCode) ? d.Bezeichnung : d.Bezeichnung + " (" + d.IcdCode + ")")
            .ToList();
        // Keeps prescriptions without an end date or whose end date is today or later.
        var verordnungen = (p.Verordnungen ?? Enumerable.Empty<Verordnung>())
            .Where(v => !v.Bis.HasValue || v.Bis.Value.Date >= heute)
            .Select(v => new
            {
                art = v.Art ?? "",
                leistung = Kappen(v.Leistung, 300),
                von = v.Von?.ToString("dd.MM.yyyy", Deutsch) ?? "",
                bis = v.Bis?.ToString("dd.MM.yyyy", Deutsch) ?? "",
                arzt = v.Arzt ?? "",
                genehmigt = v.Genehmigt,
            })
            .ToList();
        // Only risks marked yes are listed, with their reason cut to 200 characters.
        var risiken = (plan.Risiken ?? Enumerable.Empty<Risiko>())
            .Where(r => r.Ja)
            .Select(r => string.IsNullOrWhiteSpace(r.Begruendung) ? r.Name : r.Name + ": " + Kappen(r.Begruendung, 200))
            .ToList();
        var massnahmen = (plan.Massnahmen ?? Enumerable.Empty<Massnahme>())
            .Where(m => !string.IsNullOrWhiteSpace(m.Beschreibung))
            .Select(m => new
            {
                tageszeit = m.Tageszeit ?? "",
                text = Kappen(m.Beschreibung, 400),
                haeufigkeit = m.Haeufigkeit ?? "",
                bemerkung = Kappen(m.Bemerkung, 200),
            })
            .ToList();
        // Builds the opening question plus the six topic fields, with titles from
        // `Pflegeplanung.Themenfelder`. Sections whose text is empty after trimming are dropped.
        var sis = new[] { new { titel = "Was bewegt Sie im Augenblick?", text = Kappen(plan.Eingangsfrage, 1500) } }
            .Concat(Enumerable.Range(1, 6).Select(i => new { titel = Pflegeplanung.Themenfelder[i - 1], text = Kappen(plan.Feld(i), 1500) }))
            .Where(f => f.text.Length > 0)
            .ToList();
        var evaluation = plan.NaechsteEvaluation?.ToString("dd.MM.yyyy", Deutsch) ?? "";
        // Takes at most the 15 newest reports from the last 60 days, newest first.
        var berichte = (p.Berichte ?? Enumerable.Empty<Bericht>())
            .Where(b => b.Zeitpunkt >= heute.AddDays(-60))
            .OrderByDescending(b => b.Zeitpunkt)
            .Take(15)
            .Select(b => new
            {
                zeit = b.Zeitpunkt.ToString("dd.MM. HH:mm", Deutsch),
                von = b.Verfasser ?? "",
                text = Kappen(b.Text, 2000),
            })
            .ToList();
        // The 8 newest vital readings. Blood pressure is shown only when both values exist.
        var vitalwerte = (p.Vitalwerte ?? Enumerable.Empty<Vitalwert>())
            .OrderByDescending(v => v.Zeitpunkt)
            .Take(8)
            .Select(v => new
            {
                zeit = v.Zeitpunkt.ToString("dd.MM. HH:mm", Deutsch),
                rr = v.Systolisch.HasValue && v.Diastolisch.HasValue ? $"{v.Systolisch}/{v.Diastolisch}" : "",
                puls = v.Puls?.ToString(Deutsch) ?? "",
                bz = v.Blutzucker?.ToString(Deutsch) ?? "",
                temp = Zahltext(v.Temperatur, "0.0"),
                gewicht = Zahltext(v.Gewicht, "0.#"),
                schmerz = v.Schmerz?.ToString(Deutsch) ?? "",
                bemerkung = Kappen(v.Bemerkung, 300),
            })
            .ToList();
        // Wounds are left out only when the status is "abgeheilt", compared without regard to
        // case. Each wound shows its newest entry.
        var wunden = (p.Wunden ?? Enumerable.Empty<Wunde>())
            .Where(w => !string.Equals(w.Status, "abgeheilt", StringComparison.OrdinalIgnoreCase))
            .Select(w =>
            {
                var letzter = (w.Eintraege ?? Enumerable.Empty<WundEintrag>())
                    .OrderByDescending(x => x.Datum)
                    .FirstOrDefault();
                // The size is built only when a length exists, with depth added if present. For
                // example 3.0, 2.5 and 1.0 become "3 × 2,5 × 1 cm".
                var groesse = letzter?.LaengeCm is not null
                    ? Zahltext(letzter.LaengeCm, "0.#") + " × " + Zahltext(letzter.BreiteCm, "0.#")
                        + (letzter.TiefeCm.HasValue ? " × " + Zahltext(letzter.TiefeCm, "0.#") : "") + " cm"
                    : "";
                return new
                {
                    ort = w.Lokalisation ?? "",
                    art = w.Art ?? "",
                    seit = w.Entstanden?.ToString("dd.MM.yyyy", Deutsch) ?? "",
                    datum = letzter?.Datum.ToString("dd.MM.yyyy", Deutsch) ?? "",
                    groesse,
                    wundgrund = letzter?.Wundgrund ?? "",
                    exsudat = letzter?.Exsudat ?? "",
                    verband = letzter?.Verband ?? "",
                    bemerkung = Kappen(letzter?.Bemerkung, 300),
                };
            })
            .ToList();
        return new
        {
            diagnosen,
            verordnungen,
            risiken,
            massnahmen,
            sis,
            evaluation,
            berichte,
            vitalwerte,
            wunden,
        };
    }

    /// <summary>
    /// Builds a 32-hex-digit visit id plus "_" and the date as yyyyMMdd. The package and
    /// `LiveSetzen` use the same key, so a phone report points at the same visit.
    /// </summary>
    public static string EinsatzId(Guid besuchId, DateTime datum)
        => besuchId.ToString("N") + "_" + datum.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    private static object Einsatz(TourEinsatz e, bool medikamenteMit)
    {
        var a = e.Patient;
        // Medication lists are sent only when the `Medikamente` setting is on. Otherwise an empty
        // list is used.
        var medikamente = medikamenteMit
            ? a.Medikamente ?? new ObservableCollection<Medikament>()
            : new ObservableCollection<Medikament>();
        // "erledigt" tells the phone whether this visit already has a completion record.
        return new
        {
            id = EinsatzId(e.Besuch.Id, e.Datum),
            besuchId = e.Besuch.Id.ToString(),
            patientId = a.Id.ToString(),
            beginn = Zeit.Text(e.Beginn),
            ende = Zeit.Text(e.Ende),
            dauer = e.Dauer,
            patient = a.VollerName,
            name = a.Anzeigename,
            adresse = a.AdresseEinzeilig ?? "",
            strasse = a.Strasse ?? "",
            ort = (a.Plz + " " + a.Ort).Trim(),
            telefon = a.Telefon ?? "",
            zugang = a.Zugang ?? "",
            leistung = e.Besuch.Leistung ?? "",
            abrechnung = e.Besuch.Abrechnung ?? "",
            tour = e.TourKuerzel ?? "",
            status = e.StatusText,
            hinweis = e.Grund ?? "",
            allergien = a.Allergien ?? "",
            besonderheiten = a.Besonderheiten ?? "",
            hausarzt = string.Join(" · ", new[] { a.HausarztName, a.HausarztTelefon }.Where(t => !string.IsNullOrWhiteSpace(t))),
            medikamente = medikamente
                .Where(m => !string.IsNullOrWhiteSpace(m.Name))
                .Select(m => new
                {
                    name = m.Name ?? "",
                    staerke = m.Staerke ?? "",
                    dosierung = m.Dosierung,
                    hinweis = m.Hinweis ?? "",
                    bedarf = m.Bedarf,
                    morgens = m.Morgens ?? "",
                    mittags = m.Mittags ?? "",
                    abends = m.Abends ?? "",
                    nachts = m.Nachts ?? "",
                })
                .ToList(),
            kontakte = (a.Kontakte ?? new ObservableCollection<Kontakt>())
                .Where(k => k.Notfallkontakt && !string.IsNullOrWhiteSpace(k.Telefon))
                .Select(k => new { name = k.Name ?? "", beziehung = k.Beziehung ?? "", telefon = k.Telefon ?? "" })
                .ToList(),
            erledigt = e.Erledigung != null,
            erledigtZeit = e.Erledigung?.Zeitraum ?? "",
        };
    }

    // ── Meldungen verarbeiten ─────────────────────────────────────────────

    public static void MeldungVerarbeiten(Datenbestand daten, HandyZugang zugang, string art, string json, DateTime eingang, AbgleichErgebnis ergebnis)
    {
        JsonElement m;
        try
        {
            using var dokument = JsonDocument.Parse(json);
            // Clone copies the root element so it stays usable after the `using` has disposed the
            // parsed document.
            m = dokument.RootElement.Clone();
        }
        catch (JsonException)
        {
            ergebnis.Unlesbar++;
            return;
        }
        // Only a JSON object can be a report. Arrays and plain values count as unreadable and are
        // not added to the processed keys.
        if (m.ValueKind != JsonValueKind.Object)
        {
            ergebnis.Unlesbar++;
            return;
        }

        // Jede Meldung nur einmal verarbeiten (Kennung je Handy)
        var kennung = Text(m, "id");
        // Without an "id" field, a SHA-256 of the JSON text serves as the key, so identical
        // resends are still caught.
        if (string.IsNullOrWhiteSpace(kennung))
        {
            kennung = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        }
        // The key is prefixed with up to 8 characters of the login id, so equal ids from different
        // phones do not collide.
        kennung = zugang.LoginId[..Math.Min(8, zugang.LoginId.Length)] + ":" + kennung;
        var verarbeitet = daten.Handy.Verarbeitet;
        // A known key returns early. The duplicate is counted and the data is left unchanged.
        if (verarbeitet.Contains(kennung))
        {
            ergebnis.Doppelt++;
            return;
        }

        var person = daten.Mitarbeiter.FirstOrDefault(x => x.Id == zugang.MitarbeiterId);
        var name = person?.Name ?? "(unbekannt)";
        // Parsed from "erfasst" in the phone's local format. If it is missing or invalid, later
        // steps fall back to the server arrival time `eingang`.
        var erfasst = Zeitpunkt(Text(m, "erfasst"));
        switch (art)
        {
            case "quittung":
                QuittungEintragen(daten, person, name, m, eingang, erfasst, ergebnis);
                // The live time prefers the visit's date plus its end time, then the capture time,
                // then the arrival time.
                LiveSetzen(daten, person, m, "quittiert", ZeitAm(Text(m, "datum"), Text(m, "ende")) ?? erfasst ?? eingang);
                break;
            case "status":
                // A status report must say "start" or "stopp". Anything else counts as unreadable,
                // but its key is still stored.
                var was = Text(m, "was");
                if (was != "start" && was != "stopp")
                {
                    ergebnis.Unlesbar++;
                    break;
                }
                LiveSetzen(daten, person, m, was, ZeitAm(Text(m, "datum"), Text(m, "zeit")) ?? erfasst ?? eingang);
                ergebnis.Status++;
                break;
            case "krank":
                var von = Datum(Text(m, "von"));
                var bis = Datum(Text(m, "bis"));
                // An end before the start is set to the start. Missing dates fall back to today.
                if (von.HasValue && bis.HasValue && bis.Value < von.Value)
                {
                    bis = von;
                }
                // Sick notes are only queued as messages for the office. No roster or absence
                // record is changed here.
                daten.Handy.Meldungen.Add(new HandyMeldung
                {
                    Art = "krank",
                    MitarbeiterId = person?.Id ?? Guid.Empty,
                    Mitarbeiter = name,
                    Eingang = eingang,
                    Erfasst = erfasst,
                    Von = von ?? DateTime.Today,
                    Bis = bis ?? von ?? DateTime.Today,
                    Text = Kuerzen(Text(m, "text"), 1000),
                });
                ergebnis.Krankmeldungen++;
                break;
            case "notiz":
                // The note keeps an empty patient id when the patientId field is missing or
                // unknown.
                var patient = PatientVon(daten, Text(m, "patientId"));
                daten.Handy.Meldungen.Add(new HandyMeldung
                {
                    Art = "notiz",
                    MitarbeiterId = person?.Id ?? Guid.Empty,
                    Mitarbeiter = name,
                    Eingang = eingang,
                    Erfasst = erfasst,
                    PatientId = patient?.Id ?? Guid.Empty,
                    Patient = patient?.Anzeigename ?? "",
                    Text = Kuerzen(Text(m, "text"), 4000),
                });
                ergebnis.Notizen++;
                break;
            case "fahrt":
                FahrtEintragen(daten, person, name, m, eingang, erfasst, ergebnis);
                break;
            case "ausfall":
                AusfallEintragen(daten, person, name, m, eingang, erfasst, ergebnis);
                // A cancelled visit also updates the person's live state, using the capture time
                // or the arrival time.
                LiveSetzen(daten, person, m, "ausfall", erfasst ?? eingang);
                break;
            case "wunschfrei":
                WunschfreiEintragen(daten, person, name, m, eingang, erfasst, ergebnis);
                break;
            case "vital":
            case "bericht":
            case "medi":
                AkteEintragen(daten, art, person, name, m, eingang, erfasst, ergebnis);
                break;
            // Unknown report types are counted as unreadable. Their key is still stored below, so
            // they are not counted again.
            default:
                ergebnis.Unlesbar++;
                break;
        }

        verarbeitet.Add(kennung);
        // The list keeps only the 5000 most recent keys and drops the oldest from the front. A
        // report older than that could be applied again if it is sent again.
        if (verarbeitet.Count > 5000)
        {
            verarbeitet.RemoveRange(0, verarbeitet.Count - 5000);
        }
    }

    private static void QuittungEintragen(Datenbestand daten, Mitarbeiter? person, string name, JsonElement m,
        DateTime eingang, DateTime? erfasst, AbgleichErgebnis ergebnis)
    {
        // The visit is looked up only among the patient's own visit times, so a visit id from
        // another patient does not match.
        var patient = PatientVon(daten, Text(m, "patientId"));
        Guid.TryParse(Text(m, "besuchId"), out var besuchId);
        var besuch = patient?.Besuchszeiten.FirstOrDefault(b => b.Id == besuchId);
        var datum = Datum(Text(m, "datum"));
        var beginn = ZeitOderLeer(Text(m, "beginn"));
        var ende = ZeitOderLeer(Text(m, "ende"));
        // If the visit can no longer be resolved, the receipt becomes a note asking for manual
        // entry instead of a completion record.
        if (patient is null || besuch is null || !datum.HasValue)
        {
            daten.Handy.Meldungen.Add(new HandyMeldung
            {
                Art = "notiz",
                MitarbeiterId = person?.Id ?? Guid.Empty,
                Mitarbeiter = name,
                Eingang = eingang,
                Erfasst = erfasst,
                PatientId = patient?.Id ?? Guid.Empty,
                Patient = patient?.Anzeigename ?? Text(m, "patient"),
                Text = $"Quittung vom Handy ließ sich nicht zuordnen (Einsatz gibt es nicht mehr): {Text(m, "datum")} {beginn}–{ende}. "
                    + "Bitte von Hand im Tourenplan quittieren.",
            });
            ergebnis.Notizen++;
            return;
        }
        // At most one completion record exists per visit and day. A second receipt for the same
        // pair counts as a duplicate.
        if (daten.Durchfuehrungen.Any(d => d.Datum.Date == datum.Value.Date && d.BesuchId == besuch.Id))
        {
            ergebnis.Doppelt++;
            return;
        }

        // The billing codes decide which items count. If there are none, the service codes are
        // used, but then the billing text is not reduced below.
        var abrechnung = Leistungskatalog.Nummern(besuch.Abrechnung);
        var ohneAbrechnung = abrechnung.Count == 0;
        var nummern = ohneAbrechnung ? Leistungskatalog.Nummern(besuch.Leistung) : abrechnung;

        // Nicht erbrachte Leistungen – nur solche, die zum Einsatz gehören
        var nicht = new List<string>();
        var nichtSchluessel = new HashSet<string>();
        // Only items that belong to this visit are accepted, compared by
        // `Leistungskatalog.Schluessel`. The `Add` on the set also drops repeats of the same item.
        if (m.TryGetProperty("nicht", out var nichtListe) && nichtListe.ValueKind == JsonValueKind.Array)
        {
            foreach (var z in nichtListe.EnumerateArray())
            {
                if (z.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var nr = Kuerzen(Text(z, "nr"), 60);
                var schluessel = Leistungskatalog.Schluessel(nr);
                if (schluessel.Length != 0
                    && nummern.Any(g => Leistungskatalog.Schluessel(g) == schluessel)
                    && nichtSchluessel.Add(schluessel))
                {
                    var grund = Kuerzen(Text(z, "grund"), 200);
                    nicht.Add(grund.Length > 0 ? nr + " (" + grund + ")" : nr);
                }
            }
        }

        // Zusätzlich erbrachte Leistungen
        var zusaetzlich = new List<string>();
        // Extra items are strings of up to 30 characters each, with no repeats and at most 10.
        if (m.TryGetProperty("zusatz", out var zusatz) && zusatz.ValueKind == JsonValueKind.Array)
        {
            foreach (var z in zusatz.EnumerateArray())
            {
                var eintrag = z.ValueKind == JsonValueKind.String ? Kuerzen((z.GetString() ?? "").Trim(), 30) : "";
                if (eintrag.Length > 0 && !zusaetzlich.Contains(eintrag))
                {
                    zusaetzlich.Add(eintrag);
                }
                if (zusaetzlich.Count >= 10)
                {
                    break;
                }
            }
        }
        // The free text is added after the limit of 10, so the list can hold 11 entries.
        var zusatzText = Kuerzen(Text(m, "zusatzText"), 300);
        if (zusatzText.Length > 0)
        {
            zusaetzlich.Add(zusatzText);
        }

        var abgerechnet = besuch.Abrechnung ?? "";
        // When items were not done, they are removed from the billed codes. For example, billing
        // codes A, B and C with B not done give "A + C".
        if (nicht.Count > 0 && !ohneAbrechnung)
        {
            abgerechnet = string.Join(" + ", abrechnung.Where(g => !nichtSchluessel.Contains(Leistungskatalog.Schluessel(g))));
        }

        var bemerkungen = new List<string>();
        if (nicht.Count > 0)
        {
            bemerkungen.Add("Nicht erbracht: " + string.Join("; ", nicht));
        }
        if (zusaetzlich.Count > 0)
        {
            bemerkungen.Add("Zusätzlich: " + string.Join(", ", zusaetzlich));
        }
        var bemerkung = Kuerzen(Text(m, "bemerkung"), 1000);
        if (bemerkung.Length > 0)
        {
            bemerkungen.Add(bemerkung);
        }

        var unterschrift = Text(m, "unterschrift");
        var komma = unterschrift.IndexOf(',');
        // A data-URL prefix is cut off at the first comma, leaving only the base64 part.
        if (unterschrift.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && komma > 0)
        {
            unterschrift = unterschrift[(komma + 1)..];
        }
        // Anything that fails the signature check is dropped, and the reason field below is then
        // used instead.
        if (!IstPng(unterschrift))
        {
            unterschrift = "";
        }
        // If there is neither a signature nor a reason, a fixed reason is set, so one of the two
        // fields is always filled.
        var ohneUnterschriftGrund = Kuerzen(Text(m, "ohneUnterschriftGrund"), 300);
        if (unterschrift.Length == 0 && ohneUnterschriftGrund.Length == 0)
        {
            ohneUnterschriftGrund = "keine Unterschrift (Handy)";
        }

        // `Erfasst` prefers the phone's capture time over the server arrival time.
        daten.Durchfuehrungen.Add(new Durchfuehrung
        {
            Datum = datum.Value.Date,
            PatientId = patient.Id,
            BesuchId = besuch.Id,
            MitarbeiterId = person?.Id ?? Guid.Empty,
            Mitarbeiter = name,
            Leistung = string.IsNullOrWhiteSpace(besuch.Leistung) ? "(ohne Bezeichnung)" : besuch.Leistung,
            Kostentraeger = besuch.Kostentraeger ?? "",
            Abrechnung = abgerechnet,
            Beginn = beginn,
            Ende = ende,
            Bemerkung = Kuerzen(string.Join(" · ", bemerkungen), 1500),
            NichtErbracht = string.Join("; ", nicht),
            Zusaetzlich = string.Join(", ", zusaetzlich),
            Unterschrift = unterschrift,
            OhneUnterschriftGrund = unterschrift.Length > 0 ? "" : ohneUnterschriftGrund,
            Erfasst = erfasst ?? eingang,
            ErfasstVon = "Handy: " + name,
        });
        ergebnis.Quittungen++;

        // Extra items also raise an office note, so someone checks them before billing.
        if (zusaetzlich.Count > 0)
        {
            daten.Handy.Meldungen.Add(new HandyMeldung
            {
                Art = "notiz",
                MitarbeiterId = person?.Id ?? Guid.Empty,
                Mitarbeiter = name,
                Eingang = eingang,
                Erfasst = erfasst,
                PatientId = patient.Id,
                Patient = patient.Anzeigename,
                Text = $"Zusätzlich erbracht am {datum.Value:dd.MM.} ({beginn}–{ende}): {string.Join(", ", zusaetzlich)}. "
                    + "Bitte prüfen – abgerechnet wird es nur, wenn es mit dem Patienten vereinbart ist.",
            });
            ergebnis.Notizen++;
        }
    }

    private static void AusfallEintragen(Datenbestand daten, Mitarbeiter? person, string name, JsonElement m,
        DateTime eingang, DateTime? erfasst, AbgleichErgebnis ergebnis)
    {
        var patient = PatientVon(daten, Text(m, "patientId"));
        // Without a valid date, the cancellation uses the day of capture, or of arrival.
        var von = Datum(Text(m, "datum")) ?? (erfasst ?? eingang).Date;
        var bis = Datum(Text(m, "bis"));
        // An end before the start is set to the start, so the stored range is never reversed.
        if (bis.HasValue && bis.Value < von)
        {
            bis = von;
        }
        var grund = Kuerzen(Text(m, "grund"), 100);
        if (grund.Length == 0)
        {
            grund = "Einsatz fällt aus";
        }
        var beginn = ZeitOderLeer(Text(m, "beginn"));
        var text = Kuerzen(Text(m, "text"), 2000);
        // The text starts with "dd.MM." and, if a start time exists, " HH:mm Uhr" is added.
        var wann = $"{von:dd.MM.}" + (beginn.Length > 0 ? " " + beginn + " Uhr" : "");

        daten.Handy.Meldungen.Add(new HandyMeldung
        {
            Art = "ausfall",
            MitarbeiterId = person?.Id ?? Guid.Empty,
            Mitarbeiter = name,
            Eingang = eingang,
            Erfasst = erfasst,
            Von = von,
            Bis = bis ?? von,
            PatientId = patient?.Id ?? Guid.Empty,
            Patient = patient?.Anzeigename ?? Text(m, "patient"),
            Text = wann + ": " + grund
                + (bis.HasValue && bis.Value > von ? $" (voraussichtlich bis {bis.Value:dd.MM.yyyy})" : "")
                + (text.Length > 0 ? " – " + text : ""),
        });

        // With a known patient, a report is also put first in the patient's record, so the newest
        // entries come first.
        if (patient is not null)
        {
            patient.Berichte.Insert(0, new Bericht
            {
                Zeitpunkt = erfasst ?? eingang,
                Verfasser = name + " (Handy)",
                Text = $"Einsatz {(beginn.Length > 0 ? beginn + " Uhr " : "")}nicht durchgeführt: {grund}."
                    + (text.Length > 0 ? " " + text : ""),
            });
        }
        ergebnis.Ausfaelle++;
    }

    private static void AkteEintragen(Datenbestand daten, string art, Mitarbeiter? person, string name, JsonElement m,
        DateTime eingang, DateTime? erfasst, AbgleichErgebnis ergebnis)
    {
        var patient = PatientVon(daten, Text(m, "patientId"));
        var zeitpunkt = erfasst ?? eingang;
        var verfasser = name + " (Handy)";
        // An unknown patient turns the entry into an office note. The text or the report type is
        // kept, so nothing is lost.
        if (patient is null)
        {
            daten.Handy.Meldungen.Add(new HandyMeldung
            {
                Art = "notiz",
                MitarbeiterId = person?.Id ?? Guid.Empty,
                Mitarbeiter = name,
                Eingang = eingang,
                Erfasst = erfasst,
                Patient = Text(m, "patient"),
                Text = Kuerzen("Eintrag vom Handy ließ sich keinem Patienten zuordnen: "
                    + (Text(m, "text").Length > 0 ? Text(m, "text") : art), 4000),
            });
            ergebnis.Notizen++;
            return;
        }

        // An empty report text counts as unreadable and adds nothing.
        if (art == "bericht")
        {
            var text = Kuerzen(Text(m, "text"), 4000);
            if (text.Length == 0)
            {
                ergebnis.Unlesbar++;
                return;
            }
            patient.Berichte.Insert(0, new Bericht { Zeitpunkt = zeitpunkt, Verfasser = verfasser, Text = text });
            ergebnis.Berichte++;
            return;
        }

        if (art == "vital")
        {
            // Each value is range-checked. Values out of range or unreadable become null instead
            // of being stored.
            var wert = new Vitalwert
            {
                Zeitpunkt = zeitpunkt,
                Systolisch = ZahlOderNull(m, "rrSys", 50, 300),
                Diastolisch = ZahlOderNull(m, "rrDia", 20, 200),
                Puls = ZahlOderNull(m, "puls", 20, 250),
                Blutzucker = ZahlOderNull(m, "bz", 10, 1000),
                Temperatur = Kommazahl(m, "temp", 30, 45),
                Gewicht = Kommazahl(m, "gewicht", 15, 350),
                Schmerz = ZahlOderNull(m, "schmerz", 0, 10),
                Bemerkung = Kuerzen(Text(m, "bemerkung"), 500),
            };
            // A reading is stored only if at least one value survived the range checks.
            if (!wert.Systolisch.HasValue && !wert.Diastolisch.HasValue && !wert.Puls.HasValue
                && !wert.Blutzucker.HasValue && !wert.Temperatur.HasValue && !wert.Gewicht.HasValue
                && !wert.Schmerz.HasValue)
            {
                ergebnis.Unlesbar++;
                return;
            }
            patient.Vitalwerte.Add(wert);
            ergebnis.Vitalwerte++;
            return;
        }

        // Medikamentengabe
        var gaben = new List<string>();
        // Each dose becomes one line, with at most 40 lines. Entries without a name or strength
        // are skipped.
        if (m.TryGetProperty("gaben", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var g in liste.EnumerateArray())
            {
                if (g.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }
                var mittel = Kuerzen((Text(g, "name") + " " + Text(g, "staerke")).Trim(), 120);
                if (mittel.Length == 0)
                {
                    continue;
                }
                var dosis = Kuerzen(Text(g, "dosis"), 40);
                var einheiten = Kuerzen(Text(g, "einheiten"), 20);
                // A dose counts as given only for a JSON true value. Strings such as "true" count
                // as not given.
                var gegeben = g.TryGetProperty("gegeben", out var wert) && wert.ValueKind == JsonValueKind.True;
                var grund = Kuerzen(Text(g, "grund"), 120);
                // Units are preferred over the dose text. For example a given insulin entry with
                // einheiten "8" becomes "✓ Name – 8 IE".
                gaben.Add(gegeben
                    ? "✓ " + mittel + (einheiten.Length > 0 ? " – " + einheiten + " IE" : dosis.Length > 0 ? " – " + dosis : "")
                    : "✗ " + mittel + " – nicht gegeben" + (grund.Length > 0 ? " (" + grund + ")" : ""));
                if (gaben.Count >= 40)
                {
                    break;
                }
            }
        }
        // A medication report without any usable dose counts as unreadable and writes no record.
        if (gaben.Count == 0)
        {
            ergebnis.Unlesbar++;
            return;
        }
        var tageszeit = Kuerzen(Text(m, "tageszeit"), 20);
        var bemerkung = Kuerzen(Text(m, "text"), 500);
        patient.Berichte.Insert(0, new Bericht
        {
            Zeitpunkt = zeitpunkt,
            Verfasser = verfasser,
            Text = "Medikamentengabe" + (tageszeit.Length > 0 ? " (" + tageszeit + ")" : "") + ":\n"
                + string.Join("\n", gaben)
                + (bemerkung.Length > 0 ? "\n" + bemerkung : ""),
        });
        ergebnis.Gaben++;
    }

    /// <summary>
    /// Accepts a JSON integer, or a string holding one, inside min..max. A JSON number with a
    /// fractional part becomes null, because the string fallback does not apply to it.
    /// </summary>
    private static int? ZahlOderNull(JsonElement e, string name, int min, int max)
    {
        if (!e.TryGetProperty(name, out var wert))
        {
            return null;
        }
        if (wert.ValueKind != JsonValueKind.Number || !wert.TryGetInt64(out var zahl))
        {
            if (wert.ValueKind != JsonValueKind.String
                || !long.TryParse((wert.GetString() ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out zahl))
            {
                return null;
            }
        }
        // Both bounds are inclusive. For example a pain value 10 is kept and 11 becomes null.
        if (zahl < min || zahl > max)
        {
            return null;
        }
        return (int)zahl;
    }

    private static double? Kommazahl(JsonElement e, string name, double min, double max)
    {
        if (!e.TryGetProperty(name, out var wert))
        {
            return null;
        }
        // For strings, a decimal comma is turned into a point first, so "37,5" and "37.5" both
        // read as 37.5.
        if (wert.ValueKind != JsonValueKind.Number || !wert.TryGetDouble(out var zahl))
        {
            if (wert.ValueKind != JsonValueKind.String
                || !double.TryParse((wert.GetString() ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out zahl))
            {
                return null;
            }
        }
        // The negated comparisons also reject NaN, which would pass a plain range check.
        if (!(zahl >= min) || !(zahl <= max))
        {
            return null;
        }
        // The value is rounded to one decimal. For example 37.26 becomes 37.3.
        return Math.Round(zahl, 1);
    }

    private static void FahrtEintragen(Datenbestand daten, Mitarbeiter? person, string name, JsonElement m,
        DateTime eingang, DateTime? erfasst, AbgleichErgebnis ergebnis)
    {
        // Each problem with the trip becomes an office note, because a trip is never dropped
        // without a trace.
        void Notiz(string text)
        {
            daten.Handy.Meldungen.Add(new HandyMeldung
            {
                Art = "notiz",
                MitarbeiterId = person?.Id ?? Guid.Empty,
                Mitarbeiter = name,
                Eingang = eingang,
                Erfasst = erfasst,
                Text = Kuerzen(text, 4000),
            });
            ergebnis.Notizen++;
        }

        Guid.TryParse(Text(m, "fahrzeugId"), out var fahrzeugId);
        var kennzeichen = Text(m, "kennzeichen");
        // The vehicle is matched by id first and by registration plate second, compared without
        // regard to case. An empty id or empty plate never matches.
        var auto = daten.Fahrzeuge.FirstOrDefault(f => f.Id == fahrzeugId && fahrzeugId != Guid.Empty)
            ?? daten.Fahrzeuge.FirstOrDefault(f => !string.IsNullOrWhiteSpace(kennzeichen)
                && string.Equals(f.Kennzeichen, kennzeichen, StringComparison.OrdinalIgnoreCase));
        var datum = Datum(Text(m, "datum"));
        var beginn = ZeitOderLeer(Text(m, "beginn"));
        var ende = ZeitOderLeer(Text(m, "ende"));
        var kmStart = Ganzzahl(m, "kmStart");
        var kmEnde = Ganzzahl(m, "kmEnde");
        var art = Text(m, "art");
        // Unknown trip types fall back to "Dienstfahrt".
        if (!Fahrtarten.Alle.Contains(art))
        {
            art = "Dienstfahrt";
        }
        var tour = Kuerzen(Text(m, "tour"), 20).ToUpperInvariant();
        var autoText = auto?.Kennzeichen ?? (kennzeichen.Length > 0 ? kennzeichen : "unbekanntes Auto");
        var beschreibung = $"{autoText}, {Text(m, "datum")} {beginn}–{ende}, km {kmStart}–{kmEnde}";

        // A trip needs a known vehicle, a date, a positive start reading and an end reading not
        // below the start. Otherwise it becomes a note.
        if (auto is null || !datum.HasValue || kmStart <= 0 || kmEnde < kmStart)
        {
            Notiz("Fahrt vom Handy konnte nicht ins Fahrtenbuch (" + beschreibung + "): "
                + (auto is null ? "Auto nicht gefunden. " : "")
                + (!datum.HasValue ? "Datum fehlt. " : "")
                + (kmStart <= 0 || kmEnde < kmStart ? "Kilometerstand fehlt oder Ende ist kleiner als Beginn. " : "")
                + "Bitte von Hand im Fahrtenbuch eintragen.");
            return;
        }
        // A trip that is not cancelled and has the same vehicle, date and both readings counts as
        // a duplicate.
        if (daten.Fahrten.Any(f => !f.Storniert && f.FahrzeugId == auto.Id && f.KmStart == kmStart
            && f.KmEnde == kmEnde && f.Datum.Date == datum.Value.Date))
        {
            ergebnis.Doppelt++;
            return;
        }

        var zweck = Kuerzen(Text(m, "zweck"), 200);
        var fahrt = new Fahrt
        {
            FahrzeugId = auto.Id,
            Datum = datum.Value.Date,
            Beginn = beginn,
            Ende = ende,
            MitarbeiterId = person?.Id ?? Guid.Empty,
            Fahrer = name,
            KmStart = kmStart,
            KmEnde = kmEnde,
            Art = art,
            Tour = tour,
            Zweck = string.IsNullOrWhiteSpace(zweck) ? Fahrtenbuecher.ZweckVorschlag(art, tour) : zweck,
            Quelle = "Handy",
            Erfasst = erfasst ?? eingang,
            ErfasstVon = "Handy: " + name,
        };
        if (art == "Dienstfahrt" && person is not null)
        {
            // Any error while deriving destinations from the tour plan leaves them empty, and the
            // trip is still saved.
            try
            {
                fahrt.Ziele = Fahrtenbuecher.ZieleAusTourenplan(daten, person.Id, fahrt.Datum, beginn, ende, tour);
            }
            catch (Exception)
            {
                fahrt.Ziele = "";
            }
        }
        // The check runs before the trip is added. The trip is saved even when the check reports
        // hints.
        var hinweise = Fahrtenbuecher.Pruefen(daten, fahrt, null).Item1;
        daten.Fahrten.Add(fahrt);
        ergebnis.Fahrten++;
        // Hints starting with "Fahrten in der Zukunft" are ignored. All other hints go to the
        // office as one note.
        var offen = hinweise.Where(f => !f.StartsWith("Fahrten in der Zukunft")).ToList();
        if (offen.Count > 0)
        {
            Notiz("Fahrt vom Handy bitte im Fahrtenbuch prüfen (" + beschreibung + "): " + string.Join(" ", offen));
        }
    }

    /// <summary>
    /// Returns 0 for a missing or invalid value. Callers treat 0 as "no reading".
    /// </summary>
    private static int Ganzzahl(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var wert))
        {
            return 0;
        }
        // JSON numbers must lie in 1..9,999,999.
        if (wert.ValueKind == JsonValueKind.Number && wert.TryGetInt64(out var zahl))
        {
            if (zahl <= 0 || zahl >= 10_000_000)
            {
                return 0;
            }
            return (int)zahl;
        }
        if (wert.ValueKind == JsonValueKind.String)
        {
            // In strings all non-digits are dropped, so "12.345 km" gives 12345. More than 7
            // digits gives 0, which keeps `int.Parse` within range.
            var ziffern = new string((wert.GetString() ?? "").Where(char.IsDigit).ToArray());
            if (ziffern.Length <= 0 || ziffern.Length > 7)
            {
                return 0;
            }
            return int.Parse(ziffern);
        }
        return 0;
    }

    private static void WunschfreiEintragen(Datenbestand daten, Mitarbeiter? person, string name, JsonElement m,
        DateTime eingang, DateTime? erfasst, AbgleichErgebnis ergebnis)
    {
        // Day-off wishes need a known person. Without one the report counts as unreadable.
        if (person is null)
        {
            ergebnis.Unlesbar++;
            return;
        }
        var zurueck = Text(m, "aktion") == "zurueck";
        var text = Kuerzen(Text(m, "text"), 300);
        var tage = new List<DateTime>();
        // Only valid yyyy-MM-dd strings are used. Repeated days are collected once.
        if (m.TryGetProperty("tage", out var liste) && liste.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in liste.EnumerateArray())
            {
                var tag = t.ValueKind == JsonValueKind.String ? Datum(t.GetString()) : null;
                if (tag.HasValue && !tage.Contains(tag.Value))
                {
                    tage.Add(tag.Value);
                }
            }
        }
        // Days are handled in order, with at most the first 62.
        foreach (var tag in tage.OrderBy(x => x).Take(62))
        {
            if (zurueck)
            {
                // When withdrawing, a non-null result is counted as needing office attention.
                // Otherwise the day counts as handled directly.
                if (Wunschfrei.Zurueckziehen(daten, person, name, tag, eingang) != null)
                {
                    ergebnis.WunschfreiBuero++;
                }
                else
                {
                    ergebnis.Wunschfrei++;
                }
            }
            else if (Wunschfrei.Anfrage(daten, person, name, tag, eingang, erfasst, text).Erledigt)
            {
                ergebnis.Wunschfrei++;
            }
            else
            {
                ergebnis.WunschfreiBuero++;
            }
        }
    }

    /// <summary>Merkt, was eine Person gerade macht (nur, wenn es neuer ist als der bisherige Stand).</summary>
    private static void LiveSetzen(Datenbestand daten, Mitarbeiter? person, JsonElement m, string was, DateTime zeit)
    {
        if (person is null)
        {
            return;
        }
        // Creates the list if it is missing, for example in data from before live states existed.
        daten.Handy.Live ??= new List<LiveStatus>();
        var alt = daten.Handy.Live.FirstOrDefault(l => l.MitarbeiterId == person.Id);
        // An older time never replaces a newer state. An equal time does replace it.
        if (alt is not null && alt.Zeit > zeit)
        {
            return;
        }
        Guid.TryParse(Text(m, "patientId"), out var patientId);
        var einsatzId = Kuerzen(Text(m, "einsatzId"), 80);
        // Without an explicit visit id, it is rebuilt from besuchId and date with `EinsatzId`, so
        // it matches the id in the package.
        if (einsatzId.Length == 0 && Guid.TryParse(Text(m, "besuchId"), out var besuchId))
        {
            var datum = Datum(Text(m, "datum"));
            if (datum.HasValue)
            {
                einsatzId = EinsatzId(besuchId, datum.Value);
            }
        }
        var patient = patientId == Guid.Empty ? null : daten.Patienten.FirstOrDefault(p => p.Id == patientId);
        if (alt is not null)
        {
            // The old entry is replaced, so the list holds at most one live state per person.
            daten.Handy.Live.Remove(alt);
        }
        daten.Handy.Live.Add(new LiveStatus
        {
            MitarbeiterId = person.Id,
            EinsatzId = einsatzId,
            PatientId = patientId,
            Patient = patient?.Anzeigename ?? Kuerzen(Text(m, "patient"), 120),
            Tour = Kuerzen(Text(m, "tour"), 20),
            Was = was,
            Zeit = zeit,
        });
    }

    /// <summary>
    /// Combines a yyyy-MM-dd date with a time read by `Zeit.Lesen`. Returns null if either part
    /// fails.
    /// </summary>
    private static DateTime? ZeitAm(string datum, string uhrzeit)
    {
        var tag = Datum(datum);
        if (tag.HasValue && Zeit.Lesen(uhrzeit, out var uhr))
        {
            return tag.Value + uhr;
        }
        return null;
    }

    /// <summary>
    /// A missing or malformed id returns null without searching.
    /// </summary>
    private static Patient? PatientVon(Datenbestand daten, string id)
    {
        if (!Guid.TryParse(id, out var guid))
        {
            return null;
        }
        return daten.Patienten.FirstOrDefault(p => p.Id == guid);
    }

    /// <summary>
    /// Missing fields and non-string values both give an empty string, so callers never see null.
    /// The text is trimmed.
    /// </summary>
    private static string Text(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var wert) || wert.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return (wert.GetString() ?? "").Trim();
    }

    /// <summary>
    /// Cuts hard at the length, with no trimming and no ellipsis, unlike `Kappen`.
    /// </summary>
    private static string Kuerzen(string? text, int laenge)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        return text.Length > laenge ? text[..laenge] : text;
    }

    /// <summary>
    /// Only the exact form yyyy-MM-dd is accepted. Null or empty input gives null.
    /// </summary>
    private static DateTime? Datum(string? text)
    {
        if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum))
        {
            return null;
        }
        return datum.Date;
    }

    /// <summary>
    /// Accepts local timestamps with or without seconds. No time zone is read.
    /// </summary>
    private static DateTime? Zeitpunkt(string text)
    {
        if (!DateTime.TryParseExact(text, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var zeitpunkt))
        {
            return null;
        }
        return zeitpunkt;
    }

    /// <summary>
    /// The time is normalised through `Zeit`. Unreadable input gives an empty string, which then
    /// shows as a blank in texts.
    /// </summary>
    private static string ZeitOderLeer(string text)
        => Zeit.Lesen(text, out var zeit) ? Zeit.Text(zeit) : "";

    private static bool IstPng(string base64)
    {
        // The length cap is checked before decoding, so very large strings are never decoded.
        if (string.IsNullOrEmpty(base64) || base64.Length > 2_000_000)
        {
            return false;
        }
        try
        {
            var bytes = Convert.FromBase64String(base64);
            // The decoded data must be longer than 8 bytes and begin with four fixed bytes.
            // Invalid base64 returns false.
            return bytes.Length > 8 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Meldungsarten, die ohne Konflikt mit dem Büro übernommen werden können.</summary>
    public static readonly HashSet<string> OhneKonflikt = new() { "notiz", "krank", "bericht", "vital", "medi", "status" };

    /// <summary>Text getrimmt und, wenn zu lang, mit "…" gekürzt.</summary>
    internal static string Kappen(string? text, int laenge)
    {
        // Trims first, so the length limit applies to the trimmed text.
        var s = (text ?? "").Trim();
        if (s.Length <= laenge)
        {
            return s;
        }
        // The result is at most `laenge` characters long, the ellipsis included. For example
        // "abcdef" with length 4 gives "abc…".
        return s[..(laenge - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Uses German formatting. For example 37.5 with "0.0" gives "37,5", and 80 with "0.#" gives
    /// "80".
    /// </summary>
    internal static string Zahltext(double? wert, string format)
        => wert.HasValue ? wert.Value.ToString(format, Deutsch) : "";
}
