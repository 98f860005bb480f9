/*
 * Plans the weekly care rounds. The visits of a round are gathered from active patients' visit
 * times, filtered by round code and optionally by weekday, and sorted by start time and name.
 * These lists feed the qualification lookup, the per-visit hint marking and the per-day workload
 * report. Renaming rewrites codes in visit times and in the text-based shift entries; those
 * entries must be split with the settings that still know the old codes. Codes are compared
 * without regard to case, except for the early exit in the single rename.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Einsatzplanung der Touren: Einsätze, Anforderung, Fahrer, Prüfung und Umbenennen.</summary>
/// <remarks>
/// Die Einsätze einer Tour kommen aus den <b>Besuchszeiten</b> der aktiven Patienten.
/// Die Reihenfolge an einem Tag ist die <em>Besuchszeit</em>.
/// </remarks>
public static class Tourenverwaltung
{
    /// <summary>
    /// The week starts on Monday, and TagKurz holds the short names at the same positions, so
    /// Array.IndexOf(Woche, tag) picks a day's label: Wednesday gives index 2 and "Mi".
    /// </summary>
    public static readonly DayOfWeek[] Woche =
        { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
          DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

    public static readonly string[] TagKurz = { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };

    /// <summary>Rang einer Anforderung: Pflegefachkraft vor Pflegekraft vor allem anderen.</summary>
    public static int Rang(string anforderung)
    {
        switch (anforderung)
        {
            case "Pflegefachkraft": return 2;
            case "Pflegekraft": return 1;
            default: return 0;
        }
    }

    // ---------------------------------------------------------------------
    //  Das Grundgerüst: alle Besuche dieser Tour
    // ---------------------------------------------------------------------

    private static IEnumerable<Patient> Aktive(Datenbestand daten)
        => daten.Patienten.Where(p => p.Aktiv);

    /// <summary>
    /// Alle Besuche der Tour – an <em>einem</em> Tag oder (ohne Tag) an allen Tagen.
    /// Geordnet nach der Besuchszeit, dann nach dem Namen.
    /// </summary>
    public static List<TourPosten> Einsaetze(Datenbestand daten, string kuerzel, DayOfWeek? tag = null)
        => Aktive(daten)
            .SelectMany(p => p.Besuchszeiten.Select(b => new TourPosten { Patient = p, Besuch = b }))
            .Where(x => string.Equals(x.Besuch.Tour, kuerzel, StringComparison.OrdinalIgnoreCase))
            .Where(x => tag == null || x.Besuch.GiltAm(tag.Value))
            .OrderBy(x => x.Beginn).ThenBy(x => x.Patient.Anzeigename)
            .ToList();

    /// <summary>
    /// Einsätze ohne Tour oder mit einer Tour, die es in der Dienstplanung nicht gibt.
    /// </summary>
    public static List<TourPosten> OhneTour(Datenbestand daten)
    {
        // A visit counts as unassigned if its code is blank or FindeTour finds no round for it. No
        // day filter is applied, so visits on every weekday are included.
        var e = daten.Dienstplanung;
        return Aktive(daten)
            .SelectMany(p => p.Besuchszeiten.Select(b => new TourPosten { Patient = p, Besuch = b }))
            .Where(x => string.IsNullOrWhiteSpace(x.Besuch.Tour) || e.FindeTour(x.Besuch.Tour) == null)
            .OrderBy(x => x.Beginn).ThenBy(x => x.Patient.Anzeigename)
            .ToList();
    }

    // ---------------------------------------------------------------------
    //  Anforderung
    // ---------------------------------------------------------------------

    /// <summary>
    /// Wer an diesem Tag an der Tour gebraucht wird: die höchste Anforderung der Tour und
    /// ihrer Besuche an diesem Wochentag, soweit der Patient schon aufgenommen ist.
    /// </summary>
    public static string Anforderung(Datenbestand daten, Tour tour, DateTime tag)
    {
        // The round's own requirement is the floor. A blank one starts at "beliebig", which ranks
        // 0, so any visit that asks for Pflegekraft or Pflegefachkraft overtakes it.
        var beste = string.IsNullOrWhiteSpace(tour.Anforderung) ? "beliebig" : tour.Anforderung;
        // Only visits on tag's weekday are read. A patient counts from the admission day on,
        // compared by date alone: a patient admitted on a Monday counts that Monday but not the
        // day before.
        foreach (var eins in Einsaetze(daten, tour.Kuerzel, tag.DayOfWeek))
            if (eins.Patient.Aufnahmedatum.Date <= tag.Date && Rang(eins.Besuch.Anforderung) > Rang(beste))   // am Aufnahmetag fängt die Pflege an
                beste = eins.Besuch.Anforderung;
        return beste;
    }

    /// <summary>
    /// Wer die Tour an irgendeinem Tag braucht: die höchste Anforderung aller ihrer Einsätze,
    /// ohne Rücksicht auf den Tag.
    /// </summary>
    public static string AnforderungWoche(Datenbestand daten, Tour tour)
    {
        // The ranking is the same as in Anforderung, but it covers all days and skips the
        // admission check, so patients admitted later still raise the weekly requirement.
        var beste = string.IsNullOrWhiteSpace(tour.Anforderung) ? "beliebig" : tour.Anforderung;
        foreach (var eins in Einsaetze(daten, tour.Kuerzel))
            if (Rang(eins.Besuch.Anforderung) > Rang(beste))
                beste = eins.Besuch.Anforderung;
        return beste;
    }

    // ---------------------------------------------------------------------
    //  Wer fährt?
    // ---------------------------------------------------------------------

    /// <summary>Wer arbeitet <em>an diesem Tag</em> auf dieser Tour (im Dienstplan)?</summary>
    public static Mitarbeiter? Fahrer(Datenbestand daten, Planindex index, string kuerzel, DateTime tag)
    {
        // Returns the first active employee, in list order, whose shift on that date is a round
        // shift that lists this code among its parts. Null means nobody is planned for the round.
        foreach (var m in daten.Mitarbeiter.Where(m => m.Aktiv))
        {
            var dienst = index.Dienst(m, tag);
            if (dienst != null && dienst.IstTour && dienst.TourTeile.Any(t => string.Equals(t, kuerzel, StringComparison.OrdinalIgnoreCase)))
                return m;
        }
        return null;
    }

    // ---------------------------------------------------------------------
    //  Woche
    // ---------------------------------------------------------------------

    /// <summary>
    /// Markiert je Einsatz, ob er außerhalb der Tourzeit liegt, an einem Tag steht, an dem
    /// die Tour nicht fährt, oder sich mit einem anderen Einsatz überschneidet – mit zehn
    /// Minuten für den Weg dazwischen.
    /// </summary>
    public static void HinweiseSetzen(Tour tour, List<TourPosten> posten)
    {
        // If the end is not after the start, as with 20:00 to 06:00 or equal times, the round runs
        // past midnight and the time-window check is skipped.
        Zeit.Lesen(tour.Beginn, out var soll);
        Zeit.Lesen(tour.Ende, out var schluss);
        var ueberMitternacht = schluss <= soll;  // Tour über Mitternacht: Tourzeit wird nicht geprüft

        foreach (var einsatz in posten)
        {
            var fehler = new List<string>();

            if (!ueberMitternacht && (einsatz.Beginn < soll || einsatz.Ende > schluss))
                fehler.Add("außerhalb der Tourzeit " + tour.ZeitText);

            foreach (var tag in Woche)
            {
                if (!einsatz.Besuch.GiltAm(tag)) continue;

                if (!tour.FaehrtAm(tag))
                    fehler.Add("Tour fährt " + TagKurz[Array.IndexOf(Woche, tag)] + " nicht");
                else if (posten.FirstOrDefault(x => !ReferenceEquals(x, einsatz)
                                                     && x.Besuch.GiltAm(tag)
                                                     && einsatz.Beginn < x.Ende + TimeSpan.FromMinutes(Tourenplaner.Fahrzeit)
                                                     && x.Beginn < einsatz.Ende + TimeSpan.FromMinutes(Tourenplaner.Fahrzeit)) is { } konflikt)
                    fehler.Add($"{TagKurz[Array.IndexOf(Woche, tag)]}: überschneidet sich mit {Zeit.Text(konflikt.Beginn)} {konflikt.Patient.Nachname}");
            }

            // Duplicate messages are dropped and at most three are kept. An empty string means no
            // hint, and Pruefen relies on that when it counts problems.
            einsatz.Hinweis = string.Join(" · ", fehler.Distinct().Take(3));
        }
    }

    /// <summary>Eine Zeile je Wochentag: „Mo: 4 Einsätze · 85 von 180 Min. (47 %)" plus Hinweise.</summary>
    public static List<string> Pruefen(Datenbestand daten, Tour tour)
    {
        var zeilen = new List<string>();
        Zeit.Lesen(tour.Beginn, out var soll);
        Zeit.Lesen(tour.Ende, out var schluss);
        var min = (schluss - soll).TotalMinutes;
        // Equal start and end give 0 minutes here, which becomes a full 24 hours.
        if (min <= 0) min += 24 * 60;         // 07:00–06:00: 23h
        min -= tour.PauseMinuten;

        var posten = Einsaetze(daten, tour.Kuerzel);
        HinweiseSetzen(tour, posten);

        foreach (var tag in Woche)
        {
            var tage = posten.Where(x => x.Besuch.GiltAm(tag)).ToList();
            if (!tour.FaehrtAm(tag))
            {
                zeilen.Add(tage.Count == 0
                    ? TagKurz[Array.IndexOf(Woche, tag)] + ": fährt nicht"
                    : $"{TagKurz[Array.IndexOf(Woche, tag)]}: fährt nicht – aber {tage.Count} Einsatz/Einsätze eingetragen!");
                continue;
            }

            // Each visit counts at least five minutes: visits of 15, 20 and 3 minutes give 15 + 20
            // + 5 + 30 = 70.
            var brauchen = tage.Sum(x => Math.Max(5, x.Besuch.DauerMinuten)) + tage.Count * Tourenplaner.Fahrzeit;   // + Fahrzeit (Weg) je Einsatz
            // With 70 minutes needed against 180 available, the result is 39 %. When no time is
            // available the result is 0 % instead of a division by zero.
            var auslastung = min > 0 ? (int)Math.Round(brauchen / min * 100) : 0;
            // Overlap hints carry the day prefix, such as "Mo:", so only overlaps on this day
            // count. A visit outside the round time counts on every day it is listed.
            var probleme = tage.Count(x => !string.IsNullOrEmpty(x.Hinweis) && x.Hinweis.Contains(TagKurz[Array.IndexOf(Woche, tag)] + ":"))
                         + tage.Count(x => x.Hinweis.Contains("außerhalb"));

            var zeile = $"{TagKurz[Array.IndexOf(Woche, tag)]}: {tage.Count} {(tage.Count == 1 ? "Einsatz" : "Einsätze")} · {brauchen} von {min:0} Min. ({auslastung} %)";
            if (auslastung > 100) zeile += " – zu voll!";
            if (probleme > 0) zeile += $" – {probleme} Problem(e)";
            zeilen.Add(zeile);
        }

        return zeilen;
    }

    // ---------------------------------------------------------------------
    //  Umbenennen
    // ---------------------------------------------------------------------

    /// <summary>
    /// Benennt eine Tour in allen Besuchsplänen <i>und</i> im Dienstplan (der die Touren als
    /// Text führt) um. Muss mit den <b>alten</b> Einstellungen aufgerufen werden – sonst
    /// werden die alten Namen nicht mehr erkannt.
    /// </summary>
    public static void Umbenennen(Datenbestand daten, string alt, string neu, DienstplanEinstellungen alteEinstellungen)
    {
        // Only an exact match returns early. A change of case alone, such as "n1" to "N1", still
        // goes through and rewrites the stored codes.
        if (string.Equals(alt, neu, StringComparison.Ordinal)) return;
        Umbenennen(daten, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [alt] = neu }, alteEinstellungen, einsaetze: true);
    }

    /// <summary>
    /// Benennt mehrere Touren um. Im Dienstplan werden nur Einträge neu geschrieben, die eine
    /// der umbenannten Touren enthalten.
    /// </summary>
    public static void Umbenennen(Datenbestand daten, Dictionary<string, string> neueNamen, DienstplanEinstellungen alteEinstellungen, bool einsaetze)
    {
        // Returns the code unchanged when it is not being renamed. A null code is looked up as the
        // empty string.
        string Um(string kuerzel) => neueNamen.TryGetValue(kuerzel ?? "", out var n) ? n : kuerzel;

        if (einsaetze)
            foreach (var p in daten.Patienten)
                foreach (var b in p.Besuchszeiten)
                    if (!string.IsNullOrWhiteSpace(b.Tour)) b.Tour = Um(b.Tour);

        foreach (var eintrag in daten.Dienstplan)
        {
            // Each part is mapped once, from the old parts, so swapping A to B and B to A ends
            // with both names swapped. An entry with a non-tour part (ZA/S1) keeps its pieces in
            // written order and only the tour pieces are mapped; otherwise it is rewritten as the
            // plain concatenation of the mapped parts. Entries without a renamed part keep their
            // text exactly.
            var art = alteEinstellungen.Art(eintrag.Schicht);
            var teile = art?.TourTeile ?? new List<string>();
            if (teile.Any(t => neueNamen.ContainsKey(t)))
                eintrag.Schicht = string.IsNullOrWhiteSpace(art.Nebenteil)
                    ? string.Concat(teile.Select(Um))
                    : string.Join("/", eintrag.Schicht.Split(new[] { '/', '+', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Um));
        }
    }

    /// <summary>Wie oft eine Tour im Dienstplan steht – für die Warnung beim Umbenennen.</summary>
    public static int ImDienstplan(Datenbestand daten, string kuerzel)
    {
        // Entries are split with the current settings, and each entry counts once however often
        // the code appears in it.
        var e = daten.Dienstplanung;
        return daten.Dienstplan.Count(x => e.TourenVon(x.Schicht).Any(t => string.Equals(t, kuerzel, StringComparison.OrdinalIgnoreCase)));
    }
}
