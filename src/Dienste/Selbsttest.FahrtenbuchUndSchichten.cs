/*
 * Runs self-checks on a prepared Datenbestand for the trip logbook, its windows and printout,
 * shift types and the monthly roster, passing each condition with a label to Pruefe and writing
 * summary lines through Zeile. Fahrtenbuch builds a new trip from car one's last km reading and
 * today's tour plan. It validates the trip, edits it, cancels it and round-trips all trips through
 * JSON, then removes the trip again so later checks see only the seeded trips. Fahrtenfenster
 * opens the logbook and trip windows and calls Warten before reading their controls.
 * Fahrtenbuchdruck paginates printouts, Regeln checks shift arithmetic and availability, and
 * Dienstplanung counts planned duties and judges the roster.
 */
using System.Text.Json;
using PflegeApp.Druck;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Prüfungen für Fahrtenbuch, Schichtarten und Dienstplanung.
/// </summary>
public static partial class Selbsttest
{
    /// <summary>
    /// Prüft Fahrtenbuch und Tourenplanung: die km-Kette, die Technik-Regel
    /// „jede Fahrt hat Ziele“, die automatische Übernahme der Ziele aus dem Tourenplan und
    /// das Speichern einer neuen Fahrt.
    /// </summary>
    public static void Fahrtenbuch(Datenbestand daten)
    {
        // Every window below is measured back from today: 14 days for the trip count and 31 days
        // for the gap search.
        var heute = DateTime.Today;

        // ▸ Der Testteam-Plan liefert Dienstfahrten an mehreren Tagen und Autos, unvollständige
        //   Fahrten und für die Lückenprüfung einen nicht lückenlosen Ausschnitt

        var eins = daten.Fahrzeuge.FirstOrDefault(f => f.Kennzeichen == "MS-PS 101");
        var zwei = daten.Fahrzeuge.FirstOrDefault(f => f.Kennzeichen == "MS-PS 102");
        // Exactly five cars are expected, including both plates looked up above.
        Pruefe(daten.Fahrzeuge.Count == 5 && eins != null && zwei != null, "5 Dienstautos");
        var anzahl = daten.Fahrten.Count(f => f.Datum >= heute.AddDays(-14));
        Pruefe(anzahl >= 30, $"Fahrten der letzten 14 Tage ({anzahl})");
        // Only trips whose Art is Fahrtarten.Dienst must have a non-empty Ziele; other purposes may
        // leave it empty.
        Pruefe(daten.Fahrten.Where(f => f.Art == Fahrtarten.Dienst).All(f => f.Ziele.Length > 0),
            "jede Dienstfahrt hat Ziele (besuchte Patienten)");

        // ▸ Die absichtliche Lücke und ihre Prüfung

        if (zwei == null || eins == null) return;
        var luecken = Fahrtenbuecher.Luecken(daten, zwei, heute.AddDays(-31), heute);
        // Exactly one gap is expected for the second car in the last 31 days, and its km value
        // must be 23.
        Pruefe(luecken.Count == 1 && luecken[0].Km == 23, "absichtliche Lücke von 23 km wird gefunden");
        Pruefe(daten.Fahrzeuge.Where(f => f != zwei).All(f =>
            Fahrtenbuecher.Luecken(daten, f, heute.AddDays(-31), heute).Count == 0), "sonst keine Lücken");
        // The same gap must also appear among the general hints from Pruefer.PruefeAlle under the
        // title "Lücke(n) im Kilometerstand".
        Pruefe(Pruefer.PruefeAlle(daten, heute).Any(h => h.Titel.Contains("Lücke(n) im Kilometerstand")), "Lücke steht in den Hinweisen");
        // This runs before the test trip is added, so exactly one cancelled and two edited trips
        // must already come from the seeded data.
        Pruefe(daten.Fahrten.Count(f => f.Storniert) == 1 && daten.Fahrten.Count(f => f.Verlauf.Count > 0) == 2, "eine stornierte, eine geänderte Fahrt");

        // Summen returns four values; only total and business km are used for the summary line.
        var (gesamt, dienst, _, _) = Fahrtenbuecher.Summen(daten.Fahrten);
        Zeile($"   {daten.Fahrten.Count} Fahrten, {Fahrtenbuecher.KmText(gesamt)} km, dienstlich {Fahrtenbuecher.KmText(dienst)} km");

        // ▸ km-Kette, Technik-Zeilen und Reiseziele aus dem Tourenplan

        var km = Fahrtenbuecher.LetzterKm(daten, eins);
        // The last reading must equal the highest KmEnde among car one's valid trips; it becomes
        // KmStart of the new trip below.
        Pruefe(km == Fahrtenbuecher.Gueltige(daten, eins.Id).Max(f => f.KmEnde), "letzter km-Stand");

        // Takes today's earliest planned visit that has an employee; without one, the rest of the
        // method is skipped.
        var eigene = Tourenplaner.Plane(daten, heute).Where(e => e.Mitarbeiter != null).OrderBy(e => e.Beginn).FirstOrDefault();
        Pruefe(eigene != null, "heute gibt es Einsätze");
        if (eigene == null) return;

        // The window 05:00–23:00 spans the whole day, so the first visit's patient must be among
        // the returned destinations.
        var ziele = Fahrtenbuecher.ZieleAusTourenplan(daten, eigene.Mitarbeiter!.Id, heute, "05:00", "23:00", "");
        Pruefe(ziele.Contains(eigene.Patient!.Anzeigename), "Ziele aus dem Tourenplan");
        Pruefe(Fahrtenbuecher.TourVon(daten, eigene.Mitarbeiter.Id, heute).Contains(eigene.TourKuerzel ?? ""), "Tour aus dem Tourenplan");

        // The trip runs from the last reading to 42 km further, e.g. 15300 to 15342, continuing
        // car one's chain without a gap.
        var neu = new Fahrt
        {
            FahrzeugId = eins.Id, Datum = heute, Beginn = "06:15", Ende = "12:45",
            MitarbeiterId = eigene.Mitarbeiter.Id, Fahrer = eigene.Mitarbeiter.Name,
            KmStart = km, KmEnde = km + 42, Zweck = "Pflegetour F1 (Hausbesuche)",
            Ziele = ziele, ErfasstVon = "Selbsttest"
        };
        // Bausatz für eigene Fahrten — die Prüfungen dürften sie nicht verändern
        Fahrt bausatz(Action<Fahrt> aendern)
        {
            // Each variant works on a copy with a fresh Id, so the field changes made by the
            // checks never touch neu itself.
            var f = Fahrtenbuecher.Kopie(neu);
            f.Id = Guid.NewGuid();
            aendern(f);
            return f;
        }
        // The unchanged trip must produce no errors; hints are ignored, and the error texts are
        // appended to the label so a failure shows them.
        var (fehler, _) = Fahrtenbuecher.Pruefen(daten, neu);
        Pruefe(fehler.Count == 0, "gültige Fahrt ohne Fehler " + string.Join(" ", fehler));

        // Die Technik-Zeilen: Überschneidung, rückwärts, Zukunft, Uhrzeit, Lücke, Ziele
        Pruefe(Fahrtenbuecher.Pruefen(daten, bausatz(f => { f.KmStart = km - 10; f.KmEnde = km + 5; })).Fehler.Any(t => t.Contains("überschneiden sich")), "überschneidende Kilometer sind ein Fehler");
        // With KmStart = km and KmEnde = km − 1 the odometer would run backwards, which must be
        // reported as an error.
        Pruefe(Fahrtenbuecher.Pruefen(daten, bausatz(f => { f.KmEnde = km - 1; })).Fehler.Any(t => t.Contains("kleiner als am Anfang")), "km Ende kleiner als Beginn");
        Pruefe(Fahrtenbuecher.Pruefen(daten, bausatz(f => f.Datum = heute.AddDays(1))).Fehler.Any(t => t.Contains("in der Zukunft gehen nicht")), "Fahrt in der Zukunft");
        Pruefe(Fahrtenbuecher.Pruefen(daten, bausatz(f => f.Ende = "")).Fehler.Any(t => t.Contains("Uhrzeit von und bis eintragen")), "Uhrzeit fehlt");
        // Starting at km + 50 leaves 50 km open after the last reading; this must be reported
        // among the hints, not the errors.
        Pruefe(Fahrtenbuecher.Pruefen(daten, bausatz(f => { f.KmStart = km + 50; f.KmEnde = km + 90; })).Hinweise.Any(t => t.Contains("Lücke von 50 km")), "Lücke wird als Hinweis gemeldet");
        // An empty Ziele only yields a hint from Pruefen, whereas the seeded business trips are
        // required above to have destinations.
        Pruefe(Fahrtenbuecher.Pruefen(daten, bausatz(f => f.Ziele = "")).Hinweise.Any(t => t.Contains("„Ziele“ ausfüllen")), "Ziele fehlen → Hinweis");

        // Eine neue Fahrt speichern und ändern
        daten.Fahrten.Add(neu);
        // The edited copy moves KmEnde from km + 42 to km + 44 and switches to the second car, and
        // is given neu's Id back.
        var geaendert = bausatz(f => { f.KmEnde = km + 44; f.FahrzeugId = zwei!.Id; });
        geaendert.Id = neu.Id;
        // The lambda maps a vehicle Id to its plate. The check below therefore expects the history
        // entry to contain both the km change in „old“ → „new“ form and MS-PS 102.
        Fahrtenbuecher.Aendern(neu, geaendert, "Selbsttest", id => daten.Fahrzeuge.FirstOrDefault(f => f.Id == id)?.Kennzeichen);
        Pruefe(neu.KmEnde == km + 44 && neu.Verlauf.Count == 1 && neu.Verlauf[0].Contains($"km Ende „{km + 42}“ → „{km + 44}“") && neu.Verlauf[0].Contains("MS-PS 102"),
            "Änderung steht mit alt → neu im Verlauf");
        // Passing an identical copy with no plate lookup must leave the history at one entry.
        Fahrtenbuecher.Aendern(neu, Fahrtenbuecher.Kopie(neu), "Selbsttest", null);
        Pruefe(neu.Verlauf.Count == 1, "ohne Änderung kein neuer Verlauf-Eintrag");
        // ▸ Eine neue Fahrt ist änderbar, eine alte nicht

        Pruefe(Fahrtenbuecher.Aenderbar(neu), "neue Fahrt ist änderbar");
        // The first non-cancelled trip in the list is expected to be older than seven days, as the
        // label states, and must no longer be editable.
        var alte = daten.Fahrten.FirstOrDefault(f => !f.Storniert);
        Pruefe(alte != null && !Fahrtenbuecher.Aenderbar(alte!), "Fahrt von vor über 7 Tagen ist nicht mehr änderbar");

        // ▸ Stornieren: die Fahrt zählt nicht mehr, bleibt aber stehen

        Fahrtenbuecher.Stornieren(neu, "Selbsttest", "Selbsttest");
        // After the edit, neu belongs to the second car, which is why it is looked for among
        // zwei's valid trips. Once cancelled it must be missing there and no longer editable, yet
        // still present in the list.
        Pruefe(neu.Storniert && !Fahrtenbuecher.Gueltige(daten, zwei.Id).Contains(neu) && !Fahrtenbuecher.Aenderbar(neu) && daten.Fahrten.Contains(neu),
            "stornierte Fahrt zählt nicht mehr, bleibt aber stehen");

        // ▸ Speichern, erneut laden — Kilometer und Anzahl müssen stimmen

        var json = JsonSerializer.Serialize(daten.Fahrten);
        // The JSON round trip must keep the trip count, the total driven km and the number of
        // cancelled trips, including neu's cancelled state.
        var wieder = JsonSerializer.Deserialize<List<Fahrt>>(json)!;
        Pruefe(wieder.Count == daten.Fahrten.Count && wieder.Sum(f => f.Km) == daten.Fahrten.Sum(f => f.Km)
            && wieder.Count(f => f.Storniert) == daten.Fahrten.Count(f => f.Storniert), "Fahrten speichern und laden");
        // Removing the test trip restores the list for the window and print checks that follow.
        daten.Fahrten.Remove(neu);
    }

