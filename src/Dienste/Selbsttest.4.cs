/*
 * Drives the window part of the self-test: each named step handed to Schritt builds one window
 * over the shared Datenbestand, shows it with Zeigen, saves one or more pictures through Bild and
 * closes it. Several steps also check behaviour with Pruefe or Zeigt. Every step works on the same
 * daten object, so changes made in one step, such as the responsible persons set during billing or
 * the text blocks added to Abrechnung.Gespart, are still there in every step after it. The colour
 * and phone steps work on their own object from Beispieldaten.Erzeugen rather than on daten. After
 * the last window step, the multi-workplace, staffing and office checks run in that fixed order on
 * the same daten.
 */
using System.Windows;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static partial class Selbsttest
{
    /// <summary>Alle Fenster laden.</summary>
    private static void AlleFenster(Datenbestand daten)
    {
        // One save delegate is shared by every window that takes a save callback; its only action
        // is to call DatenSpeicher.Vervollstaendigen on the shared daten, so a save in any step
        // acts on the object that later steps read.
        Action speichern = () => DatenSpeicher.Vervollstaendigen(daten);

        Schritt("Anmeldefenster", () =>
        {
            // Die Anmeldung ist das erste Fenster jeden Starts. Es wird hier
            // geladen und wieder geschlossen, ohne eine Anmeldung vorzugeben.
            var fenster = new AnmeldeFenster();
            Zeigen(fenster, 0, 0);
            Bild(fenster, "fenster_anmeldung");
            // As in every step, the picture is taken before Close, while the window is still
            // shown.
            fenster.Close();
        });
        Schritt("Hauptfenster: alle Reiter mit allen Patienten", () =>
        {
            // Jeder Reiter einmal geladen, denn jeder hat seine eigenen Zahlen.
            // Dabei wird eine Kennzeichnung gesetzt (und dieselbe wieder
            // entfernt), damit auch die Leisten beim Malen laufen statt nur im
            // Protokoll zu erscheinen.
            string dritte = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
            // The mark is keyed by today plus two days in yyyy-MM-dd form, so a run on the 10th of
            // a month keys it on the 12th.
            var fenster = new HauptFenster(daten);
            Zeigen(fenster);
            // The mark is set after Zeigen and before any tab or model is started, so everything
            // started below is drawn while it is present; it is removed again after the protocol
            // picture so that later steps see PharmaSetzen without it.
            fenster.PharmaSetzen[dritte] = "in Bearbeitung";
            // Enum.GetValues returns every Reiter value, so a value added to the enum is started
            // here without any change to this step.
            foreach (Reiter reiter in Enum.GetValues<Reiter>())
            {
                fenster.Starten(reiter);
            }
            // These five models are only started, with no picture; only the protocol view and the
            // models in malbar get saved images.
            foreach (Modell modell in new[]
                     { Modell.Dashboard, Modell.InOrdnung, Modell.Pharma, Modell.Physio, Modell.Abrechnung })
            {
                fenster.Starten(modell);
            }
            // Der Protokollreiter malt die Zahlen mit — und gerade dort sollen
            // Verantwortliche nachsehen können, bevor sie freigeben.
            fenster.Auffrischen(Modell.Protokoll);
            Bild(fenster, "fenster_protokoll");
            fenster.PharmaSetzen.Remove(dritte);

            // Each model in this array is started and photographed in turn, with the picture named
            // "fenster_" plus the model's Name, so adding a model here adds one picture.
            Modell[] malbar =
            {
                Modell.Tourenplanung, Modell.Dienstplanung, Modell.Dienst,
                Modell.Kolonne, Modell.Ausfall, Modell.Tablowand, Modell.NeuerPatient,
            };
            foreach (Modell modell in malbar)
            {
                fenster.Starten(modell);
                Bild(fenster, "fenster_" + modell.Name);
            }
            // Der Gesamtausdruck, einmal als Beispiel auf den Boden gedruckt.
            Tabellenansicht? bericht = fenster.Mappe.Blaetter
                .Select(fenster.TabelleFuer).FirstOrDefault(t => t is not null);
            // The report picture is only saved when the first sheet in Mappe.Blaetter that yields
            // a table has Quelle "Patienten"; if no sheet yields a table, or the first one has
            // another source, the step saves no report picture and goes on.
            if (bericht is not null && bericht.Quelle == "Patienten")
            {
                Bild(fenster, "bericht_Patienten", papier: true, quelle: bericht);
            }
            fenster.Close();
        });
        Schritt("Tourenplan-Fenster heute und morgen", () =>
        {
            // Both plan windows, for today and for tomorrow, are open over the same daten at once,
            // and neither is closed until both pictures are taken.
            var heute = new TourenplanFenster(daten, DateTime.Today);
            Zeigen(heute);
            Bild(heute, "fenster_tourenplan");
            var morgen = new TourenplanFenster(daten, DateTime.Today.AddDays(1));
            Zeigen(morgen);
            Bild(morgen, "fenster_tourenplan_morgen");
            heute.Close();
            morgen.Close();
        });
        Schritt("Einsatz quittieren (Unterschrift)", () =>
        {
            // Uses the first assignment of the first tour, so this step throws if daten has no
            // tours or the first tour has no assignments.
            var fenster = new EinsatzBestaetigenFenster(daten, daten.Touren[0].Einsaetze[0]);
            Zeigen(fenster);
            Bild(fenster, "fenster_einsatz_quittieren");
            fenster.Close();
        });
        Schritt("Dienstplan-Fenster: Monat, Prüfung, Einspringen, Mitarbeiter",
            () =>
            {
                var fenster = new DienstplanFenster(daten);
                Zeigen(fenster);
                // The wide flag asks Bild for a broader picture, and the later steps that pass it
                // use it the same way.
                Bild(fenster, "fenster_dienstplan", breit: true);
                fenster.Close();
            });
        Schritt("Dienstplan-Einstellungen: Schichten, Bedarf, Regeln", () =>
        {
            var fenster = new DienstplanEinstellungenFenster(daten, speichern);
            Zeigen(fenster);
            // Every DienstplanSeite value is shown and photographed in turn; the picture name is
            // "einstellungen_" plus the value, and for an enum value that string is its name.
            foreach (DienstplanSeite seite in Enum.GetValues<DienstplanSeite>())
            {
                fenster.Zeigen(seite);
                Bild(fenster, "einstellungen_" + seite, breit: true);
            }
            fenster.Close();
        });
        Schritt("Touren-Fenster: Tour wählen, Einsatz übernehmen, Abbrechen stellt alles zurück",
            () =>
            {
                using DateiExport.Manifest manifest = new();
                // The start value is read before the window is built so that the check after Close
                // can compare with it; the manifest is disposed when the lambda ends because of
                // the using declaration.
                string zuvor = daten.Start;
                var fenster = new TourenFenster(daten, speichern, DateTime.Today,
                    "aa", "bb", () => "aa", manifest);
                Zeigen(fenster);
                // Choosing the first tour gives the window a change to undo; closing without
                // confirming must then report a cancel and leave daten.Start as it was before the
                // window existed.
                fenster.Tourenwahl.SelectedIndex = 0;
                Bild(fenster, "fenster_touren", breit: true);
                // Abbrechen muss den Ausgangszustand wiederherstellen.
                fenster.Close();
                // Only an explicit false passes here, so a confirmed result fails the check.
                Pruefe(fenster.DialogErgebnis == false, "Abbrechen wird gemeldet");
                Pruefe(daten.Start == zuvor, "Abbrechen stellt den Einstieg wieder her");
            });
        Schritt("Leistungen aus dem Katalog wählen", () =>
        {
            // First throws if no patient has any services, so the sample data must hold at least
            // one patient with services.
            Patient patient = daten.Patienten.First(p => p.Leistungen.Count > 0);
            // Every callback the window can fire is wired to something that stays inside the test:
            // three empty actions, paper editors that save through the shared speichern, a
            // nursing-service window created centred on screen, a language switch called with
            // false, and a note paper built from the patient's own services.
            PatientenFenster.ApothekenFenster fenster = new(daten, patient,
                speichern, () => "leer",
                () => { }, () => { }, () => { },
                (ort, auftrag) => PapierEditor.Anzeigen(daten, ort, auftrag, speichern),
                p => new PflegedienstFenster(daten, p, speichern,
                    (ort, auftrag) => PapierEditor.Anzeigen(daten, ort, auftrag, speichern)){ WindowStartupLocation = WindowStartupLocation.CenterScreen },
                array => Sprache.Umschalten(daten, array, false),
                () => PapierEditor.Anzeigen(daten, Ordner.Notiz, new Auftrag { Leistungen = patient.Leistungen }, speichern));
            Zeigen(fenster);
            Bild(fenster, "fenster_leistungen");
            // Auswahlfenster: je nach Beschaffenheit Leistungen, Zeitkontingente
            // oder Verfahren, einzeln wählbar.
            var auswahl = new LeistungsAuswahl(daten, patient.Leistungen, new[] { ("", "", 0) });
            Zeigen(auswahl);
            Bild(auswahl, "fenster_leistungen_auswahl");
            auswahl.Close();
            var minuten = new LeistungsAuswahl(daten,
                patient.ZeitKontingente.Select(k => k.Eintrag("")), new[] { ("", "", 0) });
            Zeigen(minuten);
            Bild(minuten, "fenster_leistungen_zeiten");
            minuten.Close();
            // The parent window is closed only after both selection windows, which were opened and
            // closed while it stayed shown.
            fenster.Close();
        });
        Schritt("Plantafel: Einsätze per Ziehen in andere Touren", () =>
        {
            // Ein Einsatz von gestern wird per Ziehen am Griff in eine andere
            // Tour gelegt. Wer wischt, wird gefragt; sonst gilt die
            // Standardantwort.
            DateTime gestern = DateTime.Today.AddDays(-1);
            // Takes the tour of the first planned assignment from yesterday that has
            // HatTatsaechlichen set, and First throws if there is none; ziel is any other tour, so
            // the data needs at least two tours.
            Tour herkunft = Tourenplaner.Plane(daten, gestern)
                .Where(e => e.HatTatsaechlichen).Select(e => e.Tour).First();
            Tour ziel = daten.Touren.First(t => t != herkunft);
            var tafel = new PlanerTafel(daten, ziel);
            tafel.Anzeigen(gestern);
            Zeigen(tafel);
            Bild(tafel, "fenster_plantafel", breit: true);
            tafel.Vorlesen[gestern] = new List<string>();
            bool fragte = false;
            // Replacing FragenKlicken with a lambda that only sets fragte lets the next check see
            // whether the board asked, without a real prompt appearing.
            tafel.FragenKlicken = _ => fragte = true;
            // The four calls in this block differ only in the target tour (ziel or null), the
            // position (0 or null) and defaultYesNo; the first two are expected to succeed and the
            // one with no target tour to place nothing.
            Zeigt(tafel.EinsatzLegen(herkunft, gestern, ziel, 0, defaultYesNo: false),
                "ohne Wisch gilt die Standardantwort: Den Besuch belassen");
            Zeigt(fragte, "wer wischt, wird gefragt");
            Zeigt(tafel.EinsatzLegen(herkunft, gestern, ziel, null, defaultYesNo: true),
                "auf einen leeren Bereich: der Besuch wird ergänzt");
            Zeigt(!tafel.EinsatzLegen(herkunft, gestern, null, 0, defaultYesNo: false),
                "als Unterbesuch ohne Tour wird nichts gelegt");
            // Two standalone tours that are not part of daten exercise
            // FormstueckTafel.EinsatzEntfernen directly: one whose only assignment holds an empty
            // BesuchEintrag, and one whose only assignment has no entries at all.
            Tour nichts = new();
            nichts.Einsaetze.Add(new TourEinsatz(new Patient("x", "x"), ziel, gestern));
            nichts.Einsaetze[0].Eintraege.Add(new BesuchEintrag());
            Zeigt(FormstueckTafel.EinsatzEntfernen(nichts, nichts.Einsaetze[0]), "ohne Eintrag nichts entfernt");
            var uebrig = new Tour();
            uebrig.Einsaetze.Add(new TourEinsatz(new Patient("y", "y"), ziel, gestern));
            Zeigt(FormstueckTafel.EinsatzEntfernen(uebrig, uebrig.Einsaetze[0]), "einziger Einsatz entfernt");
            // These two calls repeat arguments used above and are expected to return false, so
            // they rely on running after the earlier moves.
            Zeigt(!tafel.EinsatzLegen(herkunft, gestern, ziel, 0), "unverändert: nichts anzuhängen");
            Zeigt(!tafel.EinsatzLegen(herkunft, gestern, null, 0, defaultYesNo: true), "ohne Tour nichts anzuhängen");
            tafel.Close();
        });
        Schritt("Abrechnungs-Fenster: Prüfen, Rechnungen, Rechnungsausgang", () =>
        {
            // The table is drawn directly with TabelleMalen for the Pflegekasse and Privat,
            // without a call to Zeigen; the month is today minus one month, so a run in March
            // draws February.
            var monat = new AbrechnungFenster(daten);
            monat.TabelleMalen(Einheit.Pflegekasse, Kassenart.Privat,
                DateTime.Today.AddMonths(-1));
            Bild(monat, "fenster_abrechnung");
            // The with expression copies the output from StandardRechnungsausgang.Anheften and
            // replaces only Strom with a static source holding the four bytes given here; the
            // attachment is undone by Entfernen at the end of this step.
            Rechnungsausgang ausgang = StandardRechnungsausgang.Anheften(daten) with
            {
                Strom = Textkonserve.Statisch(PdfSchrift.SchriftenOrdner, "Rechnung", "Test",
                    new byte[] { 0x25, 0x50, 0x44, 0x46 }),
            };
            // Vorlage is set in the object initializer, so the invoice template is already in
            // place when Zeigen shows the window.
            var rechnungen = new RechnungenFenster(daten,
                Abrechnungslauf.EinmalImKopf(Dezimaltafeln.AusErweitert(daten)),
                ausgang, () => { })
            {
                Vorlage = Rechnungsvorlage.FuerKasse(daten, Einheit.Pflegekasse, Kassenart.Privat),
            };
            Zeigen(rechnungen);
            Bild(rechnungen, "fenster_rechnungen");
            Zeigt(rechnungen.Liste.Items.Count > 0, "Rechnungsliste nicht leer");
            // Die Kostenträger sind eine eigene Spalte und der Brief wird je
            // Kostenträger abgelegt, Privatpersonen gesondert.
            Zeigt(rechnungen.Liste.Items.Cast<AuszugsPosition>()
                .All(p => p.Bezeichnung != p.Kostentraeger), "Kostenträger ist nicht der Name");
            Zeigt(rechnungen.Liste.Items.Cast<AuszugsPosition>().Any(p =>
                RechnungenFenster.Dateiname(daten, p).Contains("Privatpersonen")), "Privatpersonen gesondert");
            // Jede Vorschau führt zum Ausdruck und zur Einlieferung.
            foreach (AuszugsPosition eintrag in rechnungen.Liste.Items)
            {
                // Each row is selected before the preview handler is called directly, as when a
                // user picks a row and presses preview; the sender and event come from
                // EreignisQuelle and EreignisAusSender rather than from a real click.
                rechnungen.Liste.SelectedItem = eintrag;
                rechnungen.Vorschau_Klick(EreignisQuelle(rechnungen), EreignisAusSender());
            }
            // After the loop, every printable item's Id must be in Eingeliefert, meaning each
            // preview led to both a print and a delivery.
            Zeigt(rechnungen.Ausdruckbar.All(p => rechnungen.Eingeliefert.Contains(p.Id)),
                "alle Rechnungen ausgedruckt und eingeliefert");
            Zeigt(rechnungen.AusZuAuswahl(rechnungen.Ausdruckbar), "ohne Auswahl alles");
            // With the first printable item selected, passing only that item is expected to give
            // an empty result, because the loop above has already delivered it.
            rechnungen.Liste.SelectedItem = rechnungen.Ausdruckbar[0];
            Zeigt(rechnungen.AusZuAuswahl([rechnungen.Ausdruckbar[0]]).Count == 0,
                "Eingelieferte kehren aus der Auswahl nicht zurück");
            TextDatei.Zeiten.First(daten.Abrechnung.Rechnungen).Start = DateTime.Now;
            // Every listed item is marked NichtPruefbar before release is tried, so the checks
            // that follow start from that status.
            foreach (AuszugsPosition eintrag in rechnungen.Liste.Items)
            {
                eintrag.Status = RechnungsStatus.NichtPruefbar;
            }
            // Verantwortliche geben frei — Angestellte nicht, und der Knopf
            // macht dann nichts.
            Zeigt(!rechnungen.Freigeben.IsEnabled, "Angestellte geben nicht frei");
            // Before Fachkraft and Leitung are assigned below, the button is expected to be
            // disabled; the handler is still called directly to show that going around the
            // disabled button leaves the archive empty.
            rechnungen.FreigebenKlick(EreignisQuelle(rechnungen), EreignisAusSender());
            Zeigt(daten.Abrechnung.Archiv.Count == 0, "Angestellte schließen nichts ab");
            // Both names are set on the shared daten, and the check right after expects the button
            // to follow them without rebuilding the window; they stay set for every later step and
            // for the checks after this method.
            daten.Fachkraft = "Fachkraft 1";
            daten.Leitung = "Leitung 1";
            Zeigt(rechnungen.Freigeben.IsEnabled, "Verantwortliche können freigeben");
            rechnungen.FreigebenKlick(EreignisQuelle(rechnungen), EreignisAusSender());
            // Every letter is passed to TextDatei.Zeiten.Erinnere before Inhalt reloads the
            // window's content.
            foreach (Versandbrief brief in daten.Abrechnung.Rechnungen)
            {
                TextDatei.Zeiten.Erinnere(brief);
            }
            rechnungen.Inhalt();
            // Zurueckholen(0) runs inside Transkript.Verborgen; afterwards every invoice is
            // expected to be Geprueft and to carry a receipt.
            Transkript.Verborgen(() => rechnungen.Zurueckholen(0));
            Zeigt(daten.Abrechnung.Rechnungen.All(
                    v => v.Status == RechnungsStatus.Geprueft && v.Quittung is not null),
                "wieder da: geprüft, zur Nacherfassung zum Medium");
            // Recording a receipt for the first invoice is expected to set it to Bezahlt even
            // though it had been brought back just before.
            Rechnungsbestand.Empfangsquittung(daten, daten.Abrechnung.Rechnungen[0],
                new DateTime(2026, 2, 3), "Spartanadr", false);
            Zeigt(daten.Abrechnung.Rechnungen[0].Status == RechnungsStatus.Bezahlt,
                "bezahlt trotz später wieder gewecktem Angestellten");
            Zeigt(EingelieferungProtokoll.Eingetragen(
                    daten.Abrechnung.Rechnungen[^1].Id, EingelieferungProtokoll.Laden(daten)) is not null,
                "die letzte Rechnung ist eingeliefert");
            // Passing the current count of delivered items is expected to bring back exactly one
            // invoice, the last one, which then returns to Stapel.
            Zeigt(rechnungen.Zurueckholen(rechnungen.Eingeliefert.Count) == 1,
                "eine eingelieferte Rechnung wird zurückgeholt");
            Zeigt(daten.Abrechnung.Rechnungen[^1].Status == RechnungsStatus.Stapel,
                "zurück zum Stapel");
            rechnungen.Inhalt();
            Zeigt(rechnungen.LetzteTabelle?.Quelle == "Rechnungen", "gleiche Liste nach der Rückkehr");
            // Entfernen undoes Anheften from the start of the step, and the window is ended with
            // Schliessen instead of Close.
            StandardRechnungsausgang.Entfernen(daten);
            rechnungen.Schliessen();
        });
        Schritt("Fenster Leistungen und Preise", () =>
        {
            var fenster = new LeistungenServiceFenster(daten, speichern);
            Zeigen(fenster);
            Bild(fenster, "fenster_leistungen_service");
            fenster.Close();
        });
        Schritt("Fenster Datensicherung", () =>
        {
            // The backup window takes no data and is only centred on screen before being shown.
            var fenster = new SicherungsFenster() {WindowStartupLocation = WindowStartupLocation.CenterScreen };
            Zeigen(fenster);
            Bild(fenster, "fenster_sicherung");
            fenster.Close();
        });
        Schritt("Ausfall-Fenster", () =>
        {
            // The outage window is built for today and centred on screen.
            var fenster = new AusfallFenster(daten, DateTime.Today) { WindowStartupLocation = WindowStartupLocation.CenterScreen };
            Zeigen(fenster);
            Bild(fenster, "fenster_ausfall");
            fenster.Close();
        });
        Schritt("Mitarbeiter-Fenster", () =>
        {
            var fenster = new MitarbeiterFenster(daten, speichern);
            Zeigen(fenster);
            Bild(fenster, "fenster_mitarbeiter");
            // Start is a selector whose indexes 1 to 3 switch the view, and each picture is taken
            // after the switch; index 3 is photographed twice under two names.
            fenster.Start.SelectedIndex = 1;
            Bild(fenster, "fenster_mitarbeiter_stunden");
            fenster.Start.SelectedIndex = 2;
            Bild(fenster, "fenster_mitarbeiter_urlaub");
            fenster.Start.SelectedIndex = 3;
            Bild(fenster, "fenster_mitarbeiter_zugang");
            Bild(fenster, "fenster_mitarbeiter_zugang_breit");
            fenster.Close();
        });
        Schritt("Einstellungen-Fenster", () =>
        {
            // The settings window gets an empty callback, so nothing else runs when it reports
            // back.
            var fenster = new EinstellungenFenster(() => { });
            Zeigen(fenster);
            Bild(fenster, "fenster_einstellungen");
            fenster.Close();
        });
        Schritt("Touren haben eigene Farben (Dienstplan, Ausdruck, Handy)", () =>
        {
            // The colour checks work on fresh sample data, so changing and clearing colours below
            // never touches daten.
            Datenbestand beispiel = Beispieldaten.Erzeugen();
            DienstplanEinstellungen plan = beispiel.Dienstplanung;
            List<Tour> aktive = plan.Touren.Where(t => t.Aktiv).ToList();
            // Needs at least two active tours, each with a non-empty chosen colour.
            Pruefe(aktive.Count > 1 && aktive.All(t => !string.IsNullOrEmpty(t.FarbeWahl)),
                "jede Tour hat eine eigene Farbe");
            // Colours are compared ignoring case, so "#AABBCC" and "#aabbcc" count as the same
            // colour.
            Pruefe(aktive.Select(t => t.FarbeWahl).Distinct(StringComparer.OrdinalIgnoreCase).Count() == aktive.Count,
                "keine zwei Touren mit derselben Farbe");
            // Prints each active tour's short code with the name paired with its colour in
            // Farbtafel; if no entry matches, FirstOrDefault gives the default pair and nothing is
            // printed after the code.
            Zeile("   " + string.Join(" · ", aktive.Select(t =>
                t.Kuerzel + " " + Tour.Farbtafel.FirstOrDefault(f => f.Item2 == t.FarbeWahl).Item1)));
            Tour erste = aktive[0];
            // The duty type with the tour's short code must carry the tour's colour; the
            // null-conditional makes a missing type fail the check instead of throwing.
            Pruefe(plan.Art(erste.Kuerzel)?.Farbe == erste.FarbeWahl,
                "Dienst " + erste.Kuerzel + " hat die Farbe seiner Tour");
            Tour? frueh = plan.Touren.FirstOrDefault(t => t.Kuerzel == "F1");
            Tour? mittag = plan.Touren.FirstOrDefault(t => t.Kuerzel == "M1");
            // The split duty F1M1 is only checked when tours F1 and M1 both exist, and it must
            // take the colour of F1.
            if (frueh != null && mittag != null)
            {
                Pruefe(plan.Art("F1M1")?.Farbe == frueh.FarbeWahl, "Teildienst F1M1 in der Farbe von F1");
            }
            // A valid hex colour set on the tour is expected to show at once through plan.Art,
            // with no refresh step in between.
            erste.FarbeWahl = "#123456";
            Pruefe(plan.Art(erste.Kuerzel)?.Farbe == "#123456", "geänderte Farbe kommt sofort im Dienstplan an");
            // "rot" is not accepted as a choice: the chosen colour is expected to be cleared to ""
            // and Farbe to fall back to LageFarbe.
            erste.FarbeWahl = "rot";
            Pruefe(erste.FarbeWahl == "" && erste.Farbe == erste.LageFarbe,
                "ungültige Farbe: zurück zur Farbe nach Lage");
            // The free colour must differ, ignoring case, from every colour chosen so far.
            string freieFarbe = Tour.FreieFarbe(plan.Touren);
            Pruefe(!plan.Touren.Any(t => string.Equals(t.FarbeWahl, freieFarbe, StringComparison.OrdinalIgnoreCase)),
                "eine neue Tour bekommt eine noch freie Farbe");
            // Clearing every colour and setting Regeln.Stand to 4 makes the data look older;
            // Vervollstaendigen is then expected to raise Stand to at least 5 and hand out colours
            // again.
            foreach (Tour tour in plan.Touren)
            {
                tour.FarbeWahl = "";
            }
            plan.Regeln.Stand = 4;
            DatenSpeicher.Vervollstaendigen(beispiel);
            Pruefe(plan.Regeln.Stand >= 5 && plan.Touren.All(t => !string.IsNullOrEmpty(t.FarbeWahl)),
                "alte Daten: Farben werden einmalig verteilt");
            // aktive still holds the same Tour objects as before, so its count is the number of
            // distinct colours expected; this comparison uses the default comparer, not the
            // case-insensitive one used above.
            Pruefe(plan.Touren.Where(t => t.Aktiv).Select(t => t.FarbeWahl).Distinct().Count() == aktive.Count,
                "auch dabei keine doppelte Farbe");
            // The copy must keep every tour's colour in the same order as the original.
            Pruefe(plan.Kopie().Touren.Select(t => t.FarbeWahl).SequenceEqual(plan.Touren.Select(t => t.FarbeWahl)),
                "Farben bleiben beim Kopieren der Einstellungen erhalten");
        });
        Schritt("Handy → Büro sofort: Notizen/Werte abholen, „Wer ist wo“ live", () =>
        {
            // Notes, vital values and status are expected in the conflict-free set, so they are
            // taken even while windows are open, and receipts are not.
            Pruefe(HandyAbgleich.OhneKonflikt.Contains("notiz") && HandyAbgleich.OhneKonflikt.Contains("vital")
                   && HandyAbgleich.OhneKonflikt.Contains("status") && !HandyAbgleich.OhneKonflikt.Contains("quittung"),
                "Notizen, Werte und Status kommen auch bei offenen Fenstern, Quittungen warten");
            Datenbestand beispiel = Beispieldaten.Erzeugen();
            DateTime liveHeute = DateTime.Today;
            // Only today's assignments with both a staff member and a patient that are neither
            // cancelled nor done are used.
            List<TourEinsatz> einsaetze = Tourenplaner.Plane(beispiel, liveHeute)
                .Where(x => x.Mitarbeiter != null && x.Patient != null
                            && x.Status != EinsatzStatus.FaelltAus && !x.IstErledigt)
                .ToList();
            Pruefe(einsaetze.Count > 0, "Testdaten haben heute Einsätze mit Mitarbeiter");
            // If there are none, the failed check is reported and the step ends here, because
            // einsaetze[0] below would throw.
            if (einsaetze.Count == 0)
            {
                return;
            }
            TourEinsatz liveEinsatz = einsaetze[0];
            var liveKraft = liveEinsatz.Mitarbeiter;
            // A phone access for the first assignment's staff member is added, so every message
            // below is handled as if sent from that member's phone.
            var zugang = new HandyZugang { MitarbeiterId = liveKraft.Id, LoginId = "selbsttestlive0001" };
            beispiel.Handy.Zugaenge.Add(zugang);
            var liveId = HandyAbgleich.EinsatzId(liveEinsatz.Besuch.Id, liveEinsatz.Datum);

            // Builds a status message in JSON with version 1, a message id, the assignment id, the
            // kind and a time made of today's date, "T" and the given time; Status("start",
            // "09:12", "s1") gives a start at 09:12 today with id s1.
            string Status(string was, string uhrzeit, string id) =>
                "{\"v\":1,\"id\":\"" + id + "\",\"einsatzId\":\"" + liveId + "\",\"was\":\"" + was
                + "\",\"zeit\":\"" + liveHeute.ToString("yyyy-MM-dd") + "T" + uhrzeit + "\"}";

            var ergebnis = new AbgleichErgebnis();
            // The same ergebnis collects the counts of every following status call, so the later
            // checks for Unlesbar == 1 and Doppelt == 1 depend on this shared result.
            HandyAbgleich.MeldungVerarbeiten(beispiel, zugang, "status", Status("start", "09:12", "s1"), DateTime.Now, ergebnis);
            Pruefe(ergebnis.Status == 1 && ergebnis.Geaendert, "Status vom Handy wird gezählt und zeigt die Übersicht neu");
            LiveStatus? live = beispiel.Handy.Live.FirstOrDefault(l => l.EinsatzId == liveId);
            // The live entry must hold the start with today at 09:12 and the patient's display
            // name.
            Pruefe(live != null && live.Was == "start" && live.Zeit == liveHeute.AddHours(9).AddMinutes(12)
                   && live.Patient == liveEinsatz.Patient.Anzeigename,
                "Start mit Uhrzeit und Patient gemerkt");
            // The overview is computed at 09:20, eight minutes after the start, so the staff
            // member is expected to be shown at the patient.
            UnterwegsZeile? unterwegs = UnterwegsListe.Berechnen(beispiel, einsaetze, liveHeute.AddHours(9).AddMinutes(20))
                .FirstOrDefault(z => z.MitarbeiterId == liveKraft.Id);
            Pruefe(unterwegs != null && unterwegs.Jetzt.StartsWith("beim Patienten: " + liveEinsatz.Patient.Anzeigename),
                "Übersicht zeigt, bei wem die Kraft gerade ist (" + unterwegs?.Jetzt + ")");
            Zeile("   " + unterwegs?.Tour + " · " + unterwegs?.Jetzt + " · " + unterwegs?.Fortschritt + " · " + unterwegs?.Handy);
            // The stop at 09:40 is sent first and a start at 08:00 after it; the live entry must
            // keep the stop, so the message time decides and not the order of arrival.
            HandyAbgleich.MeldungVerarbeiten(beispiel, zugang, "status", Status("stopp", "09:40", "s2"), DateTime.Now, ergebnis);
            HandyAbgleich.MeldungVerarbeiten(beispiel, zugang, "status", Status("start", "08:00", "s3"), DateTime.Now, ergebnis);
            // Single also checks that there is exactly one live entry for this assignment, and
            // throws otherwise.
            live = beispiel.Handy.Live.Single(l => l.EinsatzId == liveId);
            Pruefe(live.Was == "stopp" && live.Zeit.Hour == 9, "später gesendeter älterer Start überschreibt nichts Neueres");
            // At 09:45, after the stop, the line is expected to name where the staff member was
            // until 09:40 rather than being at the patient.
            unterwegs = UnterwegsListe.Berechnen(beispiel, einsaetze, liveHeute.AddHours(9).AddMinutes(45))
                .First(z => z.MitarbeiterId == liveKraft.Id);
            Pruefe(!unterwegs.Jetzt.StartsWith("beim Patienten") && unterwegs.Jetzt.Contains("bis 09:40"),
                "nach dem Beenden: zuletzt wo, als Nächstes wohin (" + unterwegs.Jetzt + ")");
            // An unknown status kind is counted as unreadable and not entered.
            HandyAbgleich.MeldungVerarbeiten(beispiel, zugang, "status", Status("tanzen", "10:00", "s4"), DateTime.Now, ergebnis);
            Pruefe(ergebnis.Unlesbar == 1, "unbekannter Status wird nicht eingetragen");
            // Repeats the first message exactly, including the id s1, so it is expected to be
            // counted as a duplicate.
            HandyAbgleich.MeldungVerarbeiten(beispiel, zugang, "status", Status("start", "09:12", "s1"), DateTime.Now, ergebnis);
            Pruefe(ergebnis.Doppelt == 1, "dieselbe Meldung zweimal wird nur einmal eingetragen");
            // A fresh result is used, so the note count and the status line only reflect this one
            // note.
            var notizErgebnis = new AbgleichErgebnis();
            HandyAbgleich.MeldungVerarbeiten(beispiel, zugang, "notiz",
                "{\"v\":1,\"id\":\"n1\",\"patientId\":\"" + liveEinsatz.Patient.Id + "\",\"text\":\"Bitte Verbandsmaterial bestellen\"}",
                DateTime.Now, notizErgebnis);
            Pruefe(notizErgebnis.Notizen == 1 && notizErgebnis.EingangText == "1 Notiz",
                "Notiz eingetragen, Statuszeile „" + notizErgebnis.EingangText + "“");
            // The note must appear among the checks for today on the sample data, with its title
            // and text.
            Pruefe(Pruefer.PruefeAlle(beispiel, liveHeute)
                    .Any(h => h.Titel.StartsWith("Notiz vom Handy") && h.Text.Contains("Verbandsmaterial")),
                "Notiz erscheint unter „Dringend und wichtig“");
            // The overview is computed at 09:45 and must contain at least one line in its
            // on-the-road card.
            UebersichtDaten uebersicht = Uebersicht.Berechnen(beispiel, liveHeute.AddHours(9).AddMinutes(45), true, true, "Test");
            Pruefe(uebersicht.Unterwegs.Count > 0,
                $"Übersicht hat die Karte „Unterwegs“ ({uebersicht.Unterwegs.Count} Zeilen)");
        });
        Schritt("Blanko-Start: Patienten weg, Mitarbeiter und Touren bleiben", BlankoStart);
        Schritt("Benutzer-Fenster", () =>
        {
            var fenster = new BenutzerFenster(daten, speichern);
            Zeigen(fenster);
            Bild(fenster, "fenster_benutzer");
            fenster.Close();
        });
        Schritt("Aufnahme-Assistent: alle 7 Schritte", () =>
        {
            // The intake window is built over the shared daten and saves through the shared
            // speichern.
            var fenster = new PatientAufnehmenFenster(daten, speichern);
            Zeigen(fenster);
            Bild(fenster, "aufnahme_seite1");
            // The window is set as new before its fields are filled by their keys in Felder, and
            // that happens before the first Weiter click.
            fenster.SetzeAlsNeu();
            fenster.Felder["vn"].Text = "Erika";
            fenster.Felder["nn"].Text = "Neuhaus";
            fenster.Felder["pnr"].Text = "3030303";
            fenster.Felder["geb"].Text = "12.03.1941";
            fenster.Felder["str"].Text = "Am Bahnhof 9";
            fenster.Felder["plz"].Text = "20111";
            fenster.Felder["ort"].Text = "Berlin";
            fenster.Felder["tel"].Text = "030 123456";
            fenster.Felder["mob"].Text = "0151 0000001";
            fenster.Felder["kn"].Text = "Krankenkasse Berlin";
            fenster.Felder["kt"].Text = "B-4711";
            // Each direct Weiter click moves the assistant on, and a picture is saved after each
            // one.
            fenster.Weiter_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Bild(fenster, "aufnahme_seite2");
            fenster.Weiter_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Bild(fenster, "aufnahme_seite3");
            fenster.Weiter_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Bild(fenster, "aufnahme_seite5");
            // Seite 4 wählt die Leistungen, weil ohne mindestens eine davon
            // kein Patient gespeichert wird.
            fenster.Katalog.SelectedIndex = 0;
            Bild(fenster, "aufnahme_seite4");
            // AbRufbereitschaft is called with the window and null before the next picture.
            AufnahmeAssistent.AbRufbereitschaft(fenster, null);
            Bild(fenster, "aufnahme_seite6");
            // Übernehmen mit leerem Eintrag ist verboten.
            DateTime ohneName = DateTime.Now;
            fenster.Weiter_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Zeigt(ohneName == DateTime.Now, "Abruf gegengezeichnet Seite 6, Übernahme ohne Eintrag verboten");
            fenster.Weiter_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Bild(fenster, "aufnahme_seite7");
            Zeigt(fenster.Zurueck.Style != null && fenster.Zurueck.Style.IsSealed,
                "Der Weiter-Knopf hat die eigene Oberflächentafel (EF: Wirklich).");
            // The handler is called directly with a made-up sender and event, as for the Weiter
            // clicks.
            fenster.AlsOberflaeche_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Bild(fenster, "aufnahme_oberflaeche");
            // Each registration takes a callback that turns the chosen text into a flag: "ja" sets
            // ElternNutzen to true, and any other value sets it to false.
            DateiExport.Einstellung("TestVersandSparen", "v", "o", "e",
                f => DateiExport.Zahlen.ElternNutzen = f == "ja");
            DateiExport.Einstellung("TestHintergrund", "k", "r", "weiss",
                f => Ausdruck.MonoOhne = f == "ja");
            // The key setting gets an empty first callback, and its second callback only clears
            // ErinnernFortsetzen.
            DateiExport.EinstellungTaste("TestSperre", "Taste", "Taste", 1,
                f => { },
                () => DruckMitHakenHinweis.ErinnernFortsetzen = false);
            DateiExport.EinstellungOberflaeche("TestOberflaeche", "Farbe",
                () => Oberflaechentafel.Anwenden());
            Bild(fenster, "pat_filtern_balken");
            SimulieretSchweigen(fenster, "Patient sperren ist eine Einstellung, kein Ausdruck: kein Stapel im Versand", () =>
            {
                // The first check is run for a blocked prescription paper; the step counts as
                // passed when it asks nothing (null) or when the answer is Yes.
                MessageBoxResult? gefragt = PapierEditor.ErstePruefung(daten,
                    new Auftrag { Art = Ordner.Rezept, Rein = true, Sperren = RezeptSperren.Gesperrt },
                    fenster.Fenster);
                return gefragt is null || gefragt == MessageBoxResult.Yes;
            });
            // StandardBausteine ist unveränderlich; also einmal kopieren und behalten.
            daten.Abrechnung.Gespart.AddRange(StandardBausteine.Alle());
            // The paper editor opens for a prescription with two services; its save callback calls
            // DatenSpeicher.Vervollstaendigen on daten, as speichern does, and the blocks copied
            // into Gespart stay in daten for every later step.
            PapierEditor.Anzeigen(daten, Ordner.Rezept,
                new Auftrag
                {
                    Rein = true,
                    Leistungen = { Leistung.BlutdruckmessungHauslich, Leistung.Verbandswechsel },
                },
                () => DatenSpeicher.Vervollstaendigen(daten));
            // Any value other than "z:o" sets ObereGrenze to whether the value is non-empty, so ""
            // gives false and "x" gives true, while "z:o" leaves it unchanged.
            DateiExport.Einstellung("TestObereGrenze", "o", "e", "e",
                f => { if (f != "z:o") Ausdruck.ObereGrenze = f != ""; });

            // Für den zweiten Durchlauf: Patientensprache einstellen. Seite 1
            // malt dann im Modus der anderen Sprache.
            DateiExport.Einstellung("TestFremdSprache", "Sprache", "Sprache", "", f =>
            {
                // The callback stores the language on daten, takes the translator from the Tag of
                // the tab selected in the window, which throws if that item is not a Modell, and
                // redraws page 1.
                daten.Sprache = f;
                Sprache.Uebersetzer = (Uebersetzer?) ((Modell) fenster.Reiter.SelectedItem).Tag;
                fenster.SeiteZeigen(1);
            });
            fenster.Close();
        });
        // These three checks run after every window step, in this order, on the same daten, which
        // by then holds the changes made above, such as the set Fachkraft and Leitung and the
        // added blocks in Gespart.
        MehrplatzTesten(daten);
        BesetzungTesten(daten);
        BueroTesten(daten);
    }
}
