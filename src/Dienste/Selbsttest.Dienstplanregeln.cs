using System.Diagnostics;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Prüft, ob die Dienstplan-Regeln in verschiedenen Situationen sicher halten.</summary>
public static partial class Selbsttest
{
    private sealed partial class Monatstest
    {
        /// <summary>
        /// Snapshots the month's manual entries, plans, then checks that the snapshot survived,
        /// that absences hold, that there are no rule violations and that coverage is enough.
        /// Finally it prints one row per employee.
        /// </summary>
        internal void NaechsterMonatPlanen()
        {
            // When naechster is the first of a month, this is its last day: 1 March gives 1 April
            // minus one day, which is 31 March.
            DateTime ende = naechster.AddMonths(1).AddDays(-1);
            // Taken before planning, so the later comparison sees what existed before Planen wrote
            // into daten.Dienstplan.
            var vonHand = daten.Dienstplan
                .Where(x => !x.Automatisch && x.Datum >= naechster && x.Datum <= ende)
                .Select(x => (x.MitarbeiterId, x.Datum, x.Schicht))
                .ToList();

            var uhr = Stopwatch.StartNew();
            ergebnis = Dienstplaner.Planen(daten, naechster, false);
            uhr.Stop();
            Zeile($"   {uhr.ElapsedMilliseconds} ms");
            foreach (string zeile in ergebnis.Zusammenfassung().Split('\n'))
                Zeile("   " + zeile);
            Pruefe(ergebnis.NeueDienste > 300, "Dienste verteilt");
            Pruefe(uhr.Elapsed.TotalSeconds < 15, "schnell genug");

            // Read back from daten after planning. Tuples compare by value, so an entry only
            // counts as kept if person, date and shift code all match.
            var danach = new HashSet<(Guid, DateTime, string)>(daten.Dienstplan
                .Where(x => !x.Automatisch && x.Datum >= naechster && x.Datum <= ende)
                .Select(x => (x.MitarbeiterId, x.Datum, x.Schicht)));
            // An empty snapshot passes trivially.
            Pruefe(vonHand.All(danach.Contains), "von Hand Eingetragenes und Wünsche bleiben");

            // Built after planning, so lookups reflect the new roster.
            var index = new Planindex(daten);
            int tage = DateTime.DaysInMonth(naechster.Year, naechster.Month);
            // Only automatic entries on absence days count as a failure, so manual entries on such
            // days are tolerated.
            Pruefe(!daten.Mitarbeiter.Any(m => Enumerable.Range(0, tage).Any(i =>
                    m.IstAbwesend(naechster.AddDays(i))
                    && (index.Eintrag(m.Id, naechster.AddDays(i))?.Automatisch ?? false)
                    && index.GeplanterDienst(m, naechster.AddDays(i)) != null)),
                "niemand wird im Urlaub oder krank eingeplant");

            // Only errors tied to a person count; warnings and errors without a person are
            // ignored.
            var verstoesse = Dienstplanpruefer.Pruefen(daten, naechster)
                .Where(p => p.Fehler && p.Person != null)
                .ToList();
            // Only the first ten are printed, but the check below uses the full count.
            foreach (var p in verstoesse.Take(10))
                Zeile($"   Regelverstoß: {p.DatumText} {p.Wer}: {p.Text}");
            Pruefe(verstoesse.Count == 0, "keine Regelverstöße (Ruhezeit, Tage am Stück, Nächte, 48 Std.)");

            // Total slots are the demand of every plan shift type plus one per tour running that
            // day. Holidays follow the state taken from the index.
            int plaetze = 0;
            for (DateTime tag = naechster; tag <= ende; tag = tag.AddDays(1))
            {
                bool feiertag = Feiertage.Ist(tag, index.Bundesland);
                foreach (Schichtart art in daten.Dienstplanung.PlanDienste())
                    plaetze += daten.Dienstplanung.BedarfAm(tag, art.Name, false, feiertag);
                plaetze += daten.Dienstplanung.Touren.Count(t => daten.Dienstplanung.FaehrtAm(t, tag, feiertag));
            }
            int offen = ergebnis.Luecken.Sum(l => l.Fehlen);
            // Math.Max(1, …) avoids dividing by zero when nothing is demanded. For example, 1000
            // slots with 25 open prints 97.5 %.
            Zeile($"   Besetzung: {plaetze - offen} von {plaetze} Schicht-Plätzen ({100.0 * (plaetze - offen) / Math.Max(1, plaetze):0.0} %)");
            // With 1000 slots, up to 30 open ones still pass.
            Pruefe(offen <= plaetze * 0.03, "mindestens 97 % der Schichten und Touren besetzt");

            // Report only: sorted by qualification order, then name, with target hours, planned
            // hours, their difference and the night count.
            foreach (Mitarbeiter m in daten.Mitarbeiter.OrderBy<Mitarbeiter, int>(Vorlagen.QualiReihenfolge).ThenBy(x => x.Name))
            {
                double soll = Dienstplaner.SollMonat(m, naechster, index.Bundesland);
                double plan = Dienstplaner.PlanMonat(index, m, naechster);
                int naechte = Enumerable.Range(0, tage).Count(i => index.Dienst(m, naechster.AddDays(i))?.IstNacht ?? false);
                Zeile($"   {m.Name,-18} {m.QualiKurz,-3} {m.Wochenstunden,5:0.#} h  Soll {soll,6:0.#}  Plan {plan,6:0.#}  {Dienstplaner.Differenz(plan - soll),6}  Nächte {naechte,2}  {m.Dienste}");
            }
        }

