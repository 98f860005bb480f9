/*
 * Keeps the home-care data set in one file whose content is encrypted with a single random data
 * key, which each user's password and the emergency code unlock separately through their own
 * stored envelope. Setup, password login and emergency login all fill the shared Sitzung state
 * (file envelope, key, logged-in user, emergency flag); Speichern, BenutzerAnlegen and
 * PasswortSetzen depend on that state and throw without it. Loading runs TresorLesen, then
 * Tresor.Oeffnen, then Entschluesseln, and finally Vervollstaendigen. Vervollstaendigen fills
 * missing lists, prunes old entries and runs one-time tour migrations gated by Regeln.Stand.
 * Saving encrypts the serialized data into the envelope, writes a temp file, keeps the previous
 * file as a backup and then moves the temp file into place.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Lädt und speichert die <b>verschlüsselte</b> Datendatei (Name <b>daten.pflege</b>, vorher daten.json).
///
/// Die Oberfläche bekommt weiterhin einen ganz normalen <see cref="Datenbestand"/> –
/// entschlüsselt wird beim <b>Anmelden</b>, verschlüsselt beim <see cref="Speichern"/>.
/// </summary>
public static class DatenSpeicher
{
    /// <summary>
    /// Der Ordner für Datendatei und Sicherung. Standardmäßig der lokale
    /// Anwendungsdatenordner → PflegeApp; lässt sich neu setzen.
    /// </summary>
    public static string Ordner { get; set; } = Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PflegeApp");
    /// <summary>
    /// All four paths are computed on each access, so setting Ordner later redirects data file,
    /// backup and old files together.
    /// </summary>
    public static string Datei => Path.Combine(Ordner, "daten.pflege");
    private static string Sicherung => Path.Combine(Ordner, "daten_sicherung.pflege");
    private static string AlteDatei => Path.Combine(Ordner, "daten.json");
    private static string AlteSicherung => Path.Combine(Ordner, "daten_sicherung.json");

    /// <summary>Gibt es schon eine Datendatei? Wenn nicht, ist Ersteinrichtung nötig.</summary>
    public static bool IstEingerichtet => File.Exists(Datei);

    /// <summary>Solange gesetzt, schreibt <see cref="Speichern"/> nichts.</summary>
    public static bool Gesperrt { get; set; }

    /// <summary>Wurde bei der Ersteinrichtung der Altbestand übernommen?</summary>
    private static bool altUebernommen;

    /// <summary>
    /// Die Ersteinrichtung: Es gibt noch keine Datendatei. Angelegt werden die Leitung als
    /// erster Benutzer und ein Notfallschlüssel. Ein <b>alter, unverschlüsselter Altbestand</b>
    /// (<b>daten.json</b>) wird übernommen, die <b>alte Datei danach gelöscht</b>, der Bestand
    /// liegt dann nur noch als <b>daten.pflege</b> auf der Platte. Ohne Altbestand gibt es Testdaten.
    /// </summary>
    public static Datenbestand Einrichten(string anzeigename, string benutzername, string passwort,
        out string notfallCode, out string meldung)
    {
        // The data set is chosen before any key exists; meldung stays null unless an old file was
        // found.
        var daten = AltOderTestdatenLaden(out meldung);

        // Passwords and the emergency code each wrap this same key, so any of them opens the same
        // content.
        var schluessel = Tresor.NeuerSchluessel();
        // Names are trimmed here because Anmelden trims the typed name and compares
        // case-insensitively; the password is passed on unchanged.
        var leitung = new Benutzer { Anzeigename = anzeigename.Trim(), Benutzername = benutzername.Trim(), Rolle = "Leitung" };
        Tresor.FuerBenutzerEinpacken(leitung, passwort, schluessel);

        // The code goes through CodeNormalisieren here and again in MitNotfallschluesselOeffnen,
        // so both sides derive from the same form of the typed code.
        notfallCode = Tresor.NeuerNotfallCode();
        // The 16-byte random salt is stored in the envelope, and NotfallHuelle holds the data key
        // encrypted under the key derived from code and salt.
        var datei = new Tresordatei { NotfallSalz = Tresor.Zufall(16) };
        datei.NotfallHuelle = Tresor.Verschluesseln(
            Tresor.Ableiten(Tresor.CodeNormalisieren(notfallCode), datei.NotfallSalz), schluessel);
        datei.Benutzer.Add(leitung);

        // The session must be filled before Speichern, which throws without key and envelope; the
        // log entry is added first so it is part of the first saved file.
        Sitzung.Datei = datei;
        Sitzung.Schluessel = schluessel;
        Sitzung.Angemeldet = leitung;
        Sitzung.Notfallzugang = false;
        Sitzung.Protokoll(daten, "Ersteinrichtung – Daten verschlüsselt");
        Speichern(daten);
        // Old files are deleted only after Speichern returns, so if saving throws, the unencrypted
        // file stays on disk.
        if (altUebernommen) AlteDateienLoeschen();
        return daten;
    }

    /// <summary>
    /// Anmelden mit Benutzername und Passwort. Liefert die entschlüsselten Daten
    /// oder <c>null</c> (<paramref name="fehler"/> = falsches Passwort / falscher Benutzername).
    /// </summary>
    public static Datenbestand? Anmelden(string benutzername, string passwort, out string fehler)
    {
        fehler = null;
        // Reads the envelope without any key; read and format errors come back as text in fehler.
        var datei = TresorLesen(out fehler);
        if (datei == null) return null;

        // A null name counts as empty; with several matching accounts the first one in the list is
        // used.
        var benutzer = datei.Benutzer.FirstOrDefault(b =>
            string.Equals(b.Benutzername, (benutzername ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase));
        // Unknown and deactivated accounts get the same text as a wrong password, so the message
        // never tells which part failed.
        if (benutzer == null || !benutzer.Aktiv) { fehler = "Benutzername oder Passwort ist falsch."; return null; }

        // A null result means the password did not unlock this user's envelope.
        var schluessel = Tresor.Oeffnen(benutzer.Salz, benutzer.Huelle, passwort);
        if (schluessel == null) { fehler = "Benutzername oder Passwort ist falsch."; return null; }

        // Sitzung is only touched after decryption succeeds, so a failed login leaves any earlier
        // session values unchanged.
        var daten = Entschluesseln(datei, schluessel, out fehler);
        if (daten == null) return null;

        Sitzung.Datei = datei;
        Sitzung.Schluessel = schluessel;
        Sitzung.Angemeldet = benutzer;
        Sitzung.Notfallzugang = false;
        Sitzung.Protokoll(daten, "Anmeldung");
        return daten;
    }

    /// <summary>
    /// Anmeldung mit dem <b>Notfallschlüssel</b> aus dem Ausdruck.
    /// </summary>
    public static Datenbestand? MitNotfallschluesselOeffnen(string code, out string fehler)
    {
        var datei = TresorLesen(out fehler);
        if (datei == null) return null;

        // Unlike password login, there is no user lookup; the code alone opens the envelope stored
        // at setup.
        var schluessel = Tresor.Oeffnen(datei.NotfallSalz, datei.NotfallHuelle, Tresor.CodeNormalisieren(code));
        if (schluessel == null) { fehler = "Der Notfallschlüssel ist falsch."; return null; }

        var daten = Entschluesseln(datei, schluessel, out fehler);
        if (daten == null) return null;

        Sitzung.Datei = datei;
        Sitzung.Schluessel = schluessel;
        // Under emergency access no user is logged in, so code reading Sitzung.Angemeldet has to
        // cope with null.
        Sitzung.Angemeldet = null;
        Sitzung.Notfallzugang = true;
        Sitzung.Protokoll(daten, "Anmeldung mit Notfallschlüssel");
        return daten;
    }

    /// <summary>Einen Benutzer anlegen (nach der Anmeldung). Das Passwort verschlüsselt die Datenhülle.</summary>
    public static void BenutzerAnlegen(Benutzer benutzer, string passwort)
    {
        // The account is only added to the envelope held in the session; the file on disk changes
        // at the next Speichern.
        if (Sitzung.Schluessel == null || Sitzung.Datei == null)
            throw new System.InvalidOperationException("Niemand ist angemeldet.");
        Tresor.FuerBenutzerEinpacken(benutzer, passwort, Sitzung.Schluessel);
        Sitzung.Datei.Benutzer.Add(benutzer);
    }

    /// <summary>Ein bestehendes Passwort neu setzen (nach der Anmeldung).</summary>
    public static void PasswortSetzen(Benutzer benutzer, string passwort)
    {
        if (Sitzung.Schluessel == null) throw new System.InvalidOperationException("Niemand ist angemeldet.");
        // The same session key is wrapped under the new password, so content stays readable; this
        // too reaches disk only via Speichern.
        Tresor.FuerBenutzerEinpacken(benutzer, passwort, Sitzung.Schluessel);
    }

    /// <summary>Die Datei verschlüsseln und schreiben.</summary>
    public static void Speichern(Datenbestand daten)
    {
        // A locked save returns before the session check, so it never throws even when nobody is
        // logged in.
        if (Gesperrt) return;
        if (Sitzung.Schluessel == null || Sitzung.Datei == null)
            throw new System.InvalidOperationException("Speichern ist nur nach der Anmeldung möglich.");

        Directory.CreateDirectory(Ordner);

        // The whole data set is serialized and encrypted on every save, replacing Inhalt, while
        // users and emergency envelope are written unchanged around it.
        var inhalt = JsonSerializer.SerializeToUtf8Bytes(daten, Optionen);
        Sitzung.Datei.Inhalt = Tresor.Verschluesseln(Sitzung.Schluessel, inhalt);

        var tresor = JsonSerializer.SerializeToUtf8Bytes(Sitzung.Datei, Optionen);
        // Writing to a temp file first means a failed write leaves daten.pflege untouched.
        var temp = Datei + ".tmp";
        File.WriteAllBytes(temp, tresor);
        // After three saves the backup holds the second version: the copy always takes the file as
        // it was before this save.
        if (File.Exists(Datei))
            File.Copy(Datei, Sicherung, overwrite: true);   // die vorige Fassung als Sicherung
        File.Move(temp, Datei, overwrite: true);
    }

    /// <summary>
    /// Prüft <b>ohne Anmelden</b> und ohne Passwort, ob eine Datei eine gültige Datendatei
    /// mit mindestens einem Zugang ist. <paramref name="benutzer"/> ist danach die Zahl der
    /// Benutzer; <paramref name="fehler"/> erklärt, warum nichts geht.
    /// </summary>
    public static bool IstGueltigeDatei(string pfad, out string fehler, out int benutzer)
    {
        // benutzer stays 0 on every failure path.
        benutzer = 0;
        var datei = TresorLesen(pfad, out fehler);
        if (datei == null) return false;
        // A file with no users but an emergency envelope still counts as valid, with benutzer
        // reporting 0.
        if (datei.Benutzer.Count == 0 && datei.NotfallHuelle == null)
        {
            fehler = "Die Datei enthält keine Zugänge und kann nicht geöffnet werden.";
            return false;
        }
        benutzer = datei.Benutzer.Count;
        return true;
    }

    /// <summary>Die verschlüsselte Hülle von der Platte holen, ohne sie zu entschlüsseln.</summary>
    private static Tresordatei? TresorLesen(out string? fehler) => TresorLesen(Datei, out fehler);

    private static Tresordatei? TresorLesen(string pfad, out string? fehler)
    {
        fehler = null;
        try
        {
            // Any read or parse exception is caught below; a parsed file without Inhalt is treated
            // as damaged as well.
            var datei = JsonSerializer.Deserialize<Tresordatei>(File.ReadAllBytes(pfad), Optionen);
            if (datei == null || datei.Inhalt == null)
            {
                fehler = "Die Datendatei ist leer oder beschädigt. Eine Sicherung liegt ggf. als daten_sicherung.pflege im Datenordner.";
                return null;
            }
            // A file without a user list gets an empty one, so callers can use Count and
            // FirstOrDefault without null checks.
            datei.Benutzer ??= new();
            return datei;
        }
        catch (System.Exception ex)
        {
            fehler = "Die Datendatei konnte nicht gelesen werden: " + ex.Message;
            return null;
        }
    }

    /// <summary>Die entschlüsselte Datenhülle zum Bestand machen.</summary>
    private static Datenbestand? Entschluesseln(Tresordatei datei, byte[] schluessel, out string? fehler)
    {
        fehler = null;
        try
        {
            // A CryptographicException, as from a wrong key or altered bytes, gets its own
            // message; other failures report the exception text.
            var roh = Tresor.Entschluesseln(schluessel, datei.Inhalt);
            var daten = JsonSerializer.Deserialize<Datenbestand>(roh, Optionen);
            if (daten == null) { fehler = "Die Daten sind leer."; return null; }
            // Every data set that reaches the caller has passed through Vervollstaendigen first.
            Vervollstaendigen(daten);
            return daten;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            fehler = "Die Daten konnten nicht entschlüsselt werden (Datei verändert oder beschädigt).";
            return null;
        }
        catch (System.Exception ex)
        {
            fehler = "Die Daten konnten nicht gelesen werden: " + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Die Ersteinrichtung bekommt ihren Bestand von <b>hier</b>: den bisher
    /// unverschlüsselten Altbestand (<b>daten.json</b>). Fehlt er oder lässt er sich
    /// nicht lesen, werden <b>Testdaten</b> angelegt.
    /// </summary>
    private static Datenbestand AltOderTestdatenLaden(out string? meldung)
    {
        meldung = null;
        altUebernommen = false;
        if (File.Exists(AlteDatei))
        {
            try
            {
                // If the old file parses to null, no message is set and the code falls through to
                // the sample data.
                var alt = JsonSerializer.Deserialize<Datenbestand>(File.ReadAllText(AlteDatei, System.Text.Encoding.UTF8), Optionen);
                if (alt != null) { Vervollstaendigen(alt); altUebernommen = true; meldung = "Die bisherigen Daten wurden übernommen und sind jetzt verschlüsselt. Die alte, unverschlüsselte Datei wurde gelöscht."; return alt; }
            }
            catch (System.Exception ex)
            {
                meldung = "Die alte Datendatei konnte nicht gelesen werden (" + ex.Message + "). Es wurden Testdaten geladen.";
            }
        }
        // Sample data is also used when no old file exists or it could not be read.
        return Beispieldaten.Erzeugen();
    }

    /// <summary>Die alte Datendatei samt Sicherungen löschen – die Daten liegen jetzt in daten.pflege.</summary>
    private static void AlteDateienLoeschen()
    {
        // Deletes the old file, its backup and a leftover temp file; delete errors are swallowed
        // so that setup still completes.
        foreach (var pfad in new[] { AlteDatei, AlteSicherung, AlteDatei + ".tmp" })
        {
            try { if (File.Exists(pfad)) File.Delete(pfad); }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }   // nicht löschbar – bleibt liegen
        }
    }

    /// <summary>
    /// Runs on every load. The date cuts are relative to today, so each later load prunes more, and
    /// changes such as new Ids reach disk only when Speichern runs.
    /// </summary>
    public static void Vervollstaendigen(Datenbestand daten)
    {
        daten.Einrichtung ??= new Einrichtung();
        daten.Patienten ??= new();
        daten.Mitarbeiter ??= new();
        daten.TourAenderungen ??= new();
        daten.Grenzwerte ??= Grenzwertregeln.Standard();
        daten.Druckprotokoll ??= new();
        daten.Durchfuehrungen ??= new();
        daten.Dienstplan ??= new();
        daten.Dienstplanung ??= new();
        // Ergaenzen is called only after Dienstplanung has been made non-null; the loop below
        // relies on Touren existing afterwards.
        daten.Dienstplanung.Ergaenzen();
        foreach (var tour in daten.Dienstplanung.Touren) tour.Partner ??= new();
        daten.Zugriffsprotokoll ??= new();
        daten.Abrechnung ??= new();
        daten.Abrechnung.Katalog ??= new();
        daten.Rechnungen ??= new();
        daten.Sicherung ??= new();
        daten.Fahrzeuge ??= new();
        daten.Fahrten ??= new();
        daten.Fahrten.RemoveAll(f => f == null);
        foreach (var fahrt in daten.Fahrten) fahrt.Verlauf ??= new();
        // Walks backwards so RemoveAt does not shift an unvisited element into the current index.
        for (var i = daten.Fahrzeuge.Count - 1; i >= 0; i--)
            if (daten.Fahrzeuge[i] == null) daten.Fahrzeuge.RemoveAt(i);
        daten.Termine ??= new();
        // Only completed appointments older than two years are dropped; open ones stay regardless
        // of age.
        daten.Termine.RemoveAll(t => t == null || (t.Erledigt && t.Datum < System.DateTime.Today.AddYears(-2)));
        daten.Nachrichten ??= new();
        // Messages older than one year are removed whether read or not.
        daten.Nachrichten.RemoveAll(n => n == null || n.Zeit < System.DateTime.Today.AddYears(-1));
        daten.Arbeitsplaetze ??= new();
        // Workplace entries with an empty Id are dropped together with null entries.
        daten.Arbeitsplaetze.RemoveAll(a => a == null || a.Id == System.Guid.Empty);
        foreach (var a in daten.Arbeitsplaetze) a.Gelesen ??= new();
        daten.Fristen ??= new();
        daten.Aenderungen ??= new();
        daten.Aenderungen.RemoveAll(a => a == null);
        // Removes from the front, so the last 30000 in list order remain; with 30500 entries the
        // first 500 go.
        if (daten.Aenderungen.Count > Aenderungsverfolgung.MaxEintraege) daten.Aenderungen.RemoveRange(0, daten.Aenderungen.Count - Aenderungsverfolgung.MaxEintraege);
        daten.Handy ??= new();
        daten.Handy.Zugaenge ??= new();
        daten.Handy.Meldungen ??= new();
        daten.Handy.Verarbeitet ??= new();
        daten.Handy.Live ??= new();
        // Live entries older than two days are dropped on each load.
        daten.Handy.Live.RemoveAll(l => l == null || l.Zeit < System.DateTime.Today.AddDays(-2));
        // Phone access entries lacking LoginId or Schluessel are removed.
        daten.Handy.Zugaenge.RemoveAll(z => z == null || string.IsNullOrWhiteSpace(z.LoginId) || string.IsNullOrWhiteSpace(z.Schluessel));
        daten.Handy.Meldungen.RemoveAll(m => m == null || (m.Erledigt && m.Eingang < System.DateTime.Today.AddYears(-1)));
        // A blank server setting gets a fixed default address.
        if (string.IsNullOrWhiteSpace(daten.Handy.Server)) daten.Handy.Server = "https://server.example/api.php";
        foreach (var rechnung in daten.Rechnungen) { rechnung.Positionen ??= new(); rechnung.Summen ??= new(); }
        // Grenzwerte is non-null here, either loaded or set to Standard() above.
        Grenzwertregeln.Ergaenzen(daten.Grenzwerte);
        foreach (var m in daten.Mitarbeiter)
        {
            m.Fehlzeiten ??= new();
            // A missing employee Id gets a new Guid, which stays fixed once the data is saved.
            if (m.Id == System.Guid.Empty) m.Id = System.Guid.NewGuid();
            // A value not found in Einsatzarten.Liste is replaced by the default shift setting,
            // just like an empty one.
            if (string.IsNullOrWhiteSpace(m.Dienste) || !Einsatzarten.Liste.Contains(m.Dienste))
                m.Dienste = "Früh und Spät (keine Nacht)";
            // Negative weekly hours are clamped to 0; there is no upper limit here.
            if (m.Wochenstunden < 0) m.Wochenstunden = 0;
        }
        // Die Tour-Korrekturen älter als ein Jahr sind für den Dienstplan überholt – weg damit.
        daten.TourAenderungen.RemoveAll(eintrag => eintrag == null || eintrag.Datum < System.DateTime.Today.AddYears(-1));
        // Der Dienstplan rückwärts: alles vor dem 1. Januar des Vorjahres fliegt weg
        daten.Dienstplan.RemoveAll(eintrag => eintrag == null || eintrag.Datum < new System.DateTime(System.DateTime.Today.Year - 1, 1, 1));
        foreach (var p in daten.Patienten)
        {
            p.Kontakte ??= new();
            p.Diagnosen ??= new();
            p.Medikamente ??= new();
            p.Verordnungen ??= new();
            p.Besuchszeiten ??= new();
            p.Abwesenheiten ??= new();
            p.Berichte ??= new();
            p.Vitalwerte ??= new();
            p.Wunden ??= new();
            p.Pflegeplanung ??= new();
            p.Pflegeplanung.Massnahmen ??= new();
            // An empty risk list is treated like a missing one and refilled with the standard
            // risks on every load.
            if (p.Pflegeplanung.Risiken == null || p.Pflegeplanung.Risiken.Count == 0)
                p.Pflegeplanung.Risiken = Pflegeplanung.Standardrisiken();
            foreach (var wunde in p.Wunden) wunde.Eintraege ??= new();
            foreach (var besuch in p.Besuchszeiten)
            {
                if (besuch.Id == System.Guid.Empty) besuch.Id = System.Guid.NewGuid();
                if (string.IsNullOrWhiteSpace(besuch.Anforderung)) besuch.Anforderung = "Pflegekraft";
                if (string.IsNullOrWhiteSpace(besuch.Kostentraeger)) besuch.Kostentraeger = "Pflegekasse (SGB XI)";
                // Tour codes are stored trimmed and upper-case, and a null tour becomes an empty
                // string.
                besuch.Tour = (besuch.Tour ?? "").Trim().ToUpperInvariant();
            }
        }
        // Einmalig: die Touren aufräumen.
        if (daten.Dienstplanung.Regeln.Stand < 4)
        {
            var aufgeraeumt = TourenAufraeumen(daten);
            daten.Dienstplanung.Regeln.Stand = 4;
            if (aufgeraeumt.Count > 0)
                Sitzung.Protokoll(daten, "Touren aufgeräumt: " + string.Join(" · ", aufgeraeumt));
        }
        // Einmalig: den vorhandenen Touren Farben geben.
        if (daten.Dienstplanung.Regeln.Stand < 5)
        {
            // A data set below Stand 4 runs both migrations in the same load; gefaerbt is the
            // number of tours that received a colour.
            var gefaerbt = Tour.FarbenVerteilen(daten.Dienstplanung.Touren);
            daten.Dienstplanung.Regeln.Stand = 5;
            // The tours are re-indexed after the colour change, in the same way TourenAufraeumen
            // does after each edit.
            daten.Dienstplanung.TourenNeu();
            if (gefaerbt > 0) Sitzung.Protokoll(daten, $"Touren-Farben: {gefaerbt} Touren haben eine eigene Farbe bekommen");
        }
    }

    /// <summary>
    /// Räumt die Touren auf: Touren, die sich in zwei Teildienste zerlegen lassen, werden
    /// aufgelöst, und Touren, deren Kürzel oder Name schon eine Schicht trägt, werden
    /// entfernt, umbenannt oder gemeldet.
    /// </summary>
    public static List<string> TourenAufraeumen(Datenbestand daten)
    {
        // Returns one message per change or conflict; the list is empty when there are no tours.
        var meldungen = new List<string>();
        var e = daten?.Dienstplanung;
        if (e?.Touren == null || e.Touren.Count == 0) return meldungen;

        // 1) Touren mit zwei Teildiensten auflösen
        foreach (var tour in e.Touren.ToList())
            if (e.Zerlegen(tour.Kuerzel, false) is var (a, b) && a != null && e.Teildienst(a, b) != null)
            {
                // grenze is taken as the end time of the first part.
                Zeit.Lesen(a.Ende, out System.TimeSpan grenze);
                var einsaetze = 0;
                // Besuchszeiten der Tour – ab dem Ende des ersten Teils zum zweiten …
                foreach (var einsatz in (daten.Patienten ?? new()).SelectMany(p => p.Besuchszeiten ?? new()).Where(besuch => Gleich(besuch.Tour, tour.Kuerzel)))
                {
                    // With a ending at 13:00, a 14:00 visit goes to b and an 08:00 visit to a;
                    // with grenze at zero every visit goes to a.
                    einsatz.Tour = grenze > System.TimeSpan.Zero && einsatz.Startzeit >= grenze ? b.Kuerzel : a.Kuerzel;
                    einsaetze++;
                }
                // … und die Termine zum ersten
                foreach (var termin in (daten.Termine ?? new()).Where(t => Gleich(t.Tour, tour.Kuerzel)))
                    termin.Tour = a.Kuerzel;
                // Partner und Stamm der aufgelösten Tour erben
                if (string.IsNullOrEmpty(a.Mit) && !Gleich(b.Mit, a.Kuerzel)) a.Mit = b.Kuerzel;
                foreach (var t in new[] { a, b })
                {
                    t.Partner ??= new();
                    // Partners and the Stamm employee are copied only into parts that have none
                    // yet, so existing settings on a or b are kept.
                    if (t.Partner.Count == 0 && tour.Partner != null) t.Partner.AddRange(tour.Partner);
                    if (t.StammMitarbeiterId == System.Guid.Empty) t.StammMitarbeiterId = tour.StammMitarbeiterId;
                }
                // The tour list is re-indexed after each removal, before the next tour is checked.
                e.Touren.Remove(tour);
                e.TourenNeu();
                meldungen.Add($"Tour {tour.Kuerzel} aufgelöst ({einsaetze} Einsätze zu {a.Kuerzel}/{b.Kuerzel}) – " +
                    $"im Dienstplan ist {tour.Kuerzel} jetzt der Teildienst {a.Kuerzel} + {b.Kuerzel}");
            }

        // 2) Touren, deren Kürzel schon eine Schicht trägt
        foreach (var tour in e.Touren.ToList())
        {
            // Matches a shift whose code or name equals the tour code, ignoring case and
            // surrounding spaces.
            var schicht = e.Schichtarten.FirstOrDefault(s => Gleich(s.Kuerzel, tour.Kuerzel) || Gleich(s.Name, tour.Kuerzel));
            if (schicht == null) continue;
            // A tour counts as used if any visit or appointment names it, or if a shift type used
            // in the roster lists it in TourTeile.
            var hatTermine = (daten.Patienten ?? new()).SelectMany(p => p.Besuchszeiten ?? new()).Any(b => Gleich(b.Tour, tour.Kuerzel))
                || (daten.Termine?.Any(t => Gleich(t.Tour, tour.Kuerzel)) ?? false)
                || (daten.Dienstplan ?? new()).Select(x => x?.Schicht).Distinct().Any(x =>
                      !string.IsNullOrWhiteSpace(x) && e.Art(x) is { TourTeile: { } teile } && teile.Contains(tour.Kuerzel, System.StringComparer.OrdinalIgnoreCase));
            // Only an inactive, unused tour is deleted; every other clash is handled below.
            if (!tour.Aktiv && !hatTermine)
            {
                e.Touren.Remove(tour);
                e.TourenNeu();
                meldungen.Add($"ausgeschaltete Tour {tour.Kuerzel} entfernt (Kürzel gehört zu „{schicht.Name}“)");
            }
            else if (Gleich(schicht.Kuerzel, tour.Kuerzel) && !Gleich(schicht.Name, tour.Kuerzel))
            {
                var k = schicht.Kuerzel; schicht.Kuerzel = e.FreiesKuerzel(k); e.TourenNeu();
                meldungen.Add($"„{schicht.Name}“ hat jetzt das Kürzel {schicht.Kuerzel} ({k} ist die Tour {tour.Kuerzel})");
            }
            else meldungen.Add($"Tour {tour.Kuerzel} heißt wie die Schicht „{schicht.Name}“ – bitte unter „Touren“ umbenennen");
        }
        return meldungen;
    }

    /// <summary>
    /// The same options serve for data and envelope: compact output, with relaxed escaping so
    /// characters like umlauts are written unescaped.
    /// </summary>
    internal static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Gleichheit ohne Rücksicht auf Groß-/Kleinschreibung und Leerzeichen – für Kürzel und Namen.</summary>
    internal static bool Gleich(string? a, string? b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), System.StringComparison.OrdinalIgnoreCase);
}
