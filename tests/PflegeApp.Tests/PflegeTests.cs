/*
 * Tests office services on small data sets built by hand. The services cover monthly billing from
 * the catalogue through checks to issued and cancelled invoices, the vehicle logbook, patient
 * warnings and deadlines, office messages and tasks, backup clean-up, the password vault, and
 * restore and blank start in the data folder. Most tests build data with a helper, call one
 * service method and assert exact amounts, texts or counts. Billing uses a month in the coming
 * year and the logbook uses dates relative to today. The data-folder tests change static
 * DatenSpeicher state, so they run in their own collection.
 */
using PflegeApp.Dienste;
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>Monatsabrechnung: Rechnungsrechner über Leistungskatalog, Prüfer und Ausstellen.</summary>
public class PflegeAbrechnungTests
{
    // A month that lies wholly in the future, so the billing check plans no tours.
    private static readonly DateTime Monat = new(DateTime.Today.Year + 1, 3, 1);

    /// <summary>
    /// One patient with a 100 % Sachleistung share and a catalogue with one entry per payer: LK 2
    /// in points for the Pflegekasse, HKP 4 as a flat rate for home nursing, and PRIV as an hourly
    /// rate for private payers. Care level and care type can be chosen for each test.
    /// </summary>
    private static (Datenbestand Daten, Patient Patient) Bestand(int pflegegrad = 2, string versorgung = "Ambulant")
    {
        var daten = new Datenbestand();
        daten.Einrichtung.Institutionskennzeichen = "460000000";
        daten.Abrechnung.Katalog.Add(new KatalogLeistung { Kuerzel = "LK 2", Kostentraeger = Listen.KostentraegerPflegekasse, Art = Abrechnungsarten.Punkte, Wert = 5000 });
        daten.Abrechnung.Katalog.Add(new KatalogLeistung { Kuerzel = "HKP 4", Kostentraeger = Listen.KostentraegerHkp, Art = Abrechnungsarten.Pauschale, Wert = 20m });
        daten.Abrechnung.Katalog.Add(new KatalogLeistung { Kuerzel = "PRIV", Kostentraeger = Listen.KostentraegerPrivat, Art = Abrechnungsarten.ProStunde, Wert = 36m });
        var patient = new Patient
        {
            Vorname = "Erna", Nachname = "Muster", Versorgungsart = versorgung, Pflegegrad = pflegegrad,
            SachleistungProzent = 100, Krankenkasse = "AOK", Versichertennummer = "A123", Geburtsdatum = new DateTime(1940, 1, 1),
        };
        daten.Patienten.Add(patient);
        return (daten, patient);
    }

    /// <summary>
    /// Records a performed service on day tag of the test month. The payer is looked up in the
    /// catalogue from the billing numbers, and a signature is set so that the signature check
    /// reports nothing.
    /// </summary>
    private static void Leistung(Datenbestand daten, Patient patient, int tag, string abrechnung, string beginn = "08:00", string ende = "08:30") =>
        daten.Durchfuehrungen.Add(new Durchfuehrung
        {
            PatientId = patient.Id, Datum = Monat.AddDays(tag - 1), Abrechnung = abrechnung, Beginn = beginn, Ende = ende,
            Kostentraeger = Leistungskatalog.KostentraegerFuer(daten.Abrechnung, abrechnung, null), Unterschrift = "x",
        });

    [Fact]
    public void Pflegekasse_zahlt_bis_zum_Hoechstbetrag_den_Rest_der_Patient()
    {
        var (daten, patient) = Bestand();
        // 30 × (5000 points × 0.06) = 9000.00, far above the 796.00 cap of care level 2.
        for (var tag = 1; tag <= 30; tag++) Leistung(daten, patient, tag, "LK 2");

        var entwurf = Assert.Single(Rechnungsrechner.Berechnen(daten, Monat));

        // The patient pays the excess over the cap: 9000 − 796 = 8204. The invoices go first to
        // the care fund, then to the patient.
        Assert.Equal(9000m, entwurf.SummePflege);
        Assert.Equal(796m, entwurf.BetragPflegekasse);
        Assert.Equal(8204m, entwurf.BetragPatient);
        Assert.Equal(new[] { "Pflegekasse", "Patient / Selbstzahler" }, entwurf.Rechnungen.Select(r => r.Empfaenger));
        Assert.Empty(entwurf.Probleme);
    }