        /// <summary>
        /// Snapshots every entry whose code is a known duty type, replans with true, and checks
        /// that none was lost. Absence codes and unknown codes are not part of the snapshot.
        /// </summary>
        internal void VorhandeneDiensteBleiben()
        {
            DateTime ende = naechster.AddMonths(1).AddDays(-1);
            var vorher = daten.Dienstplan
                .Where(x => x.Datum >= naechster && x.Datum <= ende && (daten.Dienstplanung.Art(x.Schicht)?.IstDienst ?? false))
                .Select(x => (x.MitarbeiterId, x.Datum, x.Schicht))
                .ToList();
            Dienstplaner.Planen(daten, naechster, true);
            // Includes all entries of any type, so a duty only needs to exist under the same key.
            var nachher = new HashSet<(Guid, DateTime, string)>(daten.Dienstplan
                .Where(x => x.Datum >= naechster && x.Datum <= ende)
                .Select(x => (x.MitarbeiterId, x.Datum, x.Schicht)));
            Pruefe(vorher.All(nachher.Contains), "alle vorhandenen Dienste sind noch da");
        }

        /// <summary>
        /// Builds a separate Datenbestand so the shared data stays untouched. The copies take only
        /// name, qualification, hours and Dienste, not absences.
        /// </summary>
        internal void GrosserBetrieb()
        {
            var betrieb = new GrossDaten { gross = new Datenbestand() };
            foreach (Mitarbeiter m in daten.Mitarbeiter)
                betrieb.gross.Mitarbeiter.Add(new Mitarbeiter { Name = m.Name, Qualifikation = m.Qualifikation, Wochenstunden = m.Wochenstunden, Dienste = m.Dienste });

            string[] dienste = { "Früh und Spät (keine Nacht)", "alle Dienste", "Früh und Spät (keine Nacht)", "nur Früh" };
            // Fifteen extra people: j % 3 == 0 (j = 0, 3, …, 12) gives five Fachkräfte, hours
            // cycle by j % 3, duty preferences by j % 4. For example, j = 4 gives a Hilfskraft
            // with 30 h and "alle Dienste".
            for (int j = 0; j < 15; j++)
            {
                betrieb.gross.Mitarbeiter.Add(new Mitarbeiter
                {
                    Name = $"Test {j + 1:00}",
                    Qualifikation = j % 3 == 0 ? "Pflegefachkraft" : "Pflegehilfskraft",
                    Wochenstunden = new[] { 38.5, 30.0, 20.0 }[j % 3],
                    Dienste = dienste[j % 4]
                });
            }
            // Indices count from the copied staff, followed by the test staff. The first absence
            // covers days 4 to 13 of the month, the second days 15 to 21.
            betrieb.gross.Mitarbeiter[1].Fehlzeiten.Add(new Fehlzeit { Von = naechster.AddDays(3), Bis = naechster.AddDays(12), Grund = "Urlaub" });
            betrieb.gross.Mitarbeiter[7].Fehlzeiten.Add(new Fehlzeit { Von = naechster.AddDays(14), Bis = naechster.AddDays(20), Grund = "krank" });
            betrieb.gross.Dienstplanung.Ergaenzen();
            BedarfSetzen("Früh", 12, 10, 4, 3, ref betrieb);
            BedarfSetzen("Spät", 9, 8, 3, 3, ref betrieb);
            BedarfSetzen("Nacht", 3, 3, 1, 1, ref betrieb);

            var uhr = Stopwatch.StartNew();
            PlanErgebnis plan = Dienstplaner.Planen(betrieb.gross, naechster, false);
            uhr.Stop();
            var verstoesse = Dienstplanpruefer.Pruefen(betrieb.gross, naechster)
                .Where(p => p.Fehler && p.Person != null)
                .ToList();

            // Unlike the main test, only plan shift types count here, not tours, and holidays are
            // taken as "bundesweit". The < bound against the next month's start is the same as
            // ending on the last day.
            int plaetze = 0;
            for (DateTime tag = naechster; tag < naechster.AddMonths(1); tag = tag.AddDays(1))
            {
                foreach (Schichtart art in betrieb.gross.Dienstplanung.PlanDienste())
                    plaetze += betrieb.gross.Dienstplanung.BedarfAm(tag, art.Name, false, Feiertage.Ist(tag, "bundesweit"));
            }
            int offen = plan.Luecken.Sum(l => l.Fehlen);
            Zeile($"   45 Mitarbeiter: {plan.NeueDienste} Dienste in {uhr.ElapsedMilliseconds} ms, {plan.Luecken.Count} Lücken, {verstoesse.Count} Regelverstöße, "
                + $"Besetzung {100.0 * (plaetze - offen) / Math.Max(1, plaetze):0.0} %");
            Pruefe(verstoesse.Count == 0, "keine Regelverstöße");
            Pruefe(offen <= plaetze * 0.03, "mindestens 97 % besetzt");
            Pruefe(uhr.Elapsed.TotalSeconds < 20, "schnell genug");
        }

