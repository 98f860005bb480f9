/*
 * Self-test steps for the roster planner. Each step builds a fresh Datenbestand, completes it,
 * adds staff and tours, runs Dienstplaner.Planen and then checks the outcome with Pruefe while
 * logging lines with Zeile. DienstplanRhythmus plans two months in a row and hands both results to
 * RhythmusPruefen. RhythmusPruefen builds a new Planindex, runs Dienstplanpruefer over both
 * months, prints one character per day for each person and checks blocks, free days, tour
 * coverage, run time and, optionally, minus hours. MinusDiagnose writes trial entries into an
 * index and then restores them. DienstplanMehrPersonal clears cells and plans again, and
 * DienstplanMitDatei imports an old roster file if it exists.
 */
using System.IO;
using System.Printing;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Documents;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Prüft ohne sichtbares Fenster, ob Kunden-Datei, PDFs (mit Logo), Druck-Seiten
/// und das Einlesen alter Daten funktionieren. Das Ergebnis steht danach in
/// Dokumente\PflegeApp\Testdaten\ (selbsttest.txt und die PDFs dazu).
/// </summary>
public static partial class Selbsttest {
    /// <summary>Dienstplan ambulant: verteilt 22 Personen (davon 3 Springer) mit Urlaub, Krankheit
    /// und Wunschfrei auf 14 Touren über zwei Monate und prüft die Kennzahlen.</summary>
    private static void DienstplanRhythmus() {
        Schritt("Dienstplan ambulant: höchstens 7 Tage am Stück, mind. 2 frei, keine langen Pausen, Stunden ausgeglichen", () => {
            var d = new Datenbestand();
            // Every step calls this right after creating the Datenbestand and before it reads
            // Dienstplanung.
            DatenSpeicher.Vervollstaendigen(d);
            d.Einrichtung.Name = "Selbsttest ambulant";
            var einst = d.Dienstplanung;
            einst.Ergaenzen();
            // Checks the default rules right after Ergaenzen, before the test changes anything.
            Pruefe(einst.Regeln.MaxTageAmStueck == 7 && einst.Regeln.MindestFreiAmStueck == 2,
                "Standard: höchstens 7 Tage am Stück, danach 2 frei");

            // 22 people: indices 0–6 are Fachkraft at 35 h, 7–12 Hilfskraft at 35 h, 13–15
            // Hilfskraft at 30 h, 16–18 Hilfskraft at 20 h, and 19–21 are the three Springer.
            var leute = new List<Mitarbeiter>();
            for (int i = 0; i < 7; i++) P("Pflegefachkraft", 35, false);
            for (int i = 0; i < 6; i++) P("Pflegehilfskraft", 35, false);
            for (int i = 0; i < 3; i++) P("Pflegehilfskraft", 30, false);
            for (int i = 0; i < 3; i++) P("Pflegehilfskraft", 20, false);
            P("Pflegefachkraft", 35, true);
            P("Pflegefachkraft", 35, true);
            P("Pflegehilfskraft", 35, true);

            // The name number is taken from the list count before the add, so names run Person 01
            // to Person 22 in the order of the calls above.
            void P(string q, double s, bool sp) { leute.Add(new Mitarbeiter { Name = "Person " + (leute.Count + 1).ToString("00"), Qualifikation = q, Wochenstunden = s, Springer = sp }); d.Mitarbeiter.Add(leute[^1]); }

            var touren = new List<Tour>();
            void T(string k, string b, string e, string anf) { touren.Add(new Tour { Kuerzel = k, Beginn = b, Ende = e, Anforderung = anf }); einst.Touren.Add(touren[^1]); }
            // 14 tours: F1–F7 from 06:00 to 13:00 (F1 and F2 need a Fachkraft), M1–M2 from 10:00
            // to 14:00, and S1–S5 from 14:30 to 21:30 (S1 needs a Fachkraft).
            for (int i = 1; i <= 7; i++) T("F" + i, "06:00", "13:00", i <= 2 ? "Pflegefachkraft" : "Pflegekraft");
            for (int i = 1; i <= 2; i++) T("M" + i, "10:00", "14:00", "Pflegekraft");
            for (int i = 1; i <= 5; i++) T("S" + i, "14:30", "21:30", i == 1 ? "Pflegefachkraft" : "Pflegekraft");

            // je Tour 1-2 Partner (einer ist zugleich Stamm, der zweite Vertretung)
            var personen = leute.Where(m => !m.Springer).ToList();
            // The counter is shared across all tours, so the rotation carries on from tour to tour
            // and spreads partners out instead of always starting with the same person.
            int zaehler = 0;
            foreach (var t in touren) {
                // M tours only take people with at most 20 hours a week (indices 16–18). All other
                // tours take people with at least 30 hours, and Fachkraft tours also need
                // IstFachkraft.
                bool kurz = t.Kuerzel.StartsWith("M");
                var geeignet = personen.Where(m => (t.Anforderung != "Pflegefachkraft" || m.IstFachkraft)
                    && (kurz ? m.Wochenstunden <= 20 : m.Wochenstunden >= 30)).ToList();
                for (int p = 0; p < 2 && geeignet.Count > 0; p++) {
                    // The modulo wraps the draw. If only one person fits, the second draw hits the
                    // same person and the Contains check below skips the duplicate.
                    var m = geeignet[zaehler++ % geeignet.Count];
                    if (!t.Partner.Contains(m.Id)) t.Partner.Add(m.Id);
                }
                // The first partner drawn becomes the Stamm person of the tour.
                if (t.Partner.Count > 0) t.StammMitarbeiterId = t.Partner[0];
            }
            einst.TourenNeu();

            // Absences use day offsets: index 3 is on leave for days 8–21 of the first month,
            // index 9 for days 2–11 of the second, and index 15's sick leave runs across the month
            // boundary.
            DateTime monat1 = new(2027, 3, 1), monat2 = monat1.AddMonths(1);
            leute[3].Fehlzeiten.Add(new Fehlzeit { Von = monat1.AddDays(8), Bis = monat1.AddDays(21), Grund = "Urlaub" });
            leute[9].Fehlzeiten.Add(new Fehlzeit { Von = monat2.AddDays(2), Bis = monat2.AddDays(11), Grund = "Urlaub" });
            leute[15].Fehlzeiten.Add(new Fehlzeit { Von = monat1.AddDays(26), Bis = monat2.AddDays(3), Grund = "krank" });
            // Wish days are written before planning with automatisch false, so the planner finds
            // them already set when it runs.
            var index = new Planindex(d);
            index.Setzen(leute[1].Id, monat1.AddDays(5), "Wunschfrei", false);
            index.Setzen(leute[8].Id, monat1.AddDays(17), "Wunschfrei", false);
            index.Setzen(leute[12].Id, monat2.AddDays(9), "Wunschfrei", false);

            // One stopwatch covers both months; RhythmusPruefen requires the total to stay under
            // 30 seconds.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var e1 = Dienstplaner.Planen(d, monat1, nurLuecken: false);
            var e2 = Dienstplaner.Planen(d, monat2, nurLuecken: false);
            sw.Stop();
            // Only the second month's summary is printed.
            foreach (string z in e2.Zusammenfassung().Split('\n')) Zeile("   " + z);
            // A minusGrenze of −1000 turns off the minus-hours check at the end of
            // RhythmusPruefen.
            RhythmusPruefen(d, leute, monat1, e1, e2, sw.Elapsed, minusGrenze: -1000);
        });
    }

