/*
 * Runs a built-in self-test that sets up sample data in a throwaway temp folder, runs a fixed
 * sequence of checks and turns the outcome into a report file and a process exit code. Starten
 * prepares the shared state (output folder, data folder, binding-error listener, exception
 * handler), calls Ablauf and then always cleans up and shuts the application down. Ablauf runs the
 * checks in order through Schritt. Each check reads and may replace the shared local daten, so
 * later checks see the data left by earlier ones. The counters _fehler and _bindungsfehler decide
 * the exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static partial class Selbsttest
{
    /// <summary>
    /// Set to true at the start of Starten and not cleared there.
    /// </summary>
    public static bool Laeuft { get; private set; }

    /// <summary>
    /// Binding errors seen by the listener registered in Starten. The probe step in Ablauf restores
    /// its earlier value after counting on purpose.
    /// </summary>
    private static int _bindungsfehler;

    /// <summary>
    /// The same account is used for setup, every login check and the login after restoring a
    /// backup, so all of those must use this pair.
    /// </summary>
    private const string TestBenutzer = "selbsttest";
    private const string TestPasswort = "Selbsttest-2026!";

    /// <summary>
    /// Fixed values for the phone-connection checks, used as they stand. Starten and Ablauf do not
    /// read them.
    /// </summary>
    private const string HandyTestCode = "abcd-efgh-jklm-npqr-stuv";
    private const string HandyTestKennung = "5376c69aa8208fed10dff144d3f547f6";
    private const string HandyTestGeheimnis = "7e3dc1c1928c754e2348ebfaf36c2b74486a6888ce0bf034aedc706c87a86ffc";
    private const string HandyTestSchluessel = "fba4303424185dcea1d90d0bf485c91fb24104c464e738e8c89e4be86ad04b7e";
    private const string HandyTestVomHandy = "AQIDBAUGBwgJCgsMCox5PXsJdl7DI8l+lcdOyBlCM1FIwhgnguzhUgSqGefp0oJQHf4UG7lVfQQWuU322Pj55sJHPkS5a3lBtSug+6MH73o=";
    private const string HandyTestPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    /// <summary>
    /// The order matters. The data folder and the listeners are set before Ablauf runs. The report
    /// is written and the temp folder deleted only after every window is closed. Shutdown comes
    /// last so the exit code reflects all counted errors.
    /// </summary>
    public static void Starten(Application app, string ausgabeOrdner)
    {
        _ausgabe = ausgabeOrdner;
        Laeuft = true;
        ServerEinrichtung.Gesperrt = true;
        Directory.CreateDirectory(_ausgabe);
        // Errors while deleting old images are ignored so a locked file cannot stop the run.
        foreach (var alt in Directory.GetFiles(_ausgabe, "*.png")) { try { File.Delete(alt); } catch { } }

        // A new GUID per run gives every run its own empty data folder, so earlier runs or real
        // data are never reused.
        string tempOrdner = Path.Combine(Path.GetTempPath(), "PflegeApp_Selbsttest_" + Guid.NewGuid().ToString("N"));
        // This must happen before any step, because every later DatenSpeicher call works in this
        // folder.
        DatenSpeicher.Ordner = tempOrdner;
        Zeile($"PflegeApp – Selbsttest vom {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        Zeile("Datenordner (nur für den Test): " + tempOrdner);
        Zeile("");

        // Refresh comes before adding the listener. Setting the level to Error means only binding
        // errors reach BindungsLauscher.
        System.Diagnostics.PresentationTraceSources.Refresh();
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(new BindungsLauscher());
        System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level =
            System.Diagnostics.SourceLevels.Error;
        // Unhandled UI-thread exceptions are counted through Fehler and marked handled, so the
        // application keeps running and the remaining steps still execute.
        app.DispatcherUnhandledException += (_, e) =>
        { Fehler("unbehandelte Ausnahme", e.Exception); e.Handled = true; };

        try
        {
            // An exception that escapes Ablauf is recorded as an abort. Cleanup, the report and
            // the exit code still follow.
            Ablauf();
        }
        catch (Exception ex)
        {
            Fehler("Abbruch", ex);
        }

        // ToList takes a copy first, because closing a window removes it from app.Windows while
        // the loop is running.
        foreach (Window f in app.Windows.Cast<Window>().ToList())
        {
            try { f.Close(); } catch { }
        }

        Zeile("");
        Zeile($"ERGEBNIS: {_fehler} Fehler, {_bindungsfehler} Bindungsfehler, {_bildNummer} Bilder");
        // UTF8Encoding(true) writes a byte-order mark, so the report opens with the right
        // encoding.
        File.WriteAllText(Path.Combine(_ausgabe, "selbsttest.txt"), Bericht.ToString(), new UTF8Encoding(true));
        // Failure to delete the temp folder is ignored so the exit code is still set.
        try { Directory.Delete(tempOrdner, true); } catch { }
        // Example: 0 failures and 2 binding errors give exit code 1. Only 0 and 0 give exit code
        // 0.
        app.Shutdown(_fehler + _bindungsfehler == 0 ? 0 : 1);
    }

    /// <summary>
    /// daten and notfallCode are captured by the step lambdas and assigned inside them, so later
    /// steps read whatever an earlier step left there.
    /// </summary>
    private static void Ablauf()
    {
        Datenbestand? daten = null;
        string? notfallCode = null;

        // ---------------- Probe: der Bindungslauscher funktioniert ----------------
        Schritt("Probe: Erkennung von Bindungsfehlern funktioniert (absichtlicher Fehler)", () =>
        {
            // Shows a window with a binding to a property that does not exist, then checks that
            // the counter went up. The counter is then put back, so this deliberate error does not
            // fail the run.
            int vorher = _bindungsfehler;
            var tb = new TextBlock();
            tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("GibtEsNicht"));
            var f = new Window { Content = tb, DataContext = new object() };
            Zeigen(f, 200, 100);
            f.Close();
            bool erkannt = _bindungsfehler > vorher;
            _bindungsfehler = vorher;   // absichtlich – zaehlt nicht
            Pruefe(erkannt, "absichtlicher Bindungsfehler wurde erkannt");
        });

        // ---------------- Ersteinrichtung und Anmeldung ----------------
        Schritt("Ersteinrichtung mit Testdaten und Verschlüsselung", () =>
        {
            // The emergency code comes out through the first out parameter and is needed later by
            // the emergency-key step. The second out value is discarded.
            daten = DatenSpeicher.Einrichten("Selbsttest Leitung", TestBenutzer, TestPasswort,
                out notfallCode, out _);
            Pruefe(daten != null, "Daten wurden angelegt");
            Pruefe(File.Exists(DatenSpeicher.Datei), "Datei daten.pflege existiert");
            Zeile($"   {daten!.Patienten.Count} Patienten, {daten.Mitarbeiter.Count} Mitarbeiter, " +
                  $"{daten.Durchfuehrungen.Count} Leistungsnachweise");
        });
        // Without set-up data none of the later steps can run, so the run stops here.
        if (daten == null) return;

        // Vertraulichkeit auf der Platte: die Datei enthält keinen einzigen Namen im Klartext.
        Schritt("Datei enthält keine lesbaren Patientendaten", () =>
        {
            // The raw file is read as text and searched for each patient surname.
            string rohdaten = File.ReadAllText(DatenSpeicher.Datei);
            // Lange base64-artige Folgen werden vor der Suche ausgeblendet.
            string sichtbar = System.Text.RegularExpressions.Regex.Replace(rohdaten, @"[A-Za-z0-9+/=]{24,}", " ");
            foreach (Patient p in daten.Patienten)
            {
                // Only surnames of at least four characters are checked. Shorter ones are skipped.
                if (!string.IsNullOrWhiteSpace(p.Nachname) && p.Nachname.Length >= 4)
                    Pruefe(!sichtbar.Contains(p.Nachname), $"Name „{p.Nachname}“ ist nicht lesbar");
            }
        });

        Schritt("Anmelden mit falschem Passwort wird abgelehnt", () =>
        {
            // A wrong password must give null. The warning text is written to the report either
            // way.
            Pruefe(DatenSpeicher.Anmelden(TestBenutzer, "falsches-Passwort", out string warnung) == null, "Ablehnung");
            Zeile("   Meldung: " + warnung);
        });


        Schritt("Notfallschlüssel öffnet die Daten", () =>
        {
            // Uses the code captured during setup. Success means the same number of patients as
            // the set-up data.
            Datenbestand? ueberNotfall = DatenSpeicher.MitNotfallschluesselOeffnen(notfallCode!, out string warnung);
            Pruefe(ueberNotfall != null && ueberNotfall.Patienten.Count == daten!.Patienten.Count, "Öffnen " + warnung);
        });

        Schritt("Anmelden mit richtigem Passwort (Daten gleich nach Speichern/Laden)", () =>
        {
            Datenbestand? geladen = DatenSpeicher.Anmelden(TestBenutzer, TestPasswort, out string warnung);
            Pruefe(geladen != null, "Anmeldung " + warnung);
            if (geladen == null) return;
            Pruefe(geladen.Patienten.Count == daten!.Patienten.Count, "gleiche Patientenzahl");
            Pruefe(geladen.Durchfuehrungen.Count == daten.Durchfuehrungen.Count, "gleiche Leistungsnachweise");
            // From here on the freshly loaded data replaces the set-up data, so the rest of the
            // run works on what was read back from the file.
            daten = geladen;   // von hier an die geladenen, unabhaengigen Daten
        });

        Schritt("Speichern", () =>
        {
            // Saves twice in a row. The step then only checks that the file still exists.
            DatenSpeicher.Speichern(daten!);
            DatenSpeicher.Speichern(daten!);
            Pruefe(File.Exists(DatenSpeicher.Datei), "Datei gespeichert");
        });

        // ---------------- Prüfer ----------------
        Schritt("Hinweise (Prüfer, Verlaufs-Prüfer)", () =>
        {
            List<Hinweis> hinweise = Pruefer.PruefeAlle(daten!, DateTime.Now);
            Zeile($"   {hinweise.Count} Hinweise:");
            // Only the first 60 hints are written, to keep the report short. The count above still
            // shows the full number.
            foreach (Hinweis h in hinweise.Take(60))
                Zeile($"   [{h.StufeText}] {h.PatientName}: {h.Titel} – {h.Text}");
        });

        // Tourenplaner
        foreach (int tag in new[] { 0, 1, 2 })
        {
            // Today, tomorrow and the day after. datum is declared inside the loop, so each step
            // lambda keeps its own day.
            DateTime datum = DateTime.Today.AddDays(tag);
            Schritt($"Tourenplan {datum:dddd dd.MM.yyyy}", () =>
            {
                List<TourEinsatz> touren = Tourenplaner.Plane(daten!, datum);
                Zeile($"   {touren.Count} Einsätze");
                foreach (TourEinsatz e in touren.OrderBy(p => p.Beginn))
                {
                    string hinweis = string.Join(" ", new[] { e.Grund, e.Problem }.Where(t => !string.IsNullOrWhiteSpace(t)));
                    Zeile($"   {e.Uhrzeit,5}  {e.PatientName,-24} {e.MitarbeiterName,-22} {e.StatusText,-11} {hinweis}");
                }
            });
        }


        // vor 1 and then 0: the first day of the current month moved back one month, then the
        // current month itself.
        foreach (int vor in new[] { 1, 0 })
        {
            DateTime monat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-vor);
            Schritt($"Abrechnungs-Prüfung {monat:MMMM yyyy}", () =>
            {
                List<AbrechnungsZeile> zeilen = Abrechnungspruefer.Pruefe(daten!, monat);
                foreach (AbrechnungsZeile z in zeilen)
                    Zeile($"   {z.PatientName,-24} {z.Anzahl,3} Leistungen  {z.Status}  {string.Join(" | ", z.Probleme)}");
                foreach (string allgemein in Abrechnungspruefer.AllgemeineProbleme(daten!))
                    Zeile("   allgemein: " + allgemein);
                string csv = Abrechnungspruefer.Csv(zeilen, daten!.Einrichtung);
                // Counts the pieces after splitting on newline, so a trailing newline adds one to
                // the count.
                Zeile($"   CSV: {csv.Split('\n').Length} Zeilen");
            });
        }

        Schritt("PDL-Übersicht berechnen (Leitung)", () =>
        {
            // Both flags are true here. The checks below expect six tiles and deadlines in
            // ascending date order.
            UebersichtDaten u = Uebersicht.Berechnen(daten!, DateTime.Now, true, true, "Selbsttest Leitung");
            Zeile("   " + u.Gruss);
            foreach (Kennzahl k in u.Kennzahlen)
                Zeile($"   Kachel: {k.Titel} = {k.Wert} ({k.Text})");
            foreach (Hinweis h in u.Wichtigste)
                Zeile($"   Wichtig: [{h.StufeText}] {h.PatientName}: {h.Titel}");
            Zeile($"   … weitere Hinweise: {u.WeitereHinweise}");
            foreach (FristEintrag f in u.Fristen)
                Zeile($"   Frist: {f.DatumText,-10} {f.Titel} · {f.PatientName} · {f.Text}");
            foreach (AbwesendEintrag m in u.MitarbeiterAbwesend)
                Zeile($"   Mitarbeiter fehlt: {m.Name} – {m.Text}");
            foreach (AbwesendEintrag p in u.PatientenAbwesend)
                Zeile($"   Patient fehlt: {p.Name} – {p.Text}");
            Zeile("   " + u.AktenText);
            foreach (OffenerPunkt o in u.OffenePunkte)
                Zeile($"   Akte: {o.Anzahl} × {o.Titel} ({o.Namen})");
            Pruefe(u.Kennzahlen.Count == 6, "6 Kacheln für die Leitung");
            // The deadlines are sorted if their dates equal a sorted copy of the same dates.
            Pruefe(u.Fristen.Select(f => f.Datum).SequenceEqual(u.Fristen.Select(f => f.Datum).OrderBy(x => x)),
                "Fristen nach Datum sortiert");
        });

        // PDL-Übersicht für die Verwaltung: keine Gesundheits- und Pflegeplanungsangaben.
        Schritt("PDL-Übersicht für die Verwaltung (ohne Gesundheitsdaten)", () =>
        {
            // The first flag is false here. The checks expect no health hints, apart from
            // tour-plan hints, and no health gaps.
            UebersichtDaten u = Uebersicht.Berechnen(daten!, DateTime.Now, false, true, "Verwaltung");
            Pruefe(u.Wichtigste.All(h => h.Tourenplan || !Pruefer.GesundheitsReiter.Contains(h.Bereich)),
                "keine Gesundheits-Hinweise");
            Pruefe(u.OffenePunkte.All(o => !o.Gesundheit), "keine Gesundheits-Lücken");
            Pruefe(u.Fristen.All(f => f.Bereich != Pruefer.ReiterPflegeplanung), "keine Pflegeplanungs-Fristen");
            Zeile($"   {u.Wichtigste.Count} Hinweise, {u.Fristen.Count} Fristen, {u.OffenePunkte.Count} offene Punkte");
        });

        // Hilfskraft bekommt die reduzierte Übersicht, ohne Abrechnungs-Kontrolle.
        Schritt("PDL-Übersicht für Pflegehilfskraft (ohne Abrechnung)", () =>
        {
            // The second flag is false here. The check expects five tiles and none of them aimed
            // at billing.
            UebersichtDaten u = Uebersicht.Berechnen(daten!, DateTime.Now, true, false, "Hilfskraft");
            Pruefe(u.Kennzahlen.Count == 5 && u.Kennzahlen.All(k => k.Ziel != UebersichtZiel.Abrechnung),
                "keine Abrechnungs-Kachel");
        });

        // ---------------- Dienstplan ----------------
        Dienstplan(daten);

        // ---------------- Leistungskatalog und Rechnungen ----------------
        Schritt("Leistungskatalog: Nummern, Beträge und IBAN lesen", () =>
        {
            // Three numbers are expected from the mixed separators "+" and ";". Lower case without
            // a space must give the same key as "LK 1".
            Pruefe(Leistungskatalog.Nummern("LK 1 + LK 11; HKP 2").Count == 3, "drei Nummern erkannt");
            Pruefe(Leistungskatalog.Schluessel("lk1") == Leistungskatalog.Schluessel("LK 1"), "„lk1“ = „LK 1“");
            Pruefe(Geld.Lesen("22,50", out decimal mitKomma) && mitKomma == 22.50m, "22,50");
            // Worked cases: "1.497,00" and "1.497" both read as 1497, with the dot as thousands
            // separator. "0.06" reads as 0.06, with the dot as decimal point.
            Pruefe(Geld.Lesen("1.497,00", out decimal mitTausender) && mitTausender == 1497m, "1.497,00");
            Pruefe(Geld.Lesen("0.06", out decimal mitPunkt) && mitPunkt == 0.06m, "0.06");
            Pruefe(Geld.Lesen("1.497", out decimal nurTausender) && nurTausender == 1497m, "1.497");
            // The two IBANs differ only in the last digit, so exactly one of them passes the
            // check-digit test.
            Pruefe(Iban.Gueltig("DE89 3704 0044 0532 0130 00") && !Iban.Gueltig("DE89 3704 0044 0532 0130 01"), "IBAN-Prüfziffer");
            Pruefe(daten!.Abrechnung.Katalog.Count > 10, "Beispielkatalog vorhanden");
        });

        // First day of the previous month. It is used for computing, issuing and cancelling
        // invoices below.
        DateTime vormonat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        Schritt($"Rechnungen berechnen ({vormonat:MMMM yyyy})", () =>
        {
            List<Rechnungsentwurf> entwuerfe = Rechnungsrechner.Berechnen(daten!, vormonat);
            Pruefe(entwuerfe.Count > 0, "es gibt Rechnungsentwürfe");
            foreach (Rechnungsentwurf r in entwuerfe)
            {
                Zeile($"   {r.PatientName,-22} {r.Pflegegrad,-5} gesamt {r.GesamtText,12} · Pflegekasse {r.PflegekasseText,12} · " +
                      $"Krankenkasse {r.KrankenkasseText,10} · Patient {r.PatientText,10} · {r.Status} ({r.Probleme.Count} Punkte)");
                foreach (string problem in r.Probleme.Take(3))
                    Zeile("      - " + problem);
                if (!r.NichtMoeglich)
                {
                    // Invariants for every possible draft: the three shares add up to the total,
                    // the care-insurance share stays within the maximum, and no share is negative.
                    Pruefe(r.BetragPflegekasse + r.BetragKrankenkasse + r.BetragPatient == r.Gesamt,
                        r.PatientName + ": Summe der drei Rechnungen = Leistungen gesamt");
                    Pruefe(r.KassePflege <= r.Hoechstbetrag, r.PatientName + ": Pflegekasse höchstens Höchstbetrag");
                    Pruefe(r.BetragPatient >= 0m && r.BetragKrankenkasse >= 0m && r.BetragPflegekasse >= 0m,
                        r.PatientName + ": keine negativen Beträge");
                    foreach (Rechnung rechnung in r.Rechnungen)
                        Pruefe(rechnung.Summen.Where(s => s.Fett).Select(s => s.Betrag).DefaultIfEmpty(-1m).Last() == rechnung.Betrag,
                            r.PatientName + ": Rechnungsbetrag an " + rechnung.Empfaenger + " = Summenzeile");
                }
            }
        });

        Schritt("Rechnungen ausstellen, doppelt verhindern, stornieren, neu ausstellen", () =>
        {
            // First needs a patient with this surname in the sample data.
            Patient patient = daten!.Patienten.First(p => p.Nachname == "Mustermann");
            List<Rechnung>? erste = Rechnungsrechner.Ausstellen(daten, Rechnungsrechner.Berechnen(daten, patient, vormonat), "Selbsttest");
            Pruefe(erste != null && erste.Count > 0, "Rechnungen ausgestellt");
            if (erste == null || erste.Count == 0) return;
            Zeile("   Nummern: " + string.Join(", ", erste.Select(r => r.Nummer)));
            Pruefe(erste.Select(r => r.Nummer).Distinct().Count() == erste.Count, "Nummern eindeutig");
            // Issuing the same patient and month again must return null.
            Pruefe(Rechnungsrechner.Ausstellen(daten, Rechnungsrechner.Berechnen(daten, patient, vormonat), "Selbsttest") == null,
                "zweites Ausstellen für denselben Monat wird verhindert");
            foreach (Rechnung r in erste)
                Rechnungsrechner.Stornieren(r, "Selbsttest");
            // After cancelling, issuing again must give the same number of invoices, with numbers
            // never used before.
            List<Rechnung>? neu = Rechnungsrechner.Ausstellen(daten, Rechnungsrechner.Berechnen(daten, patient, vormonat), "Selbsttest");
            Pruefe(neu != null && neu.Count == erste.Count, "nach Storno neu ausgestellt");
            Pruefe(neu != null && neu.All(r => erste.All(x => x.Nummer != r.Nummer)), "neue Nummern");
            if (neu != null && neu.Count > 0)
                neu[0].BezahltAm = DateTime.Today;
            // Issues every remaining possible draft not yet issued, then saves, so later steps
            // work with a filled invoice list.
            foreach (Rechnungsentwurf entwurf in Rechnungsrechner.Berechnen(daten, vormonat).Where(x => !x.NichtMoeglich && !x.SchonErstellt))
                Rechnungsrechner.Ausstellen(daten, entwurf, "Selbsttest");
            DatenSpeicher.Speichern(daten);
            Zeile($"   Rechnungsausgang: {daten.Rechnungen.Count} Rechnungen, davon offen {daten.Rechnungen.Count(r => r.IstOffen)}");
        });

        // ---------------- Datensicherung ----------------
        string sicherungsOrdner = Path.Combine(DatenSpeicher.Ordner, "Sicherungstest");
        string? sicherung = null;
        Schritt("Datensicherung: sichern, prüfen, aufräumen", () =>
        {
            Directory.CreateDirectory(sicherungsOrdner);
            bool abgelehnt = false;
            // Backing up into the data folder itself must throw InvalidOperationException. Any
            // other exception is not caught here.
            try
            {
                Sicherungsdienst.Sichern(daten!, DatenSpeicher.Ordner);
            }
            catch (InvalidOperationException)
            {
                abgelehnt = true;
            }
            Pruefe(abgelehnt, "Sichern in den Datenordner selbst wird abgelehnt");
            daten!.Sicherung.Ordner = sicherungsOrdner;
            // The target folder is passed as null after daten.Sicherung.Ordner was set to the test
            // folder. The checks that follow look for the file there.
            sicherung = Sicherungsdienst.Sichern(daten, null);
            Pruefe(File.Exists(sicherung), "Sicherungsdatei angelegt");
            Pruefe(DatenSpeicher.IstGueltigeDatei(sicherung, out string meldung, out int anzahl) && anzahl > 0,
                "Sicherung lesbar " + meldung);
            Pruefe(daten.Sicherung.Letzte.HasValue && string.IsNullOrEmpty(daten.Sicherung.LetzterFehler), "Zeitpunkt gemerkt");
            Pruefe(!Sicherungsdienst.AutomatischFaellig(daten.Sicherung), "heute nicht noch einmal automatisch");
            // Adds five extra copies with older-looking names. After cleanup with a limit of 3,
            // three files must remain and the real backup must be listed first.
            for (int nr = 1; nr <= 5; nr++)
                File.Copy(sicherung, Path.Combine(sicherungsOrdner, $"PflegeApp_Sicherung_2020-01-0{nr}_000000.pflege"));
            Sicherungsdienst.Aufraeumen(sicherungsOrdner, 3);
            List<SicherungsDatei> dateien = Sicherungsdienst.Auflisten(sicherungsOrdner);
            Pruefe(dateien.Count == 3 && dateien[0].Pfad == sicherung, "nach dem Aufräumen 3 Sicherungen, die neueste bleibt");
            Zeile("   " + Sicherungsdienst.Zustand(daten.Sicherung, out bool warnung) + (warnung ? " (Warnung)" : ""));
        });

        Schritt("Datensicherung: wiederherstellen", () =>
        {
            if (sicherung == null)
            {
                Pruefe(false, "keine Sicherung vorhanden");
                return;
            }
            int patientenVorher = daten!.Patienten.Count;
            // Adds a patient and saves after the backup was made. A successful restore must bring
            // back the earlier patient count without this patient.
            daten.Patienten.Add(new Patient { Vorname = "Nach", Nachname = "Sicherung" });
            DatenSpeicher.Speichern(daten);
            Sicherungsdienst.Wiederherstellen(sicherung, true);
            // After restoring, DatenSpeicher must be locked. The Speichern call that follows is
            // made while locked, and the lock is then lifted so the login can read the restored
            // file.
            Pruefe(DatenSpeicher.Gesperrt, "Programm schreibt bis zum Neustart nichts mehr");
            DatenSpeicher.Speichern(daten);
            DatenSpeicher.Gesperrt = false;
            Datenbestand? wiederhergestellt = DatenSpeicher.Anmelden(TestBenutzer, TestPasswort, out string warnung);
            Pruefe(wiederhergestellt != null && wiederhergestellt.Patienten.Count == patientenVorher,
                "Stand der Sicherung ist wieder da " + warnung);
            // Exactly one copy of the state before the restore must be kept in the data folder.
            Pruefe(Directory.GetFiles(DatenSpeicher.Ordner, "daten_vor_wiederherstellung_*.pflege").Length == 1,
                "alter Stand wurde aufbewahrt");
            if (wiederhergestellt != null)
                daten = wiederhergestellt;
        });

        // ---------------- Ausdrucke ----------------
        Ausdrucke(daten!);

        // ---------------- Seitenprüfung aller Fenster ----------------
        Selbsttest.daten = daten!;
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
        Schritt("Hauptfenster, Tourenplan, Quittieren, Dienstplan und Dienstplan-Einstellungen", Fenster);
        Schritt("Fenster: Touren, Abrechnung, Leistungen, Sicherung, Ausfall, Mitarbeiter, Einstellungen, Benutzer, Plantafel, Aufnahme",
            () => Ausfuehren(daten!, () => DatenSpeicher.Speichern(daten!)));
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
        Schritt("Blanko-Start: Patienten weg, Mitarbeiter und Touren bleiben", Blankostart);
        MehrplatzTesten(daten!);
        BesetzungTesten(daten!);
        BueroTesten(daten!);

        // ---------------- Fahrtenbuch ----------------
        Schritt("Fahrtenbuch: km-Kette, Prüfung, Ändern und Stornieren", () => Fahrtenbuch(daten!));
        Schritt("Fahrtenbuch-Fenster und Fahrt-Maske", () => Fahrtenfenster(daten!));
        Schritt("Fahrtenbuch drucken", () => Fahrtenbuchdruck(daten!));

        // ---------------- Handy-Verbindung ----------------
        Schritt("Handy: Anmeldecode, Büro-Schlüssel und Verschlüsselung", Handyeinstieg);
        Handy(daten);

        // ---------------- Teildienste und Tourenpartner ----------------
        Schritt("Teildienste und Tourenpartner", Teildienste);

        // Runs last, after all other sections.
        DienstplanMitDatei();
    }

    /// <summary>
    /// Die Dienstplan-Schritte. Die ersten arbeiten auf daten, in dem der Vormonat, der laufende
    /// und der nächste Monat schon geplant sind; die letzten bauen sich eigene Daten.
    /// </summary>
    private static void Dienstplan(Datenbestand daten)
    {
        DateTime monat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Schritt("Schichten: Zeiten, Nacht, geteilter Dienst und Verfügbarkeit", () => Regeln(daten));
        Schritt($"Dienstplan {monat:MMMM yyyy}: geplant und geprüft", () => Dienstplanung(daten, monat));

        var touren = new Tourentest { e = daten.Dienstplanung, daten = daten, monat = monat, ende = monat.AddMonths(1).AddDays(-1) };
        Schritt("Touren als Dienste: Kürzel, Teildienste und Tage", touren.TourenPruefen);
        Selbsttest.daten = daten;
        Schritt("Dienstplan mit Touren: jede Tour besetzt, Tourenplan folgt dem Dienstplan", Tourenpruefung);
        Schritt("Touren: Wochentage, Umbenennen und Tourenliste", TourenDruck);

        var test = new Monatstest { daten = daten, naechster = monat.AddMonths(1), monat = monat };
        Schritt($"Dienstplan {monat.AddMonths(1):MMMM yyyy} planen", test.NaechsterMonatPlanen);
        Schritt("Dienstplan: vorhandene Dienste bleiben beim Lücken-Füllen", test.VorhandeneDiensteBleiben);
        Schritt("Dienstplan: größerer Betrieb mit 45 Mitarbeitern", test.GrosserBetrieb);
        Schritt("Dienstplan: Einspringer für eine Lücke", test.Einspringer);
        Schritt("Dienstplan: Bedarf aus dem Tourenplan", test.BedarfAusTouren);
        Schritt("Dienstplan: Urlaubskonto", test.Urlaubskonto);

        Schritt("Feiertage, Arbeitstage und Monatssoll", Feiertagstest);
        DienstplanRhythmus();
        DienstplanMehrPersonal();
    }

    /// <summary>
    /// Die Handy-Schritte in fester Reihenfolge: Paket, Meldungen, Büroseite. Die späteren
    /// entfallen, wenn der erste keinen Fahrer oder Zugang liefert.
    /// </summary>
    private static void Handy(Datenbestand daten)
    {
        HandyKrypto.Ableitung? ableitung = null;
        Mitarbeiter? fahrer = null;
        HandyZugang? zugang = null;
        DateTime heute = DateTime.Today;
        Schritt("Handy: Paket bauen, prüfen, verschlüsseln", () =>
        {
            ableitung = HandyKrypto.Ableiten(HandyTestCode);
            (fahrer, zugang) = Handy(ableitung, daten, heute);
        });
        if (ableitung == null || fahrer == null || zugang == null) return;
        Schritt("Handy: Meldungen und Abgleich", () => Meldungen(ableitung!, daten, fahrer!, zugang!, heute));
        Schritt("Handy: Büroseite mit angemeldetem Handy", () => BuroHandy(daten, fahrer!, zugang!));
    }
}