    /// <summary>
    /// With care level 0, or with stationary care, the fund pays nothing and a problem names the
    /// reason.
    /// </summary>
    [Theory]
    [InlineData(0, "Ambulant", "kein Pflegegrad")]
    [InlineData(3, "Stationär", "Heimabrechnung")]
    public void Ohne_Pflegegrad_oder_stationaer_zahlt_die_Kasse_nichts(int pflegegrad, string versorgung, string problem)
    {
        var (daten, patient) = Bestand(pflegegrad, versorgung);
        Leistung(daten, patient, 1, "LK 2");

        var entwurf = Rechnungsrechner.Berechnen(daten, patient, Monat);

        Assert.Equal(0m, entwurf.BetragPflegekasse);
        Assert.Contains(entwurf.Probleme, p => p.Contains(problem));
    }

    /// <summary>
    /// Relief service 40.00 plus care 300.00 gives 340. Level 2: care is under the cap and the
    /// relief comes from the allowance, so the fund pays 340. Level 1: the allowance of 131 covers
    /// the 40 relief and 91 of the care, so the patient pays 340 − 131 = 209. Without the
    /// allowance, or without a care level, the fund pays 0.
    /// </summary>
    [Theory]
    [InlineData(2, true, 340, 0)]     // care under the cap, relief paid from the allowance
    [InlineData(1, true, 131, 209)]   // care level 1: the rest of the 131.00 allowance also pays care
    [InlineData(1, false, 0, 340)]    // allowance not used
    [InlineData(0, true, 0, 340)]     // no care level: everything goes to the patient
    public void Entlastungsbetrag_deckt_Entlastung_und_bei_Pflegegrad_1_auch_Pflege(int pflegegrad, bool nutzen, int kasse, int zahlt)
    {
        var (daten, patient) = Bestand(pflegegrad);
        patient.EntlastungsbetragNutzen = nutzen;
        daten.Abrechnung.Katalog.Add(new KatalogLeistung { Kuerzel = "ENT", Kostentraeger = Listen.KostentraegerEntlastung, Art = Abrechnungsarten.Pauschale, Wert = 40m });
        Leistung(daten, patient, 1, "ENT");
        Leistung(daten, patient, 2, "LK 2");   // 300.00

        var entwurf = Rechnungsrechner.Berechnen(daten, patient, Monat);

        Assert.Equal(((decimal)kasse, (decimal)zahlt), (entwurf.BetragPflegekasse, entwurf.BetragPatient));
        // However the amount is split, the invoice amounts add up to the total.
        Assert.Equal(entwurf.Gesamt, entwurf.Rechnungen.Sum(r => r.Betrag));
    }

    [Theory]
    [InlineData(false, 34)]   // 2 days × 10 % of 20.00 plus 3 prescriptions × 10.00
    [InlineData(true, 0)]
    public void Zuzahlung_zur_Krankenpflege(bool befreit, int zuzahlung)
    {
        var (daten, patient) = Bestand();
        patient.ZuzahlungBefreit = befreit;
        for (var i = 0; i < 3; i++)
            patient.Verordnungen.Add(new Verordnung { Von = Monat.AddDays(i), Bis = Monat.AddMonths(1), Genehmigt = true });
        Leistung(daten, patient, 1, "HKP 4");
        Leistung(daten, patient, 2, "HKP 4");

        var entwurf = Rechnungsrechner.Berechnen(daten, patient, Monat);

        Assert.Equal(zuzahlung, entwurf.Zuzahlung);
        // The health fund pays the services less the copayment: 40 − 34 = 6, or all 40 when the
        // patient is exempt. The patient pays exactly the copayment.
        Assert.Equal(40m - zuzahlung, entwurf.BetragKrankenkasse);
        Assert.Equal(zuzahlung, entwurf.BetragPatient);
    }

    /// <summary>
    /// The code "priv" finds PRIV, so the lookup ignores case. 10:00 to 10:45 is 0.75 hours, and
    /// 0.75 × 36.00 = 27.00, billed in the unit "Std.".
    /// </summary>
    [Fact]
    public void Stundensatz_nach_tatsaechlicher_Dauer()
    {
        var (daten, patient) = Bestand();
        Leistung(daten, patient, 1, "priv", "10:00", "10:45");

        var position = Assert.Single(Rechnungsrechner.Berechnen(daten, patient, Monat).Positionen);

        Assert.Equal(27m, position.Betrag);
        Assert.Equal(0.75m, position.Menge);
        Assert.Equal("Std.", position.Einheit);
    }

    /// <summary>
    /// Numbers joined by "+" are split. LK 2 is billed, and the unknown XY 9 is reported as a
    /// problem and gets no position.
    /// </summary>
    [Fact]
    public void Unbekannte_Nummer_wird_gemeldet_und_uebersprungen()
    {
        var (daten, patient) = Bestand();
        Leistung(daten, patient, 1, "LK 2 + XY 9");

        var entwurf = Rechnungsrechner.Berechnen(daten, patient, Monat);

        Assert.Single(entwurf.Positionen);
        Assert.Contains(entwurf.Probleme, p => p.Contains("„XY 9“ steht nicht im Leistungskatalog"));
    }

