/*
 * Runs three self-test steps for the phone link against one shared sample data set. Handy picks
 * the employee with the most visits today, creates a login for them, checks the package JSON
 * against the plan and the office settings, and round-trips it through encryption. Meldungen
 * reuses that employee and login to push a receipt, a sick note, a patient note and an unknown
 * receipt through message processing. It checks that records are added exactly once and that the
 * next package reflects them. BuroHandy then opens the office phone window on the same data, so
 * the steps must run in this order.
 */
using System.Text.Json;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static partial class Selbsttest
{
    /// <summary>
    /// Rundlauf gegen die Musterdaten: Paket bauen, Inhalt prüfen,
    /// verschlüsseln und wieder lesen. Keine Datei liegt dabei auf der
    /// Platte.
    /// </summary>
    private static (Mitarbeiter? Fahrer, HandyZugang? Zugang) Handy(HandyKrypto.Ableitung ableitung, Datenbestand daten, DateTime heute)
    {
        // Fahrer: wer heute die meisten Einsätze hat
        var heutige = Tourenplaner.Plane(daten, heute);
        // Visits without an employee are dropped first, then the employees are grouped and ranked
        // by visit count; on a tie the group met first in the plan wins, because OrderByDescending
        // keeps the original order.
        var fahrer = heutige.Where(e => e.Mitarbeiter is not null)
            .GroupBy(e => e.Mitarbeiter).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();
        Pruefe(fahrer is not null, "heute fährt jemand Touren");
        // Returning two nulls lets the caller see that no login or package was built.
        if (fahrer is null) return (null, null);

        // The derived key is stored as Base64, while encryption below uses the raw bytes from the
        // derivation.
        var zugang = new HandyZugang { MitarbeiterId = fahrer.Id, LoginId = ableitung.LoginId, Schluessel = Convert.ToBase64String(ableitung.Schluessel) };
        // The login is registered before its name is generated, since the namesake check below
        // expects the second name to differ from this one.
        daten.Handy.Zugaenge.Add(zugang);
        zugang.Benutzer = HandyAbgleich.NeuerBenutzername(daten, fahrer);
        // An unsaved employee with the same name must get a different name that begins with the
        // first one.
        string andererName = HandyAbgleich.NeuerBenutzername(daten, new Mitarbeiter { Name = fahrer.Name });
        // Allowed characters are only lowercase a–z and 0–9, so uppercase letters, umlauts and
        // spaces all fail the check.
        Pruefe(zugang.Benutzer.Length > 0 && zugang.Benutzer.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c))
            && andererName != zugang.Benutzer && andererName.StartsWith(zugang.Benutzer, StringComparison.Ordinal), $"Benutzernamen klein, ohne Umlaute und eindeutig ({zugang.Benutzer}, Namensvetter: {andererName})");


        // The out value counts the patients in the package and is later compared with the number
        // of records.
        var inhalt = HandyAbgleich.PaketInhalt(daten, fahrer, heute, new Dictionary<DateTime, List<TourEinsatz>>(), out int patienten);
        using (var doc = JsonDocument.Parse(inhalt))
        {
            var wurzel = doc.RootElement;
            int tage = wurzel.GetProperty("tage").GetArrayLength();
            // Only the first day is compared, and only against today's plan.
            int einsaetze = wurzel.GetProperty("tage")[0].GetProperty("einsaetze").GetArrayLength();
            // Cancelled visits do not count, because the phone does not receive them.
            int soll = heutige.Count(e => e.Mitarbeiter == fahrer && e.Status != EinsatzStatus.FaelltAus);
            // The expected day count is TageVoraus clamped to 1–7: a setting of 0 expects 1 day,
            // and 10 expects 7.
            Pruefe(tage == Math.Clamp(daten.Handy.TageVoraus, 1, 7), "Anzahl Tage");
            Pruefe(einsaetze == soll, $"alle eigenen Einsätze von heute ({einsaetze} von {soll})");
            Pruefe(wurzel.GetProperty("dienstplan").GetArrayLength() > 0, "eigener Dienstplan ist dabei");
            Pruefe(wurzel.GetProperty("benutzer").GetString() == zugang.Benutzer, "Benutzername fürs eigene Passwort ist im Paket");
            var einsatz = wurzel.GetProperty("tage")[0].GetProperty("einsaetze")[0];
            Pruefe(einsatz.TryGetProperty("medikamente", out _) && einsatz.TryGetProperty("name", out _) && einsatz.TryGetProperty("strasse", out _), "Einsatz hat Medikamente, „Nachname, Vorname“ und Straße/Ort");
            // Size is characters divided by 1024, so a package of 20480 characters prints 20.0 KB.
            Zeile($"   {fahrer.Name}: {einsaetze} Einsätze heute, {patienten} Patienten in {tage} Tagen, Paket {inhalt.Length / 1024.0:0.0} KB");
        }


        // ohne Akte keine Diagnosen im Paket, und nie Versichertennummern
        daten.Handy.Akte = false;
        // The flag is turned back on right after the build, so every later package includes
        // records again.
        var ohneAkten = HandyAbgleich.PaketInhalt(daten, fahrer, heute, new Dictionary<DateTime, List<TourEinsatz>>(), out _);
        daten.Handy.Akte = true;
        foreach (var patient in daten.Patienten)
        {
            // Every non-blank diagnosis of every patient, not only the driver's own, is searched
            // for as plain text in the whole package.
            foreach (var diagnose in patient.Diagnosen.Where(d => !string.IsNullOrWhiteSpace(d.Bezeichnung))) Pruefe(!ohneAkten.Contains(diagnose.Bezeichnung), $"Akte aus → keine Diagnose im Paket: {diagnose.Bezeichnung}");
            // The search runs on the first package; numbers of five characters or fewer are
            // skipped so short values cannot match unrelated text by chance.
            if ((patient.Versichertennummer ?? "").Length > 5) Pruefe(!inhalt.Contains(patient.Versichertennummer!), "keine Versichertennummer im Paket");
        }

        // mit Akte: eine je eigenem Patienten
        using (var doc = JsonDocument.Parse(inhalt))
        {
            var wurzel = doc.RootElement;
            var akten = wurzel.GetProperty("akten");
            // Records form a JSON object with one property per patient, so its property count
            // should equal the patient count from the first build.
            int anzahl = akten.EnumerateObject().Count();
            Pruefe(anzahl == patienten, $"Pflegeakte für jeden eigenen Patienten ({anzahl} von {patienten})");
            Pruefe(akten.EnumerateObject().All(a => a.Value.TryGetProperty("berichte", out _) && a.Value.TryGetProperty("wunden", out _) && a.Value.TryGetProperty("massnahmen", out _)), "Akte hat Berichte, Wunden, Maßnahmen");
        }
        // Einsätze der nächsten Tage und die eigenen Patienten darin
        var alleEinsaetze = Enumerable.Range(0, Math.Clamp(daten.Handy.TageVoraus, 1, 7)).SelectMany(i => Tourenplaner.Plane(daten, heute.AddDays(i)))
            .Where(e => e.Status != EinsatzStatus.FaelltAus).ToList();
        var eigene = new HashSet<Guid>(alleEinsaetze.Where(e => e.Mitarbeiter == fahrer && e.Status != EinsatzStatus.FaelltAus).Select(e => e.Patient.Id));
        // keine fremden Patienten im Paket
        var andere = alleEinsaetze.Where(e => !eigene.Contains(e.Patient.Id)).Select(e => e.Patient.Id.ToString()).Distinct().ToList();
        Pruefe(andere.Count > 0 && andere.All(n => !inhalt.Contains(n)), $"keine fremden Patienten im Paket ({andere.Count} geprüft)");

        // Medikamentenplan, einzeln abschaltbar
        var mitMedikamenten = daten.Patienten.FirstOrDefault(p => p.Medikamente.Count(m => !string.IsNullOrWhiteSpace(m.Name)) > 1 && eigene.Contains(p.Id));
        if (mitMedikamenten is not null)
        {
            var medikament = mitMedikamenten.Medikamente.First(m => !string.IsNullOrWhiteSpace(m.Name)).Name;
            Pruefe(inhalt.Contains(medikament), "Medikamentenplan ist dabei (eingeschaltet)");
            // The switch is turned back on right after the build, like the record switch above.
            daten.Handy.Medikamente = false;
            var ohneMedikamente = HandyAbgleich.PaketInhalt(daten, fahrer, heute, new Dictionary<DateTime, List<TourEinsatz>>(), out _);
            daten.Handy.Medikamente = true;

            Pruefe(!ohneMedikamente.Contains(medikament), "Medikamente ausgeschaltet → nicht im Paket");
        }

        // verschlüsselt und wieder lesbar
        var paket = HandyAbgleich.Paket(inhalt, 42);
        // The purpose text has to match on both sides. The check looks for the driver's name in
        // the ciphertext and then requires an exact round trip.
        var verschluesselt = HandyKrypto.Verschluesseln(ableitung.Schluessel, ableitung.LoginId, "paket", paket);
        Pruefe(!verschluesselt.Contains(fahrer.Name) && HandyKrypto.Entschluesseln(ableitung.Schluessel, ableitung.LoginId, "paket", verschluesselt) == paket, "Paket verschlüsselt und wieder lesbar");
        return (fahrer, zugang);
    }

    /// <summary>
    /// Rundlauf Meldungen und Abgleich: eine Quittung kommt als
    /// Durchführung an, Unterschrift und Mitarbeiter sitzen, unbekannte
    /// Einsätze werden zur Notiz, Krankheit ist ein dringender Hinweis.
    /// </summary>
    private static void Meldungen(HandyKrypto.Ableitung ableitung, Datenbestand daten, Mitarbeiter fahrer, HandyZugang zugang, DateTime heute)
    {
        // The first visit of the driver today that has no completion yet is the one the receipt
        // completes.
        var offen = Tourenplaner.Plane(daten, heute).FirstOrDefault(e => e.Mitarbeiter == fahrer && e.Erledigung is null);
        Pruefe(offen is not null, "offener Einsatz für die Quittung");
        if (offen is null) return;

        // One result object collects the counters for every message below, so its totals add up
        // across calls.
        var b = new AbgleichErgebnis();
        int vorher = daten.Durchfuehrungen.Count;

        // The fixed id lets the second submission be recognised as a duplicate. The end time comes
        // from the planned end, and a fixed image data string serves as the signature.
        var quittung = JsonSerializer.Serialize(new { v = 1, id = "selbsttest-q1", besuchId = offen.Besuch.Id.ToString(), patientId = offen.Patient.Id.ToString(), datum = heute.ToString("yyyy-MM-dd"), beginn = offen.Uhrzeit, ende = Zeit.Text(offen.Ende), bemerkung = "alles gut", unterschrift = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==", erfasst = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") });
        var verschluesselt = HandyKrypto.Verschluesseln(ableitung.Schluessel, ableitung.LoginId, "quittung", quittung);
        // Decrypting first means processing receives exactly the text the phone would send after
        // transport.
        var entschluesselt = HandyKrypto.Entschluesseln(ableitung.Schluessel, ableitung.LoginId, "quittung", verschluesselt);

        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "quittung", entschluesselt, DateTime.Now, b);
        // The new record is expected to be appended at the end of the list.
        var durchfuehrung = daten.Durchfuehrungen.LastOrDefault();
        Pruefe(daten.Durchfuehrungen.Count == vorher + 1 && b.Quittungen == 1, "Quittung als Leistungsnachweis eingetragen");
        Pruefe(durchfuehrung?.HatUnterschrift == true && durchfuehrung.MitarbeiterId == fahrer.Id && durchfuehrung.ErfasstVon.StartsWith("Handy"), "mit Unterschrift und Mitarbeiter");

        // A visit without a billing number is compared as an empty string.
        Pruefe(durchfuehrung?.Abrechnung == (offen.Besuch.Abrechnung ?? ""), "Abrechnungs-Nr. aus der Besuchszeit");
        // The same text with the same id must not add a record and must raise Doppelt to 1.
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "quittung", entschluesselt, DateTime.Now, b);
        Pruefe(daten.Durchfuehrungen.Count == vorher + 1 && b.Doppelt == 1, "dieselbe Quittung zweimal wird nur einmal eingetragen");

        // beim nächsten Paket ist der Einsatz erledigt
        var danach = HandyAbgleich.PaketInhalt(daten, fahrer, heute, new Dictionary<DateTime, List<TourEinsatz>>(), out _);
        // The search text has no spaces, so it relies on compact JSON output.
        Pruefe(danach.Contains("\"erledigt\":true"), "Handy sieht den Einsatz danach als erledigt");

        // Krank, Notiz zum Patienten, unbekannter Einsatz als Notiz fürs Büro
        int vorherMeldungen = daten.Handy.Meldungen.Count;
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "krank", JsonSerializer.Serialize(new { v = 1, id = "selbsttest-k1", von = heute.AddDays(1).ToString("yyyy-MM-dd"), bis = heute.AddDays(3).ToString("yyyy-MM-dd"), text = "Fieber" }), DateTime.Now, b);
        var krank = daten.Handy.Meldungen.LastOrDefault();
        // Comparing with heute plus whole days only matches if heute has no time of day.
        Pruefe(krank?.Art == "krank" && krank.Von == heute.AddDays(1) && krank.Bis == heute.AddDays(3), "Krankmeldung mit Zeitraum");

        var patient = offen.Patient;
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "notiz", JsonSerializer.Serialize(new { v = 1, id = "selbsttest-n1", patientId = patient.Id.ToString(), text = "Bitte neues Rezept für Insulin besorgen." }), DateTime.Now, b);
        var notiz = daten.Handy.Meldungen.LastOrDefault();
        Pruefe(notiz?.Art == "notiz" && notiz.PatientId == patient.Id, "Notiz mit Patient");

        // A random visit id matches no visit, so this receipt must become an office note instead
        // of a record.
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "quittung", JsonSerializer.Serialize(new { v = 1, id = "selbsttest-q2", besuchId = Guid.NewGuid().ToString(), patientId = patient.Id.ToString(), datum = heute.ToString("yyyy-MM-dd"), beginn = "08:00", ende = "08:30" }), DateTime.Now, b);
        // The three new messages are the sick note, the note and the converted unknown receipt.
        Pruefe(daten.Handy.Meldungen.Count == vorherMeldungen + 3, "unbekannter Einsatz wird zur Notiz fürs Büro (nichts geht verloren)");
        // The sick note starts tomorrow, and the checker must report it as a hint whose title
        // contains "krank gemeldet".
        Pruefe(Pruefer.PruefeAlle(daten, heute).Any(h => h.Titel.Contains("krank gemeldet")),        "Krankmeldung für morgen ist ein dringender Hinweis");
        Zeile("   " + b.Text);
    }

    /// <summary>
    /// Die Büroseite mit einem angemeldeten Handy und den offenen
    /// Meldungen — ohne Netz und ohne Mobilgerät.
    /// </summary>
    private static void BuroHandy(Datenbestand daten, Mitarbeiter fahrer, HandyZugang zugang)
    {
        // The office key is set only while the window is open and is cleared at the end.
        daten.Handy.BueroSchluessel = "TEST-TEST-TEST";
        // The connection state is faked with times relative to now, so the window shows a recently
        // active phone.
        zugang.Angemeldet = true;
        zugang.Geraet = "Android (Selbsttest)";
        zugang.AngemeldetSeit = DateTime.Now.AddDays(-2);
        zugang.Zuletzt = DateTime.Now.AddMinutes(-5);
        zugang.PaketGesendet = DateTime.Now.AddMinutes(-5);
        daten.Handy.LetzterAbgleich = DateTime.Now.AddMinutes(-5);
        daten.Handy.LetztesErgebnis = "1 Einsatz quittiert · 1 Krankmeldung · 1 Handy aktualisiert";


        var f = new HandyFenster(daten, () => true);
        Zeigen(f, 1100, 1400);
        // Selecting the driver's row and the first message fills the detail parts of the window
        // before the screenshot.
        f.PersonenListe.SelectedItem = f.PersonenListe.Items.OfType<HandyZeile>().FirstOrDefault(z => z.Person == fahrer);
        f.MeldungsListe.SelectedIndex = 0;
        Warten();
        // The check uses at least rather than equal, so the list may hold more rows than there are
        // active employees.
        Pruefe(f.PersonenListe.Items.Count >= daten.Mitarbeiter.Count(m => m.Aktiv), "alle aktiven Mitarbeiter in der Liste");
        // Exactly three open messages are expected, the ones Meldungen added.
        Pruefe(f.MeldungsListe.Items.Count == 3, "3 offene Meldungen");
        Bild(f, "fenster_handy");
        f.Close();
        daten.Handy.BueroSchluessel = "";
    }
}
