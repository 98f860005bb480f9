/*
 * Runs three self-test steps of a partial class that share the static daten together with the
 * Zeile, Pruefe, Warten and image helpers. Tourenpruefung walks every day of the current month and
 * checks that each route running that day has a driver, that the driver's qualification fits and
 * that no automatic entry covers a route on a day it does not run; it also measures how often
 * yesterday's driver returns, then plans one Monday and tomorrow. TourenDruck checks each route's
 * weekday rows, renames S1 to S9 and back while comparing roster and visit counts, and paginates
 * the route list. Fenster opens each planning window, switches its tabs and records the current
 * step in _schritt.
 */
using System.Windows;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static partial class Selbsttest
{
    /// <summary>
    /// Der gemeinsame Datenbestand der drei Schritte; er wird gesetzt, bevor sie laufen.
    /// </summary>
    private static Datenbestand daten = null!;

    /// <summary>
    /// Each of the two blocks builds its own Planindex from daten, so the second block sees the
    /// plan as it stands at that point.
    /// </summary>
    private static void Tourenpruefung()
    {
        var e = daten.Dienstplanung;
        // The checked month is the current one, which the sample data plans around today, as do
        // the hand-entered shift and the sick-leave checks below.
        var monat = Dienstplaner.Monatsanfang(DateTime.Today);
        var ende = monat.AddMonths(1).AddDays(-1);

        // ------------------------------------------------------------------
        // Der Dienstplan mit den Touren: jede Tour fährt immer, keine Lücken,
        // nach Möglichkeit dieselben Leute – und von Hand gesetzte Dienste
        // bleiben unangetastet.
        // ------------------------------------------------------------------
        {
            var index = new Planindex(daten);
            // tourTage counts route-days that must be staffed, sollerfuellt those with a driver,
            // and ohneQual those whose driver does not meet the requirement; gleicherTag and
            // mitVortag feed the continuity ratio.
            var tourTage = 0;
            var sollerfuellt = 0;
            var ohneQual = 0;
            var gleicherTag = 0;
            var mitVortag = 0;
            var offen = new List<string>();
            for (var tag = monat; tag <= ende; tag = tag.AddDays(1))
            {
                // The holiday flag goes into FaehrtAm, so a route can be left out on holidays.
                var feiertag = Feiertage.Ist(tag, index.Bundesland);
                foreach (var t in e.Touren.Where(t => e.FaehrtAm(t, tag, feiertag)))
                {
                    tourTage++;
                    // A null driver means the route-day is uncovered; it is listed as "dd.MM.
                    // code", for example "05.01. F1", and the qualification and continuity checks
                    // are skipped.
                    var fahrer = Tourenverwaltung.Fahrer(daten, index, t.Kuerzel, tag);
                    if (fahrer == null)
                    {
                        offen.Add(tag.ToString("dd.MM.") + " " + t.Kuerzel);
                        continue;
                    }
                    sollerfuellt++;
                    // The requirement is looked up per route and day, so one route can demand
                    // different qualifications on different days.
                    if (!fahrer.Erfuellt(Tourenverwaltung.Anforderung(daten, t, tag))) ohneQual++;
                    // Bezugspflege: wie oft kam dieselbe Person am nächsten Tag?
                    var gestern = Tourenverwaltung.Fahrer(daten, index, t.Kuerzel, tag.AddDays(-1));
                    // Only days whose previous day also had a driver enter the ratio; for the
                    // first of the month the lookup goes to the previous month, outside the loop.
                    if (gestern != null)
                    {
                        mitVortag++;
                        if (gestern == fahrer) gleicherTag++;
                    }
                }
                // keine Tour, wenn sie nicht fährt
                foreach (var t in e.Touren.Where(t => !e.FaehrtAm(t, tag, feiertag)))
                    if (Tourenverwaltung.Fahrer(daten, index, t.Kuerzel, tag) != null
                        && daten.Dienstplan.Any(x => x.Automatisch && x.Datum == tag
                            && e.TourenVon(x.Schicht).Contains(t.Kuerzel)))
                        offen.Add(tag.ToString("dd.MM.") + " " + t.Kuerzel + " geplant, obwohl die Tour nicht fährt");
            }
            // Math.Max(1, …) keeps the percentages defined when nothing was counted; for example,
            // 122 of 124 prints 98.4 %.
            Zeile($"   {sollerfuellt} von {tourTage} Tour-Tagen besetzt ({(100.0 * sollerfuellt / Math.Max(1, tourTage)):0.0} %), " +
                  $"gleiche Person wie am Vortag: {100.0 * gleicherTag / Math.Max(1, mitVortag):0} %");
            // Only the first ten open entries are printed, but every entry counts for the checks
            // below.
            foreach (var o in offen.Take(10)) Zeile("   offen: " + o);
            // With 31 days this needs more than about three running routes per day on average; for
            // example, 4 routes × 31 days = 124.
            Pruefe(tourTage > 100, "Touren fahren jeden Tag");
            // With 124 route-days the bound is 121.52, so at most two may stay uncovered.
            Pruefe(sollerfuellt >= tourTage * 0.98, "mindestens 98 % der Tour-Tage besetzt");
            Pruefe(ohneQual == 0, "Qualifikation passt immer (Fachkraft-Touren nur mit Fachkraft)");
            // Non-running entries are recognised only by the word "obwohl" in their text, so
            // rewording that message changes this check.
            Pruefe(!offen.Any(o => o.Contains("obwohl")), "keine Tour an Tagen, an denen sie nicht fährt");
            // Integer form of the 40 % threshold: with 50 comparable days, at least 20 must have
            // the same person. With no comparable day, the check passes.
            Pruefe(mitVortag == 0 || gleicherTag * 10 >= mitVortag * 4, "oft dieselbe Person wie am Vortag (Bezugspflege, mindestens 40 %)");

            // Teildienst von Hand: bleibt unangetastet
            var katrin = daten.Mitarbeiter.First(m => m.Name == "Katrin Lange");
            // The check passes only if daten holds a non-automatic M1S1 entry for Katrin Lange,
            // whom the sample data gives it, two days from today.
            var handTag = DateTime.Today.AddDays(2);
            var eintrag = index.Eintrag(katrin.Id, handTag);
            Pruefe(eintrag != null && eintrag.Schicht == "M1S1" && !eintrag.Automatisch, "von Hand eingetragener Teildienst M1S1 bleibt stehen");
        }

        // ------------------------------------------------------------------
        // Der Tourenplan: eine Zeile, auch mit Krankmeldung und Sonderfall.
        // ------------------------------------------------------------------
        {
            var index = new Planindex(daten);
            // Starts at the Monday returned for the 11th of the month and moves a week at a time for
            // as long as that Monday is a holiday.
            var montag = Dienstplaner.Montag(monat.AddDays(10));
            while (Feiertage.Ist(montag, index.Bundesland)) montag = montag.AddDays(7);
            var p = Tourenplaner.Plane(daten, montag);
            var tourEinsaetze = 0;
            var sollerfuellt = 0;
            foreach (var x in p.OrderBy(x => x.Beginn))
            {
                Zeile($"   {x.Uhrzeit,5} {x.PatientName,-22} Tour {x.Besuch.Tour,-4} → {x.MitarbeiterName,-18} {x.Problem}");
                // Visits without a route and cancelled visits count neither toward tourEinsaetze nor toward
                // sollerfuellt.
                if (string.IsNullOrWhiteSpace(x.Besuch.Tour) || x.Status == EinsatzStatus.FaelltAus) continue;
                tourEinsaetze++;
                var f = Tourenverwaltung.Fahrer(daten, index, x.Besuch.Tour, montag);
                // A visit counts only if its employee is the same object that the roster returns
                // as driver of its route on that Monday.
                if (f != null && x.Mitarbeiter == f) sollerfuellt++;
            }
            Pruefe(tourEinsaetze >= 6, "Montag: mindestens 6 Tour-Einsätze");
            Pruefe(sollerfuellt == tourEinsaetze, $"jeder Tour-Einsatz geht an die Person mit der Tour im Dienstplan ({sollerfuellt} von {tourEinsaetze})");
            // Every route visit that has an employee must produce a non-empty TourText.
            Pruefe(p.Where(x => !string.IsNullOrWhiteSpace(x.Besuch.Tour) && x.Mitarbeiter != null).All(x => !string.IsNullOrEmpty(x.TourText)),
                "Tourenplan zeigt das Tour-Kürzel (z. B. „Tour F1 – Name“)");

            // Krankmeldung: wer morgen abwesend ist, bekommt nichts.
            var morgen = DateTime.Today.AddDays(1);
            var planMorgen = Tourenplaner.Plane(daten, morgen);
            // Visits without an employee pass; every assigned employee must not be absent
            // tomorrow.
            Pruefe(planMorgen.All(x => x.Mitarbeiter == null || !x.Mitarbeiter.IstAbwesend(morgen)),
                "Krankmeldung: niemand Abwesendes bekommt Einsätze");
            foreach (var x in planMorgen.Where(x => !string.IsNullOrEmpty(x.Problem)))
                Zeile($"   morgen {x.Uhrzeit} {x.PatientName}: {x.Problem} → {x.MitarbeiterName}");
        }
    }

    private static void TourenDruck()
    {
        foreach (var t in daten.Dienstplanung.Touren)
        {
            var pruefung = Tourenverwaltung.Pruefen(daten, t);
            // Pruefen must return one entry per weekday, and these are joined with " | " for the
            // log.
            Pruefe(pruefung.Count == 7, t.Kuerzel + ": eine Zeile je Wochentag");
            Zeile($"   {t.Kuerzel}: " + string.Join(" | ", pruefung));
        }

        // Umbenennen nimmt alles mit.
        var s1 = daten.Dienstplanung.FindeTour("S1")!;
        // The settings are copied before the rename and handed to Umbenennen. Only after that are
        // the route object's code and the route lookup updated with TourenNeu.
        var vorher = daten.Dienstplanung.Kopie();
        var dienstVorher = Tourenverwaltung.ImDienstplan(daten, "S1");
        var einsätzeVorher = Tourenverwaltung.Einsaetze(daten, "S1").Count;
        Tourenverwaltung.Umbenennen(daten, "S1", "S9", vorher);
        s1.Kuerzel = "S9";
        daten.Dienstplanung.TourenNeu();
        // dienstVorher > 0 keeps the comparison from passing as 0 == 0 when S1 has no roster
        // entries.
        Pruefe(Tourenverwaltung.ImDienstplan(daten, "S9") == dienstVorher && dienstVorher > 0,
            $"Umbenennen nimmt den Dienstplan mit ({dienstVorher} Einträge)");
        Pruefe(Tourenverwaltung.Einsaetze(daten, "S9").Count == einsätzeVorher && Tourenverwaltung.Einsaetze(daten, "S1").Count == 0,
            "Umbenennen nimmt die Einsätze mit");
        // Shift names that contain the code are renamed too: M1S1 becomes M1S9.
        Pruefe(daten.Dienstplan.Any(x => x.Schicht == "M1S9"), "Teildienst M1S1 heißt jetzt M1S9");
        // A fresh copy is needed because the settings now hold S9. Renaming back restores S1, so
        // the later steps see the original data.
        vorher = daten.Dienstplanung.Kopie();
        Tourenverwaltung.Umbenennen(daten, "S9", "S1", vorher);
        s1.Kuerzel = "S1";
        daten.Dienstplanung.TourenNeu();
        Pruefe(Tourenverwaltung.ImDienstplan(daten, "S1") == dienstVorher && daten.Dienstplan.Any(x => x.Schicht == "M1S1"), "zurück umbenannt");

        // A4 and Seitenrand set the page format; the facility name, "Touren" and the footer prefix
        // go into the header and footer of each page.
        var liste = new Druck.KopfFussPaginator(Druck.Vorlagen.Tourenliste(daten, daten.Dienstplanung.Touren.ToList()), A4, Seitenrand,
            daten.Einrichtung.Name, "Touren", "Selbsttest · Seite");
        Pruefe(liste.PageCount >= daten.Dienstplanung.Touren.Count, "Tourenliste: eine Seite je Tour");
        Zeile($"   Tourenliste: {liste.PageCount} Seite(n)");
        // Only the first page is saved as an image, and only if there is one.
        if (liste.PageCount > 0) SeiteSpeichern(liste.GetPage(0), "druck_Tourenliste");
    }

    private static void Fenster()
    {
        // Windows that change data receive this delegate, which writes daten through
        // DatenSpeicher.
        Action speichern = () => DatenSpeicher.Speichern(daten);

        // Hauptfenster – jeden Reiter jedes Patienten zeigen.
        var haupt = new MainWindow(daten, null);
        // Zeigen takes a width and height; the dialogs below pass 0, 0.
        Zeigen(haupt, 1500, 950);
        Pruefe(haupt.UebersichtBereich.Visibility == Visibility.Visible, "Leitung startet mit der Übersicht");
        Bild(haupt, "haupt_uebersicht");

        _schritt = "Übersicht: Klick auf eine Frist";
        var frist = haupt.UebersichtBereich.Daten?.Fristen.FirstOrDefault();
        // The click check needs both a deadline in the data and a button in FristListe.
        var knopf = ErsterKnopf(haupt.UebersichtBereich.FristListe);
        Pruefe(frist != null && knopf != null, "Frist mit Knopf vorhanden");
        if (knopf != null)
        {
            // Raising ClickEvent runs the button's click handling without mouse input; Warten then
            // lets the window process it before the checks.
            knopf.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Warten();
            Pruefe(haupt.PatientenBereich.Visibility == Visibility.Visible, "Klick öffnet die Patientenansicht");
            // The selected patient must be the same object as the patient of the first deadline.
            Pruefe(haupt.PatientenListe.SelectedItem == frist?.Patient, "richtiger Patient gewählt");
            Bild(haupt, "haupt_nach_klick_auf_frist");
        }

        _schritt = "Übersicht: Umschalter";
        haupt.UebersichtKnopf.IsChecked = true;
        Warten();
        Pruefe(haupt.UebersichtBereich.Visibility == Visibility.Visible, "Umschalter zeigt die Übersicht");
        haupt.PatientenKnopf.IsChecked = true;
        Warten();
        Pruefe(haupt.PatientenBereich.Visibility == Visibility.Visible, "Umschalter zeigt die Patienten");

        Bild(haupt, "haupt_start");

        // The patient list is taken once and reused for the loop and for the reset before closing.
        var patienten = haupt.PatientenListe.Items.Cast<Patient>().ToList();
        Zeile($"   {patienten.Count} Patienten in der Liste, {haupt.AkteTabs.Items.Count} Reiter");
        for (var i = 0; i < haupt.AkteTabs.Items.Count; i++)
        {
            // ausgeblendete Reiter überspringen
            if (haupt.AkteTabs.Items[i] is System.Windows.Controls.TabItem tab && tab.Visibility != Visibility.Visible) continue;
            haupt.AkteTabs.SelectedIndex = i;
            Warten();
            Bild(haupt, $"haupt_reiter_{i:00}");
        }
        // Every tab of every patient is selected without taking images, and _schritt names the
        // patient and tab at each step.
        foreach (var p in patienten)
        {
            haupt.PatientenListe.SelectedItem = p;
            Warten();
            for (var i = 0; i < haupt.AkteTabs.Items.Count; i++)
            {
                _schritt = "Hauptfenster: " + p.Anzeigename + ", Reiter " + i;
                haupt.AkteTabs.SelectedIndex = i;
                Warten();
            }
        }
        _schritt = "Hauptfenster schließen";
        // Tab 0 and the first patient are selected again before the window closes.
        haupt.AkteTabs.SelectedIndex = 0;
        if (patienten.Count > 0) haupt.PatientenListe.SelectedItem = patienten[0];
        Warten();
        haupt.Close();

        // Tourenplan – je einen Tag.
        foreach (var versatz in new[] { 0, 1 })
        {
            var fenster = new PflegeApp.Fenster.TourenplanFenster(daten, DateTime.Today.AddDays(versatz), speichern);
            Zeigen(fenster, 1500, 900);
            // The first visit is selected only when the list is not empty.
            if (fenster.EinsatzListe.Items.Count > 0) fenster.EinsatzListe.SelectedIndex = 0;
            Warten();
            Bild(fenster, versatz == 0 ? "fenster_tourenplan_heute" : "fenster_tourenplan_morgen");
            fenster.Close();
        }

        // Quittieren im Tourenplan
        {
            // A visit for today that is neither cancelled nor already recorded is needed to open
            // the acknowledgement dialog.
            var offen = Tourenplaner.Plane(daten, DateTime.Today).FirstOrDefault(e => e.Status != EinsatzStatus.FaelltAus && e.Erledigung == null);
            Pruefe(offen != null, "offener Einsatz für heute vorhanden");
            if (offen != null)
            {
                var q = new PflegeApp.Fenster.QuittierenFenster(offen, daten.Abrechnung);
                Zeigen(q, 0, 0);
                Bild(q, "fenster_quittieren");
                q.Close();
            }
        }

        // Dienstplan – das Raster: eine Zeile je Mitarbeiter, eine Spalte je Tag.
        var dienstplan = new PflegeApp.Fenster.DienstplanFenster(daten, DateTime.Today, speichern);
        Zeigen(dienstplan, 1750, 980);
        Pruefe(dienstplan.PlanRaster.Items.Count == daten.Mitarbeiter.Count(m => m.Aktiv), "eine Zeile je aktivem Mitarbeiter");
        // Four fixed columns plus one per day of the current month; a 31-day month gives 35.
        Pruefe(dienstplan.PlanRaster.Columns.Count == 4 + DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month), "eine Spalte je Tag");
        Bild(dienstplan, "fenster_dienstplan_monat");

        _schritt = "Dienstplan: Zelle mit Krankmeldung anklicken";
        var index = new Planindex(daten);
        var morgen = DateTime.Today.AddDays(1);
        // Prefers someone who is absent tomorrow yet has a planned shift, and otherwise falls back
        // to the first employee.
        var wer = daten.Mitarbeiter.FirstOrDefault(x => x.IstAbwesend(morgen) && index.GeplanterDienst(x, morgen) != null) ?? daten.Mitarbeiter.First();
        // The cell is selected only when tomorrow lies in the month the window shows, which is not
        // so on a month's last day.
        if (morgen.Month == DateTime.Today.Month) dienstplan.Auswaehlen(wer, morgen);
        dienstplan.SeitenReiter.SelectedItem = dienstplan.EinspringReiter;
        Warten();
        Bild(dienstplan, "fenster_dienstplan_einspringen");

        _schritt = "Dienstplan: Reiter Prüfung";
        dienstplan.SeitenReiter.SelectedItem = dienstplan.PruefReiter;
        Warten();
        Bild(dienstplan, "fenster_dienstplan_pruefung");

        _schritt = "Dienstplan: Reiter Mitarbeiter";
        dienstplan.SeitenReiter.SelectedItem = dienstplan.PersonReiter;
        Warten();
        Bild(dienstplan, "fenster_dienstplan_mitarbeiter");
        _schritt = "Dienstplan: nächster Monat";
        dienstplan.Auswaehlen(wer, DateTime.Today);
        Warten();
        dienstplan.Close();

        // A second roster window is opened on next month and kept only for its image.
        var voraus = new PflegeApp.Fenster.DienstplanFenster(daten, DateTime.Today.AddMonths(1), speichern);
        Zeigen(voraus, 1750, 980);
        Bild(voraus, "fenster_dienstplan_naechster_monat");
        voraus.Close();

        // Dienstpläne – drei Reiter
        var dp = new PflegeApp.Fenster.DienstplanEinstellungenFenster(daten);
        Zeigen(dp, 0, 0);
        // Tab indexes 0 to 2 are stored as images numbered 1 to 3.
        for (var i = 0; i < 3; i++)
        {
            dp.Reiter.SelectedIndex = i;
            Warten();
            Bild(dp, $"fenster_dienstplan_einstellungen_{i + 1}");
        }
        dp.Close();
    }
}
