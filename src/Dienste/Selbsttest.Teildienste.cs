/*
 * Runs fixed-number checks of the duty planner on a new in-memory Datenbestand each time.
 * Teildienste builds a small staff and tour set, rebuilds the shift types after every tour change
 * and checks the combined F1M1 and S1+ZA duties, the cleanup of old tours and a planned month.
 * MehrPersonal plans two consecutive months for 26 staff and 23 tours and counts how often early
 * and midday rounds with the same number share one driver. Feiertagstest compares holiday and
 * target-hour results with known dates and values. Each check hands a condition and a label to
 * Pruefe, and Zeile adds extra output.
 */
using System.Diagnostics;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Macht eine Prüfung ohne Test-Projekt: feste Zahlen, die stimmen müssen.
/// Startet jedes Mal leer, bearbeitet nie echte Daten.
/// </summary>
public static partial class Selbsttest
{
    /// <summary>
    /// Prüft die Teildienste: Früh+Mittag zweizeilig, Tour und Zusatz als ein Dienst,
    /// Aufräumen alter Touren und die Kopplung von F1 mit M1 im geplanten Monat.
    /// </summary>
    internal static void Teildienste()
    {
        var daten = new Datenbestand();
        DatenSpeicher.Vervollstaendigen(daten);
        // This runs after Vervollstaendigen so that it also reaches the demand rows that call
        // creates.
        foreach (var zeile in daten.Dienstplanung.Bedarf) zeile.Alle(0, 0);

        var leute = Enumerable.Range(1, 8).Select(i => new Mitarbeiter
        {
            Name = "Person " + i,
            Qualifikation = i <= 4 ? "Pflegefachkraft" : "Pflegehilfskraft",
            Wochenstunden = 30,
            Springer = i == 8,
        }).ToList();
        // Persons 1 to 4 are Fachkräfte, 5 to 8 Hilfskräfte, and only Person 8 is a Springer; the
        // F1 and F2 partners come from the first and second group.
        foreach (var m in leute) daten.Mitarbeiter.Add(m);

        daten.Dienstplanung.Touren.Add(new Tour { Kuerzel = "F1", Beginn = "06:30", Ende = "10:45", Anforderung = "Pflegefachkraft",
            Mit = "M1", Partner = new List<Guid> { leute[0].Id, leute[1].Id } });
        daten.Dienstplanung.Touren.Add(new Tour { Kuerzel = "M1", Beginn = "11:15", Ende = "15:15", Anforderung = "Pflegefachkraft" });
        daten.Dienstplanung.Touren.Add(new Tour { Kuerzel = "F2", Beginn = "06:30", Ende = "10:45", Anforderung = "Pflegekraft",
            Mit = "M2", Partner = new List<Guid> { leute[4].Id, leute[5].Id } });
        var m2 = new Tour { Kuerzel = "M2", Beginn = "11:15", Ende = "15:15", Anforderung = "Pflegekraft" };
        // With M2 off on weekends, F2 has no midday partner there, which the weekend count further
        // down relies on.
        m2.Sa = m2.So = false;
        daten.Dienstplanung.Touren.Add(m2);
        daten.Dienstplanung.Touren.Add(new Tour { Kuerzel = "S1", Beginn = "16:00", Ende = "21:00", Anforderung = "Pflegekraft" });
        // The shift types are read only after this call, and it is repeated after each later
        // change to Touren so that Art sees the new set.
        daten.Dienstplanung.TourenNeu();

        // F1 runs 06:30 to 10:45, which is 4.25 hours, and M1 runs 11:15 to 15:15, which is 4
        // hours, so the combined duty has 8.25.
        Pruefe(daten.Dienstplanung.Art("F1M1")?.Stunden == 8.25, "Teildienst F1M1 hat 8,25 Std.");
        var teil = daten.Dienstplanung.Art("F1M1");
        Pruefe(teil != null && teil.Zeilen == ("F1", "M1") && teil.Farbe == daten.Dienstplanung.FindeTour("F1").Farbe,
            "Teildienst im Plan zweizeilig (F1 / M1) in der Farbe der Frühtour");
        var zusatz = daten.Dienstplanung.Art("ZA/S1");
        Pruefe(zusatz != null && zusatz.Zeilen == ("S1", "+ZA") && zusatz.KurzText == "S1+ZA", "Tour + Zusatz zweizeilig (S1 / +ZA)");

        // The old standalone tour uses the same code as the combined duty, so the checks below
        // show that Teildienst and Art still return the two-part F1+M1 duty.
        var altTour = new Tour { Kuerzel = "F1M1", Beginn = "06:30", Ende = "15:00", PauseMinuten = 30, Anforderung = "Pflegefachkraft" };
        daten.Dienstplanung.Touren.Add(altTour);
        daten.Dienstplanung.TourenNeu();
        var teildienst = daten.Dienstplanung.Teildienst(daten.Dienstplanung.FindeTour("F1"), daten.Dienstplanung.FindeTour("M1"));
        Pruefe(teildienst != null && teildienst.TourTeile.SequenceEqual(new[] { "F1", "M1" }),
            "Teildienst F1+M1 trotz eigener Tour F1M1 (" + teildienst?.Name + ")");
        altTour.Aktiv = false;
        var verdeckt = daten.Dienstplanung.Art("F1M1");
        Pruefe(verdeckt != null && verdeckt.TourTeile.SequenceEqual(new[] { "F1", "M1" }), "ausgeschaltete Alt-Tour F1M1 verdeckt den Teildienst nicht");
        // Aktiv is restored so that the cleanup below removes an active F1M1, while ZA covers the
        // switched-off case.
        altTour.Aktiv = true;

        var patient = new Patient { Vorname = "Tour", Nachname = "Aufräumen" };
        var frueh = new Besuchszeit { Uhrzeit = "07:00", Tour = "F1M1" };
        var mittag = new Besuchszeit { Uhrzeit = "12:30", Tour = "F1M1" };
        patient.Besuchszeiten.Add(frueh);
        patient.Besuchszeiten.Add(mittag);
        daten.Patienten.Add(patient);
        // This tour is inactive and uses the same code as the Zusatzaufgabe; the next check
        // requires Art("Zusatzaufgabe") to still report ZA.
        daten.Dienstplanung.Touren.Add(new Tour { Kuerzel = "ZA", Beginn = "11:15", Ende = "15:15", Aktiv = false });
        daten.Dienstplanung.TourenNeu();
        Pruefe(daten.Dienstplanung.Art("Zusatzaufgabe")?.Kuerzel == "ZA", "Zusatzaufgabe hat das Kürzel ZA");

        // Stand is set back to 3 before Vervollstaendigen; the checks below expect the old tours
        // gone and Stand at 4 or more afterwards.
        daten.Dienstplanung.Regeln.Stand = 3;
        DatenSpeicher.Vervollstaendigen(daten);
        Pruefe(daten.Dienstplanung.FindeTour("F1M1") == null && daten.Dienstplanung.FindeTour("ZA") == null,
            "Aufräumen: Alt-Touren F1M1 und ZA (ausgeschaltet, Kürzel wie Zusatzaufgabe) entfernt");
        // Visits at 07:00 and 12:30 fall inside F1 (06:30 to 10:45) and M1 (11:15 to 15:15), so
        // this is where they are expected after the cleanup.
        Pruefe(frueh.Tour == "F1" && mittag.Tour == "M1", $"Einsätze von F1M1 nach Uhrzeit zu F1 und M1 ({frueh.Tour}, {mittag.Tour})");
        Pruefe(daten.Dienstplanung.Regeln.Stand >= 4 && daten.Dienstplanung.FindeTour("F1").Mit == "M1", "F1 bleibt mit M1 gekoppelt, Aufräumen nur einmal");
        // The helper patient is removed again before planning.
        daten.Patienten.Remove(patient);

        var monat = Dienstplaner.Monatsanfang(DateTime.Today).AddMonths(1);
        var ergebnis = Dienstplaner.Planen(daten, monat, false);
        // The index is built after Planen, so it includes the entries just planned.
        var index = new Planindex(daten);
        int tage = DateTime.DaysInMonth(monat.Year, monat.Month);
        int getrennt = 0, vonPartnern = 0, f1Tage = 0, allein = 0;
        for (int i = 0; i < tage; i++)
        {
            var tag = monat.AddDays(i);
            var f1 = Tourenverwaltung.Fahrer(daten, index, "F1", tag);
            var m1 = Tourenverwaltung.Fahrer(daten, index, "M1", tag);
            // This counts any day where M1 has a driver who is not the F1 driver, including days
            // when F1 has no driver.
            if (m1 != null && !ReferenceEquals(m1, f1)) getrennt++;
            if (f1 != null)
            {
                f1Tage++;
                if (ReferenceEquals(f1, leute[0]) || ReferenceEquals(f1, leute[1])) vonPartnern++;
            }
            if (Dienstplaner.IstWochenende(tag))
            {
                var f2 = Tourenverwaltung.Fahrer(daten, index, "F2", tag);
                // A TourTeile count of 1 means the F2 driver's duty that day is F2 alone, with no
                // midday part.
                if (f2 != null && index.Dienst(f2, tag)?.TourTeile.Count == 1) allein++;
            }
        }
        Pruefe(getrennt == 0, "M1 fährt immer dieselbe Person wie F1");
        // At least half the F1 days must go to partners: 15 of 30 passes, 14 of 30 fails.
        Pruefe(f1Tage > 0 && vonPartnern * 2 >= f1Tage, $"F1 meist von den Tourenpartnern ({vonPartnern} von {f1Tage})");
        Pruefe(allein > 0, "am Wochenende (ohne M2) fährt F2 allein");
        Zeile($"   {ergebnis.NeueDienste} Dienste, {ergebnis.Luecken.Count} Lücken, F1 von Partnern: {vonPartnern}/{f1Tage}");
    }