        internal void Einspringer()
        {
            DateTime morgen = DateTime.Today.AddDays(1);
            DienstLuecke luecke = Dienstplanpruefer.Luecken(daten, morgen, morgen.AddDays(6)).FirstOrDefault();
            if (luecke == null)
            {
                Zeile("   keine Lücke in den nächsten 7 Tagen – nehme morgen Früh");
                luecke = new DienstLuecke { Datum = morgen, Schicht = "Früh" };
            }
            // Assumes the gap's shift code resolves to a type; the next lines use schicht without
            // a null check.
            Schichtart schicht = daten.Dienstplanung.Art(luecke.Schicht);
            var vorschlaege = Dienstplaner.Ersatz(daten, luecke.Datum, schicht);
            Zeile($"   {luecke.Datum:ddd dd.MM.} {schicht.Name}: {vorschlaege.Count(v => v.Moeglich)} möglich, {vorschlaege.Count(v => !v.Moeglich)} nicht möglich");
            foreach (var v in vorschlaege.Take(8))
                Zeile($"   {v.Symbol} {v.Zeile1}: {v.Text}");

            // Prefers a possible candidate without a hint, else any possible one.
            ErsatzVorschlag gewaehlt = vorschlaege.FirstOrDefault(v => v.Moeglich && !v.MitHinweis)
                ?? vorschlaege.FirstOrDefault(v => v.Moeglich);
            Pruefe(gewaehlt != null, "es gibt mindestens einen möglichen Einspringer");
            // Stops here so a missing candidate does not cause a null dereference below.
            if (gewaehlt == null) return;

            var index = new Planindex(daten);
            Pruefe(Dienstplaner.RegelnOk(index, gewaehlt.Person, luecke.Datum, schicht, out string grund), "Vorschlag hält die Regeln ein " + grund);
            int vorher = Dienstplanpruefer.Luecken(daten, luecke.Datum, luecke.Datum).Where(l => l.Schicht == schicht.Name).Sum(l => l.Fehlen);
            // The recount below reads gaps from daten, so it depends on Setzen writing the entry
            // there.
            index.Setzen(gewaehlt.Person.Id, luecke.Datum, schicht.Name, false);
            int nachher = Dienstplanpruefer.Luecken(daten, luecke.Datum, luecke.Datum).Where(l => l.Schicht == schicht.Name).Sum(l => l.Fehlen);
            // vorher == 0 covers the fallback case where no real gap existed. For example, 2
            // before and 1 after passes.
            Pruefe(vorher == 0 || nachher < vorher, "Lücke wird kleiner");
            Zeile($"   {gewaehlt.Name} eingetragen – fehlt vorher {vorher}, nachher {nachher}");
        }

