/*
 * Builds every printout from the sample data, breaks each one into pages with a header and footer,
 * and saves the first page as an image. A table of names and builder delegates drives most of
 * this, and each entry becomes its own named step. Monthly duty plans are then checked for their
 * office or staff content and for landscape width. Every patient's full record, emergency sheet
 * and medication plan is paged through completely. Last, the print preview window is opened on a
 * patient list, captured as an image and closed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Runtime.ExceptionServices;
using System.Linq;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    public static partial class Selbsttest
    {
        /// <summary>Ausdrucke bauen und je Ausdruck seitenweise umbrechen.</summary>
        private static void Ausdrucke(Datenbestand daten)
        {
            // Prefers the patient named Mustermann and otherwise takes the first one; with no
            // patients this is null, and the record printouts at the end of the table are left
            // out.
            var erster = daten.Patienten.FirstOrDefault(p => p.Nachname == "Mustermann") ?? daten.Patienten.FirstOrDefault();
            // First day of the current month. On the 17th of a month this is the 1st, and
            // AddMonths(-1) gives the 1st of the previous month for drafts and service records.
            var monat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

            // Each entry holds a delegate, so a document is only built when its step runs inside
            // Schritt, not while the table is filled. The invoice entries use Take(1), and Take(3)
            // for the draft, so they pass an empty list when no invoice matches.
            var liste = new List<(string Name, Func<FlowDocument> Bauen)>
            {
                ("PDL-Übersicht", () => Vorlagen.PdlUebersicht(Uebersicht.Berechnen(daten, DateTime.Now, true, true, "Selbsttest Leitung"))),
                ("Preisliste", () => Vorlagen.Preisliste(daten.Abrechnung, daten.Einrichtung)),
                ("Rechnungsentwurf", () => Vorlagen.Rechnungen(
                    Rechnungsrechner.Berechnen(daten, monat.AddMonths(-1)).Where(x => !x.NichtMoeglich)
                        .SelectMany(x => x.Rechnungen).Take(3).ToList(), daten.Einrichtung, daten.Abrechnung, true)),
                ("Rechnung Pflegekasse", () => Vorlagen.Rechnungen(
                    daten.Rechnungen.Where(r => r.Empfaenger == "Pflegekasse" && !r.Storniert).Take(1).ToList(), daten.Einrichtung, daten.Abrechnung, false)),
                ("Rechnung Krankenkasse", () => Vorlagen.Rechnungen(
                    daten.Rechnungen.Where(r => r.Empfaenger == "Krankenkasse" && !r.Storniert).Take(1).ToList(), daten.Einrichtung, daten.Abrechnung, false)),
                ("Rechnung Patient", () => Vorlagen.Rechnungen(
                    daten.Rechnungen.Where(r => r.Empfaenger == "Patient / Selbstzahler" && !r.Storniert).Take(1).ToList(), daten.Einrichtung, daten.Abrechnung, false)),
                ("Rechnung storniert", () => Vorlagen.Rechnungen(
                    daten.Rechnungen.Where(r => r.Storniert).Take(1).ToList(), daten.Einrichtung, daten.Abrechnung, false)),
                ("Rechnungsausgang", () => Vorlagen.Rechnungsliste(daten.Rechnungen.ToList(), "Rechnungsausgang")),
                ("Patientenliste", () => Vorlagen.Patientenliste(daten.Patienten.ToList(), "alle")),
                ("Hinweise", () => Vorlagen.Hinweisliste(Pruefer.PruefeAlle(daten, DateTime.Now))),
                ("Druckprotokoll", () => Vorlagen.Druckprotokoll(daten.Druckprotokoll)),
                ("Aufnahmebogen leer", () => Vorlagen.AufnahmebogenLeer()),
                ("Tourenplan heute", () => Vorlagen.Tourenplan(DateTime.Today, Tourenplaner.Plane(daten, DateTime.Today))),
                ("Tourenplan morgen", () => Vorlagen.Tourenplan(DateTime.Today.AddDays(1), Tourenplaner.Plane(daten, DateTime.Today.AddDays(1)))),
                ("Leistungsnachweise Vormonat", () => Vorlagen.Leistungsnachweise(
                    Abrechnungspruefer.Pruefe(daten, monat.AddMonths(-1)).Where(z => z.Anzahl > 0)
                        .Select(z => (z.Patient, z.Leistungen)).ToList(), monat.AddMonths(-1), daten.Einrichtung)),
                ("Leistungsnachweise dieser Monat", () => Vorlagen.Leistungsnachweise(
                    Abrechnungspruefer.Pruefe(daten, monat).Where(z => z.Anzahl > 0)
                        .Select(z => (z.Patient, z.Leistungen)).ToList(), monat, daten.Einrichtung)),
                ("Abrechnung Prüfliste", () => Vorlagen.AbrechnungsPruefliste(
                    Abrechnungspruefer.Pruefe(daten, monat), Abrechnungspruefer.AllgemeineProbleme(daten), monat)),
                ("Dienstplan Woche", () => Vorlagen.DienstplanWoche(daten, DateTime.Today)),
                ("Dienstplan persönlich", () => Vorlagen.DienstplanPersoenlich(daten, monat, daten.Mitarbeiter.Take(3))),
                ("Übergabe", () => Vorlagen.Uebergabe(daten, Pruefer.PruefeAlle(daten, DateTime.Now), DateTime.Now.AddHours(-24))),
                ("Zugriffsprotokoll", () => Vorlagen.Zugriffsprotokoll(daten.Zugriffsprotokoll)),
                ("Notfallschlüssel", () => Vorlagen.Notfallschluessel("ABCD-EFGH-JKLM-NPQR-STUV-WXYZ", daten.Einrichtung.Name)),
                ("Anmeldezettel Handy-App", () => Vorlagen.Anmeldezettel("Anna Beispiel", "ABCD-EFGH-JKLM-NPQR-STUV",
                    HandyAbgleich.AppAdresse("https://pflegedienst.example/api.php"), daten.Einrichtung.Name, "anna")),
            };

            if (erster != null)
            {
                // Adds one record printout for every AkteBereich value, all for the same chosen
                // patient.
                foreach (AkteBereich bereich in Enum.GetValues(typeof(AkteBereich)))
                {
                    liste.Add(("Akte " + bereich, () => Vorlagen.Akte(erster, bereich)));
                }
                liste.Add(("Notfallblatt", () => Vorlagen.Notfallblatt(erster)));
                liste.Add(("Medikamentenplan", () => Vorlagen.Medikamentenplan(erster)));
            }

            // Each printout is paged on A4 with the shown margin, and its name is used in the
            // header and in the image file name.
            foreach (var (name, bauen) in liste)
            {
                Schritt("Ausdruck: " + name, () =>
                {
                    var d = bauen();
                    var pag = new KopfFussPaginator(d, A4, Seitenrand, daten.Einrichtung.Name, name, "Selbsttest · Seite");
                    // Reading PageCount makes the paginator lay out the document. The check and
                    // the guard below keep GetPage(0) from being called on a document with no
                    // pages.
                    int n = pag.PageCount;
                    Pruefe(n > 0, "mindestens eine Seite");
                    Zeile($"   {n} Seite(n)");
                    if (n > 0) SeiteSpeichern(pag.GetPage(0), "druck_" + name);
                });
            }

            // Dienstplan als Monatsplan im Querformat.
            foreach (int plus in new[] { 0, 1 })
            {
                // With plus 0 this is the current month in the staff version; with plus 1 it is
                // next month in the office version. One run covers both variants.
                var dienstMonat = monat.AddMonths(plus);
                bool buero = plus == 1;
                Schritt($"Ausdruck: Dienstplan {dienstMonat:MMMM yyyy} (quer, {(buero ? "Büro" : "für die Mitarbeiter")})", () =>
                {
                    var d = Vorlagen.DienstplanMonat(daten, dienstMonat, buero);
                    // Takes the document's whole plain text, so the checks below can look for the
                    // column words.
                    string text = new TextRange(d.ContentStart, d.ContentEnd).Text;
                    // The equality requires the word to match the variant: the office version must
                    // contain it and the staff version must not.
                    Pruefe(buero == text.Contains("Besetzung"), buero ? "Büro-Fassung mit Besetzung" : "Mitarbeiter-Fassung ohne Besetzung");
                    Pruefe(buero == text.Contains("Soll"), buero ? "Büro-Fassung mit Soll/Plan" : "Mitarbeiter-Fassung ohne Stunden-Spalten");
                    // Passing true gives the page size and margin used for the landscape check
                    // below.
                    var seite = DruckVorschauFenster.Seite(true);
                    var pag = new KopfFussPaginator(d, seite, DruckVorschauFenster.Rand(true), daten.Einrichtung.Name, "Dienstplan", "Selbsttest · Seite");
                    int n = pag.PageCount;
                    Pruefe(n > 0, "mindestens eine Seite");
                    // Accepts the page as landscape when its width is within 1.0 of 1122.5.
                    Pruefe(Math.Abs(pag.PageSize.Width - 1122.5) < 1.0, "Seite ist quer");
                    Zeile($"   {n} Seite(n)");
                    // Every page is fetched so that the whole layout runs, but only the first page
                    // is saved.
                    for (int i = 0; i < n; i++)
                    {
                        var seitePage = pag.GetPage(i);
                        if (i == 0) SeiteSpeichern(seitePage, $"druck_Dienstplan_Monat_{plus}");
                    }
                });
            }

            // Akte komplett, Notfallblatt, Medikamentenplan für jeden Patienten seitenweise umbrechen
            foreach (var p in daten.Patienten)
            {
                // One step per patient. Header, title and footer are left empty, and every page of
                // the three documents is fetched without any further checks.
                Schritt("Komplette Akte, Notfallblatt, Medikamentenplan: " + p.Anzeigename, () =>
                {
                    foreach (var d in new[] { Vorlagen.Akte(p, AkteBereich.Alles), Vorlagen.Notfallblatt(p), Vorlagen.Medikamentenplan(p) })
                    {
                        var pag = new KopfFussPaginator(d, A4, Seitenrand, "", "", "");
                        for (int i = 0; i < pag.PageCount; i++) pag.GetPage(i);
                    }
                });
            }

            // Das Druckvorschau-Fenster mit geladenem Dokument öffnen
            Schritt("Druckvorschau-Fenster", () =>
            {
                var doc = Vorlagen.Patientenliste(daten.Patienten.ToList(), "alle");
                // Opens the preview on a fresh patient list, with the data passed in as well.
                var fenster = new DruckVorschauFenster(doc, "Patientenliste", null, daten);
                // The window is shown at 1100 by 900 before the image is taken, then closed, so it
                // does not stay open after the test.
                Zeigen(fenster, 1100, 900);
                Bild(fenster, "fenster_druckvorschau");
                fenster.Close();
            });
        }
    }
}