    /// <summary>
    /// Ein größerer Betrieb über zwei Monate: Zusatzdienste, Urlaube, Früh- und Mittagsrunde
    /// mit gleicher Nummer bei derselben Person, kein ganztägiger Zusatz neben einer Tour.
    /// </summary>
    internal static void MehrPersonal()
    {
        var daten = new Datenbestand();
        DatenSpeicher.Vervollstaendigen(daten);
        daten.Einrichtung.Name = "Selbsttest mehr Personal";
        var plan = daten.Dienstplanung;
        plan.Ergaenzen();
        Pruefe((plan.Art("Zusatzaufgabe")?.Auffuellen ?? false) && (plan.Art("Doku Mittag")?.Auffuellen ?? false),
            "Zusatzdienste ZA und Doku sind angelegt");

        var leute = new List<Mitarbeiter>();
        void Person(string qualifikation, double stunden, bool springer)
        {
            var neu = new Mitarbeiter { Name = "Person " + (leute.Count + 1), Qualifikation = qualifikation, Wochenstunden = stunden, Springer = springer };
            leute.Add(neu);
            daten.Mitarbeiter.Add(neu);
        }
        // The staff is 9 Fachkräfte (the first with 37.5 hours), 11 Hilfskräfte with 35 hours, 4
        // with 30 hours, then two Springer, one of each qualification.
        for (int n = 0; n < 9; n++) Person("Pflegefachkraft", n == 0 ? 37.5 : 35, false);
        for (int n = 0; n < 11; n++) Person("Pflegehilfskraft", 35, false);
        for (int n = 0; n < 4; n++) Person("Pflegehilfskraft", 30, false);
        Person("Pflegefachkraft", 35, true);
        Person("Pflegehilfskraft", 35, true);

        var touren = new List<Tour>();
        void NeueTour(string kuerzel, string beginn, string ende, string anforderung, string mit)
        {
            var neu = new Tour { Kuerzel = kuerzel, Beginn = beginn, Ende = ende, Anforderung = anforderung, Mit = mit };
            touren.Add(neu);
            plan.Touren.Add(neu);
        }
        for (int r = 1; r <= 10; r++)
            NeueTour("F" + r, "06:15", r == 1 ? "10:50" : "11:00", r <= 3 ? "Pflegefachkraft" : "Pflegekraft", "M" + r);
        for (int r = 1; r <= 10; r++)
            NeueTour("M" + r, "11:00", "13:45", "Pflegekraft", "");
        NeueTour("S1", "14:45", "21:00", "Pflegefachkraft", "");
        NeueTour("S2", "15:00", "20:00", "Pflegekraft", "");
        NeueTour("S3", "15:00", "20:00", "Pflegekraft", "");

        var feste = leute.Where(m => !m.Springer).ToList();
        int naechster = 0;
        // Partners go only to early and late tours, never to M tours. The counter naechster is
        // shared across tours, so the round-robin goes on through each tour's pool. A person drawn
        // twice is skipped, and the first partner becomes the Stammmitarbeiter.
        foreach (var tour in touren.Where(t => !t.Kuerzel.StartsWith("M")))
        {
            var passend = feste.Where(m => tour.Anforderung != "Pflegefachkraft" || m.IstFachkraft).ToList();
            for (int x = 0; x < 2; x++)
            {
                var kollege = passend[naechster++ % passend.Count];
                if (!tour.Partner.Contains(kollege.Id)) tour.Partner.Add(kollege.Id);
            }
            tour.StammMitarbeiterId = tour.Partner[0];
        }
        plan.TourenNeu();
        // F7 runs 06:15 to 11:00 (4.75 hours) and M7 runs 11:00 to 13:45 (2.75 hours), giving 7.5.
        Pruefe(plan.Art("F7M7")?.Stunden > 7.4, "Frühtour + Mittagsrunde (F7M7) = 7,5 Std.");
        Pruefe(plan.Art("ZA/S2")?.Stunden > 6.7, "ZA vor der Spättour (ZA/S2) geht als ein Dienst");

        var monat1 = new DateTime(2027, 5, 1);
        // Person 3 (a Fachkraft) is absent from 4 to 17 May and Person 15 from 10 to 19 June,
        // since May 1 plus 40 days is June 10.
        leute[2].Fehlzeiten.Add(new Fehlzeit { Von = monat1.AddDays(3), Bis = monat1.AddDays(16), Grund = "Urlaub" });
        leute[14].Fehlzeiten.Add(new Fehlzeit { Von = monat1.AddDays(40), Bis = monat1.AddDays(49), Grund = "Urlaub" });
        // The stopwatch measures both planning runs together, and the time is passed to
        // RhythmusPruefen.
        var uhr = Stopwatch.StartNew();
        var erster = Dienstplaner.Planen(daten, monat1, false);
        // The second month is planned on top of the first month's entries in the same
        // Datenbestand.
        var zweiter = Dienstplaner.Planen(daten, monat1.AddMonths(1), false);
        uhr.Stop();
        foreach (var zeile in zweiter.Zusammenfassung().Split('\n')) Zeile("   " + zeile);
        Pruefe(erster.Zusatzdienste + zweiter.Zusatzdienste > 0, "Zusatzdienste verteilt");
        MinusDiagnose(daten, leute, monat1.AddMonths(1));
        RhythmusPruefen(daten, leute, monat1, erster, zweiter, uhr.Elapsed, -16);

        var index = new Planindex(daten);
        int zusammen = 0, gefahren = 0;
        // For every driven early tour on the 61 days of May and June, this checks whether the
        // round named in its Mit goes to the same person.
        for (var tag = monat1; tag < monat1.AddMonths(2); tag = tag.AddDays(1))
        {
            foreach (var tour in touren.Where(t => t.Kuerzel.StartsWith("F")))
            {
                var fahrer = Tourenverwaltung.Fahrer(daten, index, tour.Kuerzel, tag);
                if (fahrer != null)
                {
                    gefahren++;
                    if (ReferenceEquals(Tourenverwaltung.Fahrer(daten, index, tour.Mit, tag), fahrer)) zusammen++;
                }
            }
        }
        Zeile($"   Frühtour und Mittagsrunde mit gleicher Nummer bei derselben Person: {zusammen} von {gefahren}");
        // This requires at least 80 percent, for example 480 of 600 passes and 479 fails.
        Pruefe(gefahren > 0 && zusammen * 10 >= gefahren * 8, "F und M mit gleicher Nummer meist zusammen");

        // Only a lower bound is set, so every entry from 1 May onward is counted.
        bool ImZeitraum(DienstEintrag x) => x.Datum >= monat1;
        // An entry counts as tour plus extra duty when its code resolves to a shift type whose
        // second row starts with "+", as "+ZA" does.
        Schichtart? TourMitZusatz(DienstEintrag x) =>
            plan.Art(x.Schicht) is { } art && art.Zeilen.Item2 != null && art.Zeilen.Item2.StartsWith("+") ? art : null;
        // The "+" is stripped to look up the extra duty on its own; a duty of 7 or more hours
        // counts as full-day, and a missing type or missing hours never counts.
        bool GanztaegigerZusatz(Schichtart a) => plan.Art(a.Zeilen.Item2.TrimStart('+'))?.Stunden >= 7;

        var mitZusatz = daten.Dienstplan.Where(ImZeitraum).Select(TourMitZusatz).Where(a => a != null).ToList();
        int ganztags = mitZusatz.Count(GanztaegigerZusatz);
        Zeile($"   Tour + Zusatz: {mitZusatz.Count}-mal ({string.Join(", ", mitZusatz.Select(a => a.KurzText).Distinct().Take(8))})");
        Pruefe(ganztags == 0, $"kein ganztägiger Zusatzdienst neben einer Tour (wie F3/ZAG) – {ganztags}");
    }

