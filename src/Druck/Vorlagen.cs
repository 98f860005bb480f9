/*
 * Builds WPF FlowDocuments for printing: a patient record (whole or one section), an emergency
 * sheet, a medication plan and a patient list. Each public method starts a fresh document with
 * Neu, then appends blocks in print order by calling private section builders and shared helpers
 * such as Titel, Ueberschrift, Felder, Tabelle and Keine. The section builders only append to the
 * document they are given and return nothing, so the order of calls is the order on paper. Akte
 * and Medikamentenplan reuse the same section builders, so a change to one section shows up in
 * every document that calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

/// <summary>
/// Baut Dokument-Vorlagen für den Druck. Jede Funktion liefert ein fertiges FlowDocument,
/// das im Vorschaufenster gezeigt oder direkt gedruckt wird.
/// </summary>
public static partial class Vorlagen
{
    /// <summary>
    /// Maps a section to the heading text used in titles; Alles and any value without its own arm
    /// fall to the default "Patientenakte".
    /// </summary>
    public static string BereichName(AkteBereich bereich) => bereich switch
    {
        AkteBereich.Stammdaten => "Stammdaten",
        AkteBereich.Kontakte => "Kontakte und Angehörige",
        AkteBereich.Diagnosen => "Diagnosen und Allergien",
        AkteBereich.Medikamente => "Medikamente",
        AkteBereich.Vitalwerte => "Vitalwerte",
        AkteBereich.Verordnungen => "Verordnungen",
        AkteBereich.Besuchszeiten => "Besuchszeiten",
        AkteBereich.Abwesenheiten => "Abwesenheiten",
        AkteBereich.Berichte => "Pflegeberichte",
        AkteBereich.Pflegeplanung => "Pflegeplanung (SIS)",
        AkteBereich.Wunden => "Wunddokumentation",
        _ => "Patientenakte",
    };

    /// <summary>Komplette Patientenakte oder ein einzelner Bereich.</summary>
    public static FlowDocument Akte(Patient p, AkteBereich bereich)
    {
        // Every call builds a new document, so no state is shared between printouts.
        var doc = Neu();
        // The subtitle joins the section name and the patient's Kopfzeile, e.g. "Medikamente · "
        // followed by that header text.
        string bereichName = bereich == AkteBereich.Alles ? "Patientenakte" : BereichName(bereich);
        doc.Blocks.Add(Titel(p.VollerName, bereichName + " · " + p.Kopfzeile));

        // The order of these checks fixes the print order of a full record; Pflegeplanung and
        // Wunden come before Berichte, unlike the order in BereichName. For a single section
        // exactly one branch runs, after the title.
        bool alle = bereich == AkteBereich.Alles;
        if (alle || bereich == AkteBereich.Stammdaten) Stammdaten(doc, p);
        if (alle || bereich == AkteBereich.Kontakte) Kontakte(doc, p);
        if (alle || bereich == AkteBereich.Diagnosen) Diagnosen(doc, p);
        if (alle || bereich == AkteBereich.Medikamente) Medikamente(doc, p);
        if (alle || bereich == AkteBereich.Vitalwerte) Vitalwerte(doc, p);
        if (alle || bereich == AkteBereich.Verordnungen) Verordnungen(doc, p);
        if (alle || bereich == AkteBereich.Besuchszeiten) Besuchszeiten(doc, p);
        if (alle || bereich == AkteBereich.Abwesenheiten) Abwesenheiten(doc, p);
        if (alle || bereich == AkteBereich.Pflegeplanung) PflegeplanungTeil(doc, p);
        if (alle || bereich == AkteBereich.Wunden) WundenTeil(doc, p);
        if (alle || bereich == AkteBereich.Berichte) Berichte(doc, p);
        return doc;
    }

    private static void Stammdaten(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Stammdaten"));
        // Felder takes label/value pairs; date and status are formatted here, e.g. an inactive
        // patient shows "inaktiv".
        doc.Blocks.Add(Felder(
            ("Name", p.VollerName),
            ("Geburtsdatum", p.GeburtsdatumText),
            ("Geschlecht", p.Geschlecht),
            ("Adresse", p.AdresseEinzeilig),
            ("Telefon", p.Telefon),
            ("Zugang / Schlüssel", p.Zugang),
            ("Versorgungsart", p.Versorgungsart),
            ("Pflegegrad", p.PflegegradText),
            ("Krankenkasse", p.Krankenkasse),
            ("Versichertennummer", p.Versichertennummer),
            ("Aufnahme am", p.Aufnahmedatum.ToString("dd.MM.yyyy")),
            ("Status", p.Aktiv ? "aktiv (in Versorgung)" : "inaktiv"),
            ("Hausarzt", Verbinde(p.HausarztName, p.HausarztTelefon)),
            ("Besonderheiten", p.Besonderheiten)));
    }

    private static void Kontakte(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Kontakte und Angehörige"));
        // The heading is always printed; with no contacts a note replaces the table and the method
        // returns early.
        if (p.Kontakte.Count == 0) { doc.Blocks.Add(Keine("Keine Kontakte eingetragen.")); return; }
        // Each row has one cell per header, and the width array has one number per header; all
        // three must stay the same length when adding a column.
        doc.Blocks.Add(Tabelle(
            new[] { "Name", "Beziehung", "Telefon", "Notfall", "Auskunft" },
            new[] { 3.0, 2.0, 2.4, 1.0, 1.1 },
            p.Kontakte.Select(k => new[] { k.Name, k.Beziehung, k.Telefon, JaNein(k.Notfallkontakt), JaNein(k.DarfAuskunft) }),
            3.0));
    }

    private static void Diagnosen(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Diagnosen und Allergien"));
        // The allergy box comes before the empty check, so allergies still print when no diagnoses
        // exist.
        doc.Blocks.Add(AllergieKasten(p));
        if (p.Diagnosen.Count == 0) { doc.Blocks.Add(Keine("Keine Diagnosen eingetragen.")); return; }
        doc.Blocks.Add(Tabelle(
            new[] { "Diagnose", "ICD-10", "Seit" },
            new[] { 5.0, 1.4, 1.4 },
            p.Diagnosen.Select(d => new[] { d.Bezeichnung, d.IcdCode, d.Seit }),
            3.0));
    }

    private static void Medikamente(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Medikamente"));
        // Medications are split on Bedarf: scheduled ones get the four daily time columns,
        // on-demand ones get a shorter table of their own.
        var regulaer = p.Medikamente.Where(m => !m.Bedarf).ToList();
        var bedarf = p.Medikamente.Where(m => m.Bedarf).ToList();
        // Only when both lists are empty is the note printed; otherwise each table appears only if
        // its list has entries.
        if (regulaer.Count == 0 && bedarf.Count == 0) { doc.Blocks.Add(Keine("Keine Medikamente eingetragen.")); return; }
        if (regulaer.Count > 0)
            doc.Blocks.Add(Tabelle(
                new[] { "Medikament", "Stärke", "Morgens", "Mittags", "Abends", "Nachts", "Hinweis" },
                new[] { 3.0, 1.6, 1.15, 1.15, 1.15, 1.15, 2.6 },
                regulaer.Select(m => new[] { m.Name, m.Staerke, m.Morgens, m.Mittags, m.Abends, m.Nachts, m.Hinweis }),
                3.0));
        if (bedarf.Count > 0)
        {
            // The sub-heading for on-demand medication is printed only together with its table.
            doc.Blocks.Add(Absatz("Bedarfsmedikation", null, 13, fett: true));
            doc.Blocks.Add(Tabelle(
                new[] { "Medikament", "Stärke", "Hinweis / Anordnung" },
                new[] { 3.0, 1.6, 6.0 },
                bedarf.Select(m => new[] { m.Name, m.Staerke, m.Hinweis }),
                3.0));
        }
    }

    private static void Vitalwerte(FlowDocument doc, Patient p)
    {
        // The heading promises at most 40; the descending sort before Take(40) keeps the newest 40
        // readings.
        doc.Blocks.Add(Ueberschrift("Vitalwerte (neueste zuerst, höchstens 40)"));
        if (p.Vitalwerte.Count == 0) { doc.Blocks.Add(Keine("Keine Messwerte eingetragen.")); return; }
        // Missing values print as "–". Blood pressure needs a systolic value: 120 with no
        // diastolic gives "120/–", while no systolic gives "–" even if a diastolic exists. Weight
        // 72 gives "72.0 kg"; the decimal separator follows the current culture.
        doc.Blocks.Add(Tabelle(
            new[] { "Zeitpunkt", "Gewicht", "Blutdruck", "Puls", "BZ", "Temp.", "Schmerz", "Bemerkung" },
            new[] { 1.8, 1.0, 1.3, 0.8, 0.8, 0.8, 0.9, 2.8 },
            p.Vitalwerte.OrderByDescending(v => v.Zeitpunkt).Take(40).Select(v => new[]
            {
                v.Zeitpunkt.ToString("dd.MM.yy HH:mm"),
                v.Gewicht.HasValue ? v.Gewicht.Value.ToString("0.0") + " kg" : "–",
                v.Systolisch.HasValue ? $"{v.Systolisch}/{(v.Diastolisch.HasValue ? v.Diastolisch.ToString() : "–")}" : "–",
                v.Puls.HasValue ? v.Puls.ToString() : "–",
                v.Blutzucker.HasValue ? v.Blutzucker.ToString() : "–",
                v.Temperatur.HasValue ? v.Temperatur.Value.ToString("0.0") : "–",
                v.Schmerz.HasValue ? v.Schmerz.ToString() : "–",
                v.Bemerkung
            }),
            3.0));
    }

    private static void Verordnungen(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Verordnungen"));
        if (p.Verordnungen.Count == 0) { doc.Blocks.Add(Keine("Keine Verordnungen eingetragen.")); return; }
        doc.Blocks.Add(Tabelle(
            new[] { "Art", "Leistung", "Von", "Bis", "Arzt", "Genehmigt" },
            new[] { 1.8, 3.0, 1.3, 1.3, 2.2, 1.2 },
            p.Verordnungen.Select(v => new[] { v.Art, v.Leistung, Datum(v.Von), Datum(v.Bis), v.Arzt, JaNein(v.Genehmigt) }),
            3.0));
    }

    private static void Besuchszeiten(FlowDocument doc, Patient p)
    {
        // Rows are sorted by Startzeit while the Uhrzeit text is printed; a null Tour prints as an
        // empty cell.
        doc.Blocks.Add(Ueberschrift("Feste Besuchszeiten"));
        if (p.Besuchszeiten.Count == 0) { doc.Blocks.Add(Keine("Keine festen Besuchszeiten eingetragen.")); return; }
        doc.Blocks.Add(Tabelle(
            new[] { "Uhrzeit", "Leistung", "Dauer", "Tage", "Wer darf", "Tour" },
            new[] { 1.0, 4.0, 1.1, 2.4, 1.6, 0.8 },
            p.Besuchszeiten.OrderBy(b => b.Startzeit).Select(b => new[]
            {
                b.Uhrzeit, b.Leistung, b.DauerMinuten + " Min.", b.Tage, b.Anforderung, b.Tour ?? ""
            }),
            3.0));
    }

    private static void Abwesenheiten(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Abwesenheiten"));
        if (p.Abwesenheiten.Count == 0) { doc.Blocks.Add(Keine("Keine Abwesenheiten eingetragen.")); return; }
        // Absences are listed newest first by their start date.
        doc.Blocks.Add(Tabelle(
            new[] { "Zeitraum", "Grund", "Hinweis" },
            new[] { 2.8, 2.0, 4.0 },
            p.Abwesenheiten.OrderByDescending(a => a.Von).Select(a => new[] { a.Zeitraum, a.Grund, a.Hinweis }),
            3.0));
    }

    private static void Berichte(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Pflegeberichte"));
        if (p.Berichte.Count == 0) { doc.Blocks.Add(Keine("Keine Pflegeberichte vorhanden.")); return; }
        // Reports are listed newest first. Each one is a grey header line (time and author)
        // followed by the text paragraph.
        foreach (var b in p.Berichte.Where(x => x != null).OrderByDescending(x => x.Zeitpunkt))
        {
            // KeepWithNext keeps the header on the same page as its text.
            doc.Blocks.Add(new Paragraph(new Run($"{b.Zeitpunkt:dd.MM.yyyy HH:mm} Uhr · {b.Verfasser}"))
            {
                FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Grau,
                Margin = new Thickness(0, 6, 0, 1), KeepWithNext = true
            });
            // A null text prints as an empty paragraph; the bottom border draws a thin line that
            // separates one report from the next.
            doc.Blocks.Add(new Paragraph(new Run(b.Text ?? ""))
            {
                Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(0, 0, 0, 6),
                BorderBrush = Linie, BorderThickness = new Thickness(0, 0, 0, 0.75)
            });
        }
    }

    // ----- Notfallblatt -----

    public static FlowDocument Notfallblatt(Patient p)
    {
        var doc = Neu();
        // The red banner with white text makes the sheet stand out in a folder.
        doc.Blocks.Add(new Paragraph(new Run("NOTFALLBLATT")) { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Background = Rot, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 0, 12) });
        doc.Blocks.Add(new Paragraph(new Run(p.VollerName)) { FontSize = 24, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) });
        doc.Blocks.Add(Absatz(Verbinde("geb. " + p.GeburtsdatumText, p.Geschlecht, p.PflegegradText, p.Versorgungsart), Grau, 13));

        doc.Blocks.Add(AllergieKasten(p));
        doc.Blocks.Add(Felder(
            ("Adresse", p.AdresseEinzeilig),
            ("Telefon", p.Telefon),
            ("Zugang / Schlüssel", p.Zugang),
            ("Krankenkasse", Verbinde(p.Krankenkasse, p.Versichertennummer)),
            ("Hausarzt", Verbinde(p.HausarztName, p.HausarztTelefon)),
            ("Besonderheiten", p.Besonderheiten)));

        doc.Blocks.Add(Ueberschrift("Notfallkontakte"));
        // Only contacts flagged as emergency contacts are listed. If none exist, a bold red
        // warning replaces the table, and the sheet continues with the next sections.
        var notfallkontakte = p.Kontakte.Where(k => k.Notfallkontakt).ToList();
        if (notfallkontakte.Count == 0) doc.Blocks.Add(Absatz("Kein Notfallkontakt hinterlegt!", Rot, 13, fett: true));
        else doc.Blocks.Add(Tabelle(
            new[] { "Name", "Beziehung", "Telefon" },
            new[] { 3.0, 2.0, 2.5 },
            notfallkontakte.Select(k => new[] { k.Name, k.Beziehung, k.Telefon }),
            3.0));

        doc.Blocks.Add(Ueberschrift("Diagnosen"));
        if (p.Diagnosen.Count == 0) doc.Blocks.Add(Keine("Keine Diagnosen eingetragen."));
        else doc.Blocks.Add(Tabelle(
            new[] { "Diagnose", "ICD-10" },
            new[] { 5.0, 1.4 },
            p.Diagnosen.Select(d => new[] { d.Bezeichnung, d.IcdCode }),
            3.0));

        doc.Blocks.Add(Ueberschrift("Aktuelle Medikamente"));
        // Unlike the record's medication section, all medications, scheduled and on-demand, go
        // into one table with a combined Dosierung column.
        if (p.Medikamente.Count == 0) doc.Blocks.Add(Keine("Keine Medikamente eingetragen."));
        else doc.Blocks.Add(Tabelle(
            new[] { "Medikament", "Stärke", "Dosierung (Mo-Mi-Ab-Na)", "Hinweis" },
            new[] { 3.0, 1.6, 2.2, 3.0 },
            p.Medikamente.Select(m => new[] { m.Name, m.Staerke, m.Dosierung, m.Hinweis }),
            3.0));

        // The date stamp is the moment of printing, not of the last data change.
        doc.Blocks.Add(Absatz($"Stand: {DateTime.Now:dd.MM.yyyy} – bei Änderungen bitte neu ausdrucken. Gehört in die Notfallmappe beim Patienten.", Grau, 11.5));
        return doc;
    }

    // ----- Medikamentenplan -----

    public static FlowDocument Medikamentenplan(Patient p)
    {
        var doc = Neu();
        // The subtitle joins name, birth date and address into one line under the plan title.
        doc.Blocks.Add(Titel("Medikamentenplan", Verbinde(p.VollerName, "geb. " + p.GeburtsdatumText, p.AdresseEinzeilig)));
        doc.Blocks.Add(AllergieKasten(p));
        // The record's medication section is reused here, so the plan has the same "Medikamente"
        // heading and the same split into scheduled and on-demand tables.
        Medikamente(doc, p);
        doc.Blocks.Add(Absatz("Hausarzt: " + Oder(Verbinde(p.HausarztName, p.HausarztTelefon)), Grau, 12));
        doc.Blocks.Add(Absatz("Änderungen nur nach ärztlicher Anordnung. Bei Unklarheiten Rücksprache mit Arzt oder Apotheke.", Grau, 11.5));
        // Signature lines close the plan: one for who created it and one for the nurse who checked
        // it.
        doc.Blocks.Add(Unterschriften("Erstellt am / von", "Geprüft am / von (Pflegefachkraft)"));
        return doc;
    }

    // ----- Patientenliste -----

    public static FlowDocument Patientenliste(IList<Patient> patienten, string filter)
    {
        var doc = Neu();
        // The subtitle shows the count, the caller's filter text as given, and the print time,
        // e.g. "12 Patient(en) · …".
        doc.Blocks.Add(Titel("Patientenliste", $"{patienten.Count} Patient(en) · {filter} · Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr"));
        // With an empty selection the title and a note are still returned, so the preview never
        // receives an empty document.
        if (patienten.Count == 0) { doc.Blocks.Add(Keine("Keine Patienten in dieser Auswahl.")); return doc; }
        // The list uses Anzeigename rather than VollerName. A missing birth date prints as "–",
        // and a Pflegegrad of 0 or less prints as "–", e.g. 3 shows "3".
        doc.Blocks.Add(Tabelle(
            new[] { "Name", "Geb.-Datum", "Adresse", "Telefon", "PG", "Versorgung" },
            new[] { 2.6, 1.4, 3.4, 1.9, 0.6, 1.7 },
            patienten.Select(x => new[]
            {
                x.Anzeigename,
                x.Geburtsdatum.HasValue ? x.Geburtsdatum.Value.ToString("dd.MM.yyyy") : "–",
                x.AdresseEinzeilig, x.Telefon,
                x.Pflegegrad > 0 ? x.Pflegegrad.ToString() : "–", x.Versorgungsart
            }),
            3.0));
        return doc;
    }
}