    /// <summary>Die Fenster: Fahrtenbuch ab der Lücke und neue Fahrt mit Tourenplan.</summary>
    public static void Fahrtenfenster(Datenbestand daten)
    {
        var heute = DateTime.Today;

        // ▸ Das Fahrtenbuch ab der Lücke des zweiten Autos

        var beginn = Fahrtenbuecher.Luecken(daten, daten.Fahrzeuge.First(f => f.Kennzeichen == "MS-PS 102"), heute.AddDays(-31), heute)
            .Select(l => l.Item2.Datum).DefaultIfEmpty(heute).First();
        // The window opens at the date of the second car's gap in the last 31 days, or at today if
        // none is found, and shows the second car.
        var buch = new FahrtenbuchFenster(daten, () => true, beginn, daten.Fahrzeuge.First(f => f.Kennzeichen == "MS-PS 102").Id);
        // The window is shown at a fixed size, and Warten is called before its lists and texts are
        // read.
        Zeigen(buch, 1320, 860);
        Warten();
        Pruefe(buch.FahrtenListe.Items.Count > 0, "Fahrten im Monat");
        Pruefe(buch.LueckenText.Text.Contains("23 km"), "Lücke wird angezeigt");
        Pruefe(buch.AutoListe.Items.Count == daten.Fahrzeuge.Count, "alle Autos in der Liste");
        // Selects the last editable trip, or else the last trip of all, so that the cancel
        // button's state can be checked.
        buch.FahrtenListe.SelectedItem = buch.FahrtenListe.Items.OfType<Fahrt>().LastOrDefault(f => Fahrtenbuecher.Aenderbar(f)) ?? buch.FahrtenListe.Items.OfType<Fahrt>().LastOrDefault();
        Warten();
        Pruefe(buch.StornoKnopf.IsEnabled, "Leitung darf stornieren");
        Bild(buch, "fenster_fahrtenbuch");
        buch.Close();

        // ▸ Die Fahrt-Maske: km Beginn vom letzten Stand, Tour und Ziele aus dem Tourenplan

        var mask = new FahrtFenster(daten, daten.Fahrzeuge.First(f => f.Kennzeichen == "MS-PS 101"), null);
        // The trip mask is opened for car one, with null as its third argument.
        Zeigen(mask, 820, 860);
        Warten();
        // The start field must hold the last km reading in the same text form as ToString
        // produces.
        Pruefe(mask.KmStartFeld.Text == Fahrtenbuecher.LetzterKm(daten, daten.Fahrzeuge.First(f => f.Kennzeichen == "MS-PS 101")).ToString(), "km Beginn ist der letzte Stand");
        Pruefe(mask.ZweckFeld.Text.Length > 0, "Reisezweck vorgeschlagen");
        // Visits marked FaelltAus or lacking an employee or patient are skipped when choosing the
        // visit whose driver is selected.
        var eigene = Tourenplaner.Plane(daten, heute).Where(e => e.Mitarbeiter != null && e.Patient != null && e.Status != EinsatzStatus.FaelltAus).OrderBy(e => e.Beginn).FirstOrDefault();
        if (eigene != null)
        {
            mask.FahrerBox.SelectedItem = eigene.Mitarbeiter;   // ▸ Eine Fahrerwahl baut die Tourenvorschläge
            // The start time is set 15 minutes before the first visit, e.g. 07:45 for a visit at
            // 08:00.
            mask.BeginnFeld.Text = Zeit.Text(eigene.Beginn - TimeSpan.FromMinutes(15));
            mask.EndeFeld.Text = "12:40";
            // KmEnde is the last reading plus 38, so the driven-km display is expected to contain
            // 38.
            mask.KmEndeFeld.Text = (Fahrtenbuecher.LetzterKm(daten, daten.Fahrzeuge.First(f => f.Kennzeichen == "MS-PS 101")) + 38).ToString();
            // Destinations come from the tour plan for that driver between the entered start and
            // 12:40, with "\n" turned into the platform line break for the text box.
            mask.ZieleFeld.Text = Fahrtenbuecher.ZieleAusTourenplan(daten, eigene.Mitarbeiter!.Id, heute, mask.BeginnFeld.Text, "12:40", "").Replace("\n", Environment.NewLine);
            Warten();
            Pruefe(mask.KmAnzeige.Text.Contains("38"), "gefahrene km werden angezeigt");
            Pruefe(mask.TourFeld.Text.Length > 0, "Tour vom Fahrer aus dem Tourenplan");
        }
        Bild(mask, "fenster_fahrt");
        mask.Close();
    }

