/*
 * Builds WPF FlowDocuments for printing the nursing service's records. Two private methods append
 * the care plan and wound sections to a document the caller passes in, and the public methods each
 * return a finished document. Those documents are the monthly service records, the billing
 * checklist, the shift handover, the access log and the recovery key sheet. Every public method
 * starts from Neu() and adds blocks through the shared helpers. Where a column must show a photo
 * or signature, the table is first built with an empty text cell there, and that cell is then
 * swapped for an image cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

public static partial class Vorlagen
{
    /// <summary>
    /// Appends the care plan section and leaves the document's creation and paging to the caller.
    /// </summary>
    private static void PflegeplanungTeil(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Pflegeplanung (SIS, vereinfacht)"));
        var pl = p.Pflegeplanung;
        // A missing or empty plan prints only the placeholder, so no risk matrix, measures or
        // signature lines appear.
        if (pl == null || pl.IstLeer)
        {
            doc.Blocks.Add(Keine("Noch keine Pflegeplanung angelegt."));
            return;
        }
        doc.Blocks.Add(Felder(
            ("Erstellt am / von", Verbinde(Datum(pl.Erstellt), pl.ErstelltVon)),
            ("Letzte Evaluation", Datum(pl.LetzteEvaluation)),
            ("Nächste Evaluation", Datum(pl.NaechsteEvaluation))));
        doc.Blocks.Add(Absatz("Was bewegt Sie im Augenblick? Was brauchen Sie? Was können wir für Sie tun?", Grau, 12, fett: true));
        doc.Blocks.Add(Absatz(Oder(pl.Eingangsfrage)));
        // Topic fields are numbered 1 to 6: Feld takes the 1-based number, while Themenfelder is
        // indexed from 0, so it must hold at least six entries.
        for (var feld = 1; feld <= 6; feld++)
        {
            doc.Blocks.Add(Absatz(Pflegeplanung.Themenfelder[feld - 1], Primaer, 12.5, true));
            doc.Blocks.Add(Absatz(Oder(pl.Feld(feld))));
        }
        doc.Blocks.Add(Absatz("Risikomatrix", fett: true));
        // The two booleans print as "ja"/"nein"; the width array gives relative column widths, one
        // per header.
        doc.Blocks.Add(Tabelle(new[] { "Risiko", "Ja", "Weitere Einschätzung", "Begründung / Themenfeld" },
            new[] { 1.6, 0.6, 1.6, 4.0 },
            pl.Risiken.Select(r => new[] { r.Name, r.Ja ? "ja" : "nein", r.WeitereEinschaetzung ? "ja" : "nein", r.Begruendung })));
        doc.Blocks.Add(Absatz("Maßnahmenplan", fett: true));
        // With no measures only the table is replaced by a placeholder; the signature lines below
        // are still printed.
        if (pl.Massnahmen.Count == 0)
        {
            doc.Blocks.Add(Keine("Keine Maßnahmen eingetragen."));
        }
        else
        {
            doc.Blocks.Add(Tabelle(new[] { "Tageszeit", "Maßnahme", "Häufigkeit", "Bemerkung" },
                new[] { 1.5, 4.0, 1.4, 2.4 },
                pl.Massnahmen.Select(m => new[] { m.Tageszeit, m.Beschreibung, m.Haeufigkeit, m.Bemerkung })));
        }
        doc.Blocks.Add(Unterschriften("Datum, Unterschrift Pflegefachkraft", "Kenntnisnahme Patient / Betreuer"));
    }

    /// <summary>
    /// Appends one heading and one measurement table per wound, oldest measurement first.
    /// </summary>
    private static void WundenTeil(FlowDocument doc, Patient p)
    {
        doc.Blocks.Add(Ueberschrift("Wunddokumentation"));
        if (p.Wunden.Count == 0)
        {
            doc.Blocks.Add(Keine("Keine Wunden dokumentiert."));
            return;
        }
        foreach (var w in p.Wunden)
        {
            doc.Blocks.Add(Absatz($"{Oder(w.Lokalisation)} – {Oder(w.Art)} (seit {Datum(w.Entstanden)}, {w.Status})", Primaer, 13, true));
            if (w.Eintraege.Count == 0)
            {
                doc.Blocks.Add(Keine("Noch keine Messung."));
                continue;
            }
            // The sixth column is left as empty text here and filled with a photo cell below.
            var tabelle = Tabelle(new[] { "Datum", "L × B × T (cm)", "Wundgrund", "Exsudat", "Verband / Bemerkung", "Foto" },
                new[] { 1.4, 1.5, 2.0, 1.2, 2.6, 1.6 },
                w.Eintraege.OrderBy(e => e.Datum).Select(e => new[]
                {
                    e.Datum.ToString("dd.MM.yy HH:mm"),
                    $"{Zahl(e.LaengeCm)} × {Zahl(e.BreiteCm)} × {Zahl(e.TiefeCm)}",
                    e.Wundgrund, e.Exsudat, Verbinde(e.Verband, e.Bemerkung), ""
                }));
            // The same stable sort as the table rows, so entries with equal dates keep the same
            // relative order in both, and index i matches table row i + 1.
            var eintraege = w.Eintraege.OrderBy(e => e.Datum).ToList();
            var rg = tabelle.RowGroups[0];
            for (var i = 0; i < eintraege.Count; i++)
            {
                // The + 1 skips the header, which the code relies on being the first row of the
                // first row group.
                var row = rg.Rows[i + 1];
                var zelle = BildZelle(eintraege[i].Foto, 70);
                // If the photo is missing or can't be decoded, the empty text cell stays.
                if (zelle is not null)
                {
                    // Index 5 is the sixth, photo column; removing and inserting keeps the other
                    // cells in place.
                    row.Cells.RemoveAt(5);
                    row.Cells.Insert(5, zelle);
                }
            }
            doc.Blocks.Add(tabelle);
        }
    }

    /// <summary>
    /// Builds one record per patient in a single document; each record after the first starts on a
    /// new page.
    /// </summary>
    public static FlowDocument Leistungsnachweise(IList<(Patient Patient, List<Durchfuehrung> Leistungen)> liste,
        DateTime monat, Einrichtung einrichtung)
    {
        var doc = Neu();
        // An empty list still yields a printable page with the month title and a note.
        if (liste.Count == 0)
        {
            doc.Blocks.Add(Titel("Leistungsnachweis", $"{monat:MMMM yyyy}"));
            doc.Blocks.Add(Keine("In diesem Monat wurden keine Leistungen quittiert."));
            return doc;
        }
        var erster = true;
        foreach (var (p, leistungen) in liste)
        {
            var titel = Titel("Leistungsnachweis " + monat.ToString("MMMM yyyy"), p.VollerName);
            // Only later records break the page, so the printout never starts with a blank page.
            if (!erster)
            {
                titel.BreakPageBefore = true;
            }
            erster = false;
            doc.Blocks.Add(titel);
            doc.Blocks.Add(Felder(
                ("Patient", Verbinde(p.VollerName, "geb. " + p.GeburtsdatumText)),
                ("Adresse", p.AdresseEinzeilig),
                ("Kasse / Versichertennr.", Verbinde(p.Krankenkasse, p.Versichertennummer)),
                ("Pflegegrad", p.PflegegradText),
                ("Pflegedienst / IK", Verbinde(einrichtung.Name, einrichtung.Institutionskennzeichen))));
            // Rows follow the order of the given list without sorting, so the signature loop below
            // can use the same index. For example, Leistung "LK 1" with Abrechnung "SGB XI" prints
            // as "LK 1 (SGB XI)", followed by " – nicht erbracht: …" when a reason is set.
            var tabelle = Tabelle(new[] { "Datum", "Zeit", "Leistung", "Kostenträger", "Mitarbeiter", "Unterschrift" },
                new[] { 1.1, 1.2, 2.6, 1.8, 1.5, 1.8 },
                leistungen.Select(l => new[]
                {
                    l.Datum.ToString("ddd dd.MM."),
                    l.Zeitraum,
                    (string.IsNullOrWhiteSpace(l.Abrechnung) ? l.Leistung : l.Leistung + " (" + l.Abrechnung + ")")
                        + (string.IsNullOrWhiteSpace(l.NichtErbracht) ? "" : " – nicht erbracht: " + l.NichtErbracht),
                    l.Kostentraeger, l.Mitarbeiter,
                    l.HatUnterschrift ? "" : string.IsNullOrWhiteSpace(l.OhneUnterschriftGrund) ? "fehlt" : l.OhneUnterschriftGrund
                }));
            // A signed entry whose image can't be decoded keeps an empty cell rather than "fehlt",
            // because the text cell is only empty when HatUnterschrift is true.
            var rg = tabelle.RowGroups[0];
            for (var i = 0; i < leistungen.Count; i++)
            {
                var zelle = BildZelle(leistungen[i].Unterschrift, 26);
                if (zelle is not null)
                {
                    rg.Rows[i + 1].Cells.RemoveAt(5);
                    rg.Rows[i + 1].Cells.Insert(5, zelle);
                }
            }
            doc.Blocks.Add(tabelle);
            doc.Blocks.Add(Absatz("Zusammenfassung", fett: true));
            // Counts per pair of service and payer: three entries of the same service for the same
            // payer give one row with "3", and groups appear in order of first occurrence.
            doc.Blocks.Add(Tabelle(new[] { "Leistung", "Kostenträger", "Anzahl" }, new[] { 4.0, 2.5, 1.0 },
                leistungen.GroupBy(l => (l.Leistung, l.Kostentraeger)).Select(g => new[] { g.Key.Leistung, g.Key.Kostentraeger, g.Count().ToString() })));
            doc.Blocks.Add(Absatz("Ich bestätige, dass die aufgeführten Leistungen erbracht wurden.", Grau, 12));
            doc.Blocks.Add(Unterschriften("Datum, Unterschrift Patient / Betreuer", "Datum, Unterschrift Pflegedienst"));
        }
        return doc;
    }

    /// <summary>
    /// Builds the billing checklist: a summary table for all patients, then a tick list of open
    /// problems for each patient that has any.
    /// </summary>
    public static FlowDocument AbrechnungsPruefliste(IList<AbrechnungsZeile> zeilen, IList<string> allgemein, DateTime monat)
    {
        var doc = Neu();
        // A patient counts as ready only with zero problems; with 10 patients and 7 ready, the
        // subtitle reads "10 Patienten · 7 bereit · 3 bitte prüfen".
        var bereit = zeilen.Count(z => z.ProblemAnzahl == 0);
        doc.Blocks.Add(Titel($"Abrechnung {monat:MMMM yyyy} – Prüfliste",
            $"{zeilen.Count} Patienten · {bereit} bereit · {zeilen.Count - bereit} bitte prüfen · Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr"));
        foreach (var a in allgemein)
        {
            // General items print first, in red with a tick box, ahead of the per-patient table.
            doc.Blocks.Add(Absatz("☐  " + a, Rot, 13, true));
        }
        doc.Blocks.Add(Tabelle(new[] { "Patient", "Kasse", "Leistungen", "ohne Unterschrift", "Status" }, new[] { 2.4, 2.2, 1.1, 1.3, 1.3 },
            zeilen.Select(z => new[] { z.PatientName, z.Kasse, z.Anzahl.ToString(), z.OhneUnterschrift.ToString(), z.Status })));
        // Only patients with a positive ProblemAnzahl get a list, and the rows come from Probleme,
        // so both values must agree for the list to be complete.
        foreach (var z in zeilen.Where(x => x.ProblemAnzahl > 0))
        {
            doc.Blocks.Add(Absatz(z.PatientName, Primaer, 13, true));
            doc.Blocks.Add(Tabelle(new[] { "Erledigt", "Problem" }, new[] { 0.8, 8 }, z.Probleme.Select(problem => new[] { "☐", problem })));
        }
        return doc;
    }

    /// <summary>
    /// Builds the handover: non-info notes first, then new care reports grouped by active patient.
    /// </summary>
    public static FlowDocument Uebergabe(Datenbestand daten, IList<Hinweis> hinweise, DateTime seit)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel("Übergabe", $"Einträge seit {seit:dd.MM.yyyy HH:mm} Uhr · erstellt {DateTime.Now:dd.MM.yyyy HH:mm} Uhr"));
        // Every level other than Info counts as urgent or important.
        var dringend = hinweise.Where(h => h.Stufe != Dringlichkeit.Info).ToList();
        doc.Blocks.Add(Ueberschrift("Dringende und wichtige Hinweise"));
        if (dringend.Count == 0)
        {
            doc.Blocks.Add(Keine("Keine."));
        }
        else
        {
            doc.Blocks.Add(Tabelle(new[] { "Stufe", "Patient", "Hinweis" }, new[] { 1.0, 2.2, 6.0 },
                dringend.Select(h => new[] { h.StufeText, h.PatientName, h.Titel + " – " + h.Text })));
        }
        doc.Blocks.Add(Ueberschrift("Pflegeberichte"));
        var hatWas = false;
        // Inactive patients are left out even when they have new reports; the patient order is by
        // surname.
        foreach (var p in daten.Patienten.Where(x => x.Aktiv).OrderBy(x => x.Nachname))
        {
            // The cutoff is inclusive: a report stamped exactly at seit is included.
            var berichte = p.Berichte.Where(b => b != null && b.Zeitpunkt >= seit).OrderBy(b => b.Zeitpunkt).ToList();
            if (berichte.Count == 0)
            {
                continue;
            }
            hatWas = true;
            doc.Blocks.Add(Absatz(p.Anzeigename, Primaer, 13, true));
            foreach (var bericht in berichte)
            {
                doc.Blocks.Add(Absatz($"{bericht.Zeitpunkt:dd.MM. HH:mm} ({bericht.Verfasser}): {bericht.Text}"));
            }
        }
        // The placeholder appears only when no active patient had any report since the cutoff.
        if (!hatWas)
        {
            doc.Blocks.Add(Keine("Keine neuen Pflegeberichte."));
        }
        return doc;
    }

    /// <summary>
    /// Prints the access log newest first, cut to the first 2000 after sorting, as the subtitle
    /// says.
    /// </summary>
    public static FlowDocument Zugriffsprotokoll(IList<ZugriffEintrag> eintraege)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel("Zugriffsprotokoll", "Wer hat wann was gemacht (neueste zuerst, höchstens 2000 Einträge)"));
        if (eintraege.Count == 0)
        {
            doc.Blocks.Add(Keine("Noch keine Einträge."));
            return doc;
        }
        doc.Blocks.Add(Tabelle(new[] { "Zeitpunkt", "Benutzer", "Aktion", "Patient" }, new[] { 1.6, 1.8, 3.4, 2.2 },
            eintraege.OrderByDescending(x => x.Zeitpunkt).Take(2000).Select(x => new[]
            { x.Zeitpunkt.ToString("dd.MM.yyyy HH:mm"), x.Benutzer, x.Aktion, x.Patient })));
        return doc;
    }

    /// <summary>
    /// Prints the recovery code on a sheet with storage notes and lines for who keeps it and where.
    /// </summary>
    public static FlowDocument Notfallschluessel(string code, string einrichtung)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel("Notfallschlüssel PflegeApp", Verbinde(einrichtung, "erstellt am " + DateTime.Now.ToString("dd.MM.yyyy"))));
        doc.Blocks.Add(Absatz("Mit diesem Schlüssel lassen sich die verschlüsselten Daten öffnen, wenn alle Passwörter vergessen wurden. "
            + "Ohne Passwort und ohne diesen Schlüssel sind die Daten NICHT wiederherstellbar."));
        // Built directly rather than through Absatz so the code gets a monospaced font, a large
        // size and a bordered box, which makes each character easier to copy by hand.
        doc.Blocks.Add(new Paragraph(new Run(code))
        {
            FontFamily = new FontFamily("Consolas"), FontSize = 26, FontWeight = FontWeights.Bold,
            Padding = new Thickness(12), Margin = new Thickness(0, 16, 0, 16),
            BorderBrush = Primaer, BorderThickness = new Thickness(2), TextAlignment = TextAlignment.Center
        });
        doc.Blocks.Add(Absatz("Bitte sicher aufbewahren (z. B. Tresor) und nicht im selben Raum wie den Computer.", Rot, 13, true));
        doc.Blocks.Add(Unterschriften("Aufbewahrt von (Name, Datum)", "Ort der Aufbewahrung"));
        return doc;
    }

    /// <summary>
    /// Returns null when Bilder.AusBase64 gives no image, so callers keep their existing text cell.
    /// Height is fixed and Stretch.Uniform keeps the aspect ratio, so a wide image also gets
    /// narrower.
    /// </summary>
    private static TableCell? BildZelle(string? base64, double hoehe)
    {
        var bild = Bilder.AusBase64(base64);
        if (bild is null)
        {
            return null;
        }
        var img = new System.Windows.Controls.Image { Source = bild, Height = hoehe, Stretch = Stretch.Uniform, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        return new TableCell(new BlockUIContainer(img)) { Padding = new Thickness(5, 2, 5, 2), BorderBrush = Linie, BorderThickness = new Thickness(0, 0, 1, 1) };
    }

    /// <summary>
    /// A null value prints as a dash; otherwise at most one decimal place is shown in the current
    /// culture, so 4.0 prints "4" and 1.5 prints "1,5" under a German culture.
    /// </summary>
    private static string Zahl(double? wert) => wert == null ? "–" : wert.Value.ToString("0.#");

    /// <summary>
    /// Base settings shared by every printed document; hyphenation is off so names and codes are
    /// never split across lines.
    /// </summary>
    private static FlowDocument Neu() => new()
    {
        FontFamily = new FontFamily("Segoe UI"),
        FontSize = 13,
        Foreground = Schwarz,
        TextAlignment = TextAlignment.Left,
        IsHyphenationEnabled = false
    };

    /// <summary>
    /// A blank title is replaced by "(ohne Namen)" so the heading is never empty, and a blank
    /// subtitle adds no extra line.
    /// </summary>
    private static Paragraph Titel(string titel, string untertitel)
    {
        var p = new Paragraph { Margin = new Thickness(0, 0, 0, 14) };
        p.Inlines.Add(new Run(string.IsNullOrWhiteSpace(titel) ? "(ohne Namen)" : titel)
        {
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            Foreground = Primaer
        });
        if (!string.IsNullOrWhiteSpace(untertitel))
        {
            p.Inlines.Add(new LineBreak());
            p.Inlines.Add(new Run(untertitel) { FontSize = 12, Foreground = Grau });
        }
        return p;
    }

    /// <summary>
    /// KeepWithNext stops a section heading from being left alone at the bottom of a page, apart
    /// from its content.
    /// </summary>
    private static Paragraph Ueberschrift(string text) => new(new Run(text))
    {
        FontSize = 15.5,
        FontWeight = FontWeights.SemiBold,
        Foreground = Primaer,
        Margin = new Thickness(0, 14, 0, 6),
        Padding = new Thickness(0, 0, 0, 3),
        BorderBrush = Linie,
        BorderThickness = new Thickness(0, 0, 0, 1),
        KeepWithNext = true
    };
}