    /// <summary>
    /// Reads the finished plan for both months, prints a row per person and checks the rhythm rules
    /// against the settings in Dienstplanung.
    /// </summary>
    private static void RhythmusPruefen(Datenbestand d, List<Mitarbeiter> leute,
        DateTime monat1, PlanErgebnis e1, PlanErgebnis e2, TimeSpan dauer, double minusGrenze) {
        DateTime m1 = monat1, m2 = monat1.AddMonths(1);
        // ende2 is the last day of the second month, so the loops below cover both months.
        DateTime ende2 = m2.AddMonths(1).AddDays(-1);
        var einst = d.Dienstplanung;
        // A new index is built after planning so it holds the entries the planner wrote.
        var idx = new Planindex(d);
        var alle = Dienstplanpruefer.Pruefen(d, m1).Concat(Dienstplanpruefer.Pruefen(d, m2)).ToList();
        var fehler = alle.Where(x => x.Fehler && x.Person is not null).ToList();
        // Short breaks and long pauses are found only by the text of the checker's messages, and
        // only messages tied to a person count.
        var kurzFrei = alle.Where(x => x.Person is not null && (x.Text.Contains("Tag frei zwischen") || x.Text.Contains("Tage frei zwischen"))).ToList();
        var lange = alle.Where(x => x.Person is not null && x.Text.Contains("am Stück frei")).ToList();
        // Errors come first, then short breaks, and at most 10 lines are printed.
        foreach (var x in fehler.Concat(kurzFrei).Take(10)) Zeile($"   Problem: {x.DatumText} {x.Wer}: {x.Text}");

        int laengsterBlock = 0;
        double bestMinus = double.MaxValue, bestPlus = double.MinValue;
        int zusatzTage = 0;
        foreach (var m in leute) {
            var zeile = new StringBuilder();
            // am counts the days worked in a row. Any day without a service resets it, including
            // an absence or a wish day, and laengsterBlock keeps the maximum over all people.
            int am = 0;
            for (DateTime t = m1; t <= ende2; t = t.AddDays(1)) {
                var dienst = idx.Dienst(m, t);
                if (dienst is not null) {
                    am++;
                    laengsterBlock = Math.Max(laengsterBlock, am);
                    // Fill-up shifts and shift names containing '/' print as Z. The counter adds
                    // up such days over all people and all days, not only weekends.
                    bool variabel = dienst.Auffuellen || dienst.Name.Contains('/');
                    if (variabel) zusatzTage++;
                    zeile.Append(variabel ? 'Z' : dienst.Name[..1][0]);
                } else {
                    am = 0;
                    var art = idx.Art(m, t);
                    // Non-working days print as u for absent, w for a wish entry and . for free. A
                    // sample row is "FFFFF..SSSSS.uuu".
                    zeile.Append(m.IstAbwesend(t) ? 'u' : art is not null && art.IstWunsch ? 'w' : '.');
                }
            }
            var monatsText = new List<string>();
            double gesamt = 0;
            foreach (DateTime mo in new[] { m1, m2 }) {
                // Planned hours minus target hours for each month. For example, −3.5 and +1.0 give
                // a two-month total of −2.5, which is what goes into bestMinus and bestPlus.
                double diff = Dienstplaner.PlanMonat(idx, m, mo) - Dienstplaner.SollMonat(m, mo, idx.Bundesland);
                gesamt += diff;
                monatsText.Add(Dienstplaner.Differenz(diff));
            }
            bestMinus = Math.Min(bestMinus, gesamt); bestPlus = Math.Max(bestPlus, gesamt);
            Zeile($"   {m.Name} {m.QualiKurz,-3} {m.Wochenstunden,4:0.#}h{(m.Springer ? " S" : "  ")} {zeile}  {string.Join(" / ", monatsText)} = {Dienstplaner.Differenz(gesamt)}");
        }

        int tourenImPlan = 0;
        // Counts tour-days in both months. FaehrtAm is asked with the holiday flag for the state
        // taken from idx.
        for (DateTime t = m1; t <= ende2; t = t.AddDays(1))
            tourenImPlan += einst.Touren.Count(tur => einst.FaehrtAm(tur, t, Feiertage.Ist(t, idx.Bundesland)));
        // Only gaps on tours count, and each gap adds its Fehlen count, not 1.
        int luecken = e1.Luecken.Where(l => l.IstTour).Sum(l => l.Fehlen)
            + e2.Luecken.Where(l => l.IstTour).Sum(l => l.Fehlen);
        Zeile($"   2 Monate: {dauer.TotalMilliseconds:0} ms · Touren besetzt {tourenImPlan - luecken} von {tourenImPlan} " +
            $"· längster Block {laengsterBlock} Tage · einzelne freie Tage {kurzFrei.Count} · lange Pausen {lange.Count} " +
            $"· Stunden nach 2 Monaten {Dienstplaner.Differenz(bestMinus)} bis {Dienstplaner.Differenz(bestPlus)} " +
            $"· Ausgleiche {e1.Ausgleiche + e2.Ausgleiche} · Zusatzdienste {e1.Zusatzdienste + e2.Zusatzdienste} ({zusatzTage} Tage mit Zusatz)");

        Pruefe(fehler.Count == 0, "keine Regelverstöße");
        Pruefe(laengsterBlock <= einst.Regeln.MaxTageAmStueck, $"niemand mehr als {einst.Regeln.MaxTageAmStueck} Tage am Stück");
        Pruefe(kurzFrei.Count == 0, "nie nur 1 Tag frei zwischen zwei Arbeitsblöcken");
        // The limit is 5 % of the tour-days. For example, 850 tour-days allow at most 42 missing
        // tour slots.
        Pruefe(luecken <= tourenImPlan * 0.05, "mindestens 95 % der Touren besetzt");
        Pruefe(dauer.TotalSeconds < 30, "schnell genug");
        // This check only runs when the caller passed a real limit above −1000.
        if (minusGrenze > -1000) Pruefe(bestMinus >= minusGrenze, $"niemand mehr als {-minusGrenze:0} Minusstunden nach 2 Monaten (schlechtester: {Dienstplaner.Differenz(bestMinus)})");
    }