    /// <summary>
    /// Druckt das Fahrtenbuch des laufenden Monats und das der letzten 14 Tage je Auto
    /// und speichert die erste Seite.
    /// </summary>
    public static void Fahrtenbuchdruck(Datenbestand daten)
    {
        // Page size and margins come from DruckVorschauFenster and are shared by every printout in
        // this method.
        var seite = DruckVorschauFenster.Seite(true);
        var rand = DruckVorschauFenster.Rand(true);
        var heute = DateTime.Today;
        var einrichtung = daten.Einrichtung.Name;
        var erster = new DateTime(heute.Year, heute.Month, 1);
        // The whole current month for car one runs from the 1st to the day before the next month's
        // 1st, e.g. 1 April to 30 April.
        Pruefe(new KopfFussPaginator(Vorlagen.Fahrtenbuch(daten, daten.Fahrzeuge.First(l => l.Kennzeichen == "MS-PS 101"), erster, erster.AddMonths(1).AddDays(-1)),
            seite, rand, einrichtung, "Fahrtenbuch", "Selbsttest · Seite").PageCount > 0, "mindestens eine Seite");
        // probe paginates the last 14 days for one car (the logbook prints one car at a time). It
        // saves the first page under the label with spaces replaced, e.g. druck_Auto_1.
        void probe(Fahrzeug auto, string name)
        {
            var seiten = new KopfFussPaginator(Vorlagen.Fahrtenbuch(daten, auto, heute.AddDays(-14), heute),
                seite, rand, einrichtung, "Fahrtenbuch", "Selbsttest · Seite");
            var anzahl = seiten.PageCount;
            Pruefe(anzahl > 0, "mindestens eine Seite");
            Zeile($"   {anzahl} Seite(n)");
            if (anzahl > 0) SeiteSpeichern(seiten.GetPage(0), "druck_" + name.Replace(' ', '_'));
        }
        probe(daten.Fahrzeuge.First(l => l.Kennzeichen == "MS-PS 101"), "Auto 1");
        probe(daten.Fahrzeuge.First(l => l.Kennzeichen == "MS-PS 102"), "Auto 2");
        probe(daten.Fahrzeuge.First(l => l.Kennzeichen == "MS-PS 103"), "Auto 3");
        probe(daten.Fahrzeuge.First(l => l.Kennzeichen == "MS-PS 104"), "Auto 4");
        probe(daten.Fahrzeuge.First(l => l.Kennzeichen == "MS-PS 105"), "Auto 5");
    }

