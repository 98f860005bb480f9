/*
 * Tests of the tour rules and of the tour and roster services: colours of the tours,
 * the day plan, tour staffing and the weekly refill, renaming, day-off requests, holidays by state,
 * roster planning, rule check, gaps and the import of an old roster file. Nothing here touches a brush, so no WPF type is loaded.
 */
using PflegeApp.Dienste;
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>
/// Each test builds its own Datenbestand, through Betrieb or directly, so no test sees the data of
/// another.
/// </summary>
public class TourenTests
{
    // Monday of a week well after every "today", so no deadline or admission date interferes.
    private static readonly DateTime Montag = Dienstplaner.Montag(DateTime.Today.AddDays(60));

    /// <summary>Touren F1 und S1 an allen Tagen, ein fester Dienst ZA und zwei Pflegefachkräfte.</summary>
    private static (Datenbestand Daten, Tour F1, Tour S1, Mitarbeiter Anna, Mitarbeiter Ben) Betrieb()
    {
        var daten = new Datenbestand();
        // F1 has a 30-minute break and S1 has none, so the two tours differ in net hours as well
        // as in time of day.
        var f1 = new Tour { Kuerzel = "F1", Beginn = "06:30", Ende = "12:30", PauseMinuten = 30 };
        var s1 = new Tour { Kuerzel = "S1", Beginn = "16:00", Ende = "21:00" };
        daten.Dienstplanung.Touren.Add(f1);
        daten.Dienstplanung.Touren.Add(s1);
        // Planen = false means Dienstplaner.Planen does not schedule ZA itself; it only appears in
        // entries written by hand, such as ZA/S1 below.
        daten.Dienstplanung.Schichtarten.Add(new Schichtart { Name = "Zusatz", Kuerzel = "ZA", Typ = "Dienst", Beginn = "09:00", Ende = "13:00", Planen = false });
        var anna = new Mitarbeiter { Name = "Anna", Qualifikation = "Pflegefachkraft" };
        var ben = new Mitarbeiter { Name = "Ben", Qualifikation = "Pflegefachkraft" };
        daten.Mitarbeiter.Add(anna);
        daten.Mitarbeiter.Add(ben);
        return (daten, f1, s1, anna, ben);
    }

    /// <summary>
    /// Entries default to Automatisch = false, the mark of a manual entry that Planen is expected
    /// to leave alone.
    /// </summary>
    private static void Dienst(Datenbestand daten, Mitarbeiter m, DateTime tag, string schicht, bool automatisch = false)
        => daten.Dienstplan.Add(new DienstEintrag { MitarbeiterId = m.Id, Datum = tag, Schicht = schicht, Automatisch = automatisch });

    /// <summary>
    /// SingleOrDefault throws when a person has two entries on one day, so every lookup also checks
    /// that no duplicate was written; tag must be a date without a time part, since it is compared
    /// with Datum.Date.
    /// </summary>
    private static string? SchichtVon(Datenbestand daten, Mitarbeiter m, DateTime tag)
        => daten.Dienstplan.SingleOrDefault(d => d.MitarbeiterId == m.Id && d.Datum.Date == tag)?.Schicht;

    // ---------------------------------------------------------------- Tourfarben

    [Fact]
    public void FarbenVerteilen_gibt_verschiedene_Farben_und_laesst_gewaehlte()
    {
        // Twelve tours with one colour already chosen: the return value 11 counts only the tours
        // that got a new colour, and all twelve colours must differ regardless of case.
        var touren = Enumerable.Range(1, 12).Select(i => new Tour { Kuerzel = "T" + i }).ToList();
        touren[0].FarbeWahl = Tour.Farbtafel[0].Hex;

        Assert.Equal(11, Tour.FarbenVerteilen(touren));
        Assert.Equal(Tour.Farbtafel[0].Hex, touren[0].FarbeWahl);
        Assert.Equal(12, touren.Select(t => t.FarbeWahl.ToUpperInvariant()).Distinct().Count());
    }

    // ---------------------------------------------------------------- Tourenplan eines Tages

