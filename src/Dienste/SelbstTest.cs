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
        string vorlage = Path.Combine(Path.GetTempPath(), "PflegeApp_Selbsttest_" + Guid.NewGuid().ToString("N"));
        // This must happen before any step, because every later DatenSpeicher call works in this
        // folder.
        DatenSpeicher.Ordner = vorlage;
        Zeile($"PflegeApp – Selbsttest vom {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        Zeile("Datenordner (nur für den Test): " + vorlage);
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
        try { Directory.Delete(vorlage, true); } catch { }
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
            Pruefe(u.Fristen.All(f => f.Bereich != 9), "keine Pflegeplanungs-Fristen");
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
        AlleFenster(daten!);

        // ---------------- Fahrtenbuch ----------------
        Fahrtenbuch(daten);

        // ---------------- Handy-Verbindung ----------------
        Handy(daten);

        // ---------------- Teildienste und Tourenpartner ----------------
        Teildienste();

        // Runs last, after all other sections.
        DienstplanMitDatei();
    }
}