    /// <summary>
    /// Prüft die Schichten: Zeiten, Nacht, geteilter Dienst und Verfügbarkeit.
    /// </summary>
    public static void Regeln(Datenbestand daten)
    {
        // ▸ Schichtarten: Früh 06–14 hat 30 Min. Pause = 7,5 Stunden, Nacht läuft über
        //   Mitternacht, geteilt hat zwei Abschnitte mit Pause

        var d = daten.Dienstplanung;
        // Shift types are looked up by name from the duty planning.
        var fruehDienst = d.Art("Früh");
        var nacht = d.Art("Nacht");
        var geteilt = d.Art("Geteilt");
        // 06–14 is 8 hours minus a 30-minute break, giving 7.5; comparing within 0.01 avoids exact
        // floating-point equality.
        Pruefe(Math.Abs(fruehDienst.Stunden - 7.5) < 0.01, "Früh 06–14 Uhr mit 30 Min. Pause = 7,5 Std.");
        Pruefe(nacht.IstNacht && !fruehDienst.IstNacht, "Nacht erkannt");
        // Both 23:00–23:30 and 02:00–02:30 must fit the night shift, so Passt has to handle a span
        // across midnight.
        Pruefe(nacht.Passt(new TimeSpan(23, 0, 0), new TimeSpan(23, 30, 0))
            && nacht.Passt(new TimeSpan(2, 0, 0), new TimeSpan(2, 30, 0)), "Einsätze in der Nacht passen");
        // 13:50–14:20 ends 20 minutes after the 14:00 shift end, so a visit must lie fully inside
        // the shift.
        Pruefe(!fruehDienst.Passt(new TimeSpan(13, 50, 0), new TimeSpan(14, 20, 0)), "Einsatz über Schichtende passt nicht");
        // The split shift totals 8.5 hours; 17:30–18:00 falls in a section, while 12:00–12:30
        // falls in the gap between sections and must not fit.
        Pruefe(Math.Abs(geteilt.Stunden - 8.5) < 0.01 && geteilt.Passt(new TimeSpan(17, 30, 0), new TimeSpan(18, 0, 0))
            && !geteilt.Passt(new TimeSpan(12, 0, 0), new TimeSpan(12, 30, 0)), "geteilter Dienst");
        // An empty entry counts as available even at 03:00, while "frei" makes a person
        // unavailable.
        Pruefe(Schichten.Passt(daten, "", new TimeSpan(3, 0, 0), new TimeSpan(4, 0, 0)), "ohne Eintrag verfügbar");
        Pruefe(!Schichten.Passt(daten, "frei", new TimeSpan(8, 0, 0), new TimeSpan(9, 0, 0)), "frei = nicht verfügbar");
        Zeile("   " + Schichten.Erklaerung(daten));
    }