        internal void BedarfAusTouren()
        {
            // Each proposal carries seven per-weekday values for total, Fachkräfte and
            // assignments.
            var vorschlaege = Dienstplaner.BedarfAusTourenplan(daten, daten.Dienstplanung, out List<string> hinweise);
            foreach (BedarfVorschlag v in vorschlaege)
            {
                Zeile($"   {v.Schicht}: gesamt {string.Join(" ", v.Gesamt)} · Fachkräfte {string.Join(" ", v.Fachkraft)} · Einsätze {string.Join(" ", v.Einsaetze)}");
                // Checks 0 ≤ Fachkräfte ≤ total on every weekday.
                Pruefe(Enumerable.Range(0, 7).All(i => v.Gesamt[i] >= v.Fachkraft[i] && v.Fachkraft[i] >= 0), v.Schicht + ": Fachkräfte ≤ gesamt");
            }
            foreach (string hinweis in hinweise)
                Zeile("   " + hinweis);
            // Passes if any assignment was made, or if a hint says assignments belong to fixed
            // tours.
            Pruefe(vorschlaege.Sum(v => v.Einsaetze.Sum()) > 0 || hinweise.Any(h => h.Contains("festen Touren")), "Einsätze wurden Schichten zugeordnet");
            // When tours exist, a hint about fixed tours must have been given.
            Pruefe(daten.Dienstplanung.Touren.Count == 0 || hinweise.Any(h => h.Contains("festen Touren")), "Einsätze in festen Touren zählen nicht doppelt");
        }

        internal void Urlaubskonto()
        {
            var index = new Planindex(daten);
            // First throws if no employee has exactly this name.
            Mitarbeiter person = daten.Mitarbeiter.First(m => m.Name == "Greta Hoffmann");
            // Five days ahead, so from 27 December on this already counts the coming year.
            int jahr = DateTime.Today.AddDays(5).Year;
            int urlaub = Dienstplaner.UrlaubImJahr(index, person, jahr);
            Zeile($"   Greta Hoffmann: {urlaub} Urlaubstage im Jahr {jahr}, Saldo {Dienstplaner.Differenz(Dienstplaner.SaldoJahr(index, person, monat))} Std.");
            // Only workdays are counted; the expected range is 1 to 12.
            Pruefe(urlaub >= 1 && urlaub <= 12, "Urlaubstage gezählt (nur Arbeitstage)");
        }
    }

