/*
 * Builds one day's visit plan. Each visit due that day becomes a row. Manual cancellations and
 * time moves come first, then patient absences, which can push a start time later or cancel the
 * visit. Staff are then assigned in four passes that share one plan dictionary: each staff id maps
 * to the rows booked so far, and overlap and workload checks read it. All time changes must run
 * before assignment, because shift fit and overlap read the final start time. Last, each row gets
 * its completion record and the staff member's shift, and the rows are sorted.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Ableitet aus den Besuchszeiten, dem Dienstplan und den Handänderungen den
/// Tourenplan eines Tages — und teilt jeden Einsatz einem Mitarbeiter zu.
/// </summary>
public static class Tourenplaner
{
    // erst nach 22 Uhr gibt es keinen Ausweichtermin mehr
    private static readonly TimeSpan SpaetesterBeginn = new(22, 0, 0);

    /// <summary>Fahrzeit nach jedem Einsatz in Minuten.</summary>
    public const int Fahrzeit = 10;

    public static List<TourEinsatz> Plane(Datenbestand daten, DateTime datum)
    {
        // Time of day is removed so that later comparisons against the .Date of stored records
        // match exactly.
        var tag = datum.Date;
        // Only active staff can be assigned. A regular carer who is inactive therefore ends up as
        // no regular carer at all in EinsaetzeErzeugen.
        var team = daten.Mitarbeiter.Where(person => person.Aktiv).ToList();
        var einsaetze = EinsaetzeErzeugen(daten, tag, team);
        var schichten = SchichtenAmTag(daten, tag);

        // Manual changes run before absences, so a manually moved visit is checked against
        // absences at its new time. Cancelled rows are skipped by both later steps.
        HandAenderungenAnwenden(daten, tag, einsaetze);
        PatientenAbwesenheitenAnwenden(tag, einsaetze);
        Zuteilen(daten, tag, einsaetze, team, schichten);

        foreach (var einsatz in einsaetze)
        {
            // If several records match the same visit and day, the first one found is used.
            einsatz.Erledigung = daten.Durchfuehrungen.FirstOrDefault(
                eintrag => eintrag.Datum.Date == tag && eintrag.BesuchId == einsatz.Besuch.Id);

            // die Schicht des Mitarbeiters, der im Dienstplan steht, zur Anzeige dranhängen
            if (einsatz.Mitarbeiter != null && schichten.TryGetValue(einsatz.Mitarbeiter.Id, out var schicht))
            {
                einsatz.Schicht = schicht;
                // The tour label is set only when that shift has at least one tour, and it is
                // shown in upper case.
                if (daten.Dienstplanung.TourenVon(schicht).Count > 0)
                    einsatz.TourText = schicht.ToUpperInvariant();
            }
        }

        // Sorted by tour order, then tour name, start time and patient, so rows of one tour stay
        // together in time order.
        return einsaetze.OrderBy(einsatz => einsatz.TourSortierung).ThenBy(einsatz => einsatz.TourName)
            .ThenBy(einsatz => einsatz.Beginn).ThenBy(einsatz => einsatz.PatientName).ToList();
    }

    /// <summary>Mitarbeiter im Auswahlfeld, das erste Eintrag „(automatisch)" ist.</summary>
    public static List<Mitarbeiter> StammAuswahl(Datenbestand daten)
    {
        // Guid.Empty marks the automatic entry, and the manual pass treats Guid.Empty as no manual
        // choice. This list also includes inactive staff, but a manual choice of an inactive
        // person is ignored during assignment.
        var auswahl = new List<Mitarbeiter> { new() { Id = Guid.Empty, Name = "(automatisch)", Qualifikation = "" } };
        auswahl.AddRange(daten.Mitarbeiter.OrderBy(person => person.Name));
        return auswahl;
    }

    /// <summary>Wer heute welche Schicht hat, laut Dienstplan.</summary>
    public static Dictionary<Guid, string> SchichtenAmTag(Datenbestand daten, DateTime tag)
    {
        var ergebnis = new Dictionary<Guid, string>();
        // Roster entries with an empty shift are ignored.
        foreach (var dienst in daten.Dienstplan.Where(d => d.Datum.Date == tag.Date && !string.IsNullOrEmpty(d.Schicht)))
        {
            // The indexer overwrites rather than throws, so if a person has several entries that
            // day, the last one wins.
            ergebnis[dienst.MitarbeiterId] = dienst.Schicht;
        }

        return ergebnis;
    }

    /// <summary>Jeder Besuch, der an diesem Tag ansteht, als Tourenzeile.</summary>
    private static List<TourEinsatz> EinsaetzeErzeugen(Datenbestand daten, DateTime tag, List<Mitarbeiter> team)
    {
        var einsaetze = new List<TourEinsatz>();
        foreach (var patient in daten.Patienten)
        {
            // A patient admitted on the day itself is included; one admitted later is skipped.
            if (!patient.Aktiv || patient.Aufnahmedatum.Date > tag)
                continue;

            foreach (var besuch in patient.Besuchszeiten)
            {
                if (!besuch.GiltAm(tag.DayOfWeek))
                    continue;

                einsaetze.Add(new TourEinsatz
                {
                    Datum = tag,
                    Patient = patient,
                    Besuch = besuch,
                    Beginn = besuch.Startzeit,
                    Dauer = Math.Max(5, besuch.DauerMinuten),
                    Stamm = besuch.MitarbeiterId == Guid.Empty
                        ? null
                        : team.FirstOrDefault(person => person.Id == besuch.MitarbeiterId),
                    Status = EinsatzStatus.Geplant,
                });
            }
        }

        return einsaetze;
    }

    /// <summary>Stornierung, Verschiebung und feste Zuteilung aus der Handliste.</summary>
    private static void HandAenderungenAnwenden(Datenbestand daten, DateTime tag, List<TourEinsatz> einsaetze)
    {
        foreach (var einsatz in einsaetze)
        {
            // Only the first change matching this visit and day is applied.
            var aenderung = daten.TourAenderungen.FirstOrDefault(
                eintrag => eintrag.Datum.Date == tag && eintrag.BesuchId == einsatz.Besuch.Id);
            einsatz.Aenderung = aenderung;
            if (aenderung == null)
                continue;

            // A cancellation ends handling of this row, so any new time in the same change is
            // ignored.
            if (aenderung.Gestrichen)
            {
                einsatz.Status = EinsatzStatus.FaelltAus;
                einsatz.Manuell = true;
                einsatz.Notiz("von Hand gestrichen");
                continue;
            }

            // A time that cannot be read, or that equals the current start, leaves the row
            // unchanged. The note is written before the start is overwritten.
            if (Zeit.Lesen(aenderung.NeueUhrzeit, out var neuerBeginn) && neuerBeginn != einsatz.Beginn)
            {
                einsatz.Notiz($"von Hand verschoben ({einsatz.Uhrzeit} → {Zeit.Text(neuerBeginn)})");
                einsatz.Beginn = neuerBeginn;
                einsatz.Status = EinsatzStatus.Verschoben;
                einsatz.Manuell = true;
            }
        }
    }

    /// <summary>
    /// Eine Abwesenheit des Patienten gilt nicht nur für den Tag, sondern für die Minuten,
    /// die sie anfasst: ein Einsatz nach der Rückkehr bleibt unangetastet.
    /// </summary>
    private static void PatientenAbwesenheitenAnwenden(DateTime tag, List<TourEinsatz> einsaetze)
    {
        foreach (var einsatz in einsaetze)
        {
            // Visits already cancelled by hand are not checked.
            if (einsatz.Status == EinsatzStatus.FaelltAus)
                continue;

            // ein Einsatz darf in eine Lücke zwischen zwei Terminen rücken und im nächsten
            // Fenster wieder im Eck landen, deshalb erst suchen, dann erneut prüfen
            for (var durchgang = 0; durchgang < 4; durchgang++)
            {
                // Each pass takes the first absence overlapping the current window and moves the
                // start to that absence's end, then checks again. Example: a 30‑minute visit at
                // 9:00 and an absence 8:30–9:15 moves it to 9:15. If a second absence 9:30–10:00
                // overlaps 9:15–9:45, the next pass moves it to 10:00. The loop makes at most four
                // passes.
                var abwesenheit = einsatz.Patient.Abwesenheiten.FirstOrDefault(
                    eintrag => eintrag.Ueberschneidet(tag, einsatz.Beginn, einsatz.Dauer));
                if (abwesenheit == null)
                    break;

                // An absence without an end time cancels the visit outright.
                if (!abwesenheit.ZeitBis.HasValue)
                {
                    einsatz.Status = EinsatzStatus.FaelltAus;
                    einsatz.Notiz("Patient abwesend: " + abwesenheit.Grund);
                    break;
                }

                var neuerBeginn = abwesenheit.ZeitBis.Value;
                // A start at exactly 22:00 is still allowed; anything later cancels the visit.
                if (neuerBeginn > SpaetesterBeginn)
                {
                    einsatz.Status = EinsatzStatus.FaelltAus;
                    einsatz.Notiz(abwesenheit.Grund + " bis " + Zeit.Text(neuerBeginn) + " – zu spät zum Verschieben");
                    break;
                }

                // The null-forgiving operator assumes an absence with an end time also has a start
                // time. Moves made here do not set Manuell.
                einsatz.Notiz($"{abwesenheit.Grund} {Zeit.Text(abwesenheit.ZeitVon!.Value)}–{Zeit.Text(neuerBeginn)}: " +
                              $"automatisch verschoben ({einsatz.Uhrzeit} → {Zeit.Text(neuerBeginn)})");
                einsatz.Beginn = neuerBeginn;
                einsatz.Status = EinsatzStatus.Verschoben;
            }
        }
    }

    /// <summary>
    /// Erst die festen Zuteilungen (von Hand und aus einer Tour), dann verteilt sich der Rest.
    /// </summary>
    private static void Zuteilen(Datenbestand daten, DateTime tag, List<TourEinsatz> einsaetze, List<Mitarbeiter> team,
        Dictionary<Guid, string> schichten)
    {
        // Maps a staff id to the rows booked for that person. All four passes fill it, and overlap
        // and workload are computed from it.
        var plan = new Dictionary<Guid, List<TourEinsatz>>();
        // Cancelled rows are never assigned. Sorting by start lets earlier visits claim staff
        // first in every pass.
        var termine = einsaetze.Where(einsatz => einsatz.Status != EinsatzStatus.FaelltAus)
            .OrderBy(einsatz => einsatz.Beginn).ToList();

        // 1. Zuteilung von Hand. Die hat Vorrang, auch wenn der Mitarbeiter in dem Fenster
        //    abwesend oder nicht im Dienst ist – der Hinweis bleibt am Einsatz stehen.
        foreach (var einsatz in termine)
        {
            // Continues only when a change exists and names a staff member other than Guid.Empty.
            if (einsatz.Aenderung is not { MitarbeiterId: var hand } || hand == Guid.Empty)
                continue;

            var person = team.FirstOrDefault(kandidat => kandidat.Id == hand);
            if (person == null)
                continue;

            // Manual bookings skip the overlap, absence and shift checks; problems only become
            // warning notes. Later passes still see these bookings as occupied time.
            Eintragen(plan, person, einsatz);
            einsatz.Manuell = true;
            einsatz.Notiz("von Hand " + person.Name + " zugeteilt");
            if (!person.Erfuellt(einsatz.Anforderung))
                einsatz.Notiz("Achtung: braucht " + einsatz.Anforderung);
            if (person.IstAbwesend(tag))
                einsatz.Notiz("Achtung: " + person.Name + " ist abwesend");
            if (!PasstDienst(daten, schichten, person, einsatz))
                einsatz.Notiz("Achtung: passt nicht zum Dienstplan (" + SchichtVon(schichten, person) + ")");
            // Marked as rescheduled only when the chosen person differs from the regular carer;
            // otherwise the status stays as it was, for example Verschoben.
            if (einsatz.Stamm == null || einsatz.Stamm.Id != person.Id)
                einsatz.Status = EinsatzStatus.Umgeplant;
        }

        // 2. Tourenfahrer. Die Tour hat Vorrang vor der Stammdienst-Zuordnung, weil der
        //    Patient an diese Strecke gebunden ist.
        var einstellungen = daten.Dienstplanung;
        // Whether the day is a public holiday is worked out once for the configured state and
        // reused for every tour.
        var istFeiertag = Feiertage.Ist(tag, einstellungen.Regeln.Bundesland);
        foreach (var einsatz in termine)
        {
            // Skips rows already assigned by hand and rows without a tour.
            if (einsatz.Mitarbeiter != null || string.IsNullOrWhiteSpace(einsatz.Besuch.Tour))
                continue;

            var tour = einstellungen.FindeTour(einsatz.Besuch.Tour);
            if (tour == null)
                continue;

            // The tour code is stored even when the tour cannot be served. This makes pass 3 skip
            // the row and pass 4 mark it rescheduled.
            einsatz.TourKuerzel = tour.Kuerzel;

            if (!einstellungen.FaehrtAm(tour, tag, istFeiertag))
            {
                einsatz.Problem = "Tour " + tour.Kuerzel + " fährt heute nicht";
                continue;
            }

            // der Mitarbeiter, der die Schicht der Tour an diesem Tag übernommen hat
            var fahrer = team.FirstOrDefault(person =>
                schichten.TryGetValue(person.Id, out var schicht) &&
                einstellungen.TourenVon(schicht).Any(t => string.Equals(t, tour.Kuerzel, StringComparison.OrdinalIgnoreCase)));

            // steht die Tour im Dienstplan keinmal, fährt der feste Tourenfahrer der Vorlage
            if (fahrer == null && tour.StammMitarbeiterId != Guid.Empty)
            {
                // The template driver is used only when they have no roster entry at all today.
                var stamm = team.FirstOrDefault(person => person.Id == tour.StammMitarbeiterId);
                if (stamm != null && !schichten.ContainsKey(stamm.Id))
                    fahrer = stamm;
            }

            if (fahrer == null)
            {
                // Each failure leaves a Problem text and no assignment, so pass 4 looks for a
                // substitute and repeats the reason.
                einsatz.Problem = "Tour " + tour.Kuerzel + " ist heute im Dienstplan nicht besetzt";
                continue;
            }
            if (fahrer.IstAbwesend(tag))
            {
                einsatz.Problem = $"Tour {tour.Kuerzel}: {fahrer.Name} abwesend ({fahrer.AbwesenheitsGrund(tag)})";
                continue;
            }
            if (!fahrer.Erfuellt(einsatz.Anforderung))
            {
                einsatz.Problem = $"Tour {tour.Kuerzel}: {fahrer.Name} hat nicht die nötige Qualifikation ({einsatz.Anforderung})";
                continue;
            }
            if (HatUeberschneidung(plan, fahrer, einsatz))
            {
                einsatz.Problem = "Tour " + tour.Kuerzel + ": überschneidet sich mit einem anderen Einsatz";
                continue;
            }

            Eintragen(plan, fahrer, einsatz);
        }

        // 3. Stammdienst-Besuche, soweit sie noch keinen Fahrer haben.
        foreach (var einsatz in termine)
        {
            // Rows with a tour code are left to pass 4 even when they have a regular carer.
            if (einsatz.Mitarbeiter != null || einsatz.Stamm == null || !string.IsNullOrEmpty(einsatz.TourKuerzel))
                continue;

            var person = einsatz.Stamm;
            if (person.IstAbwesend(tag))
            {
                einsatz.Problem = person.Name + " abwesend (" + person.AbwesenheitsGrund(tag) + ")";
                continue;
            }

            // Checks whether the shift recorded for the carer today counts as an absence.
            if (Schichten.IstAbwesend(daten, SchichtVon(schichten, person)))
            {
                einsatz.Problem = person.Name + " laut Dienstplan: " + SchichtVon(schichten, person);
                continue;
            }
            if (!PasstDienst(daten, schichten, person, einsatz))
            {
                einsatz.Problem = $"{person.Name} hat {SchichtVon(schichten, person)}dienst ({daten.Dienstplanung?.Art(SchichtVon(schichten, person))?.ZeitText})";
                continue;
            }
            if (!person.Erfuellt(einsatz.Anforderung))
            {
                einsatz.Problem = person.Name + " hat nicht die nötige Qualifikation";
                continue;
            }
            if (HatUeberschneidung(plan, person, einsatz))
            {
                einsatz.Problem = person.Name + " hat zur selben Zeit schon einen Einsatz";
                continue;
            }

            Eintragen(plan, person, einsatz);
        }

        // 4. Alles, was noch offen ist, an den freien Mitarbeiter mit der geringsten Arbeitszeit.
        foreach (var einsatz in termine.Where(einsatz => einsatz.Mitarbeiter == null))
        {
            // Candidates must be present, fit their shift, hold the needed qualification and have
            // no overlap. The one with the fewest booked minutes wins, with ties broken by name.
            // Example: A has 60 minutes and B has 30, so B is chosen. Each booking raises that
            // person's total, which spreads the open visits.
            var ersatz = team.Where(kandidat => !kandidat.IstAbwesend(tag) &&
                                                PasstDienst(daten, schichten, kandidat, einsatz) &&
                                                kandidat.Erfuellt(einsatz.Anforderung) &&
                                                !HatUeberschneidung(plan, kandidat, einsatz))
                .OrderBy(kandidat => Auslastung(plan, kandidat)).ThenBy(kandidat => kandidat.Name).FirstOrDefault();

            if (ersatz == null)
            {
                // With no candidate the row becomes open, and any earlier problem is kept in the
                // note.
                einsatz.Status = EinsatzStatus.Offen;
                einsatz.Notiz(string.IsNullOrEmpty(einsatz.Problem)
                    ? "Kein passender Mitarbeiter frei (braucht " + einsatz.Anforderung + ")"
                    : einsatz.Problem + " – kein passender Ersatz frei (braucht " + einsatz.Anforderung + ")");
                continue;
            }

            Eintragen(plan, ersatz, einsatz);
            // Visits that had a regular carer or a tour are marked rescheduled, and their problem
            // text becomes part of the note.
            if (einsatz.Stamm != null || !string.IsNullOrEmpty(einsatz.TourKuerzel))
            {
                einsatz.Status = EinsatzStatus.Umgeplant;
                einsatz.Notiz(einsatz.Problem + " → automatisch an " + ersatz.Name);
            }
            else
            {
                einsatz.Notiz("automatisch an " + ersatz.Name);
            }
        }
    }

    /// <summary>Die Schicht, die eine Person an diesem Tag hat ("" wenn niemand steht).</summary>
    private static string SchichtVon(Dictionary<Guid, string> schichten, Mitarbeiter person)
        => schichten.TryGetValue(person.Id, out var schicht) ? schicht : "";

    /// <summary>
    /// Passt ein Einsatz in die Schicht, die die Person heute hat.
    /// </summary>
    private static bool PasstDienst(Datenbestand daten, Dictionary<Guid, string> schichten, Mitarbeiter person, TourEinsatz einsatz)
        => Schichten.Passt(daten, SchichtVon(schichten, person), einsatz.Beginn, einsatz.Ende);

    /// <summary>
    /// This is the only place a row gets its Mitarbeiter, and the passes read that value to tell
    /// whether a row is still free.
    /// </summary>
    private static void Eintragen(Dictionary<Guid, List<TourEinsatz>> plan, Mitarbeiter person, TourEinsatz einsatz)
    {
        if (!plan.TryGetValue(person.Id, out var liste))
        {
            liste = new List<TourEinsatz>();
            plan[person.Id] = liste;
        }

        liste.Add(einsatz);
        einsatz.Mitarbeiter = person;
    }

    /// <summary>Kapazitätsregel 1: Kein Mitarbeiter kann zur selben Zeit an zwei Orten sein.</summary>
    private static bool HatUeberschneidung(Dictionary<Guid, List<TourEinsatz>> plan, Mitarbeiter person, TourEinsatz neu)
    {
        // A person with no bookings yet cannot overlap.
        if (!plan.TryGetValue(person.Id, out var liste))
            return false;

        // mit Fahrzeit: zwischen zwei Einsätzen braucht der Mitarbeiter Zeit zum Hinfahren
        var puffer = TimeSpan.FromMinutes(Fahrzeit);
        // Both intervals are widened by the travel time. Example: booked 9:00–9:30 and new
        // 9:35–10:00: 9:35 < 9:40, so it overlaps. A new start at 9:40 fits, since 9:40 < 9:40 is
        // false.
        return liste.Any(vorhanden =>
            neu.Beginn < vorhanden.Ende + puffer && vorhanden.Beginn < neu.Ende + puffer);
    }

    /// <summary>
    /// Workload is the sum of booked durations in minutes, or 0 for someone not yet booked.
    /// </summary>
    private static int Auslastung(Dictionary<Guid, List<TourEinsatz>> plan, Mitarbeiter person)
        => plan.TryGetValue(person.Id, out var liste) ? liste.Sum(einsatz => einsatz.Dauer) : 0;
}

/// <summary>Ein Posten einer Tour.</summary>
public class TourPosten
{
    public Patient Patient { get; set; } = null!;
    public Besuchszeit Besuch { get; set; } = null!;
    public TimeSpan Beginn => Besuch.Startzeit;
    /// <summary>
    /// Uses the same 5-minute floor as the plan rows. Example: a start of 8:00 with 3 minutes ends
    /// at 8:05.
    /// </summary>
    public TimeSpan Ende => Besuch.Startzeit + TimeSpan.FromMinutes(Math.Max(5, Besuch.DauerMinuten));
    public string Hinweis { get; set; } = "";
}