    [Fact]
    public void Plane_teilt_den_Fahrer_aus_dem_Dienstplan_zu_und_ohne_Fahrer_bleibt_offen()
    {
        var (daten, _, _, anna, ben) = Betrieb();
        var patient = new Patient { Aufnahmedatum = Montag.AddDays(-30) };
        // The visit names the tour in lower case ("f1") and is still matched to F1 and to Anna,
        // who drives F1 in the roster.
        patient.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "07:00", Tour = "f1", Anforderung = "Pflegekraft" });
        patient.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "17:00", Tour = "S1", Anforderung = "Pflegekraft" });
        daten.Patienten.Add(patient);
        Dienst(daten, anna, Montag, "F1");
        // Ben is marked free, so on this day no one works S1 and its visit stays open with a
        // reason.
        Dienst(daten, ben, Montag, "frei");

        var plan = Tourenplaner.Plane(daten, Montag.AddHours(9));

        var frueh = plan.Single(e => e.Besuch!.Uhrzeit == "07:00");
        Assert.Same(anna, frueh.Mitarbeiter);
        Assert.Equal("F1", frueh.TourKuerzel);
        Assert.Equal("F1", frueh.Schicht);
        var spaet = plan.Single(e => e.Besuch!.Uhrzeit == "17:00");
        Assert.Equal((null, EinsatzStatus.Offen), (spaet.Mitarbeiter, spaet.Status));
        Assert.Contains("Tour S1 ist heute im Dienstplan nicht besetzt", spaet.Grund);
    }

    [Fact]
    public void Abwesenheit_des_Patienten_verschiebt_oder_streicht_seine_Einsaetze()
    {
        var (daten, _, _, anna, _) = Betrieb();
        var patient = new Patient { Aufnahmedatum = Montag.AddDays(-30) };
        patient.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "09:00", Tour = "F1", Anforderung = "Pflegekraft" });
        patient.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "11:00", Tour = "F1", Anforderung = "Pflegekraft" });
        // The absence from 08:30 to 09:15 covers the 09:00 visit, which moves to 09:15, the end of
        // the absence; the 11:00 visit lies outside it and stays planned.
        patient.Abwesenheiten.Add(new Abwesenheit { Von = Montag, Bis = Montag, VonUhrzeit = "08:30", BisUhrzeit = "09:15", Grund = "Arzttermin" });
        // An absence without times lasts the whole Tuesday, so both visits that day are cancelled
        // and none is moved.
        patient.Abwesenheiten.Add(new Abwesenheit { Von = Montag.AddDays(1), Bis = Montag.AddDays(1), Grund = "Krankenhaus" });
        daten.Patienten.Add(patient);
        Dienst(daten, anna, Montag, "F1");

        var montag = Tourenplaner.Plane(daten, Montag).OrderBy(e => e.Besuch!.Uhrzeit).ToList();
        var dienstag = Tourenplaner.Plane(daten, Montag.AddDays(1));

        Assert.Equal([(EinsatzStatus.Verschoben, new TimeSpan(9, 15, 0)), (EinsatzStatus.Geplant, new TimeSpan(11, 0, 0))],
            montag.Select(e => (e.Status, e.Beginn)));
        Assert.Equal(2, dienstag.Count);
        Assert.All(dienstag, e => Assert.Equal(EinsatzStatus.FaelltAus, e.Status));
    }

    // ---------------------------------------------------------------- Besetzung und Umbenennen

    [Fact]
    public void Zuteilen_und_Freigeben_behalten_den_Rest_eines_Zusammendienstes()
    {
        var (daten, _, s1, anna, ben) = Betrieb();
        // Anna works the combined duty ZA/S1; giving S1 to Ben must strip only the S1 part from
        // her.
        Dienst(daten, anna, Montag, "ZA/S1");

        var text = TourBesetzung.Zuteilen(daten, s1, Montag, ben, "");

        Assert.Contains("statt Anna", text);
        // What remains of Anna's entry is named by its shift type, "Zusatz", not by the code ZA.
        Assert.Equal("Zusatz", SchichtVon(daten, anna, Montag));
        Assert.Equal("S1", SchichtVon(daten, ben, Montag));
        // Freigeben returns the number of entries it released, here Ben's single S1 entry, which
        // then disappears.
        Assert.Equal(1, TourBesetzung.Freigeben(daten, s1, Montag));
        Assert.Null(SchichtVon(daten, ben, Montag));
    }

    [Fact]
    public void WocheFuellen_besetzt_freie_Tourtage_nur_mit_Leuten_der_Tour()
    {
        var (daten, f1, s1, anna, ben) = Betrieb();
        var cora = new Mitarbeiter { Name = "Cora", Qualifikation = "Pflegefachkraft" };
        daten.Mitarbeiter.Add(cora);
        // Anna is the regular driver of F1 and Cora its partner; Ben belongs to neither and S1 has
        // no people at all.
        f1.StammMitarbeiterId = anna.Id;
        f1.Partner.Add(cora.Id);
        // Anna is sick on Wednesday (day 2), so the fill must fall back to the partner on that
        // day.
        anna.Fehlzeiten.Add(new Fehlzeit { Von = Montag.AddDays(2), Bis = Montag.AddDays(2), Grund = "krank" });
        Dienst(daten, ben, Montag, "F1");

        // Ben's manual F1 entry on Monday is kept, so F1 yields Ben, Anna, Cora and then Anna to
        // Sunday: six new entries and six texts, while S1 stays empty every day.
        var texte = TourBesetzung.WocheFuellen(daten, Montag, daten.Dienstplanung.Touren);

        var index = new Planindex(daten);
        var fahrer = Enumerable.Range(0, 7).Select(i => TourBesetzung.Fahrer(index, daten, f1, Montag.AddDays(i)).Single()).ToList();
        Assert.Equal(6, texte.Count);
        Assert.Equal(new[] { ben, anna, cora, anna, anna, anna, anna }, fahrer);
        Assert.All(Enumerable.Range(0, 7), i => Assert.Empty(TourBesetzung.Fahrer(index, daten, s1, Montag.AddDays(i))));
    }

    /// <summary>
    /// The rows cover a combined code with a slash, one with a plus that is written back with a
    /// slash, two codes glued together, lower case, and an entry without S1 that must not change.
    /// </summary>
    [Theory]
    [InlineData("ZA/S1", "ZA/S9")]
    [InlineData("S1+ZA", "S9/ZA")]
    [InlineData("F1S1", "F1S9")]
    [InlineData("s1", "S9")]
    [InlineData("F1", "F1")]
    public void Umbenennen_schreibt_nur_die_Tourteile_um(string vorher, string nachher)
    {
        var (daten, _, s1, anna, _) = Betrieb();
        var patient = new Patient();
        patient.Besuchszeiten.Add(new Besuchszeit { Tour = "s1" });
        daten.Patienten.Add(patient);
        Dienst(daten, anna, Montag, vorher);

        // The roster entries and the patient's visit tour "s1" are rewritten by the call; the tour
        // object itself is renamed by the test afterwards.
        Tourenverwaltung.Umbenennen(daten, "S1", "S9", daten.Dienstplanung);
        s1.Kuerzel = "S9";

        Assert.Equal(nachher, SchichtVon(daten, anna, Montag));
        Assert.Equal("S9", patient.Besuchszeiten[0].Tour);
    }

    // ---------------------------------------------------------------- Wunschfrei

    [Theory]
    [InlineData(0, 3, null)]
    [InlineData(1, 0, "nach der Abgabefrist")]
    [InlineData(0, 4, "schon 4× Wunschfrei im")]
    public void Wunschfrei_nur_bis_zur_Frist_und_bis_zur_Monatsgrenze(int nachFrist, int schon, string? grund)
    {
        var (daten, _, _, anna, _) = Betrieb();
        // tag is day 21 of the month after Montag's month, so the four days before it, used for
        // earlier requests, fall in the same month.
        var tag = Dienstplaner.Monatsanfang(Montag).AddMonths(1).AddDays(20);
        // Per the assertion below, the deadline is day 15 of the month before tag; a request at
        // 20:00 on that day still counts as in time.
        var frist = Wunschfrei.Frist(daten.Dienstplanung.Regeln, tag)!.Value;
        // Earlier Wunschfrei entries are added on the days just before tag: three still let a
        // fourth request through, four make the request fail.
        for (var i = 0; i < schon; i++) Dienst(daten, anna, tag.AddDays(-1 - i), Wunschfrei.SchichtName(daten.Dienstplanung));

        // The request time is the deadline plus nachFrist days at 20:00, so the second row asks
        // one day too late.
        var meldung = Wunschfrei.Anfrage(daten, anna, "Anna", tag, frist.AddDays(nachFrist).AddHours(20), null, "");

        Assert.Equal(new DateTime(tag.Year, tag.Month, 1).AddMonths(-1).AddDays(14), frist);
        Assert.Equal(grund == null, meldung.Erledigt);
        Assert.StartsWith(grund ?? "", meldung.Grund ?? "");
        Assert.Equal(grund == null ? "Wunschfrei" : null, SchichtVon(daten, anna, tag));
    }

    // ---------------------------------------------------------------- Feiertage

    [Theory]
    [InlineData("Bayern", true)]
    [InlineData("Berlin", false)]
    [InlineData(Feiertage.Bundesweit, false)]
    public void Fronleichnam_zaehlt_nur_im_Bundesland_und_dort_faehrt_die_Tour_wie_sonntags(string land, bool feiertag)
    {
        var fronleichnam = Feiertage.Ostersonntag(2026).AddDays(60);   // Thursday 4 June 2026
        var (daten, f1, _, _, _) = Betrieb();
        // F1 does not run on Sundays, so on a day the state counts as a holiday it must not run
        // either.
        f1.So = false;
        daten.Dienstplanung.Regeln.Bundesland = land;

        // Only Bayern has this holiday here; Berlin and the nationwide list do not, and there the
        // day is a normal working day on which F1 runs.
        Assert.Equal(feiertag, Feiertage.Ist(fronleichnam, land));
        Assert.Equal(feiertag ? "Fronleichnam" : null, Feiertage.Name(fronleichnam, land));
        Assert.Equal(!feiertag, daten.Dienstplanung.FaehrtAm(f1, fronleichnam));
        Assert.Equal(!feiertag, Feiertage.IstArbeitstag(fronleichnam, land));
    }

    // ---------------------------------------------------------------- Dienstplan

    [Fact]
    public void Planen_fuellt_den_Monat_und_behaelt_von_Hand_Eingetragenes()
    {
        var (daten, _, _, anna, ben) = Betrieb();
        daten.Mitarbeiter.Add(new Mitarbeiter { Name = "Cora", Qualifikation = "Pflegefachkraft" });
        var monat = Dienstplaner.Monatsanfang(Montag).AddMonths(1);
        // Manual entries on day 5 of the planned month: Anna's S1 and Ben's day off must come out
        // unchanged and still marked as manual.
        Dienst(daten, anna, monat.AddDays(4), "S1");
        Dienst(daten, ben, monat.AddDays(4), "frei");

        var ergebnis = Dienstplaner.Planen(daten, monat, false);

        Assert.True(ergebnis.NeueDienste > 0);
        Assert.Contains(daten.Dienstplan, d => d.Automatisch && d.Datum.Month == monat.Month);
        var handAnna = daten.Dienstplan.Single(d => d.MitarbeiterId == anna.Id && d.Datum == monat.AddDays(4));
        var handBen = daten.Dienstplan.Single(d => d.MitarbeiterId == ben.Id && d.Datum == monat.AddDays(4));
        Assert.Equal(("S1", false), (handAnna.Schicht, handAnna.Automatisch));
        Assert.Equal(("frei", false), (handBen.Schicht, handBen.Automatisch));
    }

    [Fact]
    public void Planen_haelt_Ruhezeit_Qualifikation_und_Besetzung_ein()
    {
        var (daten, f1, s1, _, _) = Betrieb();
        // Both tours require a skilled nurse, and with Anna, Ben, Cora and Emil there are four
        // skilled people to staff them.
        f1.Anforderung = s1.Anforderung = "Pflegefachkraft";
        var hilfe = new Mitarbeiter { Name = "Dora", Qualifikation = "Pflegehilfskraft" };
        daten.Mitarbeiter.Add(new Mitarbeiter { Name = "Cora", Qualifikation = "Pflegefachkraft" });
        daten.Mitarbeiter.Add(new Mitarbeiter { Name = "Emil", Qualifikation = "Pflegefachkraft" });
        daten.Mitarbeiter.Add(hilfe);
        // Dora is a care assistant, so the plan is right only if she is never given a tour, even
        // though she is F1's regular driver.
        f1.StammMitarbeiterId = hilfe.Id;   // the bonus of the regular driver must not beat the qualification
        var monat = Dienstplaner.Monatsanfang(Montag).AddMonths(1);

        Dienstplaner.Planen(daten, monat, false);

        var index = new Planindex(daten);
        // For every day and person, the check compares today's duty with yesterday's: Dora must
        // not hold a tour, and the time from yesterday's end to today's start must be at least 11
        // hours, checked with a small margin below.
        for (var tag = monat; tag < monat.AddMonths(1); tag = tag.AddDays(1))
            foreach (var m in daten.Mitarbeiter)
            {
                var (heute, gestern) = (index.Dienst(m, tag), index.Dienst(m, tag.AddDays(-1)));
                Assert.False(m == hilfe && heute?.IstTour == true, $"{tag:dd.MM.} {heute?.Name}");
                if (heute != null && gestern != null)
                    Assert.True((heute.DienstBeginn(tag) - gestern.DienstEnde(tag.AddDays(-1))).TotalHours >= 10.99, $"{m.Name} {tag:dd.MM.}");
            }
        // The planned month must also leave no tour without a driver and produce no problem that
        // counts as an error.
        Assert.Empty(Dienstplanpruefer.Luecken(daten, monat, monat.AddMonths(1).AddDays(-1)));
        Assert.DoesNotContain(Dienstplanpruefer.Pruefen(daten, monat), p => p.Fehler);
    }

    [Fact]
    public void Pruefen_meldet_zu_kurze_Ruhezeit_als_Fehler()
    {
        var (daten, _, _, anna, _) = Betrieb();
        var monat = Dienstplaner.Monatsanfang(Montag);
        // A late duty followed by an early one on the next day leaves too short a rest; the single
        // error is dated on the second day.
        Dienst(daten, anna, monat.AddDays(9), "Spät");
        Dienst(daten, anna, monat.AddDays(10), "Früh");

        var probleme = Dienstplanpruefer.Pruefen(daten, monat);

        var p = Assert.Single(probleme, x => x.Person == anna && x.Text.Contains("Ruhezeit"));
        Assert.True(p.Fehler);
        Assert.Equal(monat.AddDays(10), p.Datum);
    }

    [Fact]
    public void Ersatz_bietet_freie_Fachkraft_an_und_lehnt_Ruhezeitbruch_und_fehlende_Qualifikation_ab()
    {
        var (daten, _, s1, anna, ben) = Betrieb();
        s1.Anforderung = "Pflegefachkraft";
        var dora = new Mitarbeiter { Name = "Dora", Qualifikation = "Pflegehilfskraft" };
        daten.Mitarbeiter.Add(dora);
        // Ben works the early duty on Tuesday, so taking S1 on Monday, which ends at 21:00, would
        // cut his rest.
        Dienst(daten, ben, Montag.AddDays(1), "Früh");

        // Anna is free and qualified, so she comes first and is marked possible; Ben and Dora are
        // still listed, each marked impossible with the reason.
        var vorschlaege = Dienstplaner.Ersatz(daten, Montag, daten.Dienstplanung.Art("S1")!);

        Assert.Equal(anna, vorschlaege[0].Person);
        Assert.True(vorschlaege[0].Moeglich, vorschlaege[0].Text);
        Assert.Contains("Std. Ruhe bis zum Frühdienst", vorschlaege.Single(v => v.Person == ben && !v.Moeglich).Text);
        Assert.Contains("Tour braucht Pflegefachkraft", vorschlaege.Single(v => v.Person == dora && !v.Moeglich).Text);
    }

    [Fact]
    public void Luecken_zeigen_Touren_ohne_Fahrer()
    {
        var (daten, _, _, anna, _) = Betrieb();
        // Only F1 is covered on Monday, so the one gap is S1 with one driver missing.
        Dienst(daten, anna, Montag, "F1");

        var luecken = Dienstplanpruefer.Luecken(daten, Montag, Montag);

        var luecke = Assert.Single(luecken);
        Assert.Equal(("S1", true, 1), (luecke.Schicht, luecke.IstTour, luecke.Fehlen));
        Assert.Contains("Tour S1: niemand eingeteilt", luecke.Text);
    }

    [Fact]
    public void Import_uebernimmt_Personen_Touren_Teildienst_und_Fehlzeiten()
    {
        var daten = new Datenbestand();
        // An old roster file: employee ids come as a number and as a string, and absences are
        // keyed by id and date joined with "|".
        const string json = """
            {
              "month": "2026-05",
              "employees": [
                { "id": 1, "name": "Anna", "type": "TOUR", "qual": "FK", "hours": 160, "vacation": ["2026-05-11"] },
                { "id": "2", "name": "Ben", "type": "BUERO", "qual": "", "off": ["2026-05-12"] }
              ],
              "tours": [
                { "code": "f1", "label": "Fruehtour", "shift": "F", "hours": 6, "qual": "FK", "fixed": ["1"] },
                { "code": "M1", "label": "Mittag", "shift": "M", "hours": 3, "qual": "ANY", "weekdaysOnly": true },
                { "code": "B1", "label": "Büro", "shift": "BUERO", "hours": 8, "fixed": ["2"] }
              ],
              "absences": { "1|2026-05-13": "K" }
            }
            """;
        // IstAlteDatei recognises this format before Einlesen converts it.
        Assert.True(DienstplanImport.IstAlteDatei(json));

        var ergebnis = DienstplanImport.Einlesen(daten, json);

        // The month string becomes the first day of that month.
        Assert.Equal(new DateTime(2026, 5, 1), ergebnis.Monat);
        var anna = daten.Mitarbeiter.Single(m => m.Name == "Anna");
        Assert.Equal("Pflegefachkraft", anna.Qualifikation);
        // The vacation list turns into the reason Urlaub, and the absence code K into krank.
        Assert.Equal(("Urlaub", "krank"), (anna.Fehlzeiten.Single(f => f.Gilt(new DateTime(2026, 5, 11))).Grund, anna.Fehlzeiten.Single(f => f.Gilt(new DateTime(2026, 5, 13))).Grund));
        var f1 = daten.Dienstplanung.FindeTour("F1")!;
        // The code f1 is upper-cased, the label gets its umlaut, shift F yields the start 06:30,
        // the fixed id "1" points to Anna, FK becomes Pflegefachkraft, and M1 is recorded in the
        // Mit field.
        Assert.Equal(("Frühtour", "06:30", anna.Id, "M1", "Pflegefachkraft"), (f1.Bezeichnung, f1.Beginn, f1.StammMitarbeiterId, f1.Mit, f1.Anforderung));
        // weekdaysOnly turns off the Saturday of M1.
        Assert.False(daten.Dienstplanung.FindeTour("M1")!.Sa);
        // B1 with the shift BUERO does not become a tour but an office shift type, Büro, that is
        // not planned automatically.
        Assert.Null(daten.Dienstplanung.FindeTour("B1"));
        Assert.Contains(daten.Dienstplanung.Schichtarten, s => s.Name == "Büro" && !s.Planen);
        var ben = daten.Mitarbeiter.Single(m => m.Name == "Ben");
        // Ben's type BUERO means he is not planned automatically, and his day off is imported as a
        // Wunschfrei entry.
        Assert.Equal("nicht automatisch planen", ben.Dienste);
        Assert.Equal("Wunschfrei", SchichtVon(daten, ben, new DateTime(2026, 5, 12)));
    }
}