    private sealed partial class Monatstest
    {
        /// <summary>Der Datenbestand, den die Schritte planen und prüfen.</summary>
        internal Datenbestand daten = null!;
        /// <summary>Der Erste des nächsten Monats.</summary>
        internal DateTime naechster;
        /// <summary>Der Erste des laufenden Monats.</summary>
        internal DateTime monat;
        /// <summary>Das Ergebnis des letzten Planens in NaechsterMonatPlanen.</summary>
        internal PlanErgebnis ergebnis = null!;

        /// <summary>Der eigene Betrieb von GrosserBetrieb.</summary>
        private struct GrossDaten { public Datenbestand gross; }

        /// <summary>Setzt den Bedarf einer Schicht im Betrieb von GrosserBetrieb.</summary>
        private static void BedarfSetzen(string schicht, int werktag, int wochenende, int fkWerktag, int fkWochenende, ref GrossDaten betrieb)
            => Selbsttest.BedarfSetzen(schicht, werktag, wochenende, fkWerktag, fkWochenende, betrieb.gross.Dienstplanung.Bedarf);
    }

    private sealed partial class Tourentest
    {
        /// <summary>
        /// Set by the caller before TourenPruefen runs; e holds the tours and the code parsing used
        /// below.
        /// </summary>
        public DienstplanEinstellungen e;
        public Datenbestand daten;
        public DateTime monat;
        public DateTime ende;