    /// <summary>
    /// Counter 7 is already used by an invoice of this year, so issuing skips it. The two invoices
    /// (care fund and private) get numbers 8 and 9 with the current year, and the counter is left
    /// at 10.
    /// </summary>
    [Fact]
    public void Ausstellen_vergibt_freie_Nummern_und_sperrt_den_Monat_bis_zum_Storno()
    {
        var (daten, patient) = Bestand();
        Leistung(daten, patient, 1, "LK 2 + PRIV");
        daten.Abrechnung.NaechsteNummer = 7;
        daten.Rechnungen.Add(new Rechnung { Nummer = $"RE-{DateTime.Today:yyyy}-0007", Monat = Monat.AddMonths(-1) });

        var erste = Rechnungsrechner.Ausstellen(daten, Rechnungsrechner.Berechnen(daten, patient, Monat), "Test");

        Assert.Equal(new[] { $"RE-{DateTime.Today:yyyy}-0008", $"RE-{DateTime.Today:yyyy}-0009" }, erste.Select(r => r.Nummer));
        Assert.Equal(10, daten.Abrechnung.NaechsteNummer);
        // While invoices for this patient and month exist, a second issue returns null.
        Assert.Null(Rechnungsrechner.Ausstellen(daten, Rechnungsrechner.Berechnen(daten, patient, Monat), "Test"));

        // Cancelling both invoices makes the month free again: SchonErstellt is false and issuing
        // gives two invoices again.
        foreach (var r in erste) Rechnungsrechner.Stornieren(r, "falsch");
        var neu = Rechnungsrechner.Berechnen(daten, patient, Monat);
        Assert.False(neu.SchonErstellt);
        Assert.Equal(2, Rechnungsrechner.Ausstellen(daten, neu, "Test").Count);
    }

    /// <summary>
    /// An HKP service with no signature and no prescription gives one check row that lists both
    /// problems.
    /// </summary>
    [Fact]
    public void Pruefliste_meldet_Unterschrift_und_fehlende_Verordnung()
    {
        var (daten, patient) = Bestand();
        Leistung(daten, patient, 2, "HKP 4");
        daten.Durchfuehrungen[0].Unterschrift = "";
        daten.Durchfuehrungen[0].Leistung = "Verband";

        var zeile = Assert.Single(Abrechnungspruefer.Pruefe(daten, Monat));

        // The problem texts end with the service name and the reason.
        Assert.Contains(zeile.Probleme, p => p.EndsWith("Verband: Unterschrift fehlt."));
        Assert.Contains(zeile.Probleme, p => p.EndsWith("keine gültige ärztliche Verordnung an diesem Tag."));
    }

    /// <summary>
    /// The service on day 2 is added before the one on day 1, yet the day-1 line comes first after
    /// the header, so the lines are sorted by date.
    /// </summary>
    [Fact]
    public void Csv_hat_je_Leistung_eine_Zeile_mit_geschuetzten_Feldern()
    {
        var (daten, patient) = Bestand();
        daten.Einrichtung.Name = "Pflege; Dienst";
        Leistung(daten, patient, 2, "LK 2");
        Leistung(daten, patient, 1, "LK 2");
        daten.Durchfuehrungen[0].Leistung = "Bad \"groß\"\nmit Haarwäsche";
        daten.Durchfuehrungen[0].Unterschrift = "";
        daten.Durchfuehrungen[1].Unterschrift = "";
        daten.Durchfuehrungen[1].OhneUnterschriftGrund = "verwirrt";

        // Expected: a header line plus one line per service. A field with a semicolon is quoted,
        // inner quotes are doubled and a line break becomes a space. The signature column shows
        // "fehlt" or "nein:" followed by the given reason.
        var zeilen = Abrechnungspruefer.Csv(Abrechnungspruefer.Pruefe(daten, Monat), daten.Einrichtung).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        Assert.Equal(3, zeilen.Length);
        Assert.StartsWith("Einrichtung;IK;Patient;Geburtsdatum;", zeilen[0]);
        Assert.Equal($"\"Pflege; Dienst\";460000000;Muster, Erna;01.01.1940;AOK;A123;2;{Monat:dd.MM.yyyy};08:00;08:30;;Pflegekasse (SGB XI);;nein: verwirrt", zeilen[1]);
        Assert.EndsWith(";\"Bad \"\"groß\"\" mit Haarwäsche\";Pflegekasse (SGB XI);;fehlt", zeilen[2]);
    }

