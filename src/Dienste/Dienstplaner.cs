/*
 * Builds, checks and explains a month's duty roster on top of a shared Planindex. Planen removes
 * the month's program-set entries and snapshots the rest. It then runs PlanenEinmal once per
 * Variante on fresh copies of that snapshot and keeps the run whose score is lowest: open gaps
 * weighted by 1000 plus total deviation from target hours. Each run fills cleared fields, staffs
 * tours and shift demand day by day, then tops up, balances and adds extra duties. Every placement
 * passes RegelnOk and usually RhythmusOk and is ranked by a lower-is-better score. A per-run
 * Kontext holds the index and one Person record per employee, whose running Plan total must change
 * with every entry written, because later steps read it instead of recounting.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Erstellt und prüft den Dienstplan eines Monats.
///
/// Vorhandene, von Hand gesetzte Einträge bleiben stehen; Urlaub, Krank und Frei
/// werden nicht angetastet. Das Programm besetzt Touren und Schichten nach den
/// Regeln (Ruhezeit, Arbeitstage am Stück, Nächte, Wochenstunden), gleicht die
/// Stunden gegen das Soll aus und füllt bei Bedarf mit Zusatzdiensten auf.
/// </summary>
public static class Dienstplaner
{
    // --- Datumshilfen ---

    /// <summary>Erster Tag des Monats.</summary>
    public static DateTime Monatsanfang(DateTime tag) => new(tag.Year, tag.Month, 1);

    /// <summary>Der Montag der Woche, in der der Tag liegt.</summary>
    public static DateTime Montag(DateTime tag) => tag.Date.AddDays(-(((int)tag.DayOfWeek + 6) % 7));

    /// <summary>Samstag oder Sonntag.</summary>
    public static bool IstWochenende(DateTime tag) =>
        tag.DayOfWeek == DayOfWeek.Saturday || tag.DayOfWeek == DayOfWeek.Sunday;

    // --- Soll und Plan ---

    /// <summary>Soll-Stunden eines Mitarbeiters für einen Arbeitstag: ein Fünftel der Wochenstunden.</summary>
    public static double TagesSoll(Mitarbeiter person) => Math.Max(0, person.Wochenstunden) / 5.0;

    /// <summary>
    /// Soll für einen Zeitraum: je Arbeitstag ein Fünftel der Wochenstunden. Gesetzliche
    /// Feiertage im Bundesland zählen nicht als Arbeitstag.
    /// </summary>
    public static double Soll(Mitarbeiter person, DateTime von, DateTime bis, string bundesland) =>
        TagesSoll(person) * Feiertage.Arbeitstage(von, bis, bundesland);

    /// <summary>Soll eines Kalendermonats.</summary>
    public static double SollMonat(Mitarbeiter person, DateTime monat, string bundesland)
    {
        // von is always day 1 of the month, whatever day the argument carried.
        var von = Monatsanfang(monat);
        // The end is the first day of the next month minus one day, so 28-, 29-, 30- and 31-day
        // months all come out right without a length table.
        return Soll(person, von, von.AddMonths(1).AddDays(-1), bundesland);
    }

    /// <summary>Arbeitsstunden, die der Plan in einem Zeitraum vorsieht.</summary>
    public static double PlanStunden(Planindex index, Mitarbeiter person, DateTime von, DateTime bis)
    {
        // Start from zero, so a range where von lies after bis yields 0.
        double stunden = 0;
        // Both ends are cut to the date and bis is included, so a single-day range covers exactly
        // one day.
        for (var tag = von.Date; tag <= bis.Date; tag = tag.AddDays(1))
        {
            // Days without any entry are expected to add nothing; the sum is only as exact as the
            // hours the index reports per day.
            stunden += index.Stunden(person, tag);
        }

        // The total is in hours and not rounded; formatting is left to Stunden and Differenz.
        return stunden;
    }

    /// <summary>Geplante Stunden eines Monats.</summary>
    public static double PlanMonat(Planindex index, Mitarbeiter person, DateTime monat)
    {
        // Same month bounds as SollMonat, so plan and target always cover the same days.
        var von = Monatsanfang(monat);
        // The range covers the first to the last day of the month, inclusive.
        return PlanStunden(index, person, von, von.AddMonths(1).AddDays(-1));
    }

    /// <summary>
    /// Stundenkonto vom 1. Januar bis einschließlich dem genannten Monat. Monate ohne
    /// Einträge im Plan zählen nicht mit.
    /// </summary>
    public static double SaldoJahr(Planindex index, Mitarbeiter person, DateTime bisMonat)
    {
        // Running balance; positive means more planned hours than target.
        double saldo = 0;
        // Normalised to day 1 so the loop, which always steps through first days, includes the
        // given month even when bisMonat lies mid-month.
        var letzterMonat = Monatsanfang(bisMonat);
        // For a bisMonat in March the loop visits January, February and March, each starting on
        // day 1.
        for (var monat = new DateTime(bisMonat.Year, 1, 1); monat <= letzterMonat; monat = monat.AddMonths(1))
        {
            // Last day of the month being visited.
            var ende = monat.AddMonths(1).AddDays(-1);
            // Skipping empty months keeps months that are not yet planned from adding their whole
            // target as a minus.
            if (index.HatEintraege(person, monat, ende))
                saldo += PlanStunden(index, person, monat, ende) - Soll(person, monat, ende, index.Bundesland);
        }

        // The sum covers only months that have entries, so it can differ from a full calendar-year
        // balance.
        return saldo;
    }

    /// <summary>Urlaubstage an Arbeitstagen, die im Jahr im Plan stehen.</summary>
    public static int UrlaubImJahr(Planindex index, Mitarbeiter person, int jahr)
    {
        // Counts days, not hours.
        int tage = 0;
        // The loop ends when AddDays crosses into the next year, so leap years are covered without
        // special handling.
        for (var tag = new DateTime(jahr, 1, 1); tag.Year == jahr; tag = tag.AddDays(1))
        {
            // Weekends and public holidays inside a vacation are not charged as vacation days.
            if (!Feiertage.IstArbeitstag(tag, index.Bundesland))
                continue;
            // Art returns whatever kind is entered for the day, not only duties; null means
            // nothing is entered.
            var schicht = index.Art(person, tag);
            // The match is by name only and ignores case, so a kind must be named exactly Urlaub
            // to count.
            if (schicht != null && string.Equals(schicht.Name, "Urlaub", StringComparison.OrdinalIgnoreCase))
                tage++;
        }

        // Result is a day count for the calendar year given.
        return tage;
    }

    /// <summary>Stunden als Text mit höchstens einer Nachkommastelle.</summary>
    public static string Stunden(double wert) => wert.ToString("0.#");

    /// <summary>Stundenkonto mit Vorzeichen (+4,5), neutral (±0) oder negativ (−3).</summary>
    public static string Differenz(double wert)
    {
        // Anything that would round to 0 is shown as ±0. For example, 0.04 gives ±0, while 0.06
        // gives +0.1 (with the culture's separator).
        if (Math.Abs(wert) < 0.05)
            return "±0";
        // The sign is written separately and the absolute value is formatted. Negative values
        // therefore use the typographic minus sign, never a hyphen.
        return (wert > 0 ? "+" : "−") + Math.Abs(wert).ToString("0.#");
    }

    // --- Regeln ---

    /// <summary>
    /// Prüft, ob der Dienst an diesem Tag gegen die Regeln verstößt: zu wenig Ruhezeit zum
    /// Vortag oder Folgetag, zu viele Arbeitstage am Stück, zu viele Nächte am Stück, zu
    /// wenig freie Tage nach Nachtdiensten oder mehr als 48 Stunden in der Kalenderwoche.
    /// </summary>
    public static bool RegelnOk(Planindex index, Mitarbeiter person, DateTime tag, Schichtart schicht, out string grund)
    {
        // The rule thresholds all come from the index's settings, so changing the rules changes
        // every later check.
        var regeln = index.Regeln;
        // Drops any time part, so the neighbour lookups below land on whole days.
        tag = tag.Date;

        // Ruhezeit ab dem Dienstende am Vortag.
        var gestern = index.Dienst(person, tag.AddDays(-1));
        // With no duty on the previous day there is no rest-time limit from that side.
        if (gestern != null)
        {
            // DienstBeginn and DienstEnde take the calendar day and return points in time, so a
            // shift ending after midnight is measured correctly. Example: a shift ending 21:00
            // yesterday and one starting 06:00 today leave 9 hours, which fails a rule of 11.
            var luecke = (schicht.DienstBeginn(tag) - gestern.DienstEnde(tag.AddDays(-1))).TotalHours;
            // The 0.01 margin lets a gap exactly equal to the minimum pass despite floating-point
            // error.
            if (luecke < regeln.MindestRuhezeit - 0.01)
            {
                // The reason text reaches the user through callers such as Ersatz and
                // GeleerteFuellen.
                grund = $"nur {luecke:0.#} Std. Ruhe nach dem {gestern.Name}dienst am Vortag";
                return false;
            }
        }

        // The same check forward: a duty already planned tomorrow must not start too soon after
        // this one ends.
        var morgen = index.Dienst(person, tag.AddDays(1));
        if (morgen != null)
        {
            // Measured from this shift's end on tag to tomorrow's start on the next day.
            var luecke = (morgen.DienstBeginn(tag.AddDays(1)) - schicht.DienstEnde(tag)).TotalHours;
            if (luecke < regeln.MindestRuhezeit - 0.01)
            {
                grund = $"nur {luecke:0.#} Std. Ruhe bis zum {morgen.Name}dienst am Folgetag";
                return false;
            }
        }

        // Arbeitstage am Stück, die Dienste davor und danach mitgezählt.
        int davor = 0, dahinter = 0;
        while (davor < 40 && index.Dienst(person, tag.AddDays(-davor - 1)) != null) davor++;
        while (dahinter < 40 && index.Dienst(person, tag.AddDays(dahinter + 1)) != null) dahinter++;
        // The loops above stop at 40 days on each side, which bounds the work even on a fully
        // booked plan.
        var erlaubtAmStueck = regeln.MaxTageAmStueck;
        // The candidate day joins the runs on both sides. Example: 3 duty days before and 2 after
        // make 6, which fails a limit of 5.
        if (davor + 1 + dahinter > erlaubtAmStueck)
        {
            grund = $"wären {davor + 1 + dahinter} Arbeitstage am Stück (höchstens {erlaubtAmStueck})";
            return false;
        }

        // Night limits apply only when the candidate itself is a night. A day shift between nights
        // is handled by NachNachtZuFrueh.
        if (schicht.IstNacht)
        {
            // Only consecutive nights count; any non-night duty or free day ends the run.
            int nachtVor = 0, nachtDanach = 0;
            while (nachtVor < 40 && (index.Dienst(person, tag.AddDays(-nachtVor - 1))?.IstNacht ?? false)) nachtVor++;
            while (nachtDanach < 40 && (index.Dienst(person, tag.AddDays(nachtDanach + 1))?.IstNacht ?? false)) nachtDanach++;
            // Example: a night yesterday and one tomorrow around a night today make 3, which fails
            // if MaxNaechteAmStueck is 2.
            if (nachtVor + 1 + nachtDanach > regeln.MaxNaechteAmStueck)
            {
                grund = $"wären {nachtVor + 1 + nachtDanach} Nächte am Stück (höchstens {regeln.MaxNaechteAmStueck})";
                return false;
            }

            // Nach der letzten Nacht der Folge müssen die vorgeschriebenen Tage frei bleiben.
            var ende = tag.AddDays(nachtDanach);
            // Example: with FreieTageNachNacht 2 and nights today and tomorrow, the two days after
            // tomorrow must have no duty.
            for (int t = 1; t <= regeln.FreieTageNachNacht; t++)
            {
                // Any duty there fails, even another night, because the run of nights ends at ende
                // by construction.
                if (index.Dienst(person, ende.AddDays(t)) != null)
                {
                    // The reported day is the first blocked one, not every one.
                    grund = $"nach Nachtdiensten {regeln.FreieTageNachNacht} Tage frei – am {ende.AddDays(t):dd.MM.} ist schon ein Dienst";
                    return false;
                }
            }
        }

        // Liegt kurz davor ein Nachtdienst, ist dieser Dienst zu früh.
        if (NachNachtZuFrueh(index, person, tag, schicht))
        {
            // Same wording as the check above, so the user sees one kind of message for both
            // directions.
            grund = $"nach Nachtdiensten {regeln.FreieTageNachNacht} Tage frei";
            return false;
        }

        // Höchstens 48 Stunden in der Kalenderwoche.
        var montag = Montag(tag);
        // Starts with the candidate's hours. The loop skips tag, so an existing duty there is
        // replaced in the sum, not added twice.
        double woche = schicht.Stunden;
        // Weeks run Monday to Sunday, as given by Montag, and may reach into the neighbouring
        // month.
        for (int w = 0; w < 7; w++)
        {
            var wochentag = montag.AddDays(w);
            if (wochentag != tag)
                woche += index.Dienst(person, wochentag)?.Stunden ?? 0;
        }
        // The 0.01 margin lets exactly 48 hours pass.
        if (woche > 48.01)
        {
            grund = $"wären {woche:0.#} Std. in dieser Woche (höchstens 48)";
            return false;
        }

        // Callers may use grund unconditionally, so it is set to empty on success rather than left
        // unset.
        grund = "";
        return true;
    }

    /// <summary>
    /// Ob der Dienst in die freien Tage nach einem Nachtdienst fällt: Ist der nächste Dienst
    /// davor (innerhalb von <c>FreieTageNachNacht</c> Tagen) eine Nacht, ist es zu früh – es sei
    /// denn, es geht direkt am Folgetag mit einer weiteren Nacht weiter.
    /// </summary>
    public static bool NachNachtZuFrueh(Planindex index, Mitarbeiter person, DateTime tag, Schichtart schicht)
    {
        // With zero required free days the loop does not run and nothing is too early.
        var anzahl = index.Regeln.FreieTageNachNacht;
        // Looks back day by day for the nearest earlier duty within the window.
        for (int t = 1; t <= anzahl; t++)
        {
            // Days without a duty are skipped, so free or absent days do not shorten the window.
            var vorher = index.Dienst(person, tag.AddDays(-t));
            if (vorher == null)
                continue;
            // The nearest earlier duty decides alone: if it is not a night, older nights within
            // the window are not looked at.
            if (!vorher.IstNacht)
                return false;
            // Only a night directly on the previous day may be followed by another night. Example:
            // a night two days ago, yesterday free and a night today is still too early when
            // FreieTageNachNacht is 2.
            if (t == 1 && schicht.IstNacht) // Nächte in Folge
                return false;
            return true;
        }

        // No duty in the window at all means no restriction.
        return false;
    }

    /// <summary>
    /// Ein gewöhnlich freier Tag: kein Dienst, nicht abwesend, und entweder nichts eingetragen
    /// oder ein Frei, das kein Wunschfrei ist.
    /// </summary>
    public static bool NormalFrei(Planindex index, Mitarbeiter person, DateTime tag)
    {
        // A duty or an absence always means the day is not an ordinary free day.
        if (index.Dienst(person, tag) != null || person.IstAbwesend(tag))
            return false;
        // The raw entry is needed here, because a wish-free or vacation entry is not a duty and
        // would not show up through Dienst.
        var eintrag = index.Eintrag(person.Id, tag);
        // A completely empty day counts as ordinary free.
        if (eintrag == null)
            return true;
        // An entry whose name matches no configured kind is treated as free.
        var art = index.Einstellungen.Art(eintrag.Schicht);
        // The expression reads as art == null || (IstFrei && !IstWunsch). Vacation, sickness and
        // wish-free therefore return false, which lets callers exempt such blocks.
        return art == null || art.IstFrei && !art.IstWunsch;
    }

    /// <summary>
    /// Prüft, ob ein Dienst an diesem Tag auf einer Seite einen freien Block zwischen zwei
    /// Diensten übrig ließe, der kürzer ist als <c>MindestFreiAmStueck</c>. Blöcke, in denen
    /// Urlaub, Krank oder Wunschfrei liegen, zählen nicht.
    /// </summary>
    public static bool RhythmusOk(Planindex index, Mitarbeiter person, DateTime tag, out string grund)
    {
        // Mindestens ein freier Tag am Stück: keine Regel
        grund = "";
        // Only blocks shorter than this minimum are flagged.
        int mindest = index.Regeln.MindestFreiAmStueck;
        // A minimum of 0 or 1 can never be undercut by a block that exists, so no check is needed.
        if (mindest <= 1)
            return true;

        // Whole days only, so AddDays steps cleanly.
        tag = tag.Date;
        // Checks the free stretch before the day (-1) and after it (+1) separately; the first
        // failing side decides the reason.
        foreach (var richtung in new[] { -1, +1 })
        {
            // frei counts duty-free days walking away from tag, but never beyond mindest; a longer
            // stretch is fine anyway.
            int frei = 0;
            // nurNormalFrei stays true only while every day in the stretch is an ordinary free day.
            bool nurNormalFrei = true;
            var nachbar = tag.AddDays(richtung);
            // The walk stops at the first duty or once the stretch is long enough.
            while (frei < mindest && index.Dienst(person, nachbar) == null)
            {
                // A vacation, sickness, absence or wish-free day in the stretch marks the block as
                // exempt.
                if (!NormalFrei(index, person, nachbar))
                    nurNormalFrei = false;
                frei++;
                nachbar = nachbar.AddDays(richtung);
            }

            // Flags only a short stretch that is actually closed by a duty on its far side. frei
            // == 0 means the neighbour itself has a duty, so no gap forms. Example: with mindest
            // 2, a free day tomorrow and a duty the day after give frei 1 and fail.
            if (frei > 0 && frei < mindest && nurNormalFrei && index.Dienst(person, nachbar) != null)
            {
                // The singular wording for one day omits the minimum.
                grund = frei == 1
                    ? "hätte dann nur 1 Tag frei zwischen zwei Diensten"
                    : $"hätte dann nur {frei} Tage frei zwischen zwei Diensten (mindestens {mindest})";
                // The other side is not checked once one side fails.
                return false;
            }
        }

        // Both sides passed, or neither side forms a closed short gap.
        return true;
    }

    /// <summary>Normal freie Tage direkt vor dem Tag, begrenzt auf 40.</summary>
    public static int FreiVorher(Planindex index, Mitarbeiter person, DateTime tag)
    {
        // Counting starts at the day before tag.
        int frei = 0;
        // Stops at the first day that is not ordinary free, or at 40, so long vacations do not
        // count as free time.
        while (frei < 40 && NormalFrei(index, person, tag.AddDays(-frei - 1)))
            frei++;
        // Used by Bewerten to reward ending long free stretches.
        return frei;
    }

    // --- Dienstplan erstellen ---

    private readonly record struct Variante(int Startwert, int BlockAb, double Gleich);

    /// <summary>
    /// Einstellungen, mit denen die Planung nacheinander versucht wird: Startwert der
    /// Streuung, ab wie vielen Tagen am Stück ein Block teurer wird, und wie stark gleiche
    /// Schichten hintereinander bevorzugt werden.
    /// </summary>
    private static readonly Variante[] Varianten =
    [
        new(0, 4, 15),
        new(1, 3, 10),
        new(2, 4, 8),
        new(3, 3, 15),
        new(4, 5, 12),
        new(5, 3, 6)
    ];

    /// <summary>
    /// Working copy of one employee for a single planning run. It is built by NeuePerson, and Plan
    /// must be raised by the hours of every entry written so the hour checks stay correct.
    /// </summary>
    private sealed class Person
    {
        /// <summary>
        /// The employee record this entry works for.
        /// </summary>
        public Mitarbeiter M = null!;
        /// <summary>
        /// Target hours for the month, possibly shifted by the previous balance (see NeuePerson),
        /// never below zero.
        /// </summary>
        public double Soll;
        /// <summary>
        /// Running planned hours; the constraint checks and scores compare this against Soll.
        /// </summary>
        public double Plan;
        /// <summary>
        /// FreiAb[t] is the number of open days from day t to the month's end. It has one extra
        /// slot that stays 0 so the suffix sum needs no bounds check, and it is filled once by
        /// NeuePerson.
        /// </summary>
        public int[] FreiAb = null!;
        /// <summary>
        /// Number of nights so far this month; Bewerten adds 4 per night for staff who are not
        /// permanent night workers.
        /// </summary>
        public int Naechte;
        /// <summary>
        /// Late duties so far, counted by Lage; TourVergeben penalises this steeply above 3.
        /// </summary>
        public int Spaet;
        /// <summary>
        /// Duties on public holidays so far; each adds 20 to the score for another holiday duty.
        /// </summary>
        public int FeiertagsDienste;
        /// <summary>
        /// Weekend and holiday duties of the past 91 days above or below the team average, per 35
        /// weekly hours; zero unless GerechtigkeitVorher ran.
        /// </summary>
        public double WochenendeMehr;
        /// <summary>
        /// Same as WochenendeMehr, for late duties.
        /// </summary>
        public double SpaetMehr;
        /// <summary>
        /// Holds the Saturday of each worked weekend, so Saturday and Sunday of one weekend count
        /// once.
        /// </summary>
        public HashSet<DateTime> Wochenenden = [];
        /// <summary>
        /// Patient visits assigned to this employee, used to prefer shifts that cover their own
        /// patients.
        /// </summary>
        public List<(Besuchszeit, Patient)> Stamm = [];
    }

    /// <summary>
    /// Shared state of one PlanenEinmal run. It is rebuilt for every Variante so no counter leaks
    /// between variants.
    /// </summary>
    private sealed class Kontext
    {
        /// <summary>
        /// Scoring weights and tie-break seed of this run.
        /// </summary>
        public Variante V;
        public Datenbestand Daten = null!;
        /// <summary>
        /// Reads and writes the month's entries. Every placement goes through it, so later checks
        /// see earlier placements.
        /// </summary>
        public Planindex Index = null!;
        public DienstplanEinstellungen E = null!;
        public DienstplanRegeln R = null!;
        public DateTime Start;
        /// <summary>
        /// Number of days in the month; day offsets t run from 0 to Tage-1.
        /// </summary>
        public int Tage;
        /// <summary>
        /// Public-holiday flag per day offset, computed once for the whole run.
        /// </summary>
        public bool[] Feiertag = null!;
        /// <summary>
        /// Shifts with staffing demand that the planner assigns, as returned by PlanDienste.
        /// </summary>
        public List<Schichtart> Dienste = [];
        /// <summary>
        /// Active tours that have a shift kind with the same name, so each tour has hours and
        /// times.
        /// </summary>
        public List<Tour> Touren = [];
        /// <summary>
        /// Everyone who may be planned automatically.
        /// </summary>
        public List<Person> Personen = [];
        /// <summary>
        /// The nurses among Personen; only they fill shift demand in Besetzen.
        /// </summary>
        public List<Person> Pflege = [];
        /// <summary>
        /// All active nurses, including those excluded from automatic planning, because their
        /// hand-set duties still count toward demand in Besetzt.
        /// </summary>
        public List<Mitarbeiter> AllePflege = [];
        /// <summary>
        /// Collects counts and messages for the user.
        /// </summary>
        public PlanErgebnis Ergebnis = null!;
    }

    /// <summary>
    /// Erstellt den Dienstplan für den Monat neu. Probiert mehrere Varianten und behält
    /// die mit den wenigsten offenen Lücken und der kleinsten Abweichung vom Soll.
    /// Mit <paramref name="nurLuecken"/> bleiben vom Programm gesetzte Dienste stehen und
    /// es werden nur die offenen Felder besetzt.
    /// </summary>
    public static PlanErgebnis Planen(Datenbestand daten, DateTime monat, bool nurLuecken)
    {
        // Start time, used to report how long planning took.
        var beginn = DateTime.Now;
        // Settings are created if missing, and Ergaenzen is called on them before any rule or
        // shift kind is read.
        daten.Dienstplanung ??= new DienstplanEinstellungen();
        daten.Dienstplanung.Ergaenzen();

        // Bounds of the month, both days inclusive.
        var start = Monatsanfang(monat);
        var ende = start.AddMonths(1).AddDays(-1);

        // Welche Felder geleert worden sind – vor dem Zurücksetzen nachschlagen.
        var geleerte = nurLuecken ? GeleerteFelder(daten, start, ende) : [];

        // Vom Programm gesetzte Einträge des Monats entfernen; bei nurLuecken bleiben
        // dessen Dienste stehen. Der Rest ist der Ausgangsstand jeder Variante.
        daten.Dienstplan.RemoveAll(eintrag =>
            eintrag != null && !(eintrag.Datum.Date < start || eintrag.Datum.Date > ende)
            && eintrag.Automatisch && !(nurLuecken && daten.Dienstplanung!.Art(eintrag.Schicht)?.IstDienst == true));
        // Everything still in the month after the removal: hand-set entries and, with nurLuecken,
        // the program's kept duties. Each entry is copied so every variant can start from the same
        // untouched state.
        var nurHandgesetzt = daten.Dienstplan
            .Where(eintrag => eintrag != null && !(eintrag.Datum.Date < start || eintrag.Datum.Date > ende))
            .Select(eintrag => eintrag.Kopie()).ToList();

        // Employee and day of the program duties kept by nurLuecken.
        var belegt = new HashSet<(Guid, DateTime)>();
        // Only when just gaps are filled are kept program duties marked.
        if (nurLuecken)
        {
            // Only duty kinds are kept and marked; program-set free days were removed above.
            foreach (var alt in nurHandgesetzt.Where(x => x.Automatisch && daten.Dienstplanung!.Art(x.Schicht)?.IstDienst == true))
            {
                // Remembered so the flag can be restored once the best variant is chosen.
                belegt.Add((alt.MitarbeiterId, alt.Datum.Date));
                // Cleared in the snapshot so balancing and the extra-duty steps, which move only
                // automatic entries, leave these duties alone during planning.
                alt.Automatisch = false;
            }
        }

        // Best run so far; stays null only if no variant improved on double.MaxValue.
        PlanErgebnis? ergebnis = null;
        List<DienstEintrag>? ergebnisDienste = null;
        // Lower is better, see the score below.
        double beste = double.MaxValue;
        for (int i = 0; i < Varianten.Length; i++)
        {
            // Removes whatever the previous variant wrote for the month before starting the next
            // one.
            daten.Dienstplan.RemoveAll(eintrag => eintrag != null && eintrag.Datum.Date >= start && eintrag.Datum.Date <= ende);
            // Fresh copies each time, so no variant changes entries that the snapshot or another
            // variant still holds.
            daten.Dienstplan.AddRange(nurHandgesetzt.Select(x => x.Kopie()));

            // abweichung is the sum of absolute differences between plan and target over all
            // planned staff.
            var kandidat = PlanenEinmal(daten, start, ende, Varianten[i], geleerte, out double abweichung);
            // A gap can be missing more than one person, so the missing headcount is summed, not
            // the number of gaps.
            int luecken = kandidat.Luecken.Sum(l => l.Fehlen);
            // One missing person weighs as much as 1000 hours of deviation. Example: 2 missing and
            // 30 hours off gives 2030, which loses to 0 missing and 900 hours off.
            double wert = luecken * 1000.0 + abweichung;
            if (wert < beste)
            {
                beste = wert;
                ergebnis = kandidat;
                // The month's entries are copied because the next variant removes and rebuilds
                // them.
                ergebnisDienste = daten.Dienstplan.Where(eintrag => eintrag != null && eintrag.Datum.Date >= start && eintrag.Datum.Date <= ende).Select(x => x.Kopie()).ToList();
            }

            // Stops at the first variant without gaps, so later variants are not tried even if
            // they would deviate less.
            if (luecken == 0)
                break;
        }

        // Clears the last variant's entries before restoring the winner.
        daten.Dienstplan.RemoveAll(eintrag => eintrag != null && eintrag.Datum.Date >= start && eintrag.Datum.Date <= ende);
        // Falls back to the snapshot if no run was stored.
        daten.Dienstplan.AddRange(ergebnisDienste ?? nurHandgesetzt);

        // Kept program duties that are still in the plan after the winning run.
        var diensteSet = new HashSet<(Guid, DateTime)>();
        // Restores the Automatisch flag cleared before planning.
        foreach (var eintrag in daten.Dienstplan.Where(eintrag => eintrag != null && eintrag.Datum.Date >= start && eintrag.Datum.Date <= ende))
            if (belegt.Contains((eintrag.MitarbeiterId, eintrag.Datum.Date)))
                diensteSet.Add((eintrag.MitarbeiterId, eintrag.Datum.Date));
        // Also marks refilled cleared fields as program-set, but only when they hold a duty kind,
        // so the next run may move or replace them again.
        foreach (var eintrag in daten.Dienstplan.Where(eintrag => eintrag != null && eintrag.Datum.Date >= start && eintrag.Datum.Date <= ende))
            if (diensteSet.Contains((eintrag.MitarbeiterId, eintrag.Datum.Date)) || geleerte.Contains((eintrag.MitarbeiterId, eintrag.Datum.Date)))
                if (daten.Dienstplanung!.Art(eintrag.Schicht)?.IstDienst == true)
                    eintrag.Automatisch = true;

        // ergebnis is non-null because the first variant always beats double.MaxValue.
        ergebnis!.Dauer = DateTime.Now - beginn;

        // The plan itself is left in daten.Dienstplan; the result only reports on it.
        return ergebnis;
    }

    /// <summary>
    /// Leere Felder von Mitarbeitern, deren Monat schon zu mindestens 60 % eingetragen ist.
    /// Diese Felder gelten als bewusst geleert und werden zuerst wieder besetzt.
    /// </summary>
    private static HashSet<(Guid, DateTime)> GeleerteFelder(Datenbestand daten, DateTime start, DateTime ende)
    {
        // Pairs of employee id and day.
        var ergebnis = new HashSet<(Guid, DateTime)>();
        // Built on the data before the reset, so program-set entries still count as set here.
        var index = new Planindex(daten);
        // Days in the range, both ends included.
        int alle = (int)(ende - start).TotalDays + 1;

        // Nur wer nicht von der automatischen Planung ausgenommen ist.
        foreach (var m in daten.Mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name) && m.Dienste != "nicht automatisch planen"))
        {
            var leere = new List<DateTime>();
            int gesetzt = 0;
            // Counts the month day by day.
            for (var tag = start; tag <= ende; tag = tag.AddDays(1))
            {
                // A day with any entry, or one on which the employee is absent, counts as set.
                if (index.Eintrag(m.Id, tag) != null || m.IstAbwesend(tag))
                    gesetzt++;
                else
                    leere.Add(tag);
            }
            // Example: in a 30-day month 18 set days meet the 60% mark and the 12 empty days count
            // as cleared; with 17 set days none do. A fully set month has nothing to add.
            if (leere.Count > 0 && gesetzt >= alle * 0.6)
            {
                foreach (var l in leere)
                    ergebnis.Add((m.Id, l));
            }
        }
        // Empty when nothing qualifies, which GeleerteFuellen accepts.
        return ergebnis;
    }

    /// <summary>
    /// Besetzt geleerte Felder wieder: zuerst mit einer offenen Tour, sonst mit einer Schicht,
    /// deren Bedarf noch offen ist, an Arbeitstagen zuletzt mit einem Zusatzdienst. Was so
    /// besetzt wird, gilt danach als von Hand gesetzt.
    /// </summary>
    private static void GeleerteFuellen(Kontext k, HashSet<(Guid, DateTime)> geleerte)
    {
        // Nothing to do without cleared fields.
        if (geleerte == null || geleerte.Count == 0) return;
        // Cleared fields may take overtime up to the larger of the tolerance and the overtime
        // limit.
        var spielraum = Math.Max(k.R.Toleranz, k.R.MaxUeberstunden);
        // Earlier days first, then by id, so results do not depend on hash-set order.
        var geordnet = geleerte.OrderBy(x => x.Item2).ThenBy(x => x.Item1);

        // Each cleared field gets at most one shift.
        foreach (var (id, tag) in geordnet)
        {
            // Employees excluded from planning have no Person entry and are skipped.
            var p = k.Personen.FirstOrDefault(x => x.M.Id == id);
            if (p == null) continue;
            // Offset into the month; fields outside it are ignored.
            var t = (int)(tag.Date - k.Start).TotalDays;
            if (t < 0 || t >= k.Tage) continue;
            // Other steps may have filled the day since the set was built.
            if (!Verfuegbar(k, p, tag))
                continue; // inzwischen belegt oder abwesend

            // At least 1 hour, so staff with zero weekly hours still get a usable target.
            double soll = Math.Max(1, TagesSoll(p.M));
            // Yesterday's and tomorrow's duties feed the tour continuity bonus below.
            var gestern = k.Index.Dienst(p.M, tag.AddDays(-1));
            var morgen = k.Index.Dienst(p.M, tag.AddDays(1));

            // Lowest score wins; Kandidat replaces the best only with a lower value.
            Schichtart? beste = null;
            double bestwert = double.MaxValue;
            // Holds the reason of the last rejected candidate, reported if nothing fits.
            string grund = "";
            // Checks permission, tour requirement, the hour limit with overtime allowance and the
            // rules, in that order, and stops at the first failure.
            void Kandidat(Schichtart? art, string? anforderung, double wert)
            {
                // Candidates that cannot beat the current best are dropped before any check, so no
                // reason is recorded for them.
                if (art == null || wert >= bestwert) return;
                if (!p.M.Darf(art)) { grund = $"darf {art.KurzText} nicht ({p.M.Dienste})"; return; }
                if (!string.IsNullOrEmpty(anforderung) && !p.M.Erfuellt(anforderung))
                { grund = art.KurzText + " braucht " + anforderung; return; }
                // The 0.01 margin lets an exact hit on the limit pass.
                if (p.Plan + art.Stunden > p.Soll + spielraum + 0.01) { grund = "hätte zu viele Überstunden"; return; }
                if (!RegelnOk(k.Index, p.M, tag, art, out var regelGrund)) { grund = regelGrund; return; }
                beste = art; bestwert = wert;
            }

            // Eine Tour, die er gestern oder morgen schon fährt, wird bevorzugt.
            int Bindung(Tour x) =>
                ((gestern?.TourTeile?.Contains(x.Kuerzel, StringComparer.OrdinalIgnoreCase) ?? false) ? 1 : 0) +
                ((morgen?.TourTeile?.Contains(x.Kuerzel, StringComparer.OrdinalIgnoreCase) ?? false) ? 1 : 0);

            // Offene Touren des Tages, allein oder zusammen mit ihrer Partnertour als Teildienst.
            var faehrt = k.Touren.Where(tour => k.E.FaehrtAm(tour, tag, k.Feiertag[t])).ToList();
            // Only tours that run on this day and have no driver yet are considered.
            foreach (var tour in faehrt)
            {
                if (TourBesetzt(k, tag, tour.Kuerzel)) continue;
                var anforderung = Tourenverwaltung.Anforderung(k.Daten, tour, tag);
                // A tour driven yesterday or tomorrow gains 40 per side, a partner 20, the regular
                // driver 25. Example: the regular driver who drove it yesterday scores -65 before
                // the length term.
                double wert = -Bindung(tour) * 40
                              - (tour.Partner != null && tour.Partner.Contains(p.M.Id) ? 20 : 0)
                              - (tour.StammMitarbeiterId != Guid.Empty && tour.StammMitarbeiterId == p.M.Id ? 25 : 0);
                // The partner tour named by Mit, when it also runs today and is a different tour.
                var zu = faehrt.FirstOrDefault(x => !ReferenceEquals(x, tour) && string.Equals(x.Kuerzel, tour.Mit, StringComparison.OrdinalIgnoreCase));
                // The combined split shift is offered only when both tours are still open.
                if (zu != null && !TourBesetzt(k, tag, zu.Kuerzel))
                {
                    // The shift covering both tours, if one is configured.
                    var teil = k.E.Teildienst(tour, zu);
                    var anforderungZu = Tourenverwaltung.Anforderung(k.Daten, zu, tag);
                    // The combined duty needs the higher of the two requirements by rank.
                    var gemeinsam = Tourenverwaltung.Rang(anforderungZu) > Tourenverwaltung.Rang(anforderung) ? anforderungZu : anforderung;
                    if (teil != null)
                        Kandidat(teil, gemeinsam, wert - Bindung(zu) * 40 - 10 + Math.Abs(teil.Stunden - soll) * 3);
                }
                // The tour as a single shift is always offered as well, so a missing split shift
                // still leaves an option.
                var art = k.E.Art(tour.Kuerzel);
                if (art != null)
                    Kandidat(art, anforderung, wert + Math.Abs(art.Stunden - soll) * 3);
            }

            // Only nurses take open shift demand, and only when no tour fits.
            if (beste == null && p.M.IstPflegekraft)
            {
                foreach (var s in k.Dienste)
                {
                    // Total demand and the skilled-nurse share for this shift and day.
                    int bedarf = k.E.BedarfAm(tag, s.Name, false, k.Feiertag[t]);
                    int bedarfF = k.E.BedarfAm(tag, s.Name, true, k.Feiertag[t]);
                    // A shift qualifies if the total is short, or, for skilled nurses, if the
                    // skilled share is short. Keeping yesterday's shift earns a bonus of 10.
                    if (Besetzt(k, tag, s, false) < bedarf || (p.M.IstFachkraft && Besetzt(k, tag, s, true) < bedarfF))
                        Kandidat(s, null, Math.Abs(s.Stunden - soll) * 3 + (gestern?.Name == s.Name ? -10 : 0));
                }
            }
            // Top-up shifts are used last and never on weekends or public holidays.
            if (beste == null && Feiertage.IstArbeitstag(tag, k.Index.Bundesland))
            {
                // Aims at the remaining hours, at least 2 and at most one day's target. Example:
                // target 7.7 and 3 hours missing give 3; 0.5 missing gives 2.
                double wunsch = Math.Min(soll, Math.Max(2, p.Soll - p.Plan));
                // Only day shifts marked for top-up that have hours and are not tours qualify.
                foreach (var s in k.E.Schichtarten.Where(x => x.IstDienst && x.Auffuellen && !x.IstTour && !x.IstNacht && x.Stunden > 0))
                    Kandidat(s, null, Math.Abs(s.Stunden - wunsch) * 6);
            }

            // The message names the last rejection reason, or says nothing was open.
            if (beste == null)
                k.Ergebnis.GeleertFrei.Add($"{p.M.Name} am {tag:dd.MM.}: {(grund.Length > 0 ? grund : "keine offene Tour, kein offener Bedarf")}");
            else
            {
                // Eintragen keeps Plan and the fairness counters in step with the index.
                Eintragen(k, p, t, beste!);
                var eintrag = k.Index.Eintrag(p.M.Id, tag);
                // Cleared as hand-set so balancing does not move it; Planen restores the flag at
                // the end.
                if (eintrag != null) eintrag.Automatisch = false;
                // Counted for the report.
                k.Ergebnis.GeleertGefuellt++;
            }
        }
    }

    /// <summary>
    /// Ein Planungsdurchgang mit einer Variante: geleerte Felder, dann Touren und
    /// Schichtbedarf Tag für Tag, danach Auffüllen, Ausgleichen und Zusatzdienste; was
    /// übrig bleibt, wird frei.
    /// </summary>
    private static PlanErgebnis PlanenEinmal(Datenbestand daten, DateTime start, DateTime ende, Variante variante, HashSet<(Guid, DateTime)> geleerte, out double abweichung)
    {
        // The ! relies on Planen having created the settings.
        var einstellungen = daten.Dienstplanung!;
        // A new index per variant, built on the data that Planen has just reset.
        var k = new Kontext
        {
            V = variante,
            Daten = daten,
            Index = new Planindex(daten),
            E = einstellungen,
            R = einstellungen.Regeln,
            Start = start,
            Tage = (int)(ende - start).TotalDays + 1,
            Dienste = einstellungen.PlanDienste(),
            Touren = [.. einstellungen.Touren.Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel) && einstellungen.Art(t.Kuerzel) != null)],
            Ergebnis = new PlanErgebnis { Monat = start }
        };

        // Must be filled before Personen, because NeuePerson reads k.Feiertag.
        k.Feiertag = [.. Enumerable.Range(0, k.Tage).Select(t => Feiertage.Ist(start.AddDays(t), k.Index.Bundesland))];
        // All active nurses, including those not planned automatically, for counting demand
        // coverage.
        k.AllePflege = [.. daten.Mitarbeiter.Where(m => m.Aktiv && m.IstPflegekraft)];
        // Only active, named employees not excluded from automatic planning become Person entries.
        k.Personen = [.. daten.Mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name) && m.Dienste != "nicht automatisch planen").Select(m => NeuePerson(k, m))];
        // Order follows daten.Mitarbeiter and is kept in every loop; ties go to the earlier entry.
        k.Pflege = [.. k.Personen.Where(p => p.M.IstPflegekraft)];

        // Reports how many staff took part.
        k.Ergebnis.Personen = k.Personen.Count;

        // Wochenenden und Spätdienste der vergangenen Monate berücksichtigen
        if (k.R.UeberMonateGerecht)
            GerechtigkeitVorher(k);

        // 1. Geleerte Felder zuerst wieder besetzen
        GeleerteFuellen(k, geleerte);

        // 2. Je Tag Touren und Schichtbedarf besetzen, zuerst die Fachkräfte; erst ohne,
        // dann mit Überstunden.
        for (int t = 0; t < k.Tage; t++)
            foreach (bool mitUeberstunden in new[] { false, true })
            {
            // Tours go before shift demand each day, so tour requirements are served first. The
            // outer loop completes both the pass without and the pass with overtime for one day
            // before moving to the next.
            TourenBesetzen(k, t, mitUeberstunden);
            // Skilled-nurse demand first, so skilled nurses are not used up on general slots.
            foreach (var s in k.Dienste) Besetzen(k, t, s, nurFachkraft: true, mitUeberstunden);
            // General demand; Besetzt already counts the skilled nurses placed above.
            foreach (var s in k.Dienste) Besetzen(k, t, s, nurFachkraft: false, mitUeberstunden);
            }

        // 3. Wer noch unter Soll ist, bekommt weitere Dienste.
        if (k.R.SollAuffuellen)
            Auffuellen(k);

        // 4. Dienste zwischen Mitarbeitern verschieben oder tauschen, um die Stunden auszugleichen.
        if (k.R.StundenAusgleichen)
            Ausgleichen(k);

        // 5. Wer dann noch unter Soll ist, bekommt Zusatzdienste.
        if (k.R.ZusatzdiensteVerteilen)
            Zusatzdienste(k);

        // Text describing the rules in force, for display; the minimum free stretch is shown as at
        // least 1.
        k.Ergebnis.RegelText =
            $"Regeln: höchstens {k.R.MaxTageAmStueck} Arbeitstage am Stück, danach mindestens {Math.Max(1, k.R.MindestFreiAmStueck)} Tage frei, " +
            $"möglichst nicht mehr als {k.R.MaxFreiAmStueck} freie Tage am Stück (Urlaub, Krankheit und Wunschfrei ausgenommen).";

        // 6. Alles, was übrig blieb: Frei.
        foreach (var p in k.Personen)
            for (int t = 0; t < k.Tage; t++)
            {
                // Day for offset t.
                var tag = start.AddDays(t);
                // Fills only empty days; hand-set entries and absences are never overwritten.
                if (k.Index.Eintrag(p.M.Id, tag) == null)
                    k.Index.Setzen(p.M.Id, tag, "frei", automatisch: true);
            }

        // Missing staff per shift and day after planning, worked out by Dienstplanpruefer.
        k.Ergebnis.Luecken = Dienstplanpruefer.Luecken(k.Index, daten.Mitarbeiter, start, ende);
        // Sums absolute differences, so being over and being under both count.
        abweichung = 0;
        // Sorted by name so the under-target list reads alphabetically.
        foreach (var p in k.Personen.OrderBy(p => p.M.Name))
        {
            // Recounted from the index rather than taken from p.Plan.
            double plan = PlanStunden(k.Index, p.M, start, ende);
            abweichung += Math.Abs(plan - p.Soll);
            // Only shortfalls of more than 8 hours are reported. Example: target 160 and plan 150
            // adds "name (−10 h)".
            if (plan < p.Soll - 8)
                k.Ergebnis.UnterSoll.Add($"{p.M.Name} ({Differenz(plan - p.Soll)} h)");
        }

        // The entries themselves stay in the index and data; only the report is returned.
        return k.Ergebnis;
    }

    private static Person NeuePerson(Kontext k, Mitarbeiter m)
    {
        // Last day of the month.
        var bis = k.Start.AddDays(k.Tage - 1);
        // Target from working days in the state, before any balance carry-over.
        double soll = Soll(m, k.Start, bis, k.Index.Bundesland);
        if (k.R.StundenkontoAusgleichen)
        {
            // The carry-over is capped at three day targets. Example: 38.5 weekly hours give a day
            // target of 7.7 and a cap of 23.1, so a +30-hour balance lowers the target by only
            // 23.1.
            var grenze = 3 * TagesSoll(m);
            // A positive past balance lowers the target; a negative one raises it by up to the
            // same cap.
            soll -= Math.Max(-grenze, Math.Min(grenze, SaldoVorher(k.Index, m, k.Start)));
            // The target never goes below zero.
            soll = Math.Max(0, soll);
        }

        var person = new Person
        {
            M = m,
            Soll = soll,
            Plan = PlanStunden(k.Index, m, k.Start, bis),
            FreiAb = new int[k.Tage + 1]
        };

        // Walks backwards so each FreiAb value is the one after it plus today.
        for (int t = k.Tage - 1; t >= 0; t--)
        {
            var tag = k.Start.AddDays(t);
            // Offene Tage ab t: nichts eingetragen und nicht abwesend.
            bool frei = k.Index.Eintrag(m.Id, tag) == null && !m.IstAbwesend(tag);
            // Example: open days at offsets 28 and 29 of a 30-day month give FreiAb[29] = 1 and
            // FreiAb[28] = 2.
            person.FreiAb[t] = person.FreiAb[t + 1] + (frei ? 1 : 0);
            // Fairness counters start from duties already in the plan.
            var schicht = k.Index.Dienst(m, tag);
            if (schicht != null)
            {
                if (schicht.IstNacht) person.Naechte++;
                if (schicht.Lage == "Spät") person.Spaet++;
                // Keyed by the Saturday, so a Saturday and a Sunday duty count as one weekend.
                if (IstWochenende(tag)) person.Wochenenden.Add(Samstag(tag));
                if (k.Feiertag[t]) person.FeiertagsDienste++;
            }
        }

        // Only active patients' visits with this employee as the assigned worker.
        foreach (var patient in k.Daten.Patienten.Where(p => p.Aktiv))
            foreach (var besuch in patient.Besuchszeiten.Where(b => b.MitarbeiterId == m.Id))
                person.Stamm.Add((besuch, patient));

        // Callers add it to Personen; Plan must from now on change with every entry written.
        return person;
    }

    /// <summary>
    /// Maps a Sunday to the Saturday before it; any other day stays as it is, so it is meant for
    /// weekend days.
    /// </summary>
    private static DateTime Samstag(DateTime tag) =>
        tag.DayOfWeek == DayOfWeek.Sunday ? tag.Date.AddDays(-1) : tag.Date;

    /// <summary>
    /// Head count of a shift on a day, compared by shift name.
    /// </summary>
    private static int Besetzt(Kontext k, DateTime tag, Schichtart schicht, bool nurFachkraft)
    {
        // Counts only active nurses, including those excluded from automatic planning.
        int anzahl = 0;
        foreach (var m in k.AllePflege)
        {
            // With nurFachkraft only skilled nurses count.
            if (nurFachkraft && !m.IstFachkraft) continue;
            var dienst = k.Index.Dienst(m, tag);
            if (dienst != null && dienst.Name == schicht.Name) anzahl++;
        }
        return anzahl;
    }

    /// <summary>
    /// Fills open slots of one shift on one day with the best-scoring nurse each time.
    /// </summary>
    private static void Besetzen(Kontext k, int t, Schichtart schicht, bool nurFachkraft, bool mitUeberstunden)
    {
        var tag = k.Start.AddDays(t);
        // Total demand, or only the skilled share when nurFachkraft is set.
        int bedarf = k.E.BedarfAm(tag, schicht.Name, nurFachkraft, k.Feiertag[t]);
        // No demand means nothing to fill.
        if (bedarf <= 0) return;
        // Already staffed slots, hand-set ones included, reduce what is to be filled.
        int vorhanden = Besetzt(k, tag, schicht, nurFachkraft);
        // The first pass allows only the tolerance, the second the larger overtime limit.
        double spielraum = mitUeberstunden
            ? Math.Max(k.R.Toleranz, k.R.MaxUeberstunden)
            : k.R.Toleranz;

        // One person per missing slot; each placement is visible to the next search through the
        // index and Plan.
        for (; vorhanden < bedarf; vorhanden++)
        {
            Person? beste = null;
            double bestWert = double.MaxValue;
            foreach (var p in k.Pflege)
            {
                // Only skilled nurses when the skilled share is being filled.
                if (nurFachkraft && !p.M.IstFachkraft) continue;
                // Hard limits first; the score only ranks valid candidates.
                if (!Moeglich(k, p, t, schicht, spielraum)) continue;
                double wert = Bewerten(k, p, t, schicht, nurFachkraft);
                if (wert < bestWert)
                {
                    bestWert = wert;
                    beste = p;
                }
            }

            // No valid candidate left: the slot stays open and shows up later as a gap.
            if (beste == null) break;
            Eintragen(k, beste, t, schicht);
            // Records who went beyond the tolerance; the same name can be added more than once.
            if (mitUeberstunden && beste.Plan > beste.Soll + k.R.Toleranz + 0.01)
                k.Ergebnis.Ueberstunden.Add(beste.M.Name);
        }
    }

    /// <summary>Ob an diesem Tag schon ein aktiver Mitarbeiter einen Dienst hat, zu dem diese Tour gehört.</summary>
    private static bool TourBesetzt(Kontext k, DateTime tag, string kuerzel)
    {
        // Looks at all active employees, not only planned ones, so a hand-set tour blocks it too.
        foreach (var m in k.Daten.Mitarbeiter)
        {
            if (!m.Aktiv) continue;
            var dienst = k.Index.Dienst(m, tag);
            // A duty counts if any of its tour parts matches the code, ignoring case.
            if (dienst != null && dienst.IstTour && dienst.TourTeile.Any(x => string.Equals(x, kuerzel, StringComparison.OrdinalIgnoreCase)))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Besetzt die Touren eines Tages. Touren mit Partnertour werden möglichst als gemeinsamer
    /// Teildienst vergeben, sonst einzeln.
    /// </summary>
    private static void TourenBesetzen(Kontext k, int t, bool mitUeberstunden)
    {
        // Nothing to do without tours.
        if (k.Touren.Count == 0) return;
        var tag = k.Start.AddDays(t);
        // Same overtime allowance as in Besetzen.
        double spielraum = mitUeberstunden ? Math.Max(k.R.Toleranz, k.R.MaxUeberstunden) : k.R.Toleranz;

        // Touren, die an diesem Tag fahren.
        var faehrt = k.Touren.Where(tour => k.E.FaehrtAm(tour, tag, k.Feiertag[t])).ToList();
        // Touren, die als Partnertour einer anderen mitgefahren werden.
        var zweite = new HashSet<Tour>();
        // Finds a running tour by code, ignoring case; an empty code gives null.
        Tour? TourZu(string? kuerzel) => string.IsNullOrEmpty(kuerzel) ? null : faehrt.FirstOrDefault(x => string.Equals(x.Kuerzel, kuerzel, StringComparison.OrdinalIgnoreCase));
        // Marks every tour that some other running tour names as its partner.
        foreach (var tour in faehrt)
        {
            var zu = TourZu(tour.Mit);
            // A tour naming itself is not a partner pair.
            if (zu != null && !ReferenceEquals(zu, tour))
                zweite.Add(zu);
        }

        // Höchste Anforderung zuerst, Touren mit Partnertour vor einzelnen, dann nach Dienstbeginn.
        foreach (var (tour, zu, anforderung, art) in faehrt
                     .Where(tour => !zweite.Contains(tour) || !faehrt.Any(x => !ReferenceEquals(x, tour) && ReferenceEquals(TourZu(x.Mit), tour) && !zweite.Contains(x)))
                     .Select(tour =>
                     {
                         // Partner of this tour, if it runs today.
                         var zu = TourZu(tour.Mit);
                         // Self-reference is ignored.
                         if (ReferenceEquals(zu, tour)) zu = null;
                         // The requirement of the pair is the higher-ranked of the two.
                         var anforderung = Tourenverwaltung.Anforderung(k.Daten, tour, tag);
                         if (zu != null)
                         {
                             var a = Tourenverwaltung.Anforderung(k.Daten, zu, tag);
                             // Rank decides which requirement is stricter.
                             if (Tourenverwaltung.Rang(a) > Tourenverwaltung.Rang(anforderung)) anforderung = a;
                         }
                         // Tours without a shift kind are dropped by the next filter.
                         return (tour, zu, anforderung, art: k.E.Art(tour.Kuerzel));
                     })
                     .Where(x => x.art != null)
                     .OrderByDescending(x => Tourenverwaltung.Rang(x.anforderung))
                     .ThenByDescending(x => x.zu != null)
                     .ThenBy(x => x.art!.DienstBeginn(tag))
                     .ToList())
        {
            // Checked fresh for each tour, because earlier placements in this loop may already
            // cover it.
            bool offen = !TourBesetzt(k, tag, tour.Kuerzel);
            // The partner tour may have been taken as part of an earlier pair.
            bool zuOffen = zu != null && !TourBesetzt(k, tag, zu.Kuerzel);
            if (offen && zuOffen)
            {
                // The split shift covering both tours, if configured.
                var teil = k.E.Teildienst(tour, zu!);
                // Both tours go to one person in the split shift; on success the pair is done.
                if (teil != null && TourVergeben(k, t, [tour, zu!], teil, anforderung, spielraum, mitUeberstunden, faehrt)) continue;
                // In the pass without overtime a pair with a split shift stays together; only the
                // overtime pass may give the two tours out separately.
                if (teil != null && !mitUeberstunden) continue; // im ersten Durchgang den Teildienst nicht aufteilen
            }
            // The single tour needs only its own requirement, not the pair's.
            if (offen) TourVergeben(k, t, [tour], art!, Tourenverwaltung.Anforderung(k.Daten, tour, tag), spielraum, mitUeberstunden, faehrt);
            // Checked again because the shift just given for the first tour may already cover the
            // partner tour.
            if (zuOffen && !TourBesetzt(k, tag, zu!.Kuerzel)) { var artZu = k.E.Art(zu!.Kuerzel); if (artZu != null) TourVergeben(k, t, [zu!], artZu, Tourenverwaltung.Anforderung(k.Daten, zu!, tag), spielraum, mitUeberstunden, faehrt); }
        }
    }

    /// <summary>Vergibt einen Tourdienst an den am besten passenden Mitarbeiter, der die Anforderung erfüllt.</summary>
    private static bool TourVergeben(Kontext k, int t, Tour[] touren, Schichtart art, string anforderung,
        double spielraum, bool mitUeberstunden, List<Tour> faehrtHeute)
    {
        // Looks at every planned person, not only nurses, because some tours need no nursing
        // skill.
        var tag = k.Start.AddDays(t);
        // Lowest score wins; ties go to the earlier person in Personen.
        Person? beste = null;
        double bestWert = double.MaxValue;
        foreach (var p in k.Personen)
        {
            // The requirement and all hard limits must hold before scoring.
            if (!p.M.Erfuellt(anforderung) || !Moeglich(k, p, t, art, spielraum)) continue;
            // A requirement of Pflegefachkraft suppresses Bewerten's +12 for using a skilled
            // nurse.
            double wert = Bewerten(k, p, t, art, anforderung == "Pflegefachkraft");
            var gestern = k.Index.Dienst(p.M, tag.AddDays(-1));
            // Driving one of these tours yesterday earns 40 for continuity.
            if (gestern != null && gestern.IstTour && touren.Any(tour => gestern.TourTeile.Any(x => string.Equals(x, tour.Kuerzel, StringComparison.OrdinalIgnoreCase)))) wert -= 40;
            // The regular driver of any of the tours earns 35.
            if (touren.Any(tour => tour.StammMitarbeiterId != Guid.Empty && tour.StammMitarbeiterId == p.M.Id)) wert -= 35;
            // Bei "beliebig" die Pflegekräfte für anspruchsvollere Dienste schonen.
            if (anforderung == "beliebig" && p.M.IstPflegekraft) wert += 8;
            // Touren mit festen Partnern: Partner bevorzugen, Springer ein wenig, andere nachrangig.
            if (touren.Any(tour => tour.Partner != null && tour.Partner.Count > 0))
            {
                if (touren.Any(tour => tour.Partner != null && tour.Partner.Contains(p.M.Id)))
                    wert -= IstWochenende(tag) && VorigesWochenendeGearbeitet(k, p.M, Samstag(tag)) ? 5 : 45;
                else if (p.M.Springer) wert -= 5;
                else wert += 30;
            }
            // Partner einer anderen, noch offenen Tour des Tages für diese aufheben.
            foreach (var g in faehrtHeute) if (!touren.Contains(g) && g.Partner != null && g.Partner.Contains(p.M.Id) && !TourBesetzt(k, tag, g.Kuerzel)) { wert += 30; break; }
            // Late duties cost 10 each and a further 30 each beyond three. Example: 5 late duties
            // add 50 + 60 = 110.
            if (HatSpaet(art)) wert += p.Spaet * 10 + Math.Max(0, p.Spaet - 3) * 30;
            // Strictly lower replaces, so earlier persons win ties.
            if (wert < bestWert) { bestWert = wert; beste = p; }
        }
        // false tells TourenBesetzen that nobody could take it.
        if (beste == null) return false;
        // Eintragen updates Plan and the fairness counters.
        Eintragen(k, beste, t, art);
        if (mitUeberstunden && beste.Plan > beste.Soll + k.R.Toleranz + 0.01)
            k.Ergebnis.Ueberstunden.Add(beste.M.Name);
        // A person was found and entered.
        return true;
    }

    /// <summary>Ob der Mitarbeiter diese Schicht an dem Tag übernehmen kann.</summary>
    private static bool Moeglich(Kontext k, Person p, int t, Schichtart schicht, double spielraum)
    {
        // Day for offset t.
        var tag = k.Start.AddDays(t);
        // The employee's allowed shift kinds come first.
        if (!p.M.Darf(schicht)) return false;
        var eintrag = k.Index.Eintrag(p.M.Id, tag);
        // Any entry, even a free day or wish-free, blocks automatic placement.
        if (eintrag != null) return false;           // schon etwas eingetragen
        if (p.M.IstAbwesend(tag)) return false;      // abwesend
        // Overtime beyond the tolerance is scaled by weekly hours relative to 38.5 and never drops
        // below the tolerance. Example: 10 hours allowed and 19.25 weekly hours give 5.
        if (spielraum > k.R.Toleranz) spielraum = Math.Max(k.R.Toleranz, spielraum * Math.Min(1, p.M.Wochenstunden / 38.5));
        // The 0.01 margin lets an exact hit pass.
        if (p.Plan + schicht.Stunden > p.Soll + spielraum + 0.01) return false;
        // The rules are checked before the rhythm, and no reason is kept for either.
        if (!RegelnOk(k.Index, p.M, tag, schicht, out _)) return false;
        // The result of the rhythm check is the final answer.
        return RhythmusOk(k.Index, p.M, tag, out _);
    }

    /// <summary>
    /// Open means no entry at all and no absence.
    /// </summary>
    private static bool Verfuegbar(Kontext k, Person p, DateTime tag) =>
        k.Index.Eintrag(p.M.Id, tag) == null && !p.M.IstAbwesend(tag);

    /// <summary>
    /// Wie gut passt dieser Mitarbeiter auf diesen Dienst? Niedriger ist besser. Bewertet
    /// werden fehlende Stunden, Blöcke am Stück, freie Tage davor, Wochenenden, Feiertage,
    /// Nacht- und Spätdienste sowie die eigenen Patienten.
    /// </summary>
    private static double Bewerten(Kontext k, Person p, int t, Schichtart schicht, bool nurFachkraft)
    {
        // Scores are only compared within one candidate search, so only differences between them
        // matter.
        var tag = k.Start.AddDays(t);
        var m = p.M;
        double wert = 0;
        // Hours still missing; negative when the person is already over target.
        double luecke = p.Soll - p.Plan;
        // At least 1 so the division below never divides by zero.
        int frei = Math.Max(1, p.FreiAb[t]);
        // Day target, at least 1 hour.
        double soll = Math.Max(1, TagesSoll(m));
        // Fehlende Stunden im Verhältnis zu den noch offenen Tagen; wer schon darüber liegt, wird teuer.
        if (luecke >= 0) wert -= luecke / (frei * soll) * 100;
        else wert += 40 + (-luecke) / Math.Max(20, p.Soll) * 400;

        // Schichtlänge nahe am Tagessoll.
        wert += Math.Abs(schicht.Stunden - TagesSoll(m)) * 3;

        // Fachkräfte für Fachkraftbedarf aufheben.
        if (!nurFachkraft && m.IstFachkraft) wert += 12;

        // Blöcke: gleiche Schicht wie gestern bevorzugt, zu lange Blöcke teurer, lange Freizeiten beenden.
        var gestern = k.Index.Dienst(m, tag.AddDays(-1));
        // Duty days directly before tag, up to 40.
        int amStueck = 0;
        while (amStueck < 40 && k.Index.Dienst(m, tag.AddDays(-amStueck - 1)) != null) amStueck++;
        if (gestern != null)
        {
            // Staying on yesterday's shift earns the variant's Gleich bonus; any other shift earns
            // 5.
            wert -= gestern.Name == schicht.Name ? k.V.Gleich : 5;
            // Runs at or beyond BlockAb cost 12 per extra day. Example: BlockAb 4 and a run of 5
            // add 24.
            if (amStueck >= k.V.BlockAb) wert += (amStueck - k.V.BlockAb + 1) * 12;
        }
        else
        {
            // A free day before and a blocked but duty-free day after would make a lone duty day,
            // which costs 15.
            if (!Verfuegbar(k, p, tag.AddDays(1)) && k.Index.Dienst(m, tag.AddDays(1)) == null)
                wert += 15;
            // Ordinary free days directly before tag.
            int freiDavor = FreiVorher(k.Index, m, tag);
            // At least 2, matching ZuLangFrei.
            int maxFrei = Math.Max(2, k.R.MaxFreiAmStueck);
            // Ending long free stretches is strongly rewarded. Example with a limit of 4: 4 free
            // days give -80, 5 give -120, 3 give -30, and 2 give -8 if the minimum free stretch is
            // 2.
            if (freiDavor >= maxFrei)
                wert -= 80 + (freiDavor - maxFrei) * 40;
            else if (freiDavor == maxFrei - 1)
                wert -= 30;
            else if (freiDavor >= Math.Max(2, k.R.MindestFreiAmStueck))
                wert -= 8;
        }

        // Wochenenden, Feiertage und Spätdienste gerecht verteilen.
        if (IstWochenende(tag) || k.Feiertag[t]) wert += p.WochenendeMehr * 4;
        // Staff with more late duties than average in the past quarter are pushed away from late
        // shifts.
        if (HatSpaet(schicht)) wert += p.SpaetMehr * 4;
        if (IstWochenende(tag))
        {
            // Key of this weekend in the Wochenenden set.
            var sonnabend = Samstag(tag);
            // This weekend is left out, so a Sunday after a worked Saturday is not charged twice.
            int anzahl = p.Wochenenden.Count(w => w != sonnabend);
            // Each other worked weekend this month adds 20.
            wert += anzahl * 20;
            // Nach einem gearbeiteten Wochenende möglichst ein freies.
            if (k.R.WochenendenGerecht)
                if (VorigesWochenendeGearbeitet(k, m, sonnabend)) wert += 60;
            // Working Sunday after Saturday keeps the weekend in one piece and is rewarded.
            if (tag.DayOfWeek == DayOfWeek.Sunday && k.Index.Dienst(m, tag.AddDays(-1)) != null) wert -= 60;
            // A Saturday duty gets penalised when Sunday is already taken, or when the run would
            // break the limit by working Sunday too.
            if (tag.DayOfWeek == DayOfWeek.Saturday)
            {
                // A Saturday alone, with Sunday already booked or absent, costs 15.
                if (!Verfuegbar(k, p, tag.AddDays(1))) wert += 15;   // Sonntag schon belegt
                else if (amStueck + 2 > k.R.MaxTageAmStueck) wert += 25;
            }
        }
        // Each earlier holiday duty this month adds 20.
        if (k.Feiertag[t]) wert += p.FeiertagsDienste * 20;

        // Nachtdienste: Dauernachtwachen und Nächte in Folge bevorzugt.
        if (schicht.IstNacht)
        {
            // The Dienste text must match exactly for the bonus.
            if (m.Dienste == "nur Nacht (Dauernachtwache)") wert -= 40;
            else wert += p.Naechte * 4;
            // Night after night is preferred over scattered nights.
            if (gestern != null && gestern.IstNacht) wert -= 35;
        }
        else if (m.Dienste == "nur Früh" || m.Dienste == "nur Spät")
            wert -= 5;

        // Eigene Patienten, deren Besuch in diese Schicht fällt.
        foreach (var (besuch, patient) in p.Stamm)
        {
            if (!besuch.GiltAm(tag.DayOfWeek)) continue;
            if (patient.Aufnahmedatum.Date > tag) continue;
            // A visit counts only if it is due on this weekday and the patient was already
            // admitted; duration is at least 5 minutes. A shift covering the visit scores -10,
            // otherwise +4.
            wert += schicht.Passt(besuch.Startzeit, besuch.Startzeit + TimeSpan.FromMinutes(Math.Max(5, besuch.DauerMinuten))) ? -10 : 4;
        }

        // Kleine Streuung, damit bei Gleichstand nicht immer derselbe vorne liegt.
        wert += Streuung(m.Id, tag, k.V.Startwert);

        // Lower is better.
        return wert;
    }

    private static bool VorigesWochenendeGearbeitet(Kontext k, Mitarbeiter m, DateTime samstag)
    {
        // The Saturday of the week before.
        var vorig = samstag.AddDays(-7);
        // Either day of the previous weekend counts as worked.
        return k.Index.Dienst(m, vorig) != null || k.Index.Dienst(m, vorig.AddDays(1)) != null;
    }

    /// <summary>Scheinbar zufälliger Wert zwischen 0 und 3, stabil je Mitarbeiter, Tag und Variante.</summary>
    private static double Streuung(Guid id, DateTime tag, int startwert)
    {
        // Built from id, year, day of the year and the variant seed, so each variant breaks ties
        // differently.
        int signal = id.GetHashCode() * 31 + tag.Year * 1000 + tag.DayOfYear * 7919 + startwert * 104729;
        unchecked
        {
            // Durchmischung, damit benachbarte Werte nicht dasselbe Ergebnis liefern
            int w = (signal ^ (signal >> 13)) * 1540483477;
            // The masked value is non-negative, so % 300 gives 0 to 299 and the result is 0 to
            // 2.99. Example: a mixed value of 12345 gives 45 and returns 0.45.
            return ((w ^ (w >> 15)) & int.MaxValue) % 300 / 100.0;
        }
    }

    /// <summary>
    /// The single step that writes a shift and updates Plan and every counter of the person at
    /// once.
    /// </summary>
    private static void Eintragen(Kontext k, Person p, int t, Schichtart schicht)
    {
        var tag = k.Start.AddDays(t);
        // Always marked as program-set.
        k.Index.Setzen(p.M.Id, tag, schicht.Name, automatisch: true);
        // Plan must rise here, or later hour checks would let the person exceed the target.
        p.Plan += schicht.Stunden;
        if (schicht.IstNacht) p.Naechte++;
        if (schicht.Lage == "Spät") p.Spaet++;
        // Keyed by Saturday, as in NeuePerson.
        if (IstWochenende(tag)) p.Wochenenden.Add(Samstag(tag));
        if (k.Feiertag[t]) p.FeiertagsDienste++;
        // Counts every call, including ones rolled back later in EinzelZweiFrueh, which subtracts
        // again.
        k.Ergebnis.NeueDienste++;
    }

    /// <summary>
    /// Wer unter seinem Soll liegt, bekommt weitere Dienste auf offenen Tagen. Pflegekräfte
    /// nur in Schichten mit Bedarf, andere nur an Arbeitstagen.
    /// </summary>
    private static void Auffuellen(Kontext k)
    {
        // Largest shortfall first. ToList takes a snapshot, so Plan changes do not reorder the
        // loop.
        foreach (var p in k.Personen.OrderByDescending(x => x.Soll - x.Plan).ToList())
        {
            // Only shifts with demand that this person may work.
            var erlaubt = k.Dienste.Where(s => p.M.Darf(s)).ToList();
            // No allowed shift means nothing to add.
            if (erlaubt.Count == 0) continue;
            // Nurses fill shift demand; everyone else fills working days.
            bool istPflegekraft = p.M.IstPflegekraft;
            // Continues while the shortfall is at least the shortest allowed shift minus the
            // tolerance, at most 40 times. Example: shortest 6 hours, tolerance 2: 4.5 missing
            // continues, 3.9 stops.
            for (int runde = 0; runde < 40 && p.Soll - p.Plan >= erlaubt.Min(s => s.Stunden) - k.R.Toleranz; runde++)
            {
                // -1 until a fitting day is found.
                int besterTag = -1;
                Schichtart? besteSchicht = null;
                double bestWert = double.MaxValue;
                for (int t = 0; t < k.Tage; t++)
                {
                    var tag = k.Start.AddDays(t);
                    // Checked before availability, so only working days are looked at for staff
                    // without nursing qualification.
                    if (!istPflegekraft && !Feiertage.IstArbeitstag(tag, k.Index.Bundesland)) continue;   // ohne Pflegequalifikation nur an Arbeitstagen
                    if (!Verfuegbar(k, p, tag)) continue;
                    foreach (var s in erlaubt)
                    {
                        // No overtime beyond the tolerance when topping up.
                        if (p.Plan + s.Stunden > p.Soll + k.R.Toleranz + 0.01) continue;
                        double wert;
                        if (istPflegekraft)
                        {
                            // Pflegekraft: nur in Schichten mit Bedarf, die noch nicht stark überbesetzt sind
                            int bedarf = k.E.BedarfAm(tag, s.Name, false, k.Feiertag[t]);
                            // A shift without demand that day is never used.
                            if (bedarf <= 0) continue;
                            int vorher = Besetzt(k, tag, s, false);
                            // Example: demand 2 allows up to 4 people; a fifth is not added.
                            if (vorher >= bedarf * 1.5 + 1) continue;
                            // Lower occupancy is preferred. Example: 3 present against demand 2
                            // scores 75.
                            wert = (double)vorher / bedarf * 50;
                            // Weekends and holidays cost 30 plus 20 per weekend already worked.
                            if (IstWochenende(tag) || k.Feiertag[t]) wert += 30 + p.Wochenenden.Count * 20;
                            // After a worked weekend another weekend costs 60 more.
                            if (IstWochenende(tag) && k.R.WochenendenGerecht && VorigesWochenendeGearbeitet(k, p.M, Samstag(tag))) wert += 60;
                        }
                        else
                        {
                            // Sonst: Tage mit wenigen anderen Nicht-Pflegekräften im Dienst
                            wert = k.Personen.Count(x => !x.M.IstPflegekraft && k.Index.Dienst(x.M, tag) != null) * 10
                                   + (s.Lage == "Spät" ? 5 : 0);
                        }
                        // Neighbouring duties make a block and lower the score.
                        var gestern = k.Index.Dienst(p.M, tag.AddDays(-1));
                        var morgen = k.Index.Dienst(p.M, tag.AddDays(1));
                        // Yesterday's same shift earns 10, any other duty 4.
                        if (gestern != null) wert -= gestern.Name == s.Name ? 10 : 4;
                        if (morgen != null) wert -= morgen.Name == s.Name ? 10 : 4;
                        // An isolated duty day costs 8.
                        if (gestern == null && morgen == null) wert += 8;
                        foreach (var (besuch, patient) in p.Stamm)
                        {
                            if (!besuch.GiltAm(tag.DayOfWeek)) continue;
                            if (patient.Aufnahmedatum.Date > tag) continue;
                            // Same visit rule as in Bewerten, with smaller weights: -6 covered, +3
                            // not.
                            wert += s.Passt(besuch.Startzeit, besuch.Startzeit + TimeSpan.FromMinutes(Math.Max(5, besuch.DauerMinuten))) ? -6 : 3;
                        }
                        // Tie-break noise.
                        wert += Streuung(p.M.Id, tag, k.V.Startwert);
                        // Each day a free stretch would exceed the limit earns 25.
                        wert -= ZuLangFrei(k, p.M, tag) * 25;
                        // The cheap comparison runs before the costly rule checks.
                        if (wert >= bestWert) continue;
                        // The rules are checked only for a candidate that would win.
                        if (!RegelnOk(k.Index, p.M, tag, s, out _)) continue;
                        if (!RhythmusOk(k.Index, p.M, tag, out _)) continue;
                        bestWert = wert;
                        besterTag = t;
                        besteSchicht = s;
                    }
                }
                // No valid day left: stop for this person.
                if (besteSchicht == null) break;
                // One shift per round; the next round sees it through the index and Plan.
                Eintragen(k, p, besterTag, besteSchicht);
            }
        }
    }

    /// <summary>
    /// Gleicht die Stunden aus: Dienste wandern von Mitarbeitern über ihrem Soll zu solchen
    /// darunter, oder zwei Mitarbeiter tauschen ihre Dienste eines Tages, wenn die
    /// quadratische Abweichung vom Soll damit deutlich sinkt. Bis zu sechs Runden.
    /// </summary>
    private static void Ausgleichen(Kontext k)
    {
        // Transfers never push the receiver beyond target plus tolerance.
        var spielraum = k.R.Toleranz;
        // Squared deviation, so large deviations count most. Example: moving 8 hours from +8 to -8
        // takes 64 + 64 down to 0, a gain of 128.
        double Quadrat(Person pc, double plan) => (plan - pc.Soll) * (plan - pc.Soll);

        // Remembers each tour shift's requirement per shift and day for the whole call.
        var anforderungen = new Dictionary<(string, DateTime), string>();

        // Anforderung einer Tour-Schicht: die höchste ihrer Teiltouren, je Schicht und Tag gemerkt.
        string? TourAnforderung(Schichtart s, DateTime tag)
        {
            // Non-tour shifts have no tour requirement.
            if (!s.IstTour) return null;
            // Cached value from an earlier call.
            if (anforderungen.TryGetValue((s.Name, tag), out var a)) return a;
            // Start from the lowest requirement and raise it per part.
            string r = "beliebig";
            foreach (var teil in s.TourTeile)
            {
                // Parts without a matching tour are ignored.
                var tour = k.E.FindeTour(teil);
                if (tour != null)
                {
                    var f = Tourenverwaltung.Anforderung(k.Daten, tour, tag);
                    // Keeps the highest rank among the parts.
                    if (Tourenverwaltung.Rang(f) > Tourenverwaltung.Rang(r)) r = f;
                }
            }
            // Stored before returning so the next call for this shift and day hits the cache.
            anforderungen[(s.Name, tag)] = r;
            return r;
        }

        // Ob "neu" den Dienst von "alt" übernehmen kann, ohne Anforderung oder Fachkraftbedarf zu verletzen.
        bool KannUebernehmen(Person neu, Person alt, Schichtart s, DateTime tag, int t)
        {
            // Permission and presence apply to every shift.
            if (!neu.M.Darf(s) || neu.M.IstAbwesend(tag)) return false;
            // Tours depend only on the tour's requirement, not on nursing status.
            if (s.IstTour) return neu.M.Erfuellt(TourAnforderung(s, tag)!);
            // Non-nurses may not take a nurse's duty, nor any duty on a weekend or holiday.
            if (!neu.M.IstPflegekraft && (alt.M.IstPflegekraft || !Feiertage.IstArbeitstag(tag, k.Index.Bundesland))) return false;
            // A skilled nurse may hand over to an unskilled one only if skilled demand stays met
            // after one skilled nurse leaves.
            if (alt.M.IstFachkraft && !neu.M.IstFachkraft && Besetzt(k, tag, s, true) - 1 < k.E.BedarfAm(tag, s.Name, true, k.Feiertag[t])) return false;
            return true;
        }

        // An wie vielen Nachbartagen er eine der Touren dieser Schicht fährt.
        int TourNachbarn(Mitarbeiter m, Schichtart? s, DateTime tag)
        {
            // Only tour shifts have neighbours in this sense.
            if (s == null || !s.IstTour) return 0;
            int n = 0;
            foreach (int d in new[] { -1, +1 })
            {
                // A neighbouring tour duty counts if it shares any tour part, ignoring case.
                var nachbar = k.Index.Dienst(m, tag.AddDays(d));
                if (nachbar != null && nachbar.IstTour && nachbar.TourTeile.Any(teil => s.TourTeile.Contains(teil, StringComparer.OrdinalIgnoreCase)))
                    n++;
            }
            // 0 to 2.
            return n;
        }

        // Set whenever a move or swap happens, so a round without changes ends the loop.
        bool fortsetzen = true;
        // At most six rounds, which bounds the running time.
        for (int runde = 0; runde < 6 && fortsetzen; runde++)
        {
            // Reset each round; only a change in this round allows another.
            fortsetzen = false;
            for (int t = 0; t < k.Tage; t++)
            {
                // Each day is balanced separately; moves never change the day of a duty.
                var tag = k.Start.AddDays(t);
                // Abgeben: ein automatisch gesetzter Dienst geht an jemanden, der an diesem Tag
                // frei ist und unter seinem Soll liegt.
                foreach (var hoch in k.Personen)
                {
                    // Only program-set duties may be moved.
                    var eintrag = k.Index.Eintrag(hoch.M.Id, tag);
                    // The entry must be automatic and be a duty kind.
                    var schicht = eintrag != null && eintrag.Automatisch ? k.Index.Dienst(hoch.M, tag) : null;
                    // Nothing movable for this person on this day.
                    if (schicht == null) continue;
                    foreach (var niedrig in k.Personen)
                    {
                        // Cannot give a duty to oneself.
                        if (ReferenceEquals(niedrig, hoch)) continue;
                        // Only persons below target receive.
                        if (niedrig.Plan >= niedrig.Soll - 0.01) continue;
                        // The receiver's day must be completely empty.
                        if (k.Index.Eintrag(niedrig.M.Id, tag) != null) continue;
                        // Absent persons cannot receive.
                        if (niedrig.M.IstAbwesend(tag)) continue;
                        // Plans after the move.
                        double plan1 = niedrig.Plan + schicht.Stunden;
                        double plan2 = hoch.Plan - schicht.Stunden;
                        // The receiver may end at most the tolerance above target.
                        if (plan1 > niedrig.Soll + spielraum + 0.01) continue;
                        // Gain in squared deviation plus continuity terms. A receiver bound more
                        // closely to the tour, or driving it on neighbouring days, raises the
                        // gain; otherwise the gain drops.
                        double delta = Quadrat(niedrig, niedrig.Plan) + Quadrat(hoch, hoch.Plan) - Quadrat(niedrig, plan1) - Quadrat(hoch, plan2)
                                       + 20 * (Bindung(k, hoch.M, schicht) - Bindung(k, niedrig.M, schicht))
                                       + 15 * (TourNachbarn(niedrig.M, schicht, tag) - TourNachbarn(hoch.M, schicht, tag));
                        // Wochenenden und Spätdienste an den abgeben, der bisher weniger davon hatte.
                        if (IstWochenende(tag) || k.Feiertag[t]) delta -= 8 * (niedrig.WochenendeMehr - hoch.WochenendeMehr);
                        // Late shifts go to whoever had fewer in the past quarter.
                        if (HatSpaet(schicht)) delta -= 8 * (niedrig.SpaetMehr - hoch.SpaetMehr);
                        // Lohnt es nicht, dann nur, wenn beim Empfänger eine zu lange Freizeit endet.
                        int lang = -1; if (delta <= 5) { lang = ZuLangFrei(k, niedrig.M, tag); if (delta + 30 * lang <= 5) continue; }
                        // All checks for the receiver, and for the giver, that no short free block
                        // arises when the duty leaves.
                        if (!KannUebernehmen(niedrig, hoch, schicht, tag, t) || !RegelnOk(k.Index, niedrig.M, tag, schicht, out _) || !RhythmusOk(k.Index, niedrig.M, tag, out _) || !FreiBlockOkOhne(k.Index, hoch.M, tag)) continue;
                        // Entsteht beim Abgebenden eine zu lange Freizeit, muss der Gewinn das aufwiegen.
                        int langHoch = ZuLangFrei(k, hoch.M, tag);
                        // Only worked out when the giver would get a free stretch that is too
                        // long.
                        if (langHoch > 0)
                        {
                            if (lang < 0) lang = ZuLangFrei(k, niedrig.M, tag);
                            // Each excess day for the giver costs 30, each for the receiver earns
                            // 30.
                            if (delta + 30 * lang - 30 * langHoch <= 5) continue;
                        }
                        // The entry's shift name is moved as it is.
                        string name = eintrag!.Schicht;
                        // Removed before setting so each person ends with one entry for the day.
                        k.Index.Entfernen(hoch.M.Id, tag);
                        k.Index.Setzen(niedrig.M.Id, tag, name, true);
                        // Plans are updated here directly, since Eintragen is not used; the
                        // fairness counters stay as they were.
                        hoch.Plan = plan2; niedrig.Plan = plan1;
                        // Counted for the report.
                        k.Ergebnis.Ausgleiche++;
                        fortsetzen = true;
                        // After one transfer this giver moves on; the next giver is checked with
                        // fresh values.
                        break;
                    }
                }

                // Tauschen: wer unter Soll liegt, bekommt den längeren Dienst des anderen.
                foreach (var hoch in k.Personen)
                {
                    // Swaps also consider only program-set duties on both sides.
                    var eintragA = k.Index.Eintrag(hoch.M.Id, tag);
                    // Only a duty-kind entry can be swapped.
                    var schichtA = eintragA != null && eintragA.Automatisch ? k.Index.Dienst(hoch.M, tag) : null;
                    // Nothing to swap for this person.
                    if (schichtA == null) continue;
                    foreach (var niedrig in k.Personen)
                    {
                        if (ReferenceEquals(niedrig, hoch)) continue;
                        // The partner's entry for the same day.
                        var eintragB = k.Index.Eintrag(niedrig.M.Id, tag);
                        // Also an automatic duty.
                        var schichtB = eintragB != null && eintragB.Automatisch ? k.Index.Dienst(niedrig.M, tag) : null;
                        // Only swaps in which hoch gets the longer shift; the reverse pair is
                        // covered when the loops meet the other way round.
                        if (schichtB == null || schichtB.Stunden <= schichtA.Stunden + 0.01) continue;
                        // hoch gains the difference in hours, niedrig loses it.
                        double plan1 = hoch.Plan - schichtA.Stunden + schichtB.Stunden;
                        double plan2 = niedrig.Plan - schichtB.Stunden + schichtA.Stunden;
                        // hoch may end at most the tolerance above target.
                        if (plan1 > hoch.Soll + spielraum + 0.01) continue;
                        // Gain in squared deviation plus continuity terms for both sides after the
                        // swap.
                        double delta = Quadrat(hoch, hoch.Plan) + Quadrat(niedrig, niedrig.Plan) - Quadrat(hoch, plan1) - Quadrat(niedrig, plan2)
                                       + 20 * (Bindung(k, hoch.M, schichtA) + Bindung(k, niedrig.M, schichtB) - Bindung(k, hoch.M, schichtB) - Bindung(k, niedrig.M, schichtA))
                                       + 15 * (TourNachbarn(hoch.M, schichtB, tag) + TourNachbarn(niedrig.M, schichtA, tag) - TourNachbarn(hoch.M, schichtA, tag) - TourNachbarn(niedrig.M, schichtB, tag));
                        // When only one of the shifts is late, whoever ends up with it should have
                        // had fewer late duties before.
                        if (HatSpaet(schichtA) != HatSpaet(schichtB)) { var mehr = HatSpaet(schichtB) ? hoch : niedrig; var weniger = mehr == hoch ? niedrig : hoch; delta -= 8 * (mehr.SpaetMehr - weniger.SpaetMehr); }
                        // Gains of 5 or less are not worth a swap.
                        if (delta <= 5) continue;
                        // Both must be allowed to take the other's shift.
                        if (!KannUebernehmen(hoch, niedrig, schichtB, tag, t) || !KannUebernehmen(niedrig, hoch, schichtA, tag, t)) continue;
                        // Both must keep the rules with the new shift.
                        if (!RegelnOk(k.Index, hoch.M, tag, schichtB, out _) || !RegelnOk(k.Index, niedrig.M, tag, schichtA, out _)) continue;
                        string nameA = eintragA!.Schicht, nameB = eintragB!.Schicht;
                        // Setzen overwrites each person's entry, so no removal is needed.
                        k.Index.Setzen(hoch.M.Id, tag, nameB, true); k.Index.Setzen(niedrig.M.Id, tag, nameA, true);
                        // Plans updated directly, as for transfers.
                        hoch.Plan = plan1; niedrig.Plan = plan2;
                        // One swap per giver per day, then the next giver.
                        k.Ergebnis.Ausgleiche++; fortsetzen = true; break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wer nach dem Ausgleich noch unter Soll liegt, bekommt Zusatzdienste: kurze Einzeltouren
    /// werden um einen Zusatzteil verlängert, auf freien Arbeitstagen kommen Zusatzschichten
    /// dazu, notfalls zwei kurze an zwei Tagen hintereinander.
    /// </summary>
    private static void Zusatzdienste(Kontext k)
    {
        // Top-up shifts: day shifts with hours that are not tours and are marked for top-up.
        var zusatz = k.E.Schichtarten.Where(s => s.IstDienst && s.Auffuellen && !s.IstTour && !s.IstNacht && s.Stunden > 0).ToList();
        // Without any, no extra duties are possible.
        if (zusatz.Count == 0) return;
        // Parts with a single time block, needed to build combined tour shifts and pairs.
        var einzelteile = zusatz.Where(s => string.IsNullOrWhiteSpace(s.Beginn2)).ToList();
        // Extra duties never exceed target plus this tolerance.
        var toleranz = k.R.Toleranz;
        // Extra duties placed per day, so new ones spread over the month.
        var proTag = new int[k.Tage];

        // Eine kurze, automatisch gesetzte Einzeltour wird mit einem Zusatzteil zur kombinierten
        // Schicht "Zusatz/Tour" bzw. "Tour/Zusatz", wenn es sie gibt.
        void TeilVor(Person p)
        {
            // Day target of the person.
            double soll = TagesSoll(p.M);
            // At most 40 extensions per call.
            for (int schritt = 0; schritt < 40; schritt++)
            {
                // Recomputed each step because every extension raises Plan.
                double luecke = p.Soll - p.Plan;
                // Under an hour missing is not worth an extension.
                if (luecke < 1) return;
                // -1 until a day is found.
                int besterTag = -1;
                Schichtart? beste = null;
                double bestW = double.MaxValue;
                for (int t = 0; t < k.Tage; t++)
                {
                    var tag = k.Start.AddDays(t);
                    var eintrag = k.Index.Eintrag(p.M.Id, tag);
                    // Only automatic entries may be replaced.
                    if (eintrag == null || !eintrag.Automatisch) continue;
                    var vorhanden = k.Index.Dienst(p.M, tag);
                    // Only an automatic duty on a single tour with one block and at least 0.25
                    // hours below the day target qualifies.
                    if (vorhanden == null || !vorhanden.IstTour || vorhanden.TourTeile.Count != 1 || !string.IsNullOrWhiteSpace(vorhanden.Beginn2) || vorhanden.Stunden >= soll - 0.25) continue;
                    foreach (var dazu in einzelteile)
                    {
                        // The part must be allowed and short: under 5 hours, or under 60% of the
                        // day target if that is more.
                        if (!p.M.Darf(dazu) || dazu.Stunden >= Math.Max(5, soll * 0.6)) continue;
                        // The part may overlap the tour by at most 30 minutes.
                        if (Ueberschneidung(vorhanden, dazu) > 30) continue;
                        // Uses the short code if set, else the name.
                        string kurz = string.IsNullOrWhiteSpace(dazu.Kuerzel) ? dazu.Name : dazu.Kuerzel;
                        // A part starting no later than the tour goes in front.
                        bool vorher = dazu.DienstBeginn(tag) <= vorhanden.DienstBeginn(tag);
                        // Example: part X before tour T looks up "X/T", after it "T/X"; the
                        // combined kind must exist.
                        var zweiteArt = k.E.Art(vorher ? kurz + "/" + vorhanden.Name : vorhanden.Name + "/" + kurz);
                        // The combined kind must still be a single-part tour of at most 10 hours.
                        if (zweiteArt == null || !zweiteArt.IstTour || zweiteArt.TourTeile.Count != 1 || zweiteArt.Stunden > 10) continue;
                        // Hours gained by the extension.
                        double delta = zweiteArt.Stunden - vorhanden.Stunden;
                        // At least half an hour more, and no more than the tolerance above target.
                        if (delta < 0.5 || p.Plan + delta > p.Soll + toleranz + 0.01) continue;
                        // Prefers a combined length near the day target and a gain near the
                        // shortfall.
                        double wert = Math.Abs(zweiteArt.Stunden - soll) * 10 + Math.Abs(luecke - delta) + Streuung(p.M.Id, tag, k.V.Startwert);
                        // Checked before the costly rule check.
                        if (wert >= bestW) continue;
                        // The combined shift must keep the rules on its own.
                        if (!RegelnOk(k.Index, p.M, tag, zweiteArt, out _)) continue;
                        // Remembers the best extension so far.
                        besterTag = t; beste = zweiteArt; bestW = wert;
                    }
                }
                // Nothing left to extend.
                if (beste == null) return;
                // Day of the chosen extension.
                var d = k.Start.AddDays(besterTag);
                // Hours of the shift being replaced.
                double altStunden = k.Index.Dienst(p.M, d)?.Stunden ?? 0;
                // Overwrites the entry in place, still marked automatic.
                k.Index.Setzen(p.M.Id, d, beste.Name, true);
                // Plan grows by the difference only, since the tour was already counted.
                p.Plan += beste.Stunden - altStunden;
                // Counts toward spreading later extra duties.
                proTag[besterTag]++;
                k.Ergebnis.Zusatzdienste++;
            }
        }

        // Largest shortfall first; ToList takes a snapshot before any change.
        foreach (var p in k.Personen.OrderByDescending(x => x.Soll - x.Plan).ToList())
        {
            if (p.M.Dienste == "nicht automatisch planen") continue;
            // Under an hour missing is skipped.
            if (p.Soll - p.Plan < 1) continue;
            // Extends tours first, then adds full extra shifts, then gives extension another
            // chance with the smaller remaining gap.
            TeilVor(p);
            EinzelVoll(p);
            TeilVor(p);
        }

        // Zusatzschichten von mindestens 60 % des Tagessolls auf freien Arbeitstagen.
        void EinzelVoll(Person p)
        {
            // Day target, at least 1 hour.
            double soll = Math.Max(1, TagesSoll(p.M));
            // Only shifts of at least 60% of the day target count as full extra shifts.
            var erlaubt = zusatz.Where(s => p.M.Darf(s) && s.Stunden >= soll * 0.6).ToList();
            // No fitting shift kind means nothing to add.
            if (erlaubt.Count == 0) return;
            // At most 31 additions per call.
            for (int schritt = 0; schritt < 31; schritt++)
            {
                // Recomputed each step as Plan grows.
                double luecke = p.Soll - p.Plan;
                // Stops once even the shortest shift would overshoot more than the tolerance.
                if (luecke < erlaubt.Min(s => s.Stunden) - toleranz) return;
                // -1 until a day is found.
                int besterTag = -1;
                Schichtart? beste = null;
                double bestWert = double.MaxValue;
                for (int t = 0; t < k.Tage; t++)
                {
                    var tag = k.Start.AddDays(t);
                    // Only working days in the state.
                    if (!Feiertage.IstArbeitstag(tag, k.Index.Bundesland)) continue;
                    // The day must be empty and the person present.
                    if (!Verfuegbar(k, p, tag)) continue;
                    // Excess free days that this duty would end.
                    int frei = ZuLangFrei(k, p.M, tag);
                    // grenztAnDienst is true whenever a duty lies on either neighbouring day.
                    bool grenztAnDienst = k.Index.Dienst(p.M, tag.AddDays(-1)) != null || k.Index.Dienst(p.M, tag.AddDays(1)) != null;
                    foreach (var s in erlaubt)
                    {
                        // No overtime beyond the tolerance.
                        if (p.Plan + s.Stunden > p.Soll + toleranz + 0.01) continue;
                        // Prefers a length near the smaller of shortfall and day target, ending
                        // long free stretches and joining existing duties, and avoids days that
                        // already have extras.
                        double wert = Math.Abs(s.Stunden - Math.Min(luecke, soll)) * 6
                                      - frei * 25 + (grenztAnDienst ? -8 : 0) + proTag[t] * 3
                                      + Streuung(p.M.Id, tag, k.V.Startwert);
                        // Checked before the rule checks.
                        if (wert >= bestWert) continue;
                        // The rules must hold.
                        if (!RegelnOk(k.Index, p.M, tag, s, out _)) continue;
                        // The rhythm check also applies to single extra shifts.
                        if (!RhythmusOk(k.Index, p.M, tag, out _)) continue;
                        // Best day and shift so far.
                        bestWert = wert; besterTag = t; beste = s;
                    }
                }
                // No single day fits: the two-day fallback is tried.
                if (beste == null)
                {
                    // Kein einzelner Tag passt: zwei Dienste an zwei Tagen hintereinander versuchen.
                    if (!EinzelZweiFrueh(p, erlaubt, luecke)) return;
                    // A placed pair may leave room for more, so the loop continues.
                    continue;
                }
                // Eintragen keeps counters in step.
                Eintragen(k, p, besterTag, beste);
                // Counts toward spreading.
                proTag[besterTag]++;
                // Counted for the report.
                k.Ergebnis.Zusatzdienste++;
            }
        }

        // Zwei Zusatzdienste an zwei freien Arbeitstagen, die zwischen zwei Diensten liegen:
        // die längste erlaubte Schicht zusammen mit einem Einzelteil.
        bool EinzelZweiFrueh(Person p, List<Schichtart> erlaubt, double rest)
        {
            // The longest allowed shift, paired with each single part below.
            var lang = erlaubt.OrderByDescending(x => x.Stunden).First();
            // Only pairs that fit the remaining hours plus tolerance, closest to the remaining
            // hours first. Example: 10 hours remaining, tolerance 0.5, a long shift of 7.7 and
            // parts of 2 and 3: 9.7 fits, 10.7 does not.
            var kombi = einzelteile.Where(p.M.Darf).Select(x => (lang, x))
                .Where(x => x.lang.Stunden + x.x.Stunden <= rest + toleranz + 0.01)
                .OrderBy(x => Math.Abs(x.lang.Stunden + x.x.Stunden - rest)).ToList();
            // No fitting pair means no fallback.
            if (kombi.Count == 0) return false;
            // t + 1 must stay in the month.
            for (int t = 0; t + 1 < k.Tage; t++)
            {
                var a = k.Start.AddDays(t);
                var b = a.AddDays(1);
                // Both days must be working days.
                if (!Feiertage.IstArbeitstag(a, k.Index.Bundesland) || !Feiertage.IstArbeitstag(b, k.Index.Bundesland)) continue;
                // Both days must be empty and the person present.
                if (!Verfuegbar(k, p, a) || !Verfuegbar(k, p, b)) continue;
                // The two days must lie between two duties, closing a gap.
                if (k.Index.Dienst(p.M, a.AddDays(-1)) == null || k.Index.Dienst(p.M, b.AddDays(1)) == null) continue;
                // Duties before the first day.
                int davor = 0; while (davor < 40 && k.Index.Dienst(p.M, a.AddDays(-davor - 1)) != null) davor++;
                // Duties after the second day.
                int dahinter = 0; while (dahinter < 40 && k.Index.Dienst(p.M, b.AddDays(dahinter + 1)) != null) dahinter++;
                // The whole run, both new days included, must stay within the limit.
                if (davor + 2 + dahinter > k.R.MaxTageAmStueck) continue;
                foreach (var (x, y) in kombi)
                {
                    // Beide Reihenfolgen versuchen; passt der zweite Tag nicht, den ersten zurücknehmen.
                    foreach (var (heute, morgen) in new[] { (x, y), (y, x) })
                    {
                        // The first day's shift must keep the rules.
                        if (!RegelnOk(k.Index, p.M, a, heute, out _)) continue;
                        // Entered before the second check, so RegelnOk sees it as the neighbouring
                        // duty.
                        Eintragen(k, p, t, heute);
                        // If the second day fails, the first entry is removed and its hours and
                        // count are taken back before the other order is tried.
                        if (!RegelnOk(k.Index, p.M, b, morgen, out _)) { k.Index.Entfernen(p.M.Id, a); p.Plan -= heute.Stunden; k.Ergebnis.NeueDienste--; continue; }
                        // Second day entered.
                        Eintragen(k, p, t + 1, morgen);
                        // Both days count toward spreading.
                        proTag[t]++; proTag[t + 1]++;
                        // Both shifts counted.
                        k.Ergebnis.Zusatzdienste += 2;
                        // One pair per call; EinzelVoll decides whether to go on.
                        return true;
                    }
                }
            }
            // No pair of days fits.
            return false;
        }
    }

    /// <summary>Überschneidung zweier Schichten in Minuten, über alle ihre Zeitblöcke.</summary>
    private static int Ueberschneidung(Schichtart a, Schichtart b)
    {
        // Sum over every pair of blocks, in minutes.
        int s = 0;
        // Overlap of two blocks is the later start to the earlier end, or 0. Example: 360–600 and
        // 540–720 overlap by 60.
        foreach (var (a1, a2) in a.Bloecke()) foreach (var (b1, b2) in b.Bloecke()) s += Math.Max(0, Math.Min(a2, b2) - Math.Max(a1, b1));
        // Blocks of one shift are expected not to overlap each other, otherwise overlap is counted
        // twice.
        return s;
    }

    /// <summary>
    /// Stundensaldo der zwölf Monate vor dem genannten Monatsanfang. Monate ohne Einträge
    /// im Plan zählen nicht mit.
    /// </summary>
    public static double SaldoVorher(Planindex index, Mitarbeiter person, DateTime monatsanfang)
    {
        // Positive means more hours planned than targeted.
        double saldo = 0;
        // The twelve months before monatsanfang, most recent first.
        for (int i = 1; i <= 12; i++)
        {
            // monatsanfang is expected to be day 1, so each month begins on day 1.
            var monat = monatsanfang.AddMonths(-i);
            // Last day of that month.
            var ende = monat.AddMonths(1).AddDays(-1);
            // Empty months are skipped, as in SaldoJahr.
            if (index.HatEintraege(person, monat, ende))
                saldo += PlanStunden(index, person, monat, ende) - Soll(person, monat, ende, index.Bundesland);
        }
        // Clamped by NeuePerson before it changes the target.
        return saldo;
    }

    /// <summary>Ein Dienst (keine Nacht), bei dem ein Zeitblock um 14 Uhr oder später beginnt.</summary>
    public static bool HatSpaet(Schichtart? s) => s != null && s.IstDienst && !s.IstNacht && s.Bloecke().Any(b => b.Item1 >= 14 * 60);

    /// <summary>
    /// Zählt Wochenend-/Feiertags- und Spätdienste der letzten 91 Tage je Mitarbeiter und
    /// merkt die Abweichung vom Durchschnitt, damit die Planung sie ausgleicht.
    /// </summary>
    private static void GerechtigkeitVorher(Kontext k)
    {
        // No staff means no average.
        if (k.Personen.Count == 0) return;
        // Values per person, scaled to 35 weekly hours.
        var werte = new List<(Person p, double wochenende, double spaet)>();
        foreach (var p in k.Personen)
        {
            // Counts duties, not hours.
            int wochenende = 0, spaet = 0;
            // The 91 days before the month begins.
            for (int i = 1; i <= 91; i++)
            {
                var tag = k.Start.AddDays(-i);
                var s = k.Index.Dienst(p.M, tag);
                if (s == null) continue;
                // Weekend and holiday duties count together.
                if (IstWochenende(tag) || Feiertage.Ist(tag, k.Index.Bundesland)) wochenende++;
                // Late duties by block start, so the count matches HatSpaet elsewhere.
                if (HatSpaet(s)) spaet++;
            }
            // Auf 35 Wochenstunden umrechnen, damit Teilzeitkräfte vergleichbar sind.
            double faktor = 35.0 / Math.Max(10, p.M.Wochenstunden);
            // Example: 20 weekly hours give a factor of 1.75, so 5 weekend duties count as 8.75.
            // The floor of 10 caps the factor at 3.5.
            werte.Add((p, wochenende * faktor, spaet * faktor));
        }
        // Team averages.
        double wMittel = werte.Average(w => w.wochenende);
        double sMittel = werte.Average(w => w.spaet);
        foreach (var (p, wochenende, spaet) in werte)
        {
            // Negative values mean fewer than average, which lowers the score for such duties.
            p.WochenendeMehr = wochenende - wMittel;
            // Late-shift deviation, used the same way.
            p.SpaetMehr = spaet - sMittel;
        }
    }

    /// <summary>
    /// Wie wenig ein Mitarbeiter an die Touren einer Schicht gebunden ist: 0 als Stammkraft,
    /// 1 als Partner, 2 als Springer oder bei Touren ohne feste Besetzung, sonst 4.
    /// </summary>
    private static int Bindung(Kontext k, Mitarbeiter m, Schichtart? s)
    {
        // Non-tour shifts have no binding and count as 0.
        if (s == null || !s.IstTour) return 0;
        // Tours behind the shift's parts; unknown parts are dropped.
        var touren = s.TourTeile.Select(k.E.FindeTour).Where(x => x != null).ToList();
        // No known tour counts as 0.
        if (touren.Count == 0) return 0;
        // Regular driver of any part.
        if (touren.Any(x => x!.StammMitarbeiterId != Guid.Empty && x.StammMitarbeiterId == m.Id)) return 0;
        // Partner of any part.
        if (touren.Any(x => x!.Partner != null && x.Partner.Contains(m.Id))) return 1;
        if (m.Springer) return 2;
        // Tours without a regular driver or partner bind nobody in particular.
        if (!touren.Any(x => x!.StammMitarbeiterId != Guid.Empty || (x.Partner?.Count ?? 0) > 0)) return 2;
        // Anyone else is the least suitable.
        return 4;
    }

    /// <summary>Um wie viele Tage der freie Block um diesen Tag länger wäre als erlaubt.</summary>
    private static int ZuLangFrei(Kontext k, Mitarbeiter m, DateTime tag)
    {
        // The forward count stops at the month's end; the backward count may reach into the
        // previous month.
        var ende = k.Start.AddDays(k.Tage - 1);
        // Ordinary free days before tag.
        int vor = 0; while (vor < 40 && NormalFrei(k.Index, m, tag.AddDays(-vor - 1))) vor++;
        // Ordinary free days after tag within the month.
        int nach = 0; while (nach < 40 && tag.AddDays(nach + 1) <= ende && NormalFrei(k.Index, m, tag.AddDays(nach + 1))) nach++;
        // Excess over the limit, at least 2. Example: limit 3, 2 days before and 2 after give 2 +
        // 1 + 2 - 3 = 2.
        return Math.Max(0, vor + 1 + nach - Math.Max(2, k.R.MaxFreiAmStueck));
    }

    /// <summary>
    /// Ob ohne den Dienst an diesem Tag kein freier Block zwischen zwei Diensten entsteht,
    /// der kürzer ist als <c>MindestFreiAmStueck</c>.
    /// </summary>
    private static bool FreiBlockOkOhne(Planindex index, Mitarbeiter m, DateTime tag)
    {
        // The same minimum as in RhythmusOk.
        int mindest = index.Regeln.MindestFreiAmStueck;
        // A minimum of 0 or 1 cannot be undercut.
        if (mindest <= 1) return true;
        // Duty-free days before tag, up to the minimum.
        int vor = 0; while (vor < mindest && index.Dienst(m, tag.AddDays(-vor - 1)) == null) vor++;
        // Duty-free days after tag, up to the minimum.
        int nach = 0; while (nach < mindest && index.Dienst(m, tag.AddDays(nach + 1)) == null) nach++;
        // Fine when either side does not end in a duty within reach, or when tag plus both sides
        // reaches the minimum. Example: minimum 2 with duties yesterday and tomorrow gives a block
        // of 1 and fails.
        return index.Dienst(m, tag.AddDays(-vor - 1)) == null || index.Dienst(m, tag.AddDays(nach + 1)) == null ||
               vor + 1 + nach >= mindest;
    }

    /// <summary>
    /// Vorschläge, wer die Schicht an diesem Tag übernehmen könnte: mögliche zuerst, dann
    /// ohne Hinweise, Fachkräfte wenn eine fehlt, Pflegekräfte, und wer am wenigsten Stunden hat.
    /// </summary>
    public static List<ErsatzVorschlag> Ersatz(Datenbestand daten, DateTime tag, Schichtart schicht)
    {
        // Empty when the shift is missing or not a duty.
        var vorschlaege = new List<ErsatzVorschlag>();
        if (schicht == null || !schicht.IstDienst) return vorschlaege;
        var index = new Planindex(daten);
        // The overtime tolerance is taken from here.
        var regeln = index.Regeln;
        // Whole days only.
        tag = tag.Date;
        // Month used for target and planned hours.
        var start = Monatsanfang(tag);
        // Holiday status changes the demand.
        bool feiertag = Feiertage.Ist(tag, index.Bundesland);
        // Skilled-nurse demand for this shift and day.
        int anzahlFachkraefte = index.Einstellungen.BedarfAm(tag, schicht.Name, true, feiertag);
        // Skilled nurses already on the shift.
        int fachkraefte = daten.Mitarbeiter.Count(m => m.Aktiv && m.IstFachkraft && index.Dienst(m, tag)?.Name == schicht.Name);
        // For non-tour shifts a skilled nurse is missing only if demand is not met.
        bool fachkraftFehlt = fachkraefte < anzahlFachkraefte;
        // Bei einer Tour zählt die höchste Anforderung ihrer Teiltouren.
        string anforderung = "beliebig";
        // For tours the requirement decides, not the demand.
        if (schicht.IstTour)
        {
            foreach (var teil in schicht.TourTeile)
            {
                var tour = index.Einstellungen.FindeTour(teil);
                // Keeps the highest rank among the parts.
                if (tour != null) { var f = Tourenverwaltung.Anforderung(daten, tour, tag); if (Tourenverwaltung.Rang(f) > Tourenverwaltung.Rang(anforderung)) anforderung = f; }
            }
            // A tour lacks a skilled nurse whenever it requires one.
            fachkraftFehlt = anforderung == "Pflegefachkraft";
        }

        // All active, named staff, including those excluded from automatic planning.
        foreach (var m in daten.Mitarbeiter.Where(x => x.Aktiv && !string.IsNullOrWhiteSpace(x.Name)))
        {
            // The kind entered for the day, or null.
            var gerade = index.Art(m, tag);
            // People already on this shift are not suggested.
            if (gerade != null && gerade.IstDienst && gerade.Name == schicht.Name) continue;
            // Nor people already on any of its tours.
            if (gerade != null && gerade.IstTour && schicht.IstTour && gerade.TourTeile.Intersect(schicht.TourTeile, StringComparer.OrdinalIgnoreCase).Any()) continue; // schon auf einer dieser Touren

            // Target for the whole month.
            double monatSoll = SollMonat(m, start, index.Bundesland);
            // Planned hours for the whole month.
            double monatPlan = PlanMonat(index, m, start);
            // Possible until a reason below rules it out.
            var v = new ErsatzVorschlag { Person = m, Differenz = monatPlan - monatSoll, Moeglich = true };
            var gruende = new List<string>();

            // Only the first matching case applies, in this order.
            if (m.IstAbwesend(tag))
            {
                v.Moeglich = false;
                gruende.Add("abwesend: " + m.AbwesenheitsGrund(tag));
            }
            else if (gerade != null && gerade.IstDienst && (!gerade.Auffuellen || gerade.IstTour))
            {
                v.Moeglich = false;
                gruende.Add("hat schon " + gerade.Name + "dienst");
            }
            else if (gerade != null && !gerade.IstFrei && !gerade.IstDienst)
            {
                v.Moeglich = false;
                gruende.Add(gerade.Name);
            }
            else if (gerade != null && gerade.IstDienst && !m.Darf(schicht) && m.Dienste != "nicht automatisch planen")
            {
                v.Moeglich = false;
                gruende.Add("hat " + gerade.Name + " · macht sonst: " + m.Dienste);
            }
            else if (schicht.IstTour && !m.Erfuellt(anforderung))
            {
                v.Moeglich = false;
                gruende.Add("Tour braucht " + anforderung);
            }
            else if (!RegelnOk(index, m, tag, schicht, out var regelGrund))
            {
                v.Moeglich = false;
                gruende.Add(regelGrund);
            }
            else if (gerade != null && gerade.IstDienst)
            {
                // Ein Zusatzdienst fällt beim Einsetzen weg.
                gruende.Add("hat nur " + gerade.Name + " (Zusatzdienst) – fällt dann weg");
                // Example: plan 150, top-up 4, new shift 8 against a target of 152 gives 154,
                // which is over a tolerance of 1.
                if (monatPlan - gerade.Stunden + schicht.Stunden > monatSoll + regeln.Toleranz)
                    gruende.Add("macht damit Überstunden (" + Differenz(monatPlan - gerade.Stunden + schicht.Stunden - monatSoll) + " h)");
            }
            else
            {
                // Free or wish-free; wish-free adds a warning flag.
                gruende.Add(gerade != null && gerade.IstWunsch ? "hat Wunschfrei – nur im Notfall fragen" : "hat frei");
                if (gerade != null && gerade.IstWunsch) v.MitHinweis = true;
                // Shift outside the usual ones: a warning, not an exclusion.
                if (!m.Darf(schicht) && m.Dienste != "nicht automatisch planen")
                {
                    gruende.Add("macht sonst: " + m.Dienste);
                    v.MitHinweis = true;
                }
                // Non-nurses on a non-tour shift get a warning.
                if (!m.IstPflegekraft && !schicht.IstTour)
                {
                    gruende.Add("keine Pflegekraft");
                    v.MitHinweis = true;
                }
                // A skilled nurse is missing and this person would not count as one.
                if (fachkraftFehlt && !m.IstFachkraft)
                {
                    gruende.Add("Fachkraft fehlt – zählt nicht als Fachkraft");
                    v.MitHinweis = true;
                }
                // The rhythm rule is only a warning here.
                if (!RhythmusOk(index, m, tag, out var rhythmus))
                {
                    gruende.Add(rhythmus);
                    v.MitHinweis = true;
                }
                // Overtime is noted but does not change the order beyond the hour difference.
                if (monatPlan + schicht.Stunden > monatSoll + regeln.Toleranz)
                    gruende.Add("macht damit Überstunden (" + Differenz(monatPlan + schicht.Stunden - monatSoll) + " h)");
            }

            // Shows month plan, target and difference, then the reasons.
            v.Text = $"Monat {Stunden(monatPlan)} von {Stunden(monatSoll)} Std. ({Differenz(monatPlan - monatSoll)}) · " + string.Join(" · ", gruende);
            // Every candidate is kept, possible or not.
            vorschlaege.Add(v);
        }

        // Possible first, then without warnings, skilled nurses when one is missing, nurses,
        // fewest hours, then name.
        return vorschlaege
            .OrderBy(v => v.Moeglich ? 0 : 1)
            .ThenBy(v => v.MitHinweis ? 1 : 0)
            .ThenBy(v => fachkraftFehlt && !v.Person.IstFachkraft ? 1 : 0)
            .ThenBy(v => v.Person.IstPflegekraft ? 0 : 1)
            .ThenBy(v => v.Differenz)
            .ThenBy(v => v.Name)
            .ToList();
    }

    /// <summary>
    /// Schätzt aus den Besuchszeiten der Patienten den Bedarf je Schicht und Wochentag:
    /// Minuten der Einsätze plus Anfahrt, geteilt durch die nutzbare Zeit einer Schicht.
    /// Einsätze, die zu einer festen Tour gehören, zählen nicht mit.
    /// </summary>
    public static List<BedarfVorschlag> BedarfAusTourenplan(Datenbestand daten, DienstplanEinstellungen einstellungen,
                                                           out List<string> hinweise)
    {
        // Always assigned, even on early return.
        hinweise = [];
        // Only shifts planned automatically get demand.
        var dienste = einstellungen.PlanDienste();
        // One suggestion per shift, in the same order as dienste, so indexes match.
        var vorschlag = dienste.Select(s => new BedarfVorschlag { Schicht = s.Name }).ToList();
        // Without such shifts there is nothing to compute.
        if (dienste.Count == 0)
        {
            hinweise.Add("Es gibt keine Schicht mit „automatisch planen“.");
            return vorschlag;
        }

        // Share of a shift's time usable for visits, clamped to 30%–100%.
        double auslastung = Math.Max(0.30, Math.Min(1, einstellungen.Regeln.Auslastung / 100.0));
        // Counters for the notes.
        int unpassende = 0, touren = 0;
        for (int wt = 0; wt < 7; wt++)
        {
            // wt 0 is Monday and wt 6 is Sunday, since (wt + 1) % 7 maps into DayOfWeek.
            var wochentag = (DayOfWeek)((wt + 1) % 7);
            foreach (var patient in daten.Patienten.Where(p => p.Aktiv))
                foreach (var besuch in patient.Besuchszeiten.Where(b => b.GiltAm(wochentag)))
                {
                    // Visits with a tour code are skipped only when that tour exists.
                    if (!string.IsNullOrWhiteSpace(besuch.Tour))
                    {
                        // Those visits are covered by the tour staffing instead.
                        if (einstellungen.FindeTour(besuch.Tour) != null) // die Tour besetzt das schon
                        { touren++; continue; }
                    }
                    // Visit start.
                    var beginn = besuch.Startzeit;
                    // At least 5 minutes.
                    int dauer = Math.Max(5, besuch.DauerMinuten);
                    // Visit end.
                    var ende = beginn + TimeSpan.FromMinutes(dauer);
                    // First shift containing the whole visit.
                    var index = dienste.FindIndex(s => s.Passt(beginn, ende));
                    // Otherwise the first shift containing its start.
                    if (index < 0) index = dienste.FindIndex(s => s.Passt(beginn, beginn));
                    // Fits no shift: counted and left out.
                    if (index < 0) { unpassende++; continue; }
                    // 10 minutes of travel are added per visit.
                    int minuten = dauer + Tourenplaner.Fahrzeit;
                    // Minutes per shift and weekday.
                    vorschlag[index].Minuten[wt] += minuten;
                    // Visits per shift and weekday.
                    vorschlag[index].Einsaetze[wt]++;
                    // Skilled-nurse visits are also counted separately.
                    if (besuch.Anforderung == "Pflegefachkraft")
                        vorschlag[index].Fachkraft[wt] += minuten;
                }
        }

        // Converts minutes to head counts.
        for (int i = 0; i < dienste.Count; i++)
        {
            // Usable minutes per person: shift length, at least 60, times the usable share.
            // Example: 8 hours at 80% give 384; 900 minutes need ceil(2.34) = 3 people.
            double kapazitaet = Math.Max(60, dienste[i].Stunden * 60) * auslastung;
            for (int wt = 0; wt < 7; wt++)
            {
                // Skilled minutes, read before the array is overwritten below.
                int fachkraftMinuten = vorschlag[i].Fachkraft[wt];
                // People for all visits.
                int gesamt = (int)Math.Ceiling(vorschlag[i].Minuten[wt] / kapazitaet);
                // People for skilled visits.
                int fachkraft = (int)Math.Ceiling(fachkraftMinuten / kapazitaet);
                // The total covers at least the skilled count.
                vorschlag[i].Gesamt[wt] = Math.Max(gesamt, fachkraft);
                // From here on, Fachkraft holds people, no longer minutes.
                vorschlag[i].Fachkraft[wt] = fachkraft;
            }
        }

        // Visits per week, summed over all seven days.
        if (touren > 0)
            hinweise.Add($"{touren} Einsätze pro Woche gehören zu festen Touren – die Touren besetzt die App selbst, sie stecken nicht in diesem Bedarf.");
        // Also per week.
        if (unpassende > 0)
            hinweise.Add($"{unpassende} Einsätze pro Woche passen in keine Schicht (Uhrzeit prüfen oder Schichtzeiten anpassen).");
        // Shows the assumptions used.
        hinweise.Add($"Gerechnet mit 10 Min. Fahrzeit je Einsatz und {einstellungen.Regeln.Auslastung} % Auslastung einer Schicht.");
        // One suggestion per planned shift.
        return vorschlag;
    }
}
