/*
 * Checks one month of the duty roster in two passes. Luecken walks each day and finds duties
 * staffed below the need for all staff or for skilled staff, plus tours that run without a driver.
 * Pruefen turns those gaps into errors and then runs PersonPruefen for each active, named
 * employee. PersonPruefen reads each person's duties through the Planindex, including days before
 * and after the month, so streaks, free phases, weeks and Sundays that cross the month edge are
 * judged as a whole. All results go into one list, which is sorted with errors first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    /// <summary>Ein festgestellter Fehler oder Hinweis im Dienstplan, mit Bezug
    /// (wer, welcher Tag, welche Schicht).</summary>
    public class DienstplanProblem
    {
        public DateTime Datum { get; set; }
        public Mitarbeiter? Person { get; set; }
        public string Schicht { get; set; } = "";
        public string Text { get; set; } = "";
        public bool Fehler { get; set; }
        /// <summary>Unbesetzte Tour statt unterbesetztem Dienst.</summary>
        public bool IstTour { get; set; }

        public string DatumText => Datum.ToString("ddd dd.MM.");
        /// <summary>
        /// Gap entries carry no person, so they are labelled by shift, such as "Tour X" for an
        /// unstaffed tour or "Besetzung X" for an understaffed duty.
        /// </summary>
        public string Wer => Person?.Name ?? (IstTour ? "Tour " : "Besetzung ") + Schicht;
        public Brush Farbe => Fehler ? HinweisFarben.Rot : HinweisFarben.Orange;
        public string Stufe => Fehler ? "Fehler" : "Hinweis";
    }

    /// <summary>Prüft den Dienstplan eines Monats: Unterbesetzung je Dienst und Tour
    /// sowie Arbeitszeitregeln je Mitarbeiter.</summary>
    public static class Dienstplanpruefer
    {
        public static List<DienstLuecke> Luecken(Planindex index,
            IEnumerable<Mitarbeiter> mitarbeiter, DateTime von, DateTime bis)
        {
            var liste = new List<DienstLuecke>();
            // Only active care staff count as present for a duty, even when the caller passes a
            // wider set of people.
            var personen = mitarbeiter.Where(m => m.Aktiv && m.IstPflegekraft).ToList();
            var arten = index.Einstellungen.PlanDienste();

            // Both ends are inclusive and times of day are dropped, so von equal to bis checks
            // exactly one day.
            for (var tag = von.Date; tag <= bis.Date; tag = tag.AddDays(1))
            {
                var feiertag = Feiertage.Ist(tag, index.Bundesland);
                // Unterbesetzung je Planungs-Dienstart
                foreach (var art in arten)
                {
                    int soll = index.Einstellungen.BedarfAm(tag, art.Name, false, feiertag);
                    int sollFk = index.Einstellungen.BedarfAm(tag, art.Name, true, feiertag);
                    // A duty type with no need for either total or skilled staff on this day is
                    // never reported.
                    if (soll <= 0 && sollFk <= 0) continue;
                    int ist = 0, istFk = 0;
                    foreach (var m in personen)
                        if (index.Dienst(m, tag)?.Name == art.Name)
                        {
                            ist++;
                            if (m.IstFachkraft) istFk++;
                        }
                    // A gap is reported when either count falls short. For example, a need of 3
                    // with 1 skilled is still a gap when 3 people are present and none of them is
                    // skilled.
                    if (ist < soll || istFk < sollFk)
                        liste.Add(new DienstLuecke { Datum = tag, Schicht = art.Name,
                            Bedarf = soll, Besetzt = ist,
                            BedarfFachkraft = sollFk, BesetztFachkraft = istFk });
                }
                // Unbesetzte Tour (fährt an diesem Tag, aber ohne Fahrer)
                foreach (var tour in index.Einstellungen.Touren)
                {
                    // A tour is a gap only if it runs on this day, has a code and has no driver.
                    // Each such tour counts as a need of 1.
                    if (!index.Einstellungen.FaehrtAm(tour, tag, feiertag)) continue;
                    if (string.IsNullOrWhiteSpace(tour.Kuerzel)) continue;
                    if (Tourenverwaltung.Fahrer(index.Daten, index, tour.Kuerzel, tag) != null) continue;
                    var fk = Tourenverwaltung.Anforderung(index.Daten, tour, tag) == "Pflegefachkraft";
                    liste.Add(new DienstLuecke { Datum = tag, Schicht = tour.Kuerzel,
                        Bedarf = 1, Besetzt = 0,
                        BedarfFachkraft = fk ? 1 : 0, BesetztFachkraft = 0,
                        IstTour = true });
                }
            }
            return liste;
        }

        public static List<DienstLuecke> Luecken(Datenbestand daten, DateTime von, DateTime bis)
            => Luecken(new Planindex(daten), daten.Mitarbeiter, von, bis);
        public static List<DienstplanProblem> Pruefen(Datenbestand daten, DateTime monat)
            => Pruefen(new Planindex(daten), daten.Mitarbeiter, monat);
        public static List<DienstplanProblem> Pruefen(Planindex index, IEnumerable<Mitarbeiter> mitarbeiter, DateTime monat)
        {
            var probleme = new List<DienstplanProblem>();
            var regeln = index.Regeln;

            var start = Dienstplaner.Monatsanfang(monat);
            var ende = start.AddMonths(1).AddDays(-1);

            var personen = mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name)).ToList();

            // Unterbesetzte Dienste und unbesetzte Touren gehen als Fehler in die Prüfung ein.
            foreach (var luecke in Luecken(index, personen, start, ende))
            {
                // Tour gaps get a fixed text. Duty gaps reuse the gap's own text, starting two
                // characters after its first colon.
                probleme.Add(new DienstplanProblem
                {
                    Datum = luecke.Datum,
                    Schicht = luecke.Schicht,
                    Fehler = true,
                    IstTour = luecke.IstTour,
                    Text = luecke.IstTour
                        ? "Tour nicht besetzt"
                          + (luecke.BedarfFachkraft > 0 ? " (braucht Pflegefachkraft)" : "")
                          + " – Wer kann einspringen?"
                        : "Unterbesetzt: " + luecke.Text.Substring(luecke.Text.IndexOf(':') + 2)
                });
            }

            foreach (var person in personen)
                PersonPruefen(index, regeln, person, start, ende, probleme);

            // Errors come before hints, then entries are ordered by date. On the same date,
            // staffing gaps without a person come before personal entries, and ties are ordered by
            // the Wer label.
            return probleme
                .OrderBy(p => p.Fehler ? 0 : 1).ThenBy(p => p.Datum).ThenBy(p => p.Person != null ? 1 : 0).ThenBy(p => p.Wer)
                .ToList();
        }

        private static void PersonPruefen(Planindex index, DienstplanRegeln regeln, Mitarbeiter person,
            DateTime start, DateTime ende, List<DienstplanProblem> probleme)
        {
            // Steht in diesem Monat noch nichts im Plan (und ist er nicht ganz abwesend),
            // gibt es nur einen Hinweis; weitere Prüfungen entfallen.
            if (!index.HatEintraege(person, start, ende))
            {
                bool ganzAbwesend = true;
                for (var a = start; a <= ende; a = a.AddDays(1))
                    if (!person.IstAbwesend(a)) { ganzAbwesend = false; break; }
                if (!ganzAbwesend && person.Dienste != "nicht automatisch planen")
                    Schreiben(start, false, "steht in diesem Monat noch nicht im Dienstplan");
                return;
            }

            int arbeitsTagSeit = 0, nachtSeit = 0;
            // These loops count the unbroken run of duty days, and of night duties, that ends on
            // the last day of the previous month, looking back at most 40 days. For example, if
            // the last 3 days of the previous month have duties and MaxTageAmStueck is 6, the
            // streak reaches 7 on the 4th of the month and is reported there.
            for (int i = 0; i < 40 && index.Dienst(person, start.AddDays(-i - 1)) != null; i++) arbeitsTagSeit++;
            for (int i = 0; i < 40 && index.Dienst(person, start.AddDays(-i - 1))?.IstNacht == true; i++) nachtSeit++;

            void Schreiben(DateTime tag, bool fehler, string text, string schicht = "")
                => probleme.Add(new DienstplanProblem { Datum = tag, Person = person, Schicht = schicht, Fehler = fehler, Text = text });

            for (var tag = start; tag <= ende; tag = tag.AddDays(1))
            {
                var geplanterDienst = index.GeplanterDienst(person, tag);
                // A duty that is planned on a day the person reports absent is an error, even
                // though the loop then goes on with the duty from index.Dienst.
                if (geplanterDienst != null && person.IstAbwesend(tag))
                    Schreiben(tag, true, person.AbwesenheitsGrund(tag) + " gemeldet, steht aber im Plan (" + geplanterDienst.Name + ") – Ersatz suchen", geplanterDienst.Name);

                var dienst = index.Dienst(person, tag);
                // A day without a duty ends both streaks.
                if (dienst == null)
                {
                    arbeitsTagSeit = 0;
                    nachtSeit = 0;
                    continue;
                }

                // Einsatzart der Person und § 3 ArbZG (höchstens 10 Std. Arbeit am Tag).

                if (!person.Darf(dienst) && person.Dienste != "nicht automatisch planen")
                    Schreiben(tag, false, $"{dienst.Name}{(dienst.IstTour ? "" : "dienst")} passt nicht zur Einsatzart „{person.Dienste}“", dienst.Name);
                // The 0.01 margin keeps a duty of exactly 10 hours, stored as a floating-point
                // value, from being flagged.
                if (dienst.Stunden > 10.01)
                    Schreiben(tag, true,
                        $"{dienst.Name}: {dienst.Stunden:0.#} Std. Arbeit an einem Tag (§ 3 ArbZG: höchstens 10 – mehr nur, wenn ein Tarifvertrag es erlaubt)", dienst.Name);

                // Tourteile: Anforderung der Tour und Fahrtage prüfen.
                if (dienst.IstTour)
                    foreach (var teil in dienst.TourTeile)
                    {
                        // Tour parts that match no configured tour are skipped without a message.
                        var tour = index.Einstellungen.FindeTour(teil);
                        if (tour == null) continue;
                        var anforderung = Tourenverwaltung.Anforderung(index.Daten, tour, tag);
                        if (!person.Erfuellt(anforderung))
                            Schreiben(tag, true, $"fährt Tour {tour.Kuerzel}, die heute eine {anforderung} braucht", dienst.Name);
                        if (!index.Einstellungen.FaehrtAm(tour, tag, Feiertage.Ist(tag, index.Bundesland)))
                            Schreiben(tag, false, "Tour " + tour.Kuerzel + " fährt an diesem Tag gar nicht", dienst.Name);
                    }

                // § 5 ArbZG: Ruhezeit zwischen dem Dienstende gestern und dem Dienstbeginn heute.
                var gestern = index.Dienst(person, tag.AddDays(-1));
                if (gestern != null)
                {
                    // Rest runs from yesterday's duty end to today's duty start. For example, an
                    // end at 22:00 and a start at 6:00 give 8 hours, which is an error if
                    // MindestRuhezeit is 11.
                    double stundenRuhe = (dienst.DienstBeginn(tag) - gestern.DienstEnde(tag.AddDays(-1))).TotalHours;
                    if (stundenRuhe < regeln.MindestRuhezeit - 0.01)
                        Schreiben(tag, true, $"nur {stundenRuhe:0.#} Std. Ruhezeit nach {gestern.Name} (§ 5 ArbZG: mind. {regeln.MindestRuhezeit:0.#} Std.)", dienst.Name);
                }

                // Aufeinanderfolgende Arbeitstage
                arbeitsTagSeit++;
                // The equality check reports a streak once, on the first day it exceeds the limit,
                // and not again on each later day of the same streak. The night streak below works
                // the same way.
                if (arbeitsTagSeit == regeln.MaxTageAmStueck + 1)
                    Schreiben(tag, true, $"mehr als {regeln.MaxTageAmStueck} Arbeitstage am Stück", dienst.Name);

                // Nachtdienste am Stück
                if (dienst.IstNacht)
                {
                    nachtSeit++;
                    if (nachtSeit == regeln.MaxNaechteAmStueck + 1)
                        Schreiben(tag, false, $"mehr als {regeln.MaxNaechteAmStueck} Nachtdienste am Stück", dienst.Name);
                }
                else nachtSeit = 0;

                // Freie Tage nach Nachtdiensten und Ersatzruhetag nach Sonntagsdienst (§ 11 ArbZG).
                if (Dienstplaner.NachNachtZuFrueh(index, person, tag, dienst))
                    Schreiben(tag, false, $"zu früh nach Nachtdiensten (Regel: {regeln.FreieTageNachNacht} Tage frei)", dienst.Name);
                if (tag.DayOfWeek == DayOfWeek.Sunday)
                {
                    bool ersatz = false;
                    // Looks ahead 14 days, past the end of the month if needed, for any non-Sunday
                    // without a duty. The first one found counts as the replacement rest day.
                    for (int i = 1; i <= 14; i++)
                    {
                        var anderer = tag.AddDays(i);
                        if (anderer.DayOfWeek != DayOfWeek.Sunday && index.Dienst(person, anderer) == null)
                        { ersatz = true; break; }
                    }
                    if (!ersatz)
                        Schreiben(tag, false, "kein Ersatzruhetag in den 2 Wochen nach dem Sonntagsdienst (§ 11 ArbZG)", dienst.Name);
                }
            }

            // Freizeitphasen zwischen zwei Diensten gegen die Planungsregeln prüfen.
            int minFrei = Math.Max(1, regeln.MindestFreiAmStueck);
            int maxFrei = Math.Max(2, regeln.MaxFreiAmStueck);
            var phasenstart = start;
            // Walks the phase start back by up to 30 days while the previous day is a normal day
            // off, so a free phase that began last month is measured in full.
            while (phasenstart > start.AddDays(-30)
                && Dienstplaner.NormalFrei(index, person, phasenstart.AddDays(-1)))
                phasenstart = phasenstart.AddDays(-1);
            // If no duty comes before the phase, its real length is unknown, and arbeitsVor keeps
            // the first phase from being judged.
            var arbeitsVor = index.Dienst(person, phasenstart.AddDays(-1)) != null;
            int frei = 0;
            bool nurNormalFrei = true;
            for (var tag = phasenstart; tag <= ende; tag = tag.AddDays(1))
            {
                if (index.Dienst(person, tag) == null)
                {
                    frei++;
                    if (!Dienstplaner.NormalFrei(index, person, tag)) nurNormalFrei = false;
                    continue;
                }
                // A phase is judged only when a duty closes it after the first day of the month
                // and every free day in it counted as a normal day off. A free phase still open at
                // the end of the month is never judged.
                if (frei > 0 && arbeitsVor && nurNormalFrei && tag > start)
                {
                    // The "too few days off" message goes on the last free day. For example, with
                    // minFrei 2, a single free day on the 9th before a duty on the 10th is
                    // reported on the 9th.
                    if (frei < minFrei)
                        Schreiben(tag.AddDays(-1), false,
                            frei == 1 ? $"nur 1 Tag frei zwischen zwei Diensten (Regel: mindestens {minFrei} Tage frei)"
                                      : $"nur {frei} Tage frei zwischen zwei Diensten (Regel: mindestens {minFrei})");
                    else if (frei > maxFrei)
                    {
                        // The "too many days off" message goes on the first free day, moved to the
                        // month start if that day is earlier. For example, a duty on the 10th
                        // after 5 free days gives the 5th.
                        var freiTag = tag.AddDays(-frei);
                        Schreiben(freiTag < start ? start : freiTag, false,
                            $"{frei} Tage am Stück frei (ohne Urlaub) – möglichst höchstens {maxFrei}");
                    }
                }
                frei = 0;
                nurNormalFrei = true;
                arbeitsVor = true;
            }

            // § 3 ArbZG: im Schnitt höchstens 48 Std. in der Woche (nur als Hinweis).
            for (var woche = Dienstplaner.Montag(start); woche <= ende; woche = woche.AddDays(7))
            {
                double stunden = 0;
                // Each week has all seven days summed, including days outside the month. A week
                // that starts before the month is reported on the month start.
                for (int i = 0; i < 7; i++) stunden += index.Dienst(person, woche.AddDays(i))?.Stunden ?? 0;
                if (stunden > 48.01)
                    Schreiben(woche < start ? start : woche, false,
                        $"{stunden:0.#} Std. in der Woche ab {woche:dd.MM.} (im Schnitt höchstens 48, § 3 ArbZG)");
            }

            // Überstunden für alle, Minusstunden nur für automatisch Geplante.

            double soll = Dienstplaner.Soll(person, start, ende, index.Bundesland);
            // Overtime is reported once planned hours exceed the target plus the tolerance. Minus
            // hours need a shortfall of more than 8 hours. For example, a target of 160 and 150
            // planned hours is reported, unless the person is marked "nicht automatisch planen".
            double ist = Dienstplaner.PlanStunden(index, person, start, ende);
            if (ist > soll + regeln.Toleranz + 0.01)
                Schreiben(ende, false, $"Überstunden: {Dienstplaner.Stunden(ist)} statt {Dienstplaner.Stunden(soll)} Std. ({Dienstplaner.Differenz(ist - soll)})");
            else if (ist < soll - 8 && person.Dienste != "nicht automatisch planen")
                Schreiben(ende, false, $"Minusstunden: {Dienstplaner.Stunden(ist)} statt {Dienstplaner.Stunden(soll)} Std. ({Dienstplaner.Differenz(ist - soll)})");

            // Freies Wochenende (nur Pflegekräfte) und freie Sonntage im Jahr (§ 11 ArbZG).
            if (person.IstPflegekraft)
            {
                int anzSa = 0, freieWochenenden = 0;
                // Only Saturdays whose Sunday is also in the month count as weekends. The hint
                // needs at least 3 such weekends with none fully free.
                for (var sa = start; sa <= ende; sa = sa.AddDays(1))
                    if (sa.DayOfWeek == DayOfWeek.Saturday && sa.AddDays(1) <= ende)
                    {
                        anzSa++;
                        if (index.Dienst(person, sa) == null && index.Dienst(person, sa.AddDays(1)) == null) freieWochenenden++;
                    }
                if (anzSa >= 3 && freieWochenenden == 0)
                    Schreiben(ende, false, "kein freies Wochenende in diesem Monat");
            }

            int sonntage = 0;
            // Counts Sundays with a duty across the whole calendar year of the month, both planned
            // and past. For example, a year with 53 Sundays and 39 worked leaves 14 free, which is
            // below 15 and triggers the hint.
            for (var tag = new DateTime(start.Year, 1, 1); tag.Year == start.Year; tag = tag.AddDays(1))
                if (tag.DayOfWeek == DayOfWeek.Sunday && index.Dienst(person, tag) != null) sonntage++;
            int verfuegbarSonntage = Enumerable.Range(0, DateTime.IsLeapYear(start.Year) ? 366 : 365)
                .Count(i => { var t = new DateTime(start.Year, 1, 1).AddDays(i); return t.DayOfWeek == DayOfWeek.Sunday; });
            if (verfuegbarSonntage - sonntage < 15)
                Schreiben(ende, false, $"{sonntage} Sonntagsdienste im Jahr {start.Year} – mindestens 15 Sonntage müssen frei bleiben (§ 11 ArbZG)");
        }
    }
}
