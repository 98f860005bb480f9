/*
 * Keeps a mileage log of trips per vehicle on top of Datenbestand. Queries select a vehicle's
 * trips, leaving out cancelled ones unless asked for. Pruefen checks a new or edited trip against
 * the vehicle's other valid trips and its registration odometer. Aendern and Stornieren change
 * trips in place and append to their Verlauf. Destinations and tour codes for the entry form come
 * from Tourenplaner.Plane for the trip's date. Trip types are compared as exact strings, so
 * "Privatfahrt" and "Wohnung–Arbeit" (with an en dash) must be spelled alike everywhere, and every
 * other value counts as a business trip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Fahrten- und Kilometerbuch je Fahrzeug.
///
/// Jede Fahrt wird einzeln festgehalten: Datum, Uhrzeit, Kilometer, Ziele,
/// Fahrer und Zweck. Der Dienst prüft die Einträge auf Lücken und
/// Widersprüche. Er stellt auch die Auswertung für das
/// Fahrtenbuch‑Dokument bereit.
///
/// Für jedes Fahrzeug gilt: Jeder Kilometerstand kommt genau einmal vor.
/// Privatfahrten und Fahrten zwischen Wohnung und Arbeit werden getrennt
/// gezählt. Das prüft der Dienst über alle Fahrer hinweg.
/// </summary>
public static class Fahrtenbuecher
{
    /// <summary>So viele Tage nach der Anlage darf ein Eintrag noch geändert werden.</summary>
    public const int AenderbarTage = 7;

    /// <summary>Eine einzelne Fahrt über 800 km an einem Einzeltag ist für einen Pflegedienst unwahrscheinlich.</summary>
    public const int SehrWeitKm = 800;

    /// <summary>Fahrten eines Fahrzeugs, ohne stornierte.</summary>
    public static IEnumerable<Fahrt> Gueltige(Datenbestand daten, Guid fahrzeugId)
        => daten.Fahrten.Where(f => f.FahrzeugId == fahrzeugId && !f.Storniert);

    /// <summary>Letzter bekannter Kilometerstand eines Fahrzeugs.</summary>
    public static int LetzterKm(Datenbestand daten, Fahrzeug fahrzeug)
    {
        // Without a vehicle there is no reading, so 0 is returned.
        if (fahrzeug == null) return 0;
        // Starts from the reading recorded when the vehicle was added, then takes the highest end
        // reading of any non-cancelled trip; e.g. KmStand 12000 and trips ending at 12480 and
        // 12310 give 12480.
        int km = fahrzeug.KmStand;
        foreach (var f in Gueltige(daten, fahrzeug.Id)) km = Math.Max(km, f.KmEnde);
        return km;
    }

    // ---------------------------------------------------------------------
    // Ansichten

    public static List<Fahrt> ImZeitraum(Datenbestand daten, Guid fahrzeugId, DateTime von, DateTime bis, bool mitStorniert)
        => daten.Fahrten
            .Where(f => f.FahrzeugId == fahrzeugId && f.Datum.Date >= von.Date && f.Datum.Date <= bis.Date
                        && (mitStorniert || !f.Storniert))
            .OrderBy(f => f.Datum).ThenBy(f => f.KmStart).ThenBy(f => f.Beginn)
            .ToList();

    /// <summary>Einträge dürfen noch bis 7 Tage nach Anlage geändert werden.</summary>
    public static bool Aenderbar(Fahrt fahrt)
        => fahrt != null && !fahrt.Storniert && (DateTime.Now - fahrt.Erfasst).TotalDays <= AenderbarTage;

    /// <summary>Vorschläge für den Zweck einer Fahrt.</summary>
    public static string ZweckVorschlag(string art, string tour)
    {
        // Matches the exact type strings; a blank or other type falls through to the tour-based
        // suggestions.
        if (art == "Privatfahrt") return "Privatfahrt";
        if (art == "Wohnung–Arbeit") return "Fahrt Wohnung – Arbeitsstätte";
        // With a tour such as "ES" the suggestion reads "Pflegetour ES (Hausbesuche)".
        if (!string.IsNullOrWhiteSpace(tour)) return "Pflegetour " + tour + " (Hausbesuche)";
        return "Hausbesuche (Pflege)";
    }

    /// <summary>
    /// Besuchte Personen und Orte für eine Dienstfahrt – übernommen aus der Tourenplanung.
    ///
    /// Der Tourenplaner kennt die Einsätze bereits. Sie sollen deshalb nicht
    /// jedes Mal von Hand eingetragen werden. Jeder Einsatz steht als eigene
    /// Zeile mit Uhrzeit.
    ///
    /// Bevorzugt werden die Einsätze des Mitarbeiters. Gibt es keine, zählen
    /// die Einsätze mit passendem Tourkürzel. Danach wird über die Uhrzeit der
    /// Fahrt eingegrenzt.
    /// </summary>
    public static string ZieleAusTourenplan(Datenbestand daten, Guid mitarbeiterId, DateTime datum,
        string beginn, string ende, string tour)
    {
        // Visits planned for the trip's date, dropping those without a patient and those with
        // status FaelltAus.
        var plan = Tourenplaner.Plane(daten, datum.Date)
            .Where(e => e.Patient != null && e.Status != EinsatzStatus.FaelltAus)
            .ToList();

        // The employee's own visits win; the tour code is only consulted when the employee has
        // none that day.
        var treffer = plan.Where(e => e.Mitarbeiter != null && e.Mitarbeiter.Id == mitarbeiterId).ToList();
        if (treffer.Count == 0 && !string.IsNullOrWhiteSpace(tour))
            treffer = plan.Where(e => TourPasst(e.TourKuerzel, tour)).ToList();
        // The single & runs both time parses before bis > von is tested; narrowing only applies
        // when both times read and the end lies after the start.
        if (Zeit.Lesen(beginn, out var von) & Zeit.Lesen(ende, out var bis) && bis > von)
        {
            // Nur eingrenzen, wenn das Ergebnis nicht leer wäre.
            var eng = treffer.Where(e => e.Beginn >= von - TimeSpan.FromMinutes(20) && e.Beginn <= bis).ToList();
            if (eng.Count > 0) treffer = eng;
        }

        // Lines are sorted by visit time and joined with newlines; no matching visits give an
        // empty string.
        return ZieleText(treffer);
    }

    /// <summary>Formatiert Einsaetze als finanzamtstauglichen Text ("08:00 Name, Adresse").</summary>
    public static string ZieleText(IEnumerable<TourEinsatz> einsaetze)
        => string.Join("\n", einsaetze.Where(e => e.Patient != null)
            .OrderBy(e => e.Beginn)
            .Select(e => Zeit.Text(e.Beginn) + " " + e.Patient.Anzeigename
                       + (string.IsNullOrWhiteSpace(e.Patient.AdresseEinzeilig) ? "" : ", " + e.Patient.AdresseEinzeilig)));

    /// <summary>Tour(en) eines Mitarbeiters an diesem Tag – fuer das Feld „Tour".</summary>
    public static string TourVon(Datenbestand daten, Guid mitarbeiterId, DateTime datum)
    {
        // No employee selected means no tour.
        if (mitarbeiterId == Guid.Empty) return "";
        // Tour codes are trimmed, upper-cased and deduplicated in order of first visit, then
        // joined with "/" such as "ES/NO", the form TourPasst searches in.
        var touren = Tourenplaner.Plane(daten, datum.Date)
            .Where(e => e.Mitarbeiter != null && e.Mitarbeiter.Id == mitarbeiterId
                        && e.Status != EinsatzStatus.FaelltAus && !string.IsNullOrWhiteSpace(e.TourKuerzel))
            .OrderBy(e => e.Beginn)
            .Select(e => e.TourKuerzel.Trim().ToUpperInvariant())
            .Distinct().ToList();
        return string.Join("/", touren);
    }

    /// <summary>Passt, wenn das Tourkürzel des Einsatzes in der Tour der Fahrt vorkommt (z. B. "ES" in "ES/NO").</summary>
    private static bool TourPasst(string einsatzTour, string fahrtTour)
    {
        if (string.IsNullOrWhiteSpace(einsatzTour) || string.IsNullOrWhiteSpace(fahrtTour)) return false;
        // A plain case-insensitive substring test, so any visit code contained anywhere in the
        // trip's tour string matches.
        return fahrtTour.IndexOf(einsatzTour, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // ---------------------------------------------------------------------
    // Prüfung

    /// <summary>Prueft eine Fahrt – Widersprueche und Luecken im Fahrzeug-Kilometerbuch.</summary>
    public static (List<string> Fehler, List<string> Hinweise) Pruefen(Datenbestand daten, Fahrt fahrt, Guid? ausser = null)
    {
        // Errors and hints are collected separately and every check runs, so all problems are
        // reported together.
        var fehler = new List<string>();
        var hinweise = new List<string>();

        // An unknown vehicle id is an error and also skips the odometer checks further down, which
        // need the vehicle.
        var fzg = daten.Fahrzeuge.FirstOrDefault(f => f.Id == fahrt.FahrzeugId);
        if (fzg == null) fehler.Add("Bitte ein Fahrzeug wählen.");
        if (string.IsNullOrWhiteSpace(fahrt.Fahrer)) fehler.Add("Bitte den Fahrer angeben.");
        // Compared by date only, so a trip later today is accepted.
        if (fahrt.Datum.Date > DateTime.Today) fehler.Add("Fahrten in der Zukunft gehen nicht.");

        // Only the first failing case of this chain is reported; the distance hint is reached only
        // when both readings are present and in order.
        if (fahrt.KmStart <= 0 || fahrt.KmEnde <= 0)
            fehler.Add("Bitte den Kilometerstand bei Beginn und Ende eintragen.");
        else if (fahrt.KmEnde < fahrt.KmStart)
            fehler.Add("Der Kilometerstand am Ende ist kleiner als am Anfang.");
        else if (fahrt.Km > SehrWeitKm)
            hinweise.Add($"{fahrt.Km} km an einem Stück – bitte prüfen, ob die Zahlen stimmen.");

        // The single | runs both parses, so both times are read before they are compared; equal
        // start and end times pass.
        if (!Zeit.Lesen(fahrt.Beginn, out var von) | !Zeit.Lesen(fahrt.Ende, out var bis))
            fehler.Add("Bitte Uhrzeit von und bis eintragen (z. B. 06:15).");
        else if (bis < von)
            fehler.Add("Die Fahrt endet vor ihrem Beginn.");

        // For business trips a missing destination is only a hint, while a missing purpose is an
        // error.
        if (fahrt.Art == "Dienstfahrt" && string.IsNullOrWhiteSpace(fahrt.Ziele))
            hinweise.Add("Bei Dienstfahrten verlangt das Finanzamt Reiseziel und besuchte Personen – bitte „Ziele“ ausfüllen.");
        if (fahrt.Art == "Dienstfahrt" && string.IsNullOrWhiteSpace(fahrt.Zweck))
            fehler.Add("Bitte den Reisezweck angeben.");

        // Age counts from the trip date, whereas Aenderbar counts from when the entry was
        // recorded.
        var alter = (DateTime.Today - fahrt.Datum.Date).TotalDays;
        if (alter > AenderbarTage)
            hinweise.Add($"Die Fahrt liegt mehr als {AenderbarTage} Tage zurück – das Finanzamt erwartet zeitnahe Einträge.");

        // Kilometerbuch pruefen: ein Fahrzeug darf nur einen zusammenhaengenden
        // Kilometerstand haben.
        if (fzg != null && fahrt.KmEnde >= fahrt.KmStart && fahrt.KmStart > 0)
        {
            // Skips the trip itself and the id in ausser, so an edited copy can be checked without
            // colliding with the stored original.
            foreach (var anderer in Gueltige(daten, fzg.Id).Where(f => f.Id != fahrt.Id && f.Id != ausser))
            {
                // Ranges are half-open: trips 12000–12050 and 12050–12100 only touch and pass,
                // while 12000–12060 against 12050–12100 overlap by 10 km; one error is added per
                // clashing trip.
                if (fahrt.KmStart < anderer.KmEnde && anderer.KmStart < fahrt.KmEnde)
                    fehler.Add($"Kilometer überschneiden sich mit der Fahrt am {anderer.Datum:dd.MM.} ({anderer.Fahrer}, km {anderer.KmStart}–{anderer.KmEnde}).");
            }

            // The preceding trip is the one with the highest end reading not above this trip's
            // start.
            var vorher = Gueltige(daten, fzg.Id).Where(f => f.Id != fahrt.Id && f.Id != ausser && f.KmEnde <= fahrt.KmStart)
                .OrderByDescending(f => f.KmEnde).FirstOrDefault();
            // Without a preceding trip the registration reading is the reference; e.g. a previous
            // end of 12000 and a start of 12050 give a 50 km gap hint.
            var anfang = vorher?.KmEnde ?? fzg.KmStand;
            // A reference of 0 means nothing is known, so no gap is reported.
            if (anfang > 0 && fahrt.KmStart - anfang > 0)
                hinweise.Add($"Lücke von {fahrt.KmStart - anfang} km seit " + (vorher == null ? "der Aufnahme des Autos" : $"der Fahrt am {vorher.Datum:dd.MM.} ({vorher.Fahrer})") + " – fehlt eine Fahrt?");

            // A start below the registration odometer is an error even when no other trip
            // conflicts.
            if (fzg.KmStand > 0 && fahrt.KmStart < fzg.KmStand)
                fehler.Add($"Der Kilometerstand liegt unter dem Stand bei Aufnahme des Autos ({fzg.KmStand} km).");
        }

        return (fehler, hinweise);
    }

    /// <summary>Lücken im Kilometerbuch zwischen zwei Fahrten – wird auf dem Fahrtenbuch-Dokument ausgewiesen.</summary>
    public static List<(Fahrt Von, Fahrt Bis, int Km)> Luecken(Datenbestand daten, Fahrzeug fahrzeug, DateTime von, DateTime bis)
    {
        var liste = new List<(Fahrt, Fahrt, int)>();
        if (fahrzeug == null) return liste;
        // Sorting by start reading puts trips in odometer order; each neighbouring pair is
        // compared, and a pair is reported only when its later trip falls within von..bis, so the
        // earlier trip may lie before the range.
        var f = Gueltige(daten, fahrzeug.Id).OrderBy(x => x.KmStart).ThenBy(x => x.Datum).ToList();
        for (int i = 1; i < f.Count; i++)
        {
            var a = f[i - 1]; var b = f[i];
            if (b.Datum.Date < von.Date || b.Datum.Date > bis.Date) continue;
            // Overlapping neighbours give a zero or negative difference and are not listed; e.g.
            // an end of 12000 followed by a start of 12030 lists 30 km.
            var lueck = b.KmStart - a.KmEnde;
            if (lueck > 0) liste.Add((a, b, lueck));
        }
        return liste;
    }

    // ---------------------------------------------------------------------
    // Aendern / Stornieren

    /// <summary>
    /// Aenderung mit Verlauf. Jede geaenderte Angabe wird mit altem und neuem
    /// Wert im Verlauf der Fahrt festgehalten.
    /// </summary>
    public static void Aendern(Fahrt fahrt, Fahrt neu, string wer, Func<Guid, string> fahrzeugName = null)
    {
        // Collects one "name „old“ → „new“" fragment per changed field for the history entry.
        var teile = new List<string>();
        void Vergleiche(string name, string alt, string jetzt)
        {
            // Null and empty text count as equal, so replacing null with an empty value logs
            // nothing.
            if ((alt ?? "") != (jetzt ?? "")) teile.Add($"{name} „{Kurz(alt)}“ → „{Kurz(jetzt)}“");
        }
        // Dates are compared at day precision through their text.
        Vergleiche("Datum", fahrt.Datum.ToString("dd.MM.yyyy"), neu.Datum.ToString("dd.MM.yyyy"));
        Vergleiche("Beginn", fahrt.Beginn, neu.Beginn);
        Vergleiche("Ende", fahrt.Ende, neu.Ende);
        Vergleiche("Fahrer", fahrt.Fahrer, neu.Fahrer);
        Vergleiche("km Beginn", fahrt.KmStart.ToString(), neu.KmStart.ToString());
        Vergleiche("km Ende", fahrt.KmEnde.ToString(), neu.KmEnde.ToString());
        Vergleiche("Art", fahrt.Art, neu.Art);
        Vergleiche("Tour", fahrt.Tour, neu.Tour);
        Vergleiche("Zweck", fahrt.Zweck, neu.Zweck);
        Vergleiche("Ziele", fahrt.Ziele, neu.Ziele);
        // Vehicle ids are rendered only when they differ; the optional lookup turns them into
        // names, otherwise the Guid text is logged.
        if (fahrt.FahrzeugId != neu.FahrzeugId)
            Vergleiche("Fahrzeug", fahrzeugName?.Invoke(fahrt.FahrzeugId) ?? fahrt.FahrzeugId.ToString(),
                                   fahrzeugName?.Invoke(neu.FahrzeugId) ?? neu.FahrzeugId.ToString());

        // Without a logged difference, neither the history nor any field is touched.
        if (teile.Count == 0) return; // nichts geaendert

        // The history line is written before the fields are overwritten and is stamped with the
        // current time and the editor.
        fahrt.Verlauf.Add($"{DateTime.Now:dd.MM.yyyy HH:mm} {wer}: " + string.Join("; ", teile));
        // Stored without time of day, whatever the incoming value carries.
        fahrt.Datum = neu.Datum.Date;
        fahrt.Beginn = neu.Beginn;
        fahrt.Ende = neu.Ende;
        fahrt.MitarbeiterId = neu.MitarbeiterId;
        fahrt.Fahrer = neu.Fahrer;
        fahrt.KmStart = neu.KmStart;
        fahrt.KmEnde = neu.KmEnde;
        fahrt.Art = neu.Art;
        fahrt.Tour = neu.Tour;
        fahrt.Zweck = neu.Zweck;
        fahrt.Ziele = neu.Ziele;
        fahrt.FahrzeugId = neu.FahrzeugId;
    }

    /// <summary>Stornieren – nie loeschen. Die Fahrt bleibt als Eintrag stehen, nur `Storniert` wird gesetzt.</summary>
    public static void Stornieren(Fahrt fahrt, string grund, string wer)
    {
        // Setting Storniert removes the trip from Gueltige, so its kilometres no longer count in
        // overlap and gap checks or in LetzterKm.
        fahrt.Storniert = true;
        fahrt.StorniertAm = DateTime.Now;
        // A null editor or reason is stored as empty text; the history line shows them as given.
        fahrt.StorniertVon = wer ?? "";
        fahrt.StornoGrund = grund ?? "";
        fahrt.Verlauf.Add($"{DateTime.Now:dd.MM.yyyy HH:mm} {wer}: storniert – {grund}");
    }

    /// <summary>Kopie einer Fahrt ohne Verlauf und Storno – fuer die Formulare.</summary>
    public static Fahrt Kopie(Fahrt f) => new Fahrt
    {
        Id = f.Id, FahrzeugId = f.FahrzeugId, Datum = f.Datum, Beginn = f.Beginn, Ende = f.Ende,
        MitarbeiterId = f.MitarbeiterId, Fahrer = f.Fahrer, KmStart = f.KmStart, KmEnde = f.KmEnde,
        Art = f.Art, Tour = f.Tour, Zweck = f.Zweck, Ziele = f.Ziele, Quelle = f.Quelle,
        Erfasst = f.Erfasst, ErfasstVon = f.ErfasstVon,
    };

    /// <summary>Km nach Art, fuer Jahreszusammenstellung und Steuer.</summary>
    public static (int Gesamt, int Dienst, int Arbeitsweg, int Privat) Summen(IEnumerable<Fahrt> fahrten)
    {
        // Cancelled trips are skipped; any type other than the two private ones, including a blank
        // type, counts as business.
        int dienst = 0, weg = 0, privat = 0;
        foreach (var f in fahrten.Where(f => !f.Storniert))
        {
            if (f.Art == "Privatfahrt") privat += f.Km;
            else if (f.Art == "Wohnung–Arbeit") weg += f.Km;
            else dienst += f.Km;
        }
        // Gesamt is the sum of the three parts; e.g. 300 business, 40 commuting and 60 private
        // give 400.
        return (dienst + weg + privat, dienst, weg, privat);
    }

    /// <summary>Zahl mit Tausenderpunkt – „12.482" statt „12482".</summary>
    public static string KmText(int km) => km.ToString("#,0", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));

    /// <summary>
    /// Shortens a value for the history: line breaks become " / ", and text over 60 characters is
    /// cut to 57 plus "…", so a 75-character note becomes 58 characters.
    /// </summary>
    private static string Kurz(string text)
    {
        text = (text ?? "").Replace("\r", "").Replace("\n", " / ");
        return text.Length > 60 ? text[..57] + "…" : text;
    }
}
