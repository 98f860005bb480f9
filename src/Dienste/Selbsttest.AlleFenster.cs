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

        // Der Schritt „Anmeldefenster“ steht jetzt im Ablauf (Selbsttest.cs).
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
        // Die Schritte „Touren haben eigene Farben“ und „Handy → Büro sofort“ stehen jetzt im Ablauf (Selbsttest.cs).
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
            int ohneName = daten.Patienten.Count();
            fenster.Weiter_Klick(EreignisQuelle(fenster), EreignisAusSender());
            Zeigt(ohneName == daten.Patienten.Count(), "Abruf gegengezeichnet Seite 6, Übernahme ohne Eintrag verboten");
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
