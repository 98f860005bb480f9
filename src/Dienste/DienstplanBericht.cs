/*
 * Builds a plain-text monthly report that sets the generated plan (NEU) beside the roster read
 * from an imported file (ALT), and returns the text together with its counters in an Auswertung.
 * Erstellen first indexes the imported entries by employee and day. It then walks every active
 * tour day by day, builds one Zeile per active named employee, prints those rows, and ends with
 * rule checks. One Planindex is built at the start and serves all sections. The Zeilen must be
 * filled before the hours section prints them.
 */
using System.Text;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Auswertung einer übernommenen Dienstplan-Datei: Welche Touren sind besetzt, wer hat wie
/// viele Stunden, und werden die Regeln eingehalten.
///
/// Zwei Rechnungen liegen übereinander: NEU = der erstellte Dienstplan, ALT = die Zahlen,
/// die in der Datei stehen.
/// </summary>
public static class DienstplanBericht
{
    /// <summary>
    /// German culture, used for the month name in the heading and for the decimal format in Diff.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Deutsch = new("de-DE");

    public static Auswertung Erstellen(Datenbestand daten, DienstplanImportErgebnis import, PlanErgebnis plan)
    {
        var a = new Auswertung();
        // A 30-day month gives tage = 30 and ende = start + 29 days, so ende is the last day of
        // the month, not the first day of the next.
        var start = Dienstplaner.Monatsanfang(import.Monat);
        int tage = DateTime.DaysInMonth(start.Year, start.Month);
        var ende = start.AddDays(tage - 1);
        var plan_idx = new Planindex(daten);
        var e = daten.Dienstplanung;
        var bundesland = plan_idx.Bundesland;

        var t = new StringBuilder();
        t.AppendLine("DIENSTPLAN-TEST MIT DER ÜBERNOMMENEN DATEI – " + start.ToString("MMMM yyyy", Deutsch).ToUpperInvariant());
        t.AppendLine(new string('=', 78));
        t.AppendLine("Übernommen: " + import.Text);
        if (import.NichtAutomatisch.Count > 0)
            t.AppendLine("Nicht automatisch verplant (feste Dienste): " + string.Join(", ", import.NichtAutomatisch));
        t.AppendLine("Feiertage (" + bundesland + "): " + string.Join(", ",
            Enumerable.Range(0, tage).Select(i => start.AddDays(i)).Where(x => Feiertage.Ist(x, bundesland))
                .Select(x => x.ToString("dd.MM.") + " " + Feiertage.Name(x, bundesland))));
        t.AppendLine($"Rechenzeit: {plan.Dauer.TotalSeconds:0.0} Sekunden");
        t.AppendLine();

        // Der Dienstplan aus der Datei: welcher Mitarbeiter welches Datum hat.
        var alt = new Dictionary<(Guid, int), List<string>>();
        var altStunden = new Dictionary<Guid, double>();
        // The key is the employee id and the 1-based day of the month; several shifts on one day
        // are collected in one list, and hours add up over all days.
        foreach (var (mitarbeiter, tag, schicht, stunden) in import.AlterPlan)
        {
            // The chained assignment puts the new list into both the dictionary and liste, so the
            // Add below works whether or not the key already existed.
            if (!alt.TryGetValue((mitarbeiter.Id, tag), out var liste)) alt[(mitarbeiter.Id, tag)] = liste = new List<string>();
            liste.Add(schicht);
            altStunden[mitarbeiter.Id] = (altStunden.TryGetValue(mitarbeiter.Id, out var s) ? s : 0) + stunden;
        }

        // 1. Tour für Tour
        t.AppendLine("1. SIND ALLE TOUREN BESETZT?   (NEU = PflegeApp, ALT = altes Programm)");
        t.AppendLine($"{"Tour",-6} {"Zeit",-24} {"fährt",6} {"NEU",5} {"ALT",5}   Teildienst / Partner");
        // Sorting by code length before the code text puts F2 ahead of F10.
        foreach (var tour in e.Touren.Where(x => x.Aktiv).OrderBy(x => DienstplanEinstellungen.LageReihenfolge(x.Lage)).ThenBy(x => x.Kuerzel.Length).ThenBy(x => x.Kuerzel))
        {
            int faehrt = 0, neu_besetzt = 0, alt_besetzt = 0;
            for (int i = 0; i < tage; i++)
            {
                var tag = start.AddDays(i);
                // A day counts only if the tour runs on it; the holiday flag is passed so holiday
                // rules in FaehrtAm apply.
                if (!e.FaehrtAm(tour, tag, Feiertage.Ist(tag, bundesland))) continue;
                faehrt++;
                if (Tourenverwaltung.Fahrer(daten, plan_idx, tour.Kuerzel, tag) != null) neu_besetzt++;
                // Imported days are 1-based, hence i + 1; the day counts once if any employee's
                // shift list holds this tour code.
                if (alt.Any(x => x.Key.Item2 == i + 1 && x.Value.Contains(tour.Kuerzel))) alt_besetzt++;
            }
            a.LueckenNeu += faehrt - neu_besetzt;
            // Only the ALT gap count is clamped at zero.
            a.LueckenAlt += Math.Max(0, faehrt - alt_besetzt);
            // Partner ids with no matching employee are shown as "?".
            var teil = tour.Partner.Count == 0 ? "" : "Partner: " + string.Join(", ", tour.Partner.Select(id => daten.Mitarbeiter.FirstOrDefault(m => m.Id == id)?.Name ?? "?"));
            t.AppendLine($"{tour.Kuerzel,-6} {tour.ZeitText + " " + tour.TageText,-24} {faehrt,6} {neu_besetzt,5} {alt_besetzt,5}   "
                         + (string.IsNullOrEmpty(tour.Mit) ? "" : "mit " + tour.Mit + " · ") + teil);
        }
        t.AppendLine($"Nicht besetzte Tour-Tage: NEU {a.LueckenNeu} · ALT {a.LueckenAlt}");
        // At most 60 open tour gaps are listed by date; 75 gaps end the line with "… (+15)".
        var offen = plan.Luecken.Where(l => l.IstTour).OrderBy(l => l.Datum).ToList();
        if (offen.Count > 0)
            t.AppendLine("Offen (NEU): " + string.Join(", ", offen.Take(60).Select(l => l.Datum.ToString("dd.MM.") + " " + l.Schicht))
                         + (offen.Count > 60 ? $" … (+{offen.Count - 60})" : ""));
        t.AppendLine();

        // Zeilen je Mitarbeiter: NEU aus dem erstellten Plan, ALT aus der Datei.
        foreach (var person in daten.Mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name)))
        {
            var zeile = new Zeile { Person = person, Soll = Dienstplaner.Soll(person, start, ende, bundesland) };
            zeile.Neu = Dienstplaner.PlanStunden(plan_idx, person, start, ende);
            // ALT gets credited absence hours: absent working days whose absence reason counts
            // hours (an unknown reason counts too), times the daily target. Three such days at 7.8
            // h add 23.4 h. NEU takes only PlanStunden.
            double fehlzeit = Enumerable.Range(0, tage).Select(i => start.AddDays(i))
                .Count(x => person.IstAbwesend(x) && Feiertage.IstArbeitstag(x, bundesland)
                            && (e.AusFehlzeit(person.AbwesenheitsGrund(x))?.ZaehltStunden ?? true))
                * Dienstplaner.TagesSoll(person);
            zeile.Alt = (altStunden.TryGetValue(person.Id, out var altH) ? altH : 0) + fehlzeit;
            // Each run counter restarts at zero on a day without service, and AmStueck keeps the
            // longest run seen.
            int amStueckNeu = 0, amStueckAlt = 0;
            var wochenendenNeu = new HashSet<int>();
            var wochenendenAlt = new HashSet<int>();
            for (int i = 0; i < tage; i++)
            {
                var tag = start.AddDays(i);
                var dienst = plan_idx.Dienst(person, tag);
                if (dienst != null)
                {
                    zeile.TageNeu++;
                    amStueckNeu++;
                    zeile.AmStueckNeu = Math.Max(zeile.AmStueckNeu, amStueckNeu);
                    // Sunday maps to the Saturday before it, so a weekend adds one entry. If the
                    // month starts on a Sunday, that weekend still counts once.
                    if (Dienstplaner.IstWochenende(tag)) wochenendenNeu.Add(Samstag(tag).DayOfYear);
                    // NEU counts a late shift by Lage "Spät", while ALT counts it by a shift code
                    // starting with "S".
                    if (dienst.Lage == "Spät") zeile.SpaetNeu++;
                    if (dienst.IstTour)
                    {
                        zeile.Tourdienste++;
                        // A tour service with more than one tour part counts as a split duty.
                        if (dienst.TourTeile.Count > 1) zeile.Teildienste++;
                        // Counts services on which the person is a partner of at least one of the
                        // tour parts.
                        if (dienst.TourTeile.Any(k => e.FindeTour(k)?.Partner.Contains(person.Id) ?? false)) zeile.EigeneTouren++;
                    }
                }
                else amStueckNeu = 0;

                if (alt.TryGetValue((person.Id, i + 1), out var schichten))
                {
                    zeile.TageAlt++;
                    amStueckAlt++;
                    zeile.AmStueckAlt = Math.Max(zeile.AmStueckAlt, amStueckAlt);
                    if (Dienstplaner.IstWochenende(tag)) wochenendenAlt.Add(Samstag(tag).DayOfYear);
                    if (schichten.Any(x => x.StartsWith("S"))) zeile.SpaetAlt++;
                }
                else amStueckAlt = 0;
            }
            zeile.WochenendenNeu = wochenendenNeu.Count;
            zeile.WochenendenAlt = wochenendenAlt.Count;
            a.Zeilen.Add(zeile);
        }

        // 2. Alle Stunden
        t.AppendLine("2. STUNDEN JE MITARBEITER   (Soll = Wochenstunden / 5 × Arbeitstage; Urlaub/krank zählen mit)");
        t.AppendLine($"{"Name",-22} {"Quali",-5} {"Soll",6} {"NEU",6} {"±",6} {"ALT",6} {"±",6}  {"Tage N/A",8} {"WE N/A",7} {"Spät N/A",8} {"am Stück N/A",12} {"Teild.",6} {"eigene Tour",11}");
        // Employees marked "nicht automatisch planen" go last; before that the order is FK, then
        // PH, then others, then by name.
        foreach (var z in a.Zeilen.OrderBy(z => z.Person.Dienste == "nicht automatisch planen" ? 1 : 0)
                                  .ThenBy(z => z.Person.IstFachkraft ? 0 : z.Person.IstPflegekraft ? 1 : 2)
                                  .ThenBy(z => z.Person.Name))
        {
            // Codes are FK, PH, HW or "–"; a star marks a Springer.
            var quali = z.Person.IstFachkraft ? "FK" : z.Person.IstPflegekraft ? "PH" : z.Person.Qualifikation == "Hauswirtschaft" ? "HW" : "–";
            if (z.Person.Springer) quali += "*";
            t.AppendLine($"{Kurz(z.Person.Name, 22),-22} {quali,-5} {z.Soll,6:0.#} {z.Neu,6:0.#} {Diff(z.Neu - z.Soll),6} {z.Alt,6:0.#} {Diff(z.Alt - z.Soll),6}  "
                         + $"{z.TageNeu,4}/{z.TageAlt,-3} {z.WochenendenNeu,3}/{z.WochenendenAlt,-3} {z.SpaetNeu,4}/{z.SpaetAlt,-3} {z.AmStueckNeu,8}/{z.AmStueckAlt,-3} {z.Teildienste,6} "
                         + $"{(z.Tourdienste == 0 ? "" : $"{z.EigeneTouren * 100 / z.Tourdienste}%"),11}");
        }
        // The summary covers only automatically planned staff. The Count check is needed because
        // Average, Min and Max throw on an empty sequence.
        var mitDienst = a.Zeilen.Where(z => z.Person.Dienste != "nicht automatisch planen").ToList();
        if (mitDienst.Count > 0)
        {
            t.AppendLine($"Tourmitarbeiter ({mitDienst.Count}): Abweichung vom Soll im Schnitt NEU {mitDienst.Average(z => Math.Abs(z.Neu - z.Soll)):0.#} h "
                         + $"(größte {mitDienst.Max(z => Math.Abs(z.Neu - z.Soll)):0.#} h) · ALT {mitDienst.Average(z => Math.Abs(z.Alt - z.Soll)):0.#} h "
                         + $"(größte {mitDienst.Max(z => Math.Abs(z.Alt - z.Soll)):0.#} h)");
            t.AppendLine($"Wochenenden: NEU {mitDienst.Min(z => z.WochenendenNeu)}–{mitDienst.Max(z => z.WochenendenNeu)} je Person · "
                         + $"ALT {mitDienst.Min(z => z.WochenendenAlt)}–{mitDienst.Max(z => z.WochenendenAlt)}");
            t.AppendLine($"Spätdienste: NEU {mitDienst.Min(z => z.SpaetNeu)}–{mitDienst.Max(z => z.SpaetNeu)} je Person · ALT {mitDienst.Min(z => z.SpaetAlt)}–{mitDienst.Max(z => z.SpaetAlt)}");
            t.AppendLine($"Längster Block am Stück: NEU {mitDienst.Max(z => z.AmStueckNeu)} Tage · ALT {mitDienst.Max(z => z.AmStueckAlt)} Tage");
        }
        t.AppendLine("(* = Springer, WE = Wochenenden mit Dienst, Teild. = Teildienste wie F1+M1, "
                   + "eigene Tour = Anteil Touren, auf denen die Person Tourenpartner ist)");
        t.AppendLine();

        // 3. Regeln
        t.AppendLine("3. REGELN");
        // Every day-off wish in the month counts toward the total, but it counts as kept only if
        // the employee exists and has no service that day in the new plan.
        foreach (var wunsch in daten.Dienstplan.Where(x => x.Datum >= start && x.Datum <= ende && x.Schicht == "Wunschfrei"))
        {
            a.WuenscheGesamt++;
            var ben = daten.Mitarbeiter.FirstOrDefault(m => m.Id == wunsch.MitarbeiterId);
            if (ben != null && plan_idx.Dienst(ben, wunsch.Datum) == null) a.WuenscheEingehalten++;
        }
        t.AppendLine($"Wunschfrei eingehalten: {a.WuenscheEingehalten} von {a.WuenscheGesamt}");
        // Fixed text; nothing here checks absences.
        t.AppendLine("Urlaub und Krankheit: niemand wird an diesen Tagen eingeplant (der Planer überspringt Abwesende).");
        // For a tour with a Mit tour, a day counts as a miss when the Mit tour has a driver and
        // this tour has another driver or none.
        foreach (var tour in e.Touren.Where(x => x.Aktiv && !string.IsNullOrEmpty(x.Mit)))
            for (int i = 0; i < tage; i++)
            {
                var tag = start.AddDays(i);
                var frueh = Tourenverwaltung.Fahrer(daten, plan_idx, tour.Mit, tag);
                if (frueh != null && Tourenverwaltung.Fahrer(daten, plan_idx, tour.Kuerzel, tag) != frueh) a.MittagOhneFrueh++;
            }
        t.AppendLine("Mittagstour Mx bei derselben Person wie Frühtour Fx: " + (a.MittagOhneFrueh == 0 ? "immer ✓" : a.MittagOhneFrueh + "-mal nicht"));

        // Only person-related problems that are not tour gaps are kept; errors and hints are
        // counted separately.
        var probleme = Dienstplanpruefer.Pruefen(plan_idx, daten.Mitarbeiter, start).Where(p => !p.IstTour && p.Person != null).ToList();
        a.RegelFehler = probleme.Count(p => p.Fehler);
        a.RegelWarnungen = probleme.Count(p => !p.Fehler);
        t.AppendLine($"Prüfung (Ruhezeit {plan_idx.Regeln.MindestRuhezeit:0.#} h, höchstens {plan_idx.Regeln.MaxTageAmStueck} Tage am Stück, 48 h/Woche …): {a.RegelFehler} Fehler, {a.RegelWarnungen} Hinweise");
        // The listing stops after 40 problems and the remainder is given as a number.
        foreach (var p in probleme.Take(40)) t.AppendLine($"   {(p.Fehler ? "FEHLER" : "Hinweis")} {p.Datum:dd.MM.} {p.Person?.Name}: {p.Text}");
        if (probleme.Count > 40) t.AppendLine($"   … und {probleme.Count - 40} weitere");
        if (plan.UnterSoll.Count > 0) t.AppendLine("Deutlich unter Soll (mehr als 8 h): " + string.Join(", ", plan.UnterSoll));
        // Distinct, because the same name can appear in the list more than once.
        if (plan.Ueberstunden.Count > 0) t.AppendLine("Mit Überstunden eingeplant (sonst bliebe eine Tour offen): " + string.Join(", ", plan.Ueberstunden.Distinct()));

        a.Text = t.ToString();
        return a;
    }

    /// <summary>
    /// Sunday goes back one day; any other day returns its own date, so a Saturday maps to itself.
    /// </summary>
    private static DateTime Samstag(DateTime tag) => tag.DayOfWeek != DayOfWeek.Sunday ? tag.Date : tag.Date.AddDays(-1);
    /// <summary>
    /// Non-negative values get "+", so zero shows as "+0"; negatives get the Unicode minus sign.
    /// </summary>
    private static string Diff(double wert) => (wert >= 0 ? "+" : "−") + Math.Abs(wert).ToString("0.#", Deutsch);
    /// <summary>
    /// Cuts to laenge − 1 characters plus an ellipsis, so a 25-character name at 22 becomes 21
    /// characters and "…", still 22 wide.
    /// </summary>
    private static string Kurz(string text, int laenge) => text.Length > laenge ? text[..(laenge - 1)] + "…" : text;

    /// <summary>
    /// One row per active named employee, with each figure kept in a NEU and an ALT form where both
    /// exist.
    /// </summary>
    public sealed class Zeile
    {
        public Mitarbeiter Person = null!;
        public double Soll, Neu, Alt;
        public int TageNeu, TageAlt, WochenendenNeu, WochenendenAlt, SpaetNeu, SpaetAlt, AmStueckNeu, AmStueckAlt, Teildienste, Tourdienste, EigeneTouren;
    }

    /// <summary>
    /// The result of Erstellen: the report text, the employee rows and the totals for gaps, wishes,
    /// shared tours and rule findings.
    /// </summary>
    public sealed class Auswertung
    {
        public int LueckenNeu, LueckenAlt, WuenscheGesamt, WuenscheEingehalten, MittagOhneFrueh, RegelFehler, RegelWarnungen;
        public List<Zeile> Zeilen = new();
        public string Text = "";
    }
}
