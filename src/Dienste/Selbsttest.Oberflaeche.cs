/*
 * Runs a scripted walk through the office program's windows against the live data set. Each
 * numbered block follows the same pattern: open the window, drive its controls, wait, check the
 * result, save a screenshot named after the view, and close. Blocks that change assignments take a
 * snapshot of every visit beforehand and compare it after closing or discarding, so a cancelled
 * change must leave the in-memory data untouched. The `_schritt` field carries the name of the
 * current step across blocks, so a thrown exception can be reported with the step where it
 * happened.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Interner Prüflauf der Programmoberfläche mit Bilddatei.
/// </summary>
public static partial class Selbsttest
{
    /// <summary>
    /// Only the billing, catalogue and backup windows receive `speichern`. Any exception ends the
    /// whole run: later blocks are skipped, and Fehler records the failure.
    /// </summary>
    public static void Ausfuehren(Datenbestand daten, Action speichern)
    {
        Zeile("Selbsttest der Oberfläche gestartet");
        try
        {
            // 1. Touren: Alle Touren in Liste und Einsätze
            {
                // Snapshot of (Id, Tour) value tuples in patient order. `SequenceEqual` compares
                // the tuples by value, so any visit that ends up in a different tour shows up as a
                // difference.
                var vorher = daten.Patienten.SelectMany(p => p.Besuchszeiten)
                    .Select(b => (b.Id, b.Tour)).ToList();
                var fenster = new TourenFenster(daten);
                Zeigen(fenster, 1500, 950);
                // The tour list must hold every tour, inactive ones included, because the
                // comparison uses the full `Touren` count.
                Pruefe(fenster.TourListe.Items.Count == daten.Dienstplanung.Touren.Count,
                    "alle Touren in der Liste");
                fenster.TourListe.SelectedItem =
                    fenster.TourListe.Items.OfType<Tour>().FirstOrDefault(t => t.Kuerzel == "F1");
                Warten();
                // This check assumes the sample data gives tour F1 at least one visit.
                Pruefe(fenster.EinsatzGrid.Items.Count >= 1, "F1 zeigt ihre Einsätze");
                Bild(fenster, "fenster_touren_f1");

                // "Ohne Tour" zeigt alle Einsätze, die in keiner Tour sind
                _schritt = "Touren: Einsatz ohne Tour in F2 übernehmen";
                fenster.TourListe.SelectedItem =
                    fenster.TourListe.Items.OfType<Tour>().FirstOrDefault(t => t.Kuerzel == "F2");
                Warten();
                var ohneVor = fenster.OhneTourGrid.Items.Count;
                var einsVor = fenster.EinsatzGrid.Items.Count;
                // With no unassigned visits, the take-over is skipped and no check is recorded for
                // it.
                if (ohneVor > 0)
                {
                    fenster.OhneTourGrid.SelectedIndex = 0;
                    fenster.UebernehmenKnopf.RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent));
                    Warten();
                    // Moving one visit must change both grids by exactly one. For example, 4
                    // visits in F2 and 3 without a tour become 5 and 2.
                    Pruefe(fenster.EinsatzGrid.Items.Count == einsVor + 1
                        && fenster.OhneTourGrid.Items.Count == ohneVor - 1,
                        "Einsatz ist jetzt in F2");
                }
                Bild(fenster, "fenster_touren_f2_uebernommen");

                // S1 mit Prüfung
                _schritt = "Touren: S1 mit Prüfung";
                fenster.TourListe.SelectedItem =
                    fenster.TourListe.Items.OfType<Tour>().FirstOrDefault(t => t.Kuerzel == "S1");
                Warten();
                Bild(fenster, "fenster_touren_s1");
                // The window is closed without saving, so every change made above, including the
                // take-over into F2, must not reach `daten`.
                fenster.Close();

                // Schließen ohne Speichern hat nichts verändert
                var nachher = daten.Patienten.SelectMany(p => p.Besuchszeiten)
                    .Select(b => (b.Id, b.Tour)).ToList();
                // `SequenceEqual` also fails if visits were added, removed or reordered, not only
                // if a tour changed.
                Pruefe(vorher.SequenceEqual(nachher),
                    "Schließen ohne Speichern: Einsätze wieder wie vorher");
            }

            // 2. Abrechnungsfenster: Prüfen, Rechnungen, Rechnungsausgang
            {
                var fenster = new AbrechnungFenster(daten, speichern);
                Zeigen(fenster, 1300, 860);
                if (fenster.AbrechnungsGrid.Items.Count > 0)
                {
                    fenster.AbrechnungsGrid.SelectedIndex = 0;
                }
                Warten();
                Bild(fenster, "fenster_abrechnung_pruefen");

                _schritt = "Abrechnung: Reiter Rechnungen";
                // Tab index 1 is the invoices tab, going by the step name set just above.
                fenster.Reiter.SelectedIndex = 1;
                Warten();
                if (fenster.EntwurfGrid.Items.Count > 0)
                {
                    fenster.EntwurfGrid.SelectedIndex = 0;
                }
                Warten();
                Bild(fenster, "fenster_abrechnung_rechnungen");

                _schritt = "Abrechnung: Reiter Rechnungsausgang";
                // The filter is cleared before switching to tab 2. Otherwise the outgoing-invoice
                // grid could show fewer rows than `daten.Rechnungen`, and the count check below
                // would fail.
                fenster.NurOffeneBox.IsChecked = false;
                fenster.Reiter.SelectedIndex = 2;
                Warten();
                Pruefe(fenster.RechnungGrid.Items.Count == daten.Rechnungen.Count,
                    "alle Rechnungen im Rechnungsausgang");
                Bild(fenster, "fenster_abrechnung_ausgang");

                fenster.Close();
            }

            // 3. Leistungen & Preise
            {
                var fenster = new KatalogFenster(daten, speichern);
                Zeigen(fenster, 0, 0);
                Bild(fenster, "fenster_leistungen_preise");
                fenster.Close();
            }

            // 4. Datensicherung
            {
                var fenster = new SicherungFenster(daten, speichern);
                Zeigen(fenster, 0, 0);
                Bild(fenster, "fenster_datensicherung");
                fenster.Close();
            }

            // 5. Ausfall
            {
                // The first patient is passed as the preselection. On an empty patient list this
                // is `null`.
                var fenster = new AusfallFenster(daten.Patienten,
                    daten.Patienten.FirstOrDefault());
                Zeigen(fenster, 0, 0);
                Bild(fenster, "fenster_ausfall");
                fenster.Close();
            }

            // 6. Mitarbeiter
            {
                var fenster = new MitarbeiterFenster(daten);
                Zeigen(fenster, 0, 0);
                Bild(fenster, "fenster_mitarbeiter");
                fenster.Close();
            }

            // 7. Einstellungen
            {
                var fenster = new EinstellungenFenster(daten);
                Zeigen(fenster, 0, 0);
                Bild(fenster, "fenster_einstellungen");
                fenster.Close();
            }

            // 8. Benutzer & Rechte
            {
                var fenster = new BenutzerFenster(daten);
                Zeigen(fenster, 0, 0);
                Bild(fenster, "fenster_benutzer");
                fenster.Close();
            }

            // 9. Plantafel
            {
                // This snapshot also includes `Tage`, because the planning board can split a visit
                // by weekday without changing its tour.
                var vorher = daten.Patienten.SelectMany(p => p.Besuchszeiten)
                    .Select(b => $"{b.Id}|{b.Tour}|{b.Tage}").ToList();
                var fenster = new PlantafelFenster(daten, daten.Dienstplanung.Touren, "Übernehmen");
                Zeigen(fenster, 1500, 900);
                // Day index 0 selects Monday, going by the screenshot name. The split below relies
                // on Monday being the chosen day.
                fenster.TagWaehlen(0);
                Warten();
                int aktiveTouren = daten.Dienstplanung.Touren.Count(t => t.Aktiv);
                // One column per active tour, plus one for visits without a tour. For example, 5
                // active tours give 6 columns.
                Pruefe(fenster.Spalten.Count == aktiveTouren + 1,
                    $"eine Spalte je Tour plus „ohne Tour“ ({fenster.Spalten.Count})");
                Bild(fenster, "fenster_plantafel_montag");

                // Einsatz nur montags in F2: Teilung
                TafelSpalte? F2 = fenster.Spalten.FirstOrDefault(sp => sp.Kuerzel == "F2");
                TafelSpalte? F1 = fenster.Spalten.FirstOrDefault(sp => sp.Kuerzel == "F1");
                Pruefe(F1 != null && F2 != null, "F1 und F2 sind Spalten");
                // Einsatz mit mehreren Tagen wählen, sonst gibt es nichts zu teilen
                TafelKarte? karte = F1?.Karten.FirstOrDefault(
                    k => Tourenverwaltung.Woche.Count(k.Besuch.GiltAm) > 1);
                if (karte != null && F2 != null)
                {
                    _schritt = "Plantafel: nur am Montag in F2";
                    Patient p = karte.Patient;
                    int vorherAnzahl = p.Besuchszeiten.Count;
                    Besuchszeit original = karte.Besuch;
                    // With the third argument `true`, the checks expect only the selected day to
                    // move. This splits the visit into a new Monday-only visit in F2 and leaves
                    // the original in F1 without Monday.
                    fenster.Verschieben(karte, F2, true);
                    Warten();
                    Pruefe(p.Besuchszeiten.Count == vorherAnzahl + 1,
                        "Einsatz wurde für Montag geteilt");
                    // The new visit is found as the one with a different Id, in F2, on Monday but
                    // not Tuesday.
                    Besuchszeit? neu = p.Besuchszeiten.FirstOrDefault(
                        b => b.Id != original.Id && b.Tour == "F2" && b.Mo && !b.Di);
                    Pruefe(neu != null, "neuer Einsatz nur Montag in F2");
                    Pruefe(!original.Mo && original.Tour == "F1",
                        "alter Einsatz ohne Montag, bleibt in F1");
                    Pruefe(fenster.Spalten.First(sp => sp.Kuerzel == "F2").Karten
                        .Any(k => k.Besuch == neu), "Karte steht jetzt in F2");
                    Bild(fenster, "fenster_plantafel_verschoben");

                    _schritt = "Plantafel: an allen Tagen zurück in F1";
                    var rueck = fenster.Spalten.First(sp => sp.Kuerzel == "F2")
                        .Karten.First(k => k.Besuch == neu);
                    // With `false`, the move applies to all days of the card. The check expects
                    // the Monday-only visit to return to F1.
                    fenster.Verschieben(rueck, fenster.Spalten.First(s => s.Kuerzel == "F1"), false);
                    Warten();
                    // The null-forgiving operator relies on the earlier checks having found `neu`.
                    // If it is missing, `First` above has already thrown and the run has ended.
                    Pruefe(neu!.Tour == "F1", "Karte ist wieder in F1");
                }
                else
                {
                    Zeile("   (F1 hat keinen Einsatz an mehreren Tagen – Teilen nicht geprüft)");
                }

                _schritt = "Plantafel: ganze Woche";
                // Index -1 shows the whole week instead of a single day.
                fenster.TagWaehlen(-1);
                Warten();
                Bild(fenster, "fenster_plantafel_woche");
                // `Verwerfen` must undo the split, including the extra visit it added, and the
                // move back. Otherwise the snapshot comparison below fails.
                fenster.Verwerfen();

                var nachher = daten.Patienten.SelectMany(p => p.Besuchszeiten)
                    .Select(b => $"{b.Id}|{b.Tour}|{b.Tage}").ToList();
                Pruefe(vorher.SequenceEqual(nachher), "Abbrechen: alles wieder wie vorher");
            }

            // 10. Aufnahme-Assistent: alle sieben Schritte
            {
                var fenster = new AufnahmeAssistent(daten);
                Zeigen(fenster, 0, 0);
                // The test names are only set if the wizard's data context is a `Patient`.
                // Otherwise the steps run with whatever the wizard starts with.
                if (fenster.DataContext is Patient p)
                {
                    p.Vorname = "Testa";
                    p.Nachname = "Selbsttest";
                }
                Bild(fenster, "aufnahme_schritt_1");
                // Six clicks on Next take the wizard from step 1 to step 7, with one screenshot
                // per step.
                for (int s = 2; s <= 7; s++)
                {
                    _schritt = "Aufnahme-Assistent Schritt " + s;
                    fenster.WeiterKnopf.RaiseEvent(
                        new RoutedEventArgs(Button.ClickEvent));
                    Warten();
                    Bild(fenster, "aufnahme_schritt_" + s);
                }
                fenster.Close();
            }

            // 12. Leistungen wählen, Dauer und Qualifikation aus dem Katalog
            {
                AbrechnungsEinstellungen abr = daten.Abrechnung;
                // The expected payer follows the numbers: only HKP means health insurance, and any
                // LK means long-term care insurance first, even when HKP is also present.
                Pruefe(Leistungskatalog.KostentraegerFuer(abr, "HKP 1 + HKP 2", "") == "Krankenkasse (HKP, SGB V)",
                    "nur HKP → Krankenkasse");
                Pruefe(Leistungskatalog.KostentraegerFuer(abr, "LK 2 + HKP 1", "") == "Pflegekasse (SGB XI)",
                    "LK + HKP → Pflegekasse zuerst");
                Pruefe(Leistungskatalog.KostentraegerFuer(abr, "ENT", "") == "Entlastungsbetrag (§ 45b SGB XI)",
                    "ENT → Entlastungsbetrag");
                // An empty number returns the previous payer that was passed in.
                Pruefe(Leistungskatalog.KostentraegerFuer(abr, "", "Selbstzahler / privat") == "Selbstzahler / privat",
                    "ohne Nummer bleibt der alte Kostenträger");
                Pruefe(Leistungskatalog.Auswahl(abr).All(l => !l.Automatisch),
                    "automatische Pauschalen stehen nicht zur Auswahl");

                LeistungAuswahlFenster wahl = new LeistungAuswahlFenster(daten, "LK 2 + HKP 1 + XY 9",
                    "Grundpflege, Medikamente", "Pflegekasse (SGB XI)", "Leistungen: Mustermann, Erika, 07:30 Uhr");
                Zeigen(wahl, 0, 0);
                // `XY 9` is not in the catalogue, so only two of the three numbers are ticked, yet
                // the number text keeps all three.
                Pruefe(wahl.Zeilen.Count(z => z.Gewaehlt) == 2,
                    "LK 2 und HKP 1 sind angekreuzt");
                Pruefe(wahl.Abrechnung == "LK 2 + HKP 1 + XY 9",
                    "unbekannte Nummer bleibt stehen: " + wahl.Abrechnung);

                wahl.Waehlen("LK 1", true);
                wahl.Waehlen("LK 2", false);
                wahl.Waehlen("HKP 2", true);
                Warten();

                Zeile($"   Abr.-Nr.: {wahl.Abrechnung} · Leistung: {wahl.LeistungFeld.Text} · {wahl.Kostentraeger}");
                // After ticking LK 1 and HKP 2 and unticking LK 2, the text is rebuilt with LK
                // entries first, then HKP, and the unknown `XY 9` kept at the end.
                Pruefe(wahl.Abrechnung == "LK 1 + HKP 1 + HKP 2 + XY 9",
                    "Reihenfolge: Pflegekasse, dann Krankenkasse");
                Pruefe(wahl.LeistungFeld.Text == "Kleine Körperpflege, Medikamentengabe, Blutzuckermessung",
                    "Leistungstext aus dem Katalog");
                Pruefe(wahl.Kostentraeger == "Pflegekasse (SGB XI)", "Kostenträger Pflegekasse");
                Zeile($"   Dauer laut Katalog: {wahl.Minuten} Min. · Wer darf: {wahl.Anforderung}");
                // The duration is summed from the catalogue's standard times: 20 + 5 + 5 = 30
                // minutes.
                Pruefe(wahl.Minuten == 30, "Dauer = Summe der Richtzeiten (LK 1 20 + HKP 1 5 + HKP 2 5)");
                Pruefe(wahl.Anforderung == "Pflegefachkraft", "HKP → Pflegefachkraft");
                Bild(wahl, "fenster_leistungen_waehlen");
                wahl.Close();

                _schritt = "Katalog: Dauer und Qualifikation";
                (int Minuten, string Wer) vorgeschlagen = Leistungskatalog.Vorschlag(abr, "LK 2 + HKP 1");
                Pruefe(vorgeschlagen.Minuten == 40 && vorgeschlagen.Wer == "Pflegefachkraft",
                    $"LK 2 + HKP 1 → 40 Min., Pflegefachkraft ({vorgeschlagen.Minuten}, {vorgeschlagen.Wer})");
                vorgeschlagen = Leistungskatalog.Vorschlag(abr, "LK 11");
                Pruefe(vorgeschlagen.Minuten == 60 && vorgeschlagen.Wer == "beliebig",
                    $"LK 11 → 60 Min., beliebig ({vorgeschlagen.Minuten}, {vorgeschlagen.Wer})");
                vorgeschlagen = Leistungskatalog.Vorschlag(abr, "LK 1 + HBP");
                // `HBP` is an automatic flat rate, so only LK 1 counts: 20 minutes, and the
                // qualification is Pflegekraft.
                Pruefe(vorgeschlagen.Minuten == 20 && vorgeschlagen.Wer == "Pflegekraft",
                    $"automatische Pauschale zählt nicht mit ({vorgeschlagen.Minuten}, {vorgeschlagen.Wer})");
                vorgeschlagen = Leistungskatalog.Vorschlag(abr, "LK 8 + HKP 6");
                Pruefe(vorgeschlagen.Minuten == 30 && vorgeschlagen.Wer == "Pflegefachkraft",
                    $"LK 8 + HKP 6 → 30 Min., Pflegefachkraft ({vorgeschlagen.Minuten}, {vorgeschlagen.Wer})");

                _schritt = "Katalog: leerer Katalog wird aufgefüllt";
                AbrechnungsEinstellungen leer = new AbrechnungsEinstellungen();
                // Returns how many entries were added. The second call below must return 0, so no
                // entry is added twice.
                int ergaenzt = Leistungskatalog.LeerAuffuellen(leer);
                Zeile($"   Standard-Katalog: {ergaenzt} Leistungen, davon {Leistungskatalog.Auswahl(leer).Count} zum Ankreuzen");
                Pruefe(ergaenzt >= 30 && Leistungskatalog.Auswahl(leer).Count >= 25,
                    "leerer Katalog → Standard-Katalog eingetragen");
                Pruefe(Leistungskatalog.LeerAuffuellen(leer) == 0,
                    "zweites Mal: nichts doppelt");
                // TP and TPV are left out of the minutes and qualification check. Every other
                // selectable entry needs both.
                Pruefe(Leistungskatalog.Auswahl(leer).Where(l => l.Kuerzel != "TP" && l.Kuerzel != "TPV")
                    .All(l => l.Minuten > 0 && !string.IsNullOrWhiteSpace(l.Qualifikation)),
                    "jede Leistung hat Minuten und „Wer darf“");
                // `StandardStand` records which version of the standard catalogue was applied.
                // Retrofitting uses it to run only once per version.
                Pruefe(leer.StandardStand == Leistungskatalog.StandardVersion, "Stand des Standard-Katalogs gemerkt");

                _schritt = "Katalog: neue Standard-Leistungen nachrüsten";
                AbrechnungsEinstellungen alt = new AbrechnungsEinstellungen();
                // Builds a catalogue of standard entries only, leaving out LK 6 and HKP 6. The
                // retrofit must add exactly those two.
                foreach (KatalogLeistung l in Leistungskatalog.Beispiel().Where(
                    x => x.Kuerzel != "LK 6" && x.Kuerzel != "HKP 6"))
                {
                    alt.Katalog.Add(l);
                }
                Pruefe(Leistungskatalog.StandardNachruesten(alt) == 2,
                    "nur Standard-Leistungen → 2 neue ergänzt");
                Pruefe(Leistungskatalog.StandardNachruesten(alt) == 0, "nur einmal je Version");
                AbrechnungsEinstellungen eigen = new AbrechnungsEinstellungen();
                foreach (KatalogLeistung l in Leistungskatalog.Beispiel().Take(5))
                {
                    eigen.Katalog.Add(l);
                }
                eigen.Katalog.Add(new KatalogLeistung { Kuerzel = "XY 1", Bezeichnung = "Eigene Leistung",
                    Kostentraeger = "Pflegekasse (SGB XI)" });
                // A catalogue with its own entry (5 standard entries plus `XY 1`, 6 in total) must
                // get no retrofitted entries and keep its 6 entries.
                Pruefe(Leistungskatalog.StandardNachruesten(eigen) == 0 && eigen.Katalog.Count == 6,
                    "eigener Katalog bleibt unberührt");
                // A data set with empty billing settings. The dialog must still offer at least 25
                // entries and show the notice that the standard catalogue was filled in.
                LeistungAuswahlFenster leerDlg = new LeistungAuswahlFenster(
                    new Datenbestand { Abrechnung = new AbrechnungsEinstellungen() }, "", "", "", "Leistungen: leerer Katalog");
                Zeigen(leerDlg, 0, 0);
                Pruefe(leerDlg.Zeilen.Count >= 25, $"Auswahl mit leerem Katalog zeigt trotzdem Leistungen ({leerDlg.Zeilen.Count})");
                Pruefe(leerDlg.LeerText.Visibility == Visibility.Visible, "Hinweis „Standard-Katalog eingetragen“ sichtbar");
                Bild(leerDlg, "fenster_leistungen_leerer_katalog");
                leerDlg.Close();
            }
        }
        catch (Exception ex)
        {
            // Sections 3 to 8 don't set `_schritt`, so a failure there is reported under the last
            // step name that was set.
            Fehler("Oberfläche", ex);
        }
        finally
        {
            // Runs after success and after failure, so the log always shows that the run ended.
            Zeile("Selbsttest beendet");
        }
    }
}