    /// <summary>
    /// At 0.06 per point, 500 points give 30.00. Per hour, 34 × 50/60 = 28.333… is rounded to
    /// 28.33. A flat rate stays 12.50 whatever the minutes.
    /// </summary>
    [Theory]
    [InlineData(Abrechnungsarten.Punkte, 500, 0, "30.00")]
    [InlineData(Abrechnungsarten.ProStunde, 34, 50, "28.33")]
    [InlineData(Abrechnungsarten.Pauschale, 12.5, 90, "12.50")]
    public void Katalogpreis_nach_Art(string art, double wert, int minuten, string preis) =>
        Assert.Equal(decimal.Parse(preis, System.Globalization.CultureInfo.InvariantCulture),
            Leistungskatalog.Preis(new KatalogLeistung { Art = art, Wert = (decimal)wert }, 0.06m, minuten));

    [Fact]
    public void Katalog_findet_Nummern_unabhaengig_von_Schreibweise_und_nur_aktive()
    {
        var einst = new AbrechnungsEinstellungen();
        einst.Katalog.Add(new KatalogLeistung { Kuerzel = "LK 1", Aktiv = false });
        einst.Katalog.Add(new KatalogLeistung { Kuerzel = "HKP 4", Kostentraeger = Listen.KostentraegerHkp });

        // Nummern splits on "+" and ";", trims each part, shrinks a double inner space to one and
        // drops the empty part after the trailing ";".
        Assert.Equal(new[] { "lk1", "hkp 4" }, Leistungskatalog.Nummern(" lk1 +hkp  4; "));
        // Finden ignores inactive entries, so "lk1" finds nothing. "hkp4" still finds "HKP 4", so
        // spaces and case do not matter.
        Assert.Null(Leistungskatalog.Finden(einst, "lk1"));
        Assert.NotNull(Leistungskatalog.Finden(einst, "hkp4"));
        // The inactive LK 1 gives no payer, so the payer comes from HKP 4.
        Assert.Equal(Listen.KostentraegerHkp, Leistungskatalog.KostentraegerFuer(einst, "LK 1 + HKP 4", null));
    }
}

/// <summary>Fahrtenbuch: Prüfung einer Fahrt, Lücken, Summen, Storno.</summary>
public class PflegeFahrtenbuchTests
{
    /// <summary>
    /// A vehicle taken over at 10000 km with two trips, two days and one day ago: 10000–10050 and
    /// 10080–10100, leaving a gap of 30 km between them.
    /// </summary>
    private static (Datenbestand, Fahrzeug) Buch()
    {
        var daten = new Datenbestand();
        var auto = new Fahrzeug { Kennzeichen = "hd-pa 1", KmStand = 10000 };
        daten.Fahrzeuge.Add(auto);
        daten.Fahrten.Add(Fahrt(auto, 10000, 10050, -2));
        daten.Fahrten.Add(Fahrt(auto, 10080, 10100, -1));
        return (daten, auto);
    }

    /// <summary>
    /// The argument order is start km, end km, then the day offset from today.
    /// </summary>
    private static Fahrt Fahrt(Fahrzeug auto, int start, int ende, int tage) => new()
    {
        FahrzeugId = auto.Id, Datum = DateTime.Today.AddDays(tage), Fahrer = "Anna", Beginn = "08:00", Ende = "09:00",
        KmStart = start, KmEnde = ende, Zweck = "Tour", Ziele = "Muster",
    };

    /// <summary>
    /// Cases in order: 10090–10120 overlaps the 10080–10100 trip, the end is below the start, the
    /// trip lies below the km stand at take-over, and the trip is dated tomorrow.
    /// </summary>
    [Theory]
    [InlineData(10090, 10120, "überschneiden sich")]
    [InlineData(10200, 10150, "kleiner als am Anfang")]
    [InlineData(9000, 9100, "unter dem Stand bei Aufnahme")]
    [InlineData(10100, 10120, "in der Zukunft", 1)]
    public void Widersprueche_im_Kilometerbuch_sind_Fehler(int start, int ende, string fehler, int tage = 0)
    {
        var (daten, auto) = Buch();
        var (gefunden, _) = Fahrtenbuecher.Pruefen(daten, Fahrt(auto, start, ende, tage));
        Assert.Contains(gefunden, f => f.Contains(fehler));
    }