    // ▸ Beurteilung der Dienstpläne

    public static void Dienstplanung(Datenbestand daten, DateTime monat)
    {
        // ▸ Ein ganzer Monat Dienstplan für das Testteam, dann das Urteil der Prüfung

        var index = new Planindex(daten);
        // For every employee, days are counted from monat for as many days as its month has, so
        // monat is taken as the month's first day. Example: 30 staff over 31 days allow at most
        // 930 duties.
        var anzahl = daten.Mitarbeiter.Sum(m => Enumerable.Range(0, DateTime.DaysInMonth(monat.Year, monat.Month)).Count(i => index.Dienst(m, monat.AddDays(i)) != null));
        Zeile($"   {daten.Mitarbeiter.Count} Mitarbeiter, {anzahl} Dienste in diesem Monat");
        Pruefe(daten.Mitarbeiter.Count >= 30, "Testteam hat mindestens 30 Mitarbeiter");
        Pruefe(anzahl > 300, "Monat ist geplant");
        var probleme = Dienstplanpruefer.Pruefen(daten, monat);
        // Only the first 25 findings are printed.
        foreach (var h in probleme.Take(25)) Zeile($"   [{h.Stufe}] {h.DatumText} {h.Wer}: {h.Text}");
        // Person-related errors fail this check unless their text contains "gemeldet", which marks
        // the sick report entered after planning. The next check expects that report to be found,
        // unless tomorrow already lies outside the checked month.
        Pruefe(probleme.Where(p => p.Fehler && p.Person != null && !p.Text.Contains("gemeldet")).ToList().Count == 0, "keine Regelverstöße (außer der Krankmeldung nach dem Planen)");

        // ▸ Wird nach dem Planen krank gemeldet, muss die Prüfung es finden

        Pruefe(probleme.Any(p => p.Fehler && p.Text.Contains("gemeldet")) || DateTime.Today.AddDays(1).Month != monat.Month, "Krankmeldung nach dem Planen wird erkannt");
    }
}
