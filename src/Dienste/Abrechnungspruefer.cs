/*
 * Checks one month of billing data and returns one line per patient that had services or open
 * planned visits, each with its own list of problems, plus a separate list of facility-wide
 * problems. Pruefe first counts unconfirmed planned visits from each day's tour plan up to
 * yesterday. It then gathers each patient's services for the whole month and runs PruefePatient on
 * them, which writes into the line's problem list. Csv turns the lines into semicolon-separated
 * text with one row per service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static class Abrechnungspruefer
{
    /// <summary>Allgemeine Probleme der Einrichtungsdaten (gelten für alle Zeilen).</summary>
    public static List<string> AllgemeineProbleme(Datenbestand daten)
    {
        // Only facility master data and the price catalog are checked here, so these messages
        // apply to every patient line rather than to one.
        var liste = new List<string>();
        if (string.IsNullOrWhiteSpace(daten.Einrichtung.Institutionskennzeichen))
            liste.Add("Das Institutionskennzeichen (IK) der Einrichtung fehlt (Einstellungen).");
        if (string.IsNullOrWhiteSpace(daten.Einrichtung.Strasse) || string.IsNullOrWhiteSpace(daten.Einrichtung.PlzOrt))
            liste.Add("Die Adresse der Einrichtung ist unvollständig (Einstellungen).");
        // A missing Abrechnung and a catalog with no active entry give the same message.
        if (daten.Abrechnung == null || daten.Abrechnung.Katalog.Count(l => l.Aktiv) == 0)
            liste.Add("Der Leistungskatalog mit Preisen ist leer (Abrechnung → Leistungen und Preise).");
        return liste;
    }

    /// <summary>Monatsliste je Patient mit allen Durchführungen des Monats und gesammelten Problemen.</summary>
    public static List<AbrechnungsZeile> Pruefe(Datenbestand daten, DateTime monat)
    {
        var erster = new DateTime(monat.Year, monat.Month, 1);
        // For any day of a month, erster is the 1st and letzter the last day of that month, found
        // by going one month forward and one day back.
        var letzter = erster.AddMonths(1).AddDays(-1);
        // Keine Prüfung in die Zukunft: höchstens bis gestern.
        var pruefBis = DateTime.Today.AddDays(-1) < letzter ? DateTime.Today.AddDays(-1) : letzter;

        // Geplante, aber nicht quittierte Einsätze je Patient aus den Tourenplänen des Monats.
        var nichtQuittiert = new Dictionary<Guid, int>();
        // When the whole month lies in the future, pruefBis is earlier than erster, the loop never
        // runs and no open visits are counted; visits marked FaelltAus or already done are never
        // counted.
        for (var tag = erster; tag <= pruefBis; tag = tag.AddDays(1))
            foreach (var einsatz in Tourenplaner.Plane(daten, tag))
                if (einsatz.Status != EinsatzStatus.FaelltAus && !einsatz.IstErledigt)
                    nichtQuittiert[einsatz.Patient.Id] = nichtQuittiert.GetValueOrDefault(einsatz.Patient.Id) + 1;

        var zeilen = new List<AbrechnungsZeile>();
        foreach (var patient in daten.Patienten.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname))
        {
            // Services are taken for the full month up to letzter, while open visits stop at
            // yesterday.
            var leistungen = daten.Durchfuehrungen
                .Where(d => d.PatientId == patient.Id && d.Datum.Date >= erster && d.Datum.Date <= letzter)
                .OrderBy(d => d.Datum).ThenBy(d => d.Beginn).ToList();
            // Patients with no entry keep geplantOffen at 0.
            nichtQuittiert.TryGetValue(patient.Id, out var geplantOffen);
            // Patients with neither services nor open visits get no line at all.
            if (leistungen.Count == 0 && geplantOffen == 0) continue;

            var zeile = new AbrechnungsZeile { Patient = patient, Leistungen = leistungen, NichtQuittiert = geplantOffen };
            PruefePatient(daten, patient, leistungen, zeile.Probleme);
            if (geplantOffen > 0)
                zeile.Probleme.Add($"{geplantOffen} geplante(r) Einsatz/Einsätze wurde(n) nicht als erledigt quittiert (Tourenplan).");
            zeilen.Add(zeile);
        }
        return zeilen;
    }

    /// <summary>
    /// Appends to the caller's problem list: master data problems first, then, per service in date
    /// and start order, signature, prescription and absence problems, each prefixed with date,
    /// start time and service name.
    /// </summary>
    private static void PruefePatient(Datenbestand daten, Patient patient, List<Durchfuehrung> leistungen, List<string> probleme)
    {
        if (string.IsNullOrWhiteSpace(patient.Versichertennummer))
            probleme.Add("Versichertennummer fehlt.");
        if (string.IsNullOrWhiteSpace(patient.Krankenkasse))
            probleme.Add("Kranken-/Pflegekasse fehlt.");
        if (patient.Geburtsdatum == null)
            probleme.Add("Geburtsdatum fehlt.");
        // Pflegegrad 0 counts as not entered and is reported only when at least one service is
        // billed to that cost carrier.
        if (leistungen.Any(l => l.Kostentraeger == "Pflegekasse (SGB XI)") && patient.Pflegegrad == 0)
            probleme.Add("Leistungen über die Pflegekasse, aber kein Pflegegrad eingetragen.");

        foreach (var leistung in leistungen)
        {
            var tag = $"{leistung.Datum:dd.MM.} {leistung.Beginn} {leistung.Leistung}";

            if (!leistung.HatUnterschrift)
                probleme.Add(string.IsNullOrWhiteSpace(leistung.OhneUnterschriftGrund)
                    ? tag + ": Unterschrift fehlt."
                    : tag + ": ohne Unterschrift (" + leistung.OhneUnterschriftGrund + ") – Monatsunterschrift einholen.");

            // Krankenkassenkosten brauchen eine gültige, genehmigte Verordnung am Tag.
            var hkp = leistung.Kostentraeger == "Krankenkasse (HKP, SGB V)";
            // With an active catalog, Positionen may add its own problems to the same list, and
            // any computed position billed to the HKP carrier also triggers the prescription
            // check.
            if (daten.Abrechnung != null && daten.Abrechnung.Katalog.Any(l => l.Aktiv))
            {
                var positionen = Rechnungsrechner.Positionen(daten, patient, leistung, probleme);
                hkp = hkp || positionen.Any(p => p.Kostentraeger == "Krankenkasse (HKP, SGB V)");
            }
            if (hkp)
            {
                // A prescription covers the day when its start is empty or not later than the day
                // and its end is set and not earlier; a prescription without an end never covers
                // any day.
                var hatVerordnung = patient.Verordnungen.Any(v =>
                    (v.Von == null || v.Von.Value.Date <= leistung.Datum.Date) &&
                    v.Bis != null && v.Bis.Value.Date >= leistung.Datum.Date);
                var hatGenehmigung = patient.Verordnungen.Any(v => v.Genehmigt &&
                    (v.Von == null || v.Von.Value.Date <= leistung.Datum.Date) &&
                    v.Bis != null && v.Bis.Value.Date >= leistung.Datum.Date);
                // At most one prescription message per service: approval is checked only when some
                // valid prescription exists.
                if (!hatVerordnung)
                    probleme.Add(tag + ": keine gültige ärztliche Verordnung an diesem Tag.");
                else if (!hatGenehmigung)
                    probleme.Add(tag + ": Verordnung noch nicht von der Krankenkasse genehmigt.");
            }

            // Only absences without ZeitBis are considered; when several apply to the day, the
            // first one's reason is reported.
            var abwesenheit = patient.Abwesenheiten.FirstOrDefault(a => a.GiltAmTag(leistung.Datum) && a.ZeitBis == null);
            if (abwesenheit != null)
                probleme.Add(tag + ": Patient war laut Akte abwesend (" + abwesenheit.Grund + ").");
        }
    }

    /// <summary>
    /// Problems are not exported, and a patient line with only open visits and no services adds no
    /// rows.
    /// </summary>
    public static string Csv(IEnumerable<AbrechnungsZeile> zeilen, Einrichtung einrichtung)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Einrichtung;IK;Patient;Geburtsdatum;Kasse;Versichertennummer;Pflegegrad;Datum;Beginn;Ende;Leistung;Kostentraeger;Mitarbeiter;Unterschrift");
        foreach (var zeile in zeilen)
        {
            var p = zeile.Patient;
            foreach (var l in zeile.Leistungen)
                sb.AppendLine(string.Join(";",
                    Feld(einrichtung.Name),
                    Feld(einrichtung.Institutionskennzeichen),
                    Feld(p.Anzeigename),
                    Feld(p.Geburtsdatum is { } gd ? gd.ToString("dd.MM.yyyy") : ""),
                    Feld(p.Krankenkasse),
                    Feld(p.Versichertennummer),
                    Feld(p.Pflegegrad.ToString()),
                    Feld(l.Datum.ToString("dd.MM.yyyy")),
                    Feld(l.Beginn),
                    Feld(l.Ende),
                    Feld(l.Leistung),
                    Feld(l.Kostentraeger),
                    Feld(l.Mitarbeiter),
                    Feld(l.HatUnterschrift ? "ja" : string.IsNullOrWhiteSpace(l.OhneUnterschriftGrund) ? "fehlt" : "nein: " + l.OhneUnterschriftGrund)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Line breaks become spaces so a value never splits a row; quoting happens only when the value
    /// contains a semicolon or a quote, with inner quotes doubled, so a;b becomes "a;b" and a null
    /// value becomes an empty field.
    /// </summary>
    private static string Feld(string wert)
    {
        var x = (wert ?? "").Replace("\r", " ").Replace("\n", " ");
        return x.Contains(";") || x.Contains("\"") ? "\"" + x.Replace("\"", "\"\"") + "\"" : x;
    }
}