    [Fact]
    public void Luecke_ist_ein_Hinweis_und_wird_aufgelistet()
    {
        var (daten, auto) = Buch();
        // Starts 30 km after the last trip ended at 10100. A gap is reported only as a hint, not
        // as an error.
        var neu = Fahrt(auto, 10130, 10140, 0);

        var (fehler, hinweise) = Fahrtenbuecher.Pruefen(daten, neu);
        Assert.Empty(fehler);
        Assert.Contains(hinweise, h => h.StartsWith("Lücke von 30 km"));

        daten.Fahrten.Add(neu);
        var luecken = Fahrtenbuecher.Luecken(daten, auto, DateTime.Today.AddDays(-7), DateTime.Today);
        // Two gaps of 30 km each: 10050→10080 and 10100→10130.
        Assert.Equal(new[] { 30, 30 }, luecken.Select(l => l.Km));
        // The overall check shows the plate in upper case and counts both gaps.
        Assert.Contains(Pruefer.PruefeAlle(daten, DateTime.Today), h => h.Titel == "Fahrtenbuch HD-PA 1: 2 Lücke(n) im Kilometerstand");
    }

    [Fact]
    public void Storno_zaehlt_nicht_mehr_in_Summen_und_Kilometerbuch()
    {
        var (daten, auto) = Buch();
        daten.Fahrten[1].Art = Fahrtarten.Privat;
        // 70 km in all: 50 for the trip of the default kind, 0 in the third sum and 20 for the
        // private trip. After the cancellation, the private 20 disappear from the total and from
        // the private sum.
        Assert.Equal((70, 50, 0, 20), Fahrtenbuecher.Summen(daten.Fahrten));

        Fahrtenbuecher.Stornieren(daten.Fahrten[1], "doppelt", "Leitung");

        Assert.Equal((50, 50, 0, 0), Fahrtenbuecher.Summen(daten.Fahrten));
        // The last km ignores the cancelled trip and falls back to 10050, so a trip that overlaps
        // the cancelled one is accepted again.
        Assert.Equal(10050, Fahrtenbuecher.LetzterKm(daten, auto));
        Assert.Empty(Fahrtenbuecher.Pruefen(daten, Fahrt(auto, 10090, 10120, 0)).Fehler);
    }

    [Fact]
    public void Aendern_schreibt_den_Verlauf()
    {
        var (daten, _) = Buch();
        var fahrt = daten.Fahrten[0];
        // Kopie gives an editable copy. Aendern applies the changes and writes one history line
        // for each changed field, so applying an unchanged copy adds no line.
        var neu = Fahrtenbuecher.Kopie(fahrt);
        neu.KmEnde = 10060;

        Fahrtenbuecher.Aendern(fahrt, neu, "Anna");
        Fahrtenbuecher.Aendern(fahrt, Fahrtenbuecher.Kopie(fahrt), "Anna");

        Assert.Equal(10060, fahrt.KmEnde);
        // The history line names the user, the field, and the old and new values.
        Assert.EndsWith("Anna: km Ende „10050“ → „10060“", Assert.Single(fahrt.Verlauf));
    }
}

/// <summary>Hinweise, Fristen, Büro, Sicherung und Tresor.</summary>
public class PflegeHinweisTests
{
    /// <summary>
    /// Ferse has no entries yet. Steiß's last entry is 8 days old, which counts as overdue, and it
    /// grew from 1.5 × 1.0 cm to 2.0 × 1.5 cm. Knie is healed and gives no hint.
    /// </summary>
    [Fact]
    public void Wunde_ohne_Doku_und_wachsende_Wunde_werden_gemeldet()
    {
        var heute = DateTime.Today;
        var patient = new Patient { Nachname = "Muster" };
        patient.Wunden.Add(new Wunde { Lokalisation = "Ferse" });
        var wachsend = new Wunde { Lokalisation = "Steiß" };
        wachsend.Eintraege.Add(new WundEintrag { Datum = heute.AddDays(-9), LaengeCm = 1.5, BreiteCm = 1.0 });
        wachsend.Eintraege.Add(new WundEintrag { Datum = heute.AddDays(-8), LaengeCm = 2.0, BreiteCm = 1.5 });
        patient.Wunden.Add(wachsend);
        patient.Wunden.Add(new Wunde { Lokalisation = "Knie", Status = "abgeheilt" });

        var wunden = Pruefer.PruefePatient(patient, heute).Where(h => h.Bereich == Pruefer.ReiterWunden).ToList();

        Assert.Equal(new[]
        {
            (Dringlichkeit.Wichtig, "Wunde Ferse: noch keine Dokumentation"),
            (Dringlichkeit.Wichtig, "Wunde Steiß: Wunddokumentation überfällig"),
            (Dringlichkeit.Dringend, "Wunde Steiß wird größer"),
        }, wunden.Select(h => (h.Stufe, h.Titel)));
    }