    /// <summary>
    /// Feiertage bundesweit und regional, Arbeitstage und das Monatssoll.
    /// </summary>
    internal static void Feiertagstest()
    {
        // The moving holidays follow Easter Sunday 2026 on 5 April: Good Friday is 2 days before,
        // Ascension 39 days after, Whit Monday 50 and Corpus Christi 60 days after.
        Pruefe(Feiertage.Ostersonntag(2026) == new DateTime(2026, 4, 5), "Ostern 2026 = 05.04.");
        Pruefe(Feiertage.Ostersonntag(2027) == new DateTime(2027, 3, 28), "Ostern 2027 = 28.03.");
        Pruefe(Feiertage.Ist(new DateTime(2026, 4, 3), "bundesweit"), "Karfreitag");
        Pruefe(Feiertage.Ist(new DateTime(2026, 5, 14), "bundesweit"), "Christi Himmelfahrt");
        Pruefe(Feiertage.Ist(new DateTime(2026, 5, 25), "bundesweit"), "Pfingstmontag");
        Pruefe(Feiertage.Ist(new DateTime(2026, 6, 4), "Bayern") && !Feiertage.Ist(new DateTime(2026, 6, 4), "Berlin"), "Fronleichnam nur regional");
        Pruefe(Feiertage.Ist(new DateTime(2026, 11, 18), "Sachsen") && !Feiertage.Ist(new DateTime(2026, 11, 18), "Bayern"), "Buß- und Bettag nur Sachsen");
        Pruefe(Feiertage.Ist(new DateTime(2026, 10, 31), "Niedersachsen") && !Feiertage.Ist(new DateTime(2026, 10, 31), "Bayern"), "Reformationstag");
        // December 2026 starts on a Tuesday and has 23 weekdays; Christmas Day falls on a Friday
        // and Boxing Day on a Saturday, so 22 remain.
        Pruefe(Feiertage.Arbeitstage(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), "bundesweit") == 22, "Dezember 2026: 22 Arbeitstage");
        // The expected 169.4 equals 22 working days times 7.7 hours, which is 38.5 divided by 5;
        // the tolerance of 0.01 allows for floating-point rounding.
        Pruefe(Math.Abs(Dienstplaner.SollMonat(new Mitarbeiter { Name = "Probe", Wochenstunden = 38.5 }, new DateTime(2026, 12, 1), "bundesweit") - 169.4) < 0.01,
            "Soll Dezember 2026 bei 38,5 Std. = 169,4");
    }
}