        /// <summary>
        /// Prints each tour with its need and assignment count, then checks how e.Art resolves
        /// single, combined, slashed and invalid codes.
        /// </summary>
        internal void TourenPruefen()
        {
            foreach (Tour tour in e.Touren)
                Zeile($"   {tour.Kuerzel,-4} {tour.Lage,-7} {tour.ZeitText,-14} {tour.TageText,-22} braucht {Tourenverwaltung.AnforderungWoche(daten, tour),-16} {Tourenverwaltung.Einsaetze(daten, tour.Kuerzel, null).Count} Einsätze");
            Pruefe(e.Touren.Count >= 6, "Testdaten haben Touren F1–F3, M1, M2, S1");

            Schichtart f1 = e.Art("F1");
            // Lowercase on purpose: lookup ignores case.
            Schichtart m1 = e.Art("m1");
            Schichtart s1 = e.Art("S1");
            // Hours are compared within 0.01 to absorb floating-point error.
            Pruefe(f1 != null && f1.IstTour && f1.Lage == "Früh" && Math.Abs(f1.Stunden - 6) < 0.01, "F1 = Frühtour 06:30–12:30 = 6 Std.");
            Pruefe(m1 != null && m1.Lage == "Mittag", "M1 liegt mittags (Kleinschreibung egal)");
            Pruefe(s1 != null && s1.Lage == "Spät", "S1 liegt spät");

            Schichtart m1s1 = e.Art("M1S1");
            Schichtart s1m1 = e.Art("S1M1");
            // Tour parts come back in sorted order, so S1M1 also yields M1, S1.
            Pruefe(m1s1 != null && m1s1.IstTour && m1s1.TourTeile.SequenceEqual(new[] { "M1", "S1" }), "Teildienst M1S1 = M1 + S1");
            bool stundenOk = m1s1 != null && Math.Abs(m1s1.Stunden - (m1.Stunden + s1.Stunden)) < 0.01;
            Pruefe(stundenOk, $"Teildienst-Stunden = Summe ({m1s1?.Stunden:0.##} Std.)");
            // Times inside M1 and inside S1 fit, while 15:20–15:40 in the gap between them does
            // not.
            Pruefe(m1s1 != null
                   && m1s1.Passt(new TimeSpan(12, 0, 0), new TimeSpan(12, 10, 0))
                   && m1s1.Passt(new TimeSpan(18, 30, 0), new TimeSpan(18, 45, 0))
                   && !m1s1.Passt(new TimeSpan(15, 20, 0), new TimeSpan(15, 40, 0)), "Teildienst: dazwischen frei");
            Pruefe(s1m1 != null && s1m1.TourTeile.SequenceEqual(new[] { "M1", "S1" }), "S1M1 wird richtig sortiert");
            Pruefe(e.Art("F1F2") == null, "zwei Touren zur selben Zeit sind kein Teildienst");

            Schichtart f1m1 = e.Art("F1M1");
            Schichtart f1s1 = e.Art("f1/s1");
            Schichtart fs1 = e.Art("F/S1");
            // Overlapping parts merge into one continuous span with no second begin.
            Pruefe(f1m1 != null && f1m1.TourTeile.SequenceEqual(new[] { "F1", "M1" }) && f1m1.Beginn == "06:30" && f1m1.Ende == "15:00" && string.IsNullOrEmpty(f1m1.Beginn2),
                "F1M1 (überschneiden sich) = ein Dienst 06:30–15:00 (" + f1m1?.ZeitText + ")");
            // The slash form keeps a split duty with a second begin, and the name is returned
            // uppercase.
            Pruefe(f1s1 != null && f1s1.Name == "F1/S1" && f1s1.TourTeile.SequenceEqual(new[] { "F1", "S1" }) && !string.IsNullOrEmpty(f1s1.Beginn2), "F1/S1 mit Schrägstrich = geteilter Dienst");
            // A plain shift letter plus a tour yields only the tour as a part, with the shift's
            // 06:00 begin.
            Pruefe(fs1 != null && fs1.TourTeile.SequenceEqual(new[] { "S1" }) && fs1.Beginn == "06:00", "F/S1 = Frühdienst + Tour S1");
            Pruefe(e.Art("U/S1") == null && e.Art("F1/F2") == null, "Urlaub + Tour und zwei gleichzeitige Touren gehen nicht");
            // Returns true only for prefixes that can still grow into a valid code, so input waits
            // while typing.
            Pruefe(e.KannNochWerden("F1M") && e.KannNochWerden("F1/S") && e.KannNochWerden("F/") && e.KannNochWerden("F")
                   && !e.KannNochWerden("U") && !e.KannNochWerden("F1X") && !e.KannNochWerden("F1S1M"),
                "Tippen im Dienstplan: wartet nur, solange noch etwas Gültiges kommen kann");
            Pruefe(e.Art("F9") == null && e.Art("F1X") == null && e.Art("") == null, "unbekannte Kürzel werden nicht erkannt");
            Pruefe(e.TourenVon("F1S1").SequenceEqual(new[] { "F1", "S1" }) && e.TourenVon("Früh").Count == 0, "TourenVon");
            Pruefe(e.Art("Früh") != null && !e.Art("Früh").IstTour, "normale Schichten bleiben normale Schichten");

            Tour m2 = e.FindeTour("M2");
            // Montag(DateTime.Today) plus two days is the Wednesday of the same week.
            bool m2Ok = m2 != null
                        && !e.FaehrtAm(m2, Dienstplaner.Montag(DateTime.Today).AddDays(2), false)
                        && e.FaehrtAm(m2, Dienstplaner.Montag(DateTime.Today), false);
            Pruefe(m2Ok, "M2 fährt Mo, aber nicht Mi");
            // Checked for today's date, so the result depends on the tour's requirement on that
            // day.
            Pruefe(Tourenverwaltung.Anforderung(daten, e.FindeTour("F1"), DateTime.Today) == "Pflegefachkraft", "F1 braucht eine Fachkraft (wegen Medikamenten)");
            Zeile("   " + Schichten.Erklaerung(daten));
        }
    }
}