    /// <summary>
    /// Each hint carries the tab it leads to. Filling in the care level and the allergies removes
    /// both hints.
    /// </summary>
    [Fact]
    public void Stammdaten_Hinweise_fuehren_zu_ihren_Reitern()
    {
        var patient = new Patient { Nachname = "Muster", Versorgungsart = "Ambulant" };
        var hinweise = Pruefer.PruefePatient(patient, DateTime.Today);

        Assert.Equal(Pruefer.ReiterStammdaten, hinweise.Single(h => h.Titel == "Kein Pflegegrad eingetragen").Bereich);
        Assert.Equal(Pruefer.ReiterDiagnosen, hinweise.Single(h => h.Titel == "Allergien nicht erfasst").Bereich);
        patient.Pflegegrad = 3;
        patient.Allergien = "keine bekannt";
        Assert.DoesNotContain(Pruefer.PruefePatient(patient, DateTime.Today), h => h.Titel is "Kein Pflegegrad eingetragen" or "Allergien nicht erfasst");
    }

    /// <summary>
    /// Six days at systolic 125 and pulse 70 form the patient's own average. A reading of 200 mmHg
    /// is over the fixed limit, while pulse 100 is flagged against that average.
    /// </summary>
    [Fact]
    public void Vitalwert_ueber_dem_Grenzwert_oder_weit_ueber_dem_eigenen_Schnitt_wird_gemeldet()
    {
        var heute = DateTime.Today;
        var patient = new Patient { Nachname = "Muster" };
        for (var i = 6; i >= 1; i--)
            patient.Vitalwerte.Add(new Vitalwert { Zeitpunkt = heute.AddDays(-i).AddHours(8), Systolisch = 125, Puls = 70 });
        patient.Vitalwerte.Add(new Vitalwert { Zeitpunkt = heute.AddHours(8), Systolisch = 200, Puls = 100 });

        var titel = Pruefer.PruefePatient(patient, heute).Select(h => h.Titel).ToList();

        Assert.Contains("Blutdruck (systolisch) zu hoch: 200 mmHg", titel);
        Assert.Contains("Puls ungewöhnlich für diesen Patienten: 100 /min", titel);
    }

    /// <summary>
    /// A prescription that ends in 10 days gets one follow-up task, due 5 days from today. A second
    /// run creates none, because the task id is derived from its source through Kennung.
    /// </summary>
    [Fact]
    public void Fristenwaechter_legt_einmal_an_und_hakt_nach_Folgeverordnung_ab()
    {
        var heute = new DateTime(2026, 3, 10);
        var daten = new Datenbestand();
        var patient = new Patient { Nachname = "Muster", Aktiv = true };
        var alt = new Verordnung { Leistung = "Kompressionsstrümpfe", Von = heute.AddDays(-60), Bis = heute.AddDays(10), Genehmigt = true };
        patient.Verordnungen.Add(alt);
        daten.Patienten.Add(patient);

        Assert.Equal(1, Fristenwaechter.Pruefen(daten, heute).Neu);
        Assert.Equal(0, Fristenwaechter.Pruefen(daten, heute).Neu);
        var aufgabe = Assert.Single(daten.Termine);
        Assert.Equal(heute.AddDays(5), aufgabe.Datum);
        Assert.Equal(Fristenwaechter.Kennung(aufgabe.Quelle!), aufgabe.Id);

        // A follow-up prescription starts the day after the old one ends and names the same
        // service in other case. The next run marks the task as done.
        patient.Verordnungen.Add(new Verordnung { Leistung = "kompressionsstrümpfe", Von = alt.Bis!.Value.AddDays(1), Bis = heute.AddDays(100), Genehmigt = true });
        Assert.Equal(1, Fristenwaechter.Pruefen(daten, heute).Erledigt);
        Assert.True(aufgabe.Erledigt);
    }

    /// <summary>
    /// Counting starts the day after the given day and skips Saturdays and Sundays, so Monday the
    /// 9th plus 3 working days is Thursday the 12th.
    /// </summary>
    [Theory]
    [InlineData("2026-03-06", "2026-03-11")]   // Friday + 3 working days → Wednesday
    [InlineData("2026-03-09", "2026-03-12")]
    public void Genehmigungsfrist_zaehlt_Arbeitstage(string tag, string frist) =>
        Assert.Equal(DateTime.Parse(frist), Fristenwaechter.Arbeitstage(DateTime.Parse(tag), 3));

