/*
 * Turns a demo data set into an empty starting point while keeping staff, tours, users, shifts and
 * the service catalogue. Leer and HatTestEinrichtung let the caller decide whether a cleanup is
 * worth offering. SicherungAnlegen copies the current data file before anything is removed.
 * Ausfuehren then clears lists in place on the given Datenbestand and returns the counts in an
 * Ergebnis. The caller puts the backup path into Ergebnis.Sicherung so that Zusammenfassung can
 * name it; Ausfuehren itself writes no file.
 */
using System.IO;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Testdaten-Bereinigung: macht aus der Vorführ-Datenbank eine leere Ausgangslage –
/// ohne Mitarbeiter, Touren, Benutzer, Schichten und Leistungskatalog zu berühren.
/// </summary>
public static class BlankoStart
{
    /// <summary>
    /// The sample values are compared exactly. Once a field has been edited it no longer counts as
    /// demo text and is kept.
    /// </summary>
    private const string TestName = "Pflegedienst Sonnenschein (Testdaten)";
    private const string TestStrasse = "Musterweg 1";
    private const string TestOrt = "12345 Musterstadt";
    private const string TestTelefon = "01234 5678-0";
    private const string TestIk = "460000000 (Test)";
    private const string TestIban = "DE89 3704 0044 0532 0130 00";

    /// <summary>Nichts zu bereinigen: keine Patienten, keine Leistungsnachweise, keine Rechnungen.</summary>
    public static bool Leer(Datenbestand daten) =>
        daten.Patienten.Count == 0 && daten.Durchfuehrungen.Count == 0 &&
        daten.Rechnungen.Count == 0 && daten.Termine.Count == 0 &&
        daten.Fahrten.Count == 0 && daten.TourAenderungen.Count == 0;

    /// <summary>Steht (noch) Mustertext in den Einrichtungsdaten?</summary>
    public static bool HatTestEinrichtung(Datenbestand daten)
    {
        Einrichtung e = daten.Einrichtung;
        AbrechnungsEinstellungen a = daten.Abrechnung;
        // A single match is enough, so a partly edited setup still counts as demo data.
        // Kontoinhaber and Bank are matched by substring and prefix, with null treated as empty.
        return e.Name == TestName || e.Strasse == TestStrasse || e.PlzOrt == TestOrt ||
               e.Telefon == TestTelefon || e.Institutionskennzeichen == TestIk ||
               a.Iban == TestIban || (a.Kontoinhaber ?? "").Contains("(Test)") ||
               (a.Bank ?? "").StartsWith("Testbank", System.StringComparison.Ordinal);
    }

    /// <summary>
    /// Legt vor der Bereinigung eine gesicherte Kopie der bisherigen Datei an,
    /// liefert den Pfad der Kopie.
    /// </summary>
    public static string SicherungAnlegen()
    {
        // An empty result means there was no file to back up; Zusammenfassung then leaves out the
        // backup line.
        if (!File.Exists(DatenSpeicher.Datei))
            return "";
        // The name has minute precision, and the copy uses overwrite, so a second backup within
        // the same minute replaces the first.
        string ziel = Path.Combine(DatenSpeicher.Ordner,
            $"daten_vor_blanko_{System.DateTime.Now:yyyy-MM-dd_HHmm}.pflege");
        File.Copy(DatenSpeicher.Datei, ziel, overwrite: true);
        return ziel;
    }

    /// <summary>
    /// Entfernt alle automatisch erzeugten Daten und die Test-Angaben.
    /// Die Bereinigung selbst steht mit im Änderungslog.
    /// </summary>
    public static Ergebnis Ausfuehren(Datenbestand daten, bool dienstplanLeeren)
    {
        if (daten == null)
            throw new System.ArgumentNullException(nameof(daten));

        // The counts are taken before anything is cleared and are what Zusammenfassung reports as
        // removed. Besuchszeiten sums every patient's visit times, counting a null list as zero.
        var z = new Ergebnis
        {
            Patienten = daten.Patienten.Count,
            Besuchszeiten = daten.Patienten.Sum(p => p.Besuchszeiten?.Count ?? 0),
            Nachweise = daten.Durchfuehrungen.Count,
            Rechnungen = daten.Rechnungen.Count,
            Termine = daten.Termine.Count,
            Nachrichten = daten.Nachrichten.Count,
            Fahrzeuge = daten.Fahrzeuge.Count,
            Fahrten = daten.Fahrten.Count
        };

        // Patienten und Touren-Änderungen
        daten.Patienten.Clear();
        daten.TourAenderungen.Clear();

        // Leistungsnachweise, Rechnungen, Nachrichten, Fahrtenbuch
        daten.Durchfuehrungen.Clear();
        daten.Rechnungen.Clear();
        // Invoice numbering restarts at 1 only if invoices were actually removed; otherwise the
        // counter is kept.
        if (z.Rechnungen > 0)
            daten.Abrechnung.NaechsteNummer = 1;

        daten.Termine.Clear();
        daten.Nachrichten.Clear();
        // Each workplace's read markers refer to the messages just deleted, so they are cleared as
        // well.
        foreach (Arbeitsplatz a in daten.Arbeitsplaetze)
            a.Gelesen.Clear();

        daten.Fahrten.Clear();
        daten.Fahrzeuge.Clear();

        // Protokolle
        daten.Druckprotokoll.Clear();
        daten.Zugriffsprotokoll.Clear();
        // The change log is emptied here and then gets exactly one entry at the end, so this
        // cleanup becomes the first item of the new log.
        daten.Aenderungen.Clear();

        // Meldungen aus dem Handy-Zugang
        z.Meldungen = daten.Handy.Meldungen.RemoveAll(m => m.Erledigt || m.PatientId != System.Guid.Empty || !string.IsNullOrWhiteSpace(m.Patient));

        if (dienstplanLeeren)
        {
            // When the roster is kept, Dienste stays 0 and the summary leaves it out.
            z.Dienste = daten.Dienstplan.Count;
            daten.Dienstplan.Clear();
        }

        z.EinrichtungGeleert = TestEinrichtungLeeren(daten);

        // These lists are never changed here. They are counted only for the "kept" line of the
        // summary.
        z.Mitarbeiter = daten.Mitarbeiter.Count;
        z.Touren = daten.Dienstplanung.Touren.Count;

        daten.Aenderungen.Add(new AenderungEintrag
        {
            Benutzer = Sitzung.Name ?? "",
            Bereich = "Daten",
            Name = "Blanko-Start",
            Was = $"Testdaten entfernt: {z.Patienten} Patienten" +
                  (dienstplanLeeren ? ", Dienstplan geleert" : "")
        });
        return z;
    }