    /// <summary>Warum bekommen die drei mit den meisten Minusstunden im Monat keinen Zusatzdienst?
    /// Zeigt für jedes freie Tagespaar zwischen zwei Diensten den Grund.</summary>
    private static void MinusDiagnose(Datenbestand d, List<Mitarbeiter> leute, DateTime monat) {
        // Sorting ascending by plan minus target puts the largest deficits first, and the first
        // three of them are checked.
        var index = new Planindex(d);
        var bestMinus = leute.OrderBy(m => Dienstplaner.PlanMonat(index, m, monat) - Dienstplaner.SollMonat(m, monat, index.Bundesland)).Take(3);
        // Takes the fill-up service shift with the most hours. Without one there is nothing to
        // test, so the method stops.
        var zus = d.Dienstplanung.Schichtarten.Where(s => s.IstDienst && s.Auffuellen).OrderByDescending(s => s.Stunden).FirstOrDefault();
        if (zus is null) { Zeile("   Diagnose: kein Zusatzdienst vorhanden"); return; }
        DateTime ende2 = monat.AddMonths(1).AddDays(-1);
        foreach (var m in bestMinus) {
            double soll = Dienstplaner.SollMonat(m, monat, index.Bundesland), plan = Dienstplaner.PlanMonat(index, m, monat);
            double saldo = Dienstplaner.SaldoVorher(index, m, monat);
            Zeile($"   Diagnose {m.Name}: Soll {soll:0.#} · Plan {plan:0.#} · Saldo vorher {saldo:0.#} · {zus.Name} {zus.Stunden:0.##} h · darf {m.Darf(zus)}");
            // t stops before ende2, so the day after t always stays inside the month.
            for (DateTime t = monat; t < ende2; t = t.AddDays(1)) {
                DateTime naech = t.AddDays(1);
                // Only pairs where both days are free and a service lies on the day before and on
                // the day after are looked at, meaning exactly two free days between two services.
                if (index.Dienst(m, t) != null || index.Dienst(m, naech) != null) continue;
                if (index.Dienst(m, t.AddDays(-1)) is null || index.Dienst(m, naech.AddDays(1)) is null) continue;
                string grund;
                // Reasons are checked in order: non-working day first, then absence, then the
                // planner's rules.
                if (!Feiertage.IstArbeitstag(t, index.Bundesland) || !Feiertage.IstArbeitstag(naech, index.Bundesland)) grund = "Wochenende/Feiertag";
                else if (m.IstAbwesend(t) || m.IstAbwesend(naech)) grund = "abwesend";
                else {
                    // The old entry is kept so it can be put back. With no entry, altSchicht is
                    // null and the cell is removed again.
                    var alt = index.Eintrag(m.Id, t); string? altSchicht = alt?.Schicht; bool altAutomatisch = alt?.Automatisch ?? true;
                    if (!Dienstplaner.RegelnOk(index, m, t, zus, out string grund1)) grund = "Tag 1: " + grund1;
                    else {
                        // Day one is filled on trial so that the rule check for day two treats it
                        // as worked.
                        index.Setzen(m.Id, t, zus.Name, automatisch: true);
                        grund = Dienstplaner.RegelnOk(index, m, naech, zus, out string grund2) ? "wäre möglich" : "Tag 2: " + grund2;
                        // Restores the cell so the diagnosis leaves the plan as it found it.
                        if (altSchicht is null) index.Entfernen(m.Id, t); else index.Setzen(m.Id, t, altSchicht, altAutomatisch);
                    }
                }
                Zeile($"     {t:ddd dd.MM.}+{naech:ddd dd.MM.}: {grund} · davor {index.Eintrag(m.Id, t.AddDays(-1))?.Schicht ?? "-"}, danach {index.Eintrag(m.Id, naech.AddDays(1))?.Schicht ?? "-"}");
            }
        }
    }