    /// <summary>
    /// Needed at level 3 with a 0 % Sachleistung share. Not needed with a 40 % share, nor at level
    /// 1.
    /// </summary>
    [Theory]
    [InlineData(3, 0, true)]
    [InlineData(3, 40, false)]
    [InlineData(1, 0, false)]
    public void Beratungsbesuch_nur_bei_reinem_Pflegegeld(int pflegegrad, int sachleistung, bool noetig) =>
        Assert.Equal(noetig, Fristenwaechter.BrauchtBeratungsbesuch(new Patient { Aktiv = true, Pflegegrad = pflegegrad, SachleistungProzent = sachleistung }));

    /// <summary>
    /// Unread for me: messages sent to me or to everyone (AnId not set) by others, oldest first. My
    /// own messages and messages to a third person are left out. Only Aufgabe entries that are
    /// assigned to me count as my tasks.
    /// </summary>
    [Fact]
    public void Buero_zeigt_eigene_Aufgaben_und_ungelesene_Nachrichten_je_Arbeitsplatz()
    {
        Guid ich = Guid.NewGuid(), kollegin = Guid.NewGuid();
        var daten = new Datenbestand();
        var anMich = new Nachricht { VonId = kollegin, AnId = ich, Zeit = DateTime.Now.AddHours(-1) };
        var anAlle = new Nachricht { VonId = kollegin, Zeit = DateTime.Now.AddHours(-2) };
        var vonMir = new Nachricht { VonId = ich };
        daten.Nachrichten.AddRange(new[] { anMich, anAlle, vonMir, new Nachricht { VonId = kollegin, AnId = Guid.NewGuid() } });
        var aufgabe = new Termin { Art = TerminArten.Aufgabe, ZustaendigId = ich };
        daten.Termine.AddRange(new[] { aufgabe, new Termin { Art = TerminArten.Aufgabe, ZustaendigId = kollegin }, new Termin { ZustaendigId = ich } });

        Assert.Equal(new[] { anAlle, anMich }, Buero.Ungelesene(daten, ich));
        Assert.Equal(new[] { aufgabe }, Buero.MeineAufgaben(daten, ich));

        // AlleGelesen marks my messages as read and returns true when it marked any. Once nothing
        // is left unread, it returns false.
        Assert.True(Buero.AlleGelesen(daten, ich));
        Buero.Erledigen(aufgabe, true);

        Assert.Empty(Buero.Ungelesene(daten, ich));
        Assert.False(Buero.AlleGelesen(daten, ich));
        Assert.Empty(Buero.MeineAufgaben(daten, ich));
        // The read state is kept per reader: my message to everyone is still unread for my
        // colleague.
        Assert.Equal(new[] { vonMir }, Buero.Ungelesene(daten, kollegin));
    }

    /// <summary>
    /// Six backups named by timestamp are written newest first, so the file times run opposite to
    /// the names.
    /// </summary>
    [Fact]
    public void Sicherung_raeumt_auf_und_behaelt_die_neuesten_mindestens_drei()
    {
        var ordner = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var namen = Enumerable.Range(1, 6).Select(i => $"{Sicherungsdienst.Vorsilbe}2026-03-0{i}_120000{Sicherungsdienst.Endung}").ToList();
            // Written newest first, so the file times contradict the names.
            foreach (var name in Enumerable.Reverse(namen).Append("daten_vor_wiederherstellung.pflege"))
                File.WriteAllText(Path.Combine(ordner, name), "x");

            // Keeping 4 deletes the 2 oldest by name. Asking to keep 1 still keeps 3, so only one
            // more goes.
            Assert.Equal(2, Sicherungsdienst.Aufraeumen(ordner, 4));
            Assert.Equal(1, Sicherungsdienst.Aufraeumen(ordner, 1));
            // The list shows the three newest names, newest first. The pre-restore file does not
            // match the backup name pattern, so it is never touched.
            Assert.Equal(Enumerable.Reverse(namen).Take(3), Sicherungsdienst.Auflisten(ordner).Select(s => s.Name));
            Assert.True(File.Exists(Path.Combine(ordner, "daten_vor_wiederherstellung.pflege")));
        }
        finally { Directory.Delete(ordner, true); }
    }

    /// <summary>
    /// The vault key is wrapped for each user with the password and that user's salt, and a wrong
    /// password gives null.
    /// </summary>
    [Fact]
    public void Tresor_oeffnet_nur_mit_dem_richtigen_Passwort()
    {
        var schluessel = Tresor.NeuerSchluessel();
        var benutzer = new Benutzer { Benutzername = "anna" };
        Tresor.FuerBenutzerEinpacken(benutzer, "geheim-123", schluessel);

        Assert.Equal(schluessel, Tresor.Oeffnen(benutzer.Salz, benutzer.Huelle, "geheim-123"));
        Assert.Null(Tresor.Oeffnen(benutzer.Salz, benutzer.Huelle, "geheim-124"));

        // Emergency codes are six groups of four characters from A–Z and 2–9. Normalising removes
        // spaces and hyphens and turns the text to upper case.
        var code = Tresor.NeuerNotfallCode();
        Assert.Matches("^([A-Z2-9]{4}-){5}[A-Z2-9]{4}$", code);
        Assert.Equal(code.Replace("-", ""), Tresor.CodeNormalisieren(" " + code.ToLowerInvariant().Replace("-", " ")));
    }
}