    /// <summary>Mustertexte ersetzen – nur wenn sie unverändert sind.</summary>
    private static bool TestEinrichtungLeeren(Datenbestand daten)
    {
        // Each field is reset only while it still holds its sample value. Name gets a neutral
        // placeholder rather than an empty string. The method returns true if anything changed.
        bool geaendert = false;
        Einrichtung e = daten.Einrichtung;
        if (e.Name == TestName) { e.Name = "Mein Pflegedienst"; geaendert = true; }
        if (e.Strasse == TestStrasse) { e.Strasse = ""; geaendert = true; }
        if (e.PlzOrt == TestOrt) { e.PlzOrt = ""; geaendert = true; }
        if (e.Telefon == TestTelefon) { e.Telefon = ""; geaendert = true; }
        if (e.Institutionskennzeichen == TestIk) { e.Institutionskennzeichen = ""; geaendert = true; }

        AbrechnungsEinstellungen a = daten.Abrechnung;
        // Bic is cleared together with a matching IBAN without being checked itself.
        if (a.Iban == TestIban) { a.Iban = ""; a.Bic = ""; geaendert = true; }
        if ((a.Kontoinhaber ?? "").Contains("(Test)")) { a.Kontoinhaber = ""; geaendert = true; }
        if ((a.Bank ?? "").StartsWith("Testbank", System.StringComparison.Ordinal)) { a.Bank = ""; geaendert = true; }
        return geaendert;
    }

    /// <summary>Was beim Blanko-Start wegging – für die Rückmeldung.</summary>
    public sealed class Ergebnis
    {
        public int Patienten { get; set; }
        public int Besuchszeiten { get; set; }
        public int Nachweise { get; set; }
        public int Rechnungen { get; set; }
        public int Termine { get; set; }
        public int Nachrichten { get; set; }
        public int Fahrzeuge { get; set; }
        public int Fahrten { get; set; }
        public int Meldungen { get; set; }
        public int Dienste { get; set; }
        public bool EinrichtungGeleert { get; set; }
        public int Mitarbeiter { get; set; }
        public int Touren { get; set; }
        /// <summary>
        /// The caller sets this, not Ausfuehren. An empty value means no backup was made.
        /// </summary>
        public string Sicherung { get; set; } = "";

        public string Zusammenfassung()
        {
            // The patient part always comes first, even at zero; the other parts appear only when
            // non-zero. With 3 patients, 12 visit times and 5 invoices the first line reads
            // "Entfernt: 3 Patienten (12 feste Einsätze), 5 Rechnungen."
            var teile = new System.Collections.Generic.List<string>
            {
                $"{Patienten} Patienten ({Besuchszeiten} feste Einsätze)"
            };
            if (Nachweise > 0) teile.Add($"{Nachweise} Leistungsnachweise");
            if (Rechnungen > 0) teile.Add($"{Rechnungen} Rechnungen");
            if (Termine > 0) teile.Add($"{Termine} Termine");
            if (Nachrichten > 0) teile.Add($"{Nachrichten} Nachrichten");
            if (Fahrzeuge + Fahrten > 0) teile.Add($"Fahrtenbuch ({Fahrzeuge} Autos, {Fahrten} Fahrten)");
            if (Meldungen > 0) teile.Add($"{Meldungen} Handy-Meldungen");
            if (Dienste > 0) teile.Add($"{Dienste} Dienstplan-Einträge");
            if (EinrichtungGeleert) teile.Add("Test-Angaben der Einrichtung");

            string text = "Entfernt: " + string.Join(", ", teile) + ".\n" +
                          $"Behalten: {Mitarbeiter} Mitarbeiter, {Touren} Touren, Schichten und Regeln, " +
                          "Leistungskatalog, Benutzer, Handy-Zugänge.";
            if (!string.IsNullOrEmpty(Sicherung))
                text += "\nSicherung des alten Stands: " + Path.GetFileName(Sicherung);
            return text;
        }
    }
}