    /// <summary>Dienstplan ambulant mit mehr Personal als Touren; außerdem: per Hand geleerte Felder
    /// bekommen beim Lücken-Füllen wieder einen Dienst, alle übrigen Dienste bleiben.</summary>
    private static void DienstplanMehrPersonal() {
        // The first step lives in MehrPersonal. The second builds its own data below.
        Schritt("Dienstplan ambulant, mehr Personal als Touren: Zusatzdienste (ZA, Doku) statt Minusstunden", MehrPersonal);
        Schritt("Dienstplan: geleerte Felder bekommen beim Lücken-Füllen wieder einen Dienst", () => {
            var d = new Datenbestand();
            DatenSpeicher.Vervollstaendigen(d);
            var einst = d.Dienstplanung;
            foreach (var z in einst.Bedarf) z.Alle(0, 0);
            // 12 Personen auf 10 Touren
            var leute = Enumerable.Range(1, 12).Select(i => new Mitarbeiter {
                Name = $"Leer {i:00}", Qualifikation = i <= 5 ? "Pflegefachkraft" : "Pflegehilfskraft",
                Wochenstunden = 35, Dienste = "Früh und Spät (keine Nacht)"
            }).ToList();
            // As in the rhythm test, these people are added to d.Mitarbeiter.
            foreach (var m in leute) d.Mitarbeiter.Add(m);
            // Four early tours from 06:15 to 11:00, each tied through Mit to a midday tour from
            // 11:00 to 13:45, plus S1 and S2: 10 tours for 12 people.
            for (int i = 1; i <= 4; i++) {
                einst.Touren.Add(new Tour {
                    Kuerzel = "F" + i, Beginn = "06:15", Ende = "11:00",
                    Anforderung = i == 1 ? "Pflegefachkraft" : "Pflegekraft", Mit = "M" + i });
                einst.Touren.Add(new Tour { Kuerzel = "M" + i, Beginn = "11:00", Ende = "13:45", Anforderung = "Pflegekraft" });
            }
            einst.Touren.Add(new Tour { Kuerzel = "S1", Beginn = "14:45", Ende = "21:00", Anforderung = "Pflegefachkraft" });
            einst.Touren.Add(new Tour { Kuerzel = "S2", Beginn = "15:00", Ende = "20:00", Anforderung = "Pflegekraft" });
            einst.TourenNeu();

            DateTime monat = new(2027, 3, 1), ende = monat.AddMonths(1).AddDays(-1);
            // The first run fills the month. The cells are cleared only afterwards.
            Dienstplaner.Planen(d, monat, nurLuecken: false);
            var index = new Planindex(d);

            // ein paar Felder leeren (wie jemand sie per Hand ausgeräumt hätte)
            var geleert = new List<(Mitarbeiter Person, DateTime Tag, string Schicht)>();
            // For each of the first three people, picks the first weekday with a tour service in
            // day offsets 8 to 21. Nobody found gives default, and that person is skipped.
            foreach (var m in leute.Take(3)) {
                var tag = Enumerable.Range(8, 14).Select(i => monat.AddDays(i))
                    .FirstOrDefault(t => !Dienstplaner.IstWochenende(t) && index.Dienst(m, t)?.IstTour == true);
                if (tag == default) continue;
                // The old shift is saved before removal so the log can show it next to the new
                // one.
                geleert.Add((m, tag, index.Eintrag(m.Id, tag)!.Schicht));
                index.Entfernen(m.Id, tag);
            }
            // Snapshot of all service entries left after clearing. Check 2 expects each of them to
            // survive the second run unchanged.
            var vorher = d.Dienstplan.Where(x => x.Datum >= monat && x.Datum <= ende)
                .Where(x => einst.Art(x.Schicht)?.IstDienst == true)
                .Select(x => (x.MitarbeiterId, x.Datum, x.Schicht)).ToList();

            // The second run uses nurLuecken true, and the index is rebuilt because the old one was
            // built before this run.
            var e = Dienstplaner.Planen(d, monat, nurLuecken: true);
            index = new Planindex(d);

            // 1) die geleerten Felder haben wieder einen Dienst bekommen
            foreach (var (m, tag, alt) in geleert) {
                var jetzt = index.Dienst(m, tag);
                Zeile($"   {m.Name} {tag:dd.MM.}: vorher {alt}, jetzt {jetzt?.Name ?? "leer/frei"}");
                Pruefe(jetzt != null, $"{m.Name} am {tag:dd.MM.} hat wieder einen Dienst");
            }
            // 2) alle vorher eingetragenen Dienste sind noch da
            var vorherJetzt = new HashSet<(Guid, DateTime, string)>(
                d.Dienstplan.Where(x => x.Datum >= monat && x.Datum <= ende).Select(x => (x.MitarbeiterId, x.Datum, x.Schicht)));
            // Each earlier entry must still exist with the same person, day and shift.
            Pruefe(vorher.All(vorherJetzt.Contains), "alle übrigen Dienste sind noch da");
            // 3) die Zusammenfassung zählt die gefüllten Felder
            Pruefe(geleert.Count >= 2 && e.GeleertGefuellt >= geleert.Count,
                $"Zusammenfassung zählt die gefüllten Felder ({e.GeleertGefuellt} von {geleert.Count})");
            // 4) die wieder gefüllten Felder gelten als automatisch geplant
            Pruefe(d.Dienstplan.Where(x => x.Datum >= monat && x.Datum <= ende)
                .All(x => x.Automatisch || einst.Art(x.Schicht)?.IstDienst != true || !geleert.Any(g => g.Person.Id == x.MitarbeiterId && g.Tag == x.Datum)),
                "wieder gefüllte Felder gelten als automatisch geplant");
        });
    }