/// <summary>Wiederherstellen und Blanko-Start: beide arbeiten im Datenordner, der statisch ist.</summary>
[Collection("Datenordner")]
public class PflegeDatenordnerTests
{
    // DatenSpeicher.Ordner and Gesperrt are static: each test runs in its own temporary folder and
    // puts both back afterwards.
    private static void ImDatenordner(Action<string> test)
    {
        var vorher = DatenSpeicher.Ordner;
        var ordner = Directory.CreateTempSubdirectory().FullName;
        DatenSpeicher.Ordner = ordner;
        try { test(ordner); }
        finally { DatenSpeicher.Ordner = vorher; DatenSpeicher.Gesperrt = false; Directory.Delete(ordner, true); }
    }

    /// <summary>
    /// A file that is not a vault throws InvalidDataException and leaves Gesperrt false. A valid
    /// vault file is copied over the data file, Gesperrt is set, and the previous data is kept in a
    /// daten_vor_wiederherstellung_ file.
    /// </summary>
    [Fact]
    public void Wiederherstellen_im_laufenden_Programm_sperrt_und_behaelt_den_alten_Stand() => ImDatenordner(ordner =>
    {
        var schluessel = Tresor.NeuerSchluessel();
        var benutzer = new Benutzer { Benutzername = "anna" };
        Tresor.FuerBenutzerEinpacken(benutzer, "geheim-123", schluessel);
        var sicherung = Path.Combine(ordner, "sicherung.pflege");
        // A small vault file: one user's wrapped key and three encrypted bytes.
        File.WriteAllText(sicherung, System.Text.Json.JsonSerializer.Serialize(
            new Tresordatei { Benutzer = { benutzer }, Inhalt = Tresor.Verschluesseln(schluessel, [1, 2, 3]) }));
        File.WriteAllText(DatenSpeicher.Datei, "bisher");

        // A file that is no backup changes nothing.
        Assert.Throws<InvalidDataException>(() => Sicherungsdienst.Wiederherstellen(DatenSpeicher.Datei, true));
        Assert.False(DatenSpeicher.Gesperrt);

        // True here stands for restoring while the program is running, as the test name says.
        Sicherungsdienst.Wiederherstellen(sicherung, true);

        Assert.True(DatenSpeicher.Gesperrt);
        Assert.Equal(File.ReadAllBytes(sicherung), File.ReadAllBytes(DatenSpeicher.Datei));
        Assert.Equal("bisher", File.ReadAllText(Assert.Single(Directory.GetFiles(ordner, "daten_vor_wiederherstellung_*.pflege"))));
    });

    /// <summary>
    /// SicherungAnlegen copies the current data file before anything is cleared. Ausfuehren then
    /// removes patients and invoices, returns their counts and resets the invoice counter to 1,
    /// while employees stay.
    /// </summary>
    [Fact]
    public void Blankostart_sichert_und_leert_Patienten_und_Rechnungen() => ImDatenordner(_ =>
    {
        File.WriteAllText(DatenSpeicher.Datei, "bisher");
        var daten = new Datenbestand();
        daten.Patienten.Add(new Patient());
        daten.Rechnungen.Add(new Rechnung());
        daten.Abrechnung.NaechsteNummer = 42;
        daten.Mitarbeiter.Add(new Mitarbeiter { Name = "Anna" });

        var sicherung = BlankoStart.SicherungAnlegen();
        var ergebnis = BlankoStart.Ausfuehren(daten, false);

        Assert.Equal("bisher", File.ReadAllText(sicherung));
        Assert.Equal((1, 1), (ergebnis.Patienten, ergebnis.Rechnungen));
        Assert.Empty(daten.Patienten);
        Assert.Empty(daten.Rechnungen);
        // After the blank start, the next invoice number starts again at 1.
        Assert.Equal(1, daten.Abrechnung.NaechsteNummer);
        Assert.Single(daten.Mitarbeiter);
    });
}