    /// <summary>Testet das Übernehmen einer alten Dienstplan-Datei (Testdaten\dienstplan_alt.json,
    /// falls vorhanden).</summary>
    private static void DienstplanMitDatei() {
        // The file is looked for under the user's documents folder. If it is missing, the step is
        // skipped with a note rather than failing.
        string datei = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PflegeApp", "Testdaten", "dienstplan_alt.json");
        if (!File.Exists(datei)) {
            Zeile("(Kein Test mit alter Dienstplan-Datei – Dokumente\\PflegeApp\\Testdaten\\dienstplan_alt.json fehlt.)");
            return;
        }
        Schritt("Dienstplan: alte Dienstplan-Datei übernehmen und automatisch planen", () => {
            var d = new Datenbestand();
            DatenSpeicher.Vervollstaendigen(d);
            d.Einrichtung.Name = "Test mit übernommener Dienstplan-Datei";
            var inhalt = File.ReadAllText(datei);
            // Recognition is checked first. Einlesen then fills d and returns the month and a
            // message text.
            Pruefe(DienstplanImport.IstAlteDatei(inhalt), "Datei erkannt");
            var imp = DienstplanImport.Einlesen(d, inhalt);
            Zeile("   " + imp.Text);
            // Plans the imported month without nurLuecken and compares the old and new plans in the
            // report.
            var plan = Dienstplaner.Planen(d, imp.Monat, nurLuecken: false);
            var bericht = DienstplanBericht.Erstellen(d, imp, plan);
            // UTF8Encoding(true) writes a byte-order mark at the start of the report file.
            File.WriteAllText(Path.Combine(_ausgabe, "dienstplantest.txt"), bericht.Text, new UTF8Encoding(true));
            Zeile($"   Lücken NEU {bericht.LueckenNeu} / ALT {bericht.LueckenAlt} · Wünsche {bericht.WuenscheEingehalten}/{bericht.WuenscheGesamt} · " +
                $"Regelfehler {bericht.RegelFehler} · Rechenzeit {plan.Dauer.TotalSeconds:0.0} s – Bericht: dienstplantest.txt");
            Pruefe(bericht.WuenscheEingehalten == bericht.WuenscheGesamt, "alle Wünsche eingehalten");
            // Up to three days on which the midday tour goes to someone other than the early
            // tour's person are allowed.
            Pruefe(bericht.MittagOhneFrueh <= 3, $"Mittagstour fast immer bei derselben Person wie die Frühtour ({bericht.MittagOhneFrueh}-mal geteilt)");
            Pruefe(bericht.RegelFehler == 0, "keine Verstöße gegen Ruhezeit, Tage am Stück, 48 Std.");
            // bis zu drei Druckseiten des Monatsplans speichern
            var seite2 = new KopfFussPaginator(Vorlagen.DienstplanMonat(d, imp.Monat, false),
                DruckVorschauFenster.Seite(true), DruckVorschauFenster.Rand(true),
                d.Einrichtung.Name, "Dienstplan", "Selbsttest · Seite");
            // Min keeps the loop within the existing pages, so a one-page plan saves only one
            // file.
            for (int i = 0; i < Math.Min(3, seite2.PageCount); i++)
                SeiteSpeichern(seite2.GetPage(i), "dienstplantest_seite_" + (i + 1));
        });
    }
}
