/*
 * Builds printable WPF FlowDocuments: a checklist of detected issues, a one-page overview for the
 * nursing manager, the print log, a blank admission form and one route sheet per carer. Each
 * public method starts from Neu(), adds a Titel block and then appends headings, paragraphs and
 * tables in a fixed order. Every table call passes the header texts and a width array with one
 * entry per header column. Lists that arrive empty are usually replaced by a Keine message instead
 * of an empty table. The methods keep no state between calls and only read their inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

public static partial class Vorlagen
{
    #region Hinweise

    /// <summary>
    /// Builds the checklist from the given hints in their incoming order, with one unticked box per
    /// row to tick by hand.
    /// </summary>
    public static FlowDocument Hinweisliste(IList<Hinweis> hinweise)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel("Hinweise / Prüfliste",
            $"{hinweise.Count} Hinweis(e) · automatisch erkannt · Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr"));

        // Returns early so an empty list prints only the title, with its count of 0, and the
        // message, never a table with only a header row.
        if (hinweise.Count == 0) { doc.Blocks.Add(Keine("Keine offenen Hinweise.")); return doc; }

        // The last column joins title and text with an en dash, so Titel "A" and Text "B" print as
        // "A – B".
        doc.Blocks.Add(Tabelle(
            ["Erledigt", "Stufe", "Patient", "Hinweis"],
            [0.9, 1.1, 2.2, 6],
            hinweise.Select(h => (string[])["☐", h.StufeText, h.PatientName, h.Titel + " – " + h.Text]),
            3));
        return doc;
    }

    #endregion

    #region PDL-Übersicht

    /// <summary>Eine Seite für den PDL: _was brennt, welche Fristen, wer fehlt_.</summary>
    public static FlowDocument PdlUebersicht(UebersichtDaten d)
    {
        // Sections always appear in the same order, and the document ends with a signature line
        // for the meeting.
        var doc = Neu();
        doc.Blocks.Add(Titel("PDL-Übersicht",
            $"{d.Stand:dddd, dd.MM.yyyy} · Stand {d.Stand:HH:mm} Uhr · automatisch berechnet"));

        // ------------------------------------------------ Kennzahlen
        doc.Blocks.Add(Ueberschrift("Auf einen Blick"));
        doc.Blocks.Add(Tabelle(["Bereich", "Zahl", "Einzelheiten"], [2.3, 1.2, 5.5],
            d.Kennzahlen.Select(k => (string[])[k.Titel, k.Wert, k.Text]), 3));

        // The backup line is printed only when its text is not blank; a warning turns it red and
        // bold, otherwise it is grey and normal weight.
        if (!string.IsNullOrWhiteSpace(d.SicherungText))
            doc.Blocks.Add(Absatz("Datensicherung: " + d.SicherungText,
                d.SicherungWarnung ? Rot : Grau, groesse: 11.5, fett: d.SicherungWarnung));

        // ------------------------------------------------ Wichtigste Hinweise
        doc.Blocks.Add(Ueberschrift("Dringend und wichtig"));
        if (d.Wichtigste.Count == 0)
            doc.Blocks.Add(Keine("Nichts Dringendes."));
        else
        {
            doc.Blocks.Add(Tabelle(["Erledigt", "Stufe", "Patient", "Hinweis"], [0.9, 1.1, 2.2, 6],
                d.Wichtigste.Select(h => (string[])["☐", h.StufeText, h.PatientName, h.Titel + " – " + h.Text]), 3));
            // Wichtigste is printed as given; the remaining count only adds a pointer to the full
            // checklist when it is above zero.
            if (d.WeitereHinweise > 0)
                doc.Blocks.Add(Absatz($"… und {d.WeitereHinweise} weitere Hinweise (Drucken → Hinweise / Prüfliste).", Grau, 11.5));
        }

        // ------------------------------------------------ Fristen
        var fristen = d.Fristen;
        // The Uebersicht.FristTage days appear only in the heading text; which deadlines fall into that window
        // depends on what is placed in d.Fristen.
        doc.Blocks.Add(Ueberschrift($"Fristen und Termine (nächste {Uebersicht.FristTage} Tage)"));
        if (fristen.Count == 0)
            doc.Blocks.Add(Keine("In den nächsten Tagen steht nichts an."));
        else
        {
            doc.Blocks.Add(Tabelle(["Wann", "Was", "Patient", "Einzelheiten"], [1.3, 2.4, 2.2, 4],
                fristen.Select(f => (string[])[f.DatumText, f.Titel, f.PatientName, f.Text]), 3));
            if (d.WeitereFristen > 0)
                doc.Blocks.Add(Absatz($"… und {d.WeitereFristen} weitere.", Grau, 11.5));
        }

        // ------------------------------------------------ Abwesend / nicht versorgt
        doc.Blocks.Add(Ueberschrift("Heute nicht da"));
        // Staff rows come before patient rows in one shared table, and the first column names the
        // kind: 2 absent staff and 1 patient give 3 rows, staff first.
        var leute = d.MitarbeiterAbwesend.Select(a => (string[])["Mitarbeiter", a.Name, a.Text])
            .Concat(d.PatientenAbwesend.Select(a => (string[])["Patient", a.Name, a.Text]))
            .ToList();
        if (leute.Count == 0)
            doc.Blocks.Add(Keine("Alle Mitarbeiter da, alle Patienten werden versorgt."));
        else
            doc.Blocks.Add(Tabelle(["", "Name", "Grund / Zeitraum"], [1.5, 2.8, 5], leute, 3));

        // ------------------------------------------------ Dienstplan-Lücken
        if (d.DienstplanLuecken.Count > 0)
        {
            // Unlike the other sections, this heading is left out entirely when there are no gaps.
            doc.Blocks.Add(Ueberschrift("Dienstplan – nicht besetzte Schichten (nächste 7 Tage)"));
            doc.Blocks.Add(Tabelle(["Erledigt", "Schicht"], [0.9, 8],
                d.DienstplanLuecken.Select(l => (string[])["☐", l.Text]), 3));
        }

        // ------------------------------------------------ Offene Punkte
        doc.Blocks.Add(Ueberschrift("Vollständigkeit der Akten"));
        // The record summary is printed even when OffenePunkte is empty; only the detail table
        // depends on there being items.
        doc.Blocks.Add(Absatz(d.AktenText, groesse: 13, fett: true));

        if (d.OffenePunkte.Count > 0)
            doc.Blocks.Add(Tabelle(["Was fehlt", "Anzahl", "Bei wem"], [2.6, 1, 5.4],
                d.OffenePunkte.Select(p => (string[])[p.Titel, p.Anzahl.ToString(), p.Namen]), 3));

        doc.Blocks.Add(Unterschriften("Besprochen am", "Pflegedienstleitung"));
        return doc;
    }

    #endregion

    #region Druckprotokoll

    /// <summary>
    /// Lists who printed what, newest first.
    /// </summary>
    public static FlowDocument Druckprotokoll(IList<DruckEintrag> eintraege)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel("Druckprotokoll", "Wer hat wann welche Unterlagen gedruckt (Datenschutz-Nachweis)"));

        if (eintraege.Count == 0) { doc.Blocks.Add(Keine("Bisher wurde nichts gedruckt.")); return doc; }

        // Only the 1000 most recent entries are printed: with 1500 entries the 500 oldest are
        // dropped without any note on the page.
        doc.Blocks.Add(Tabelle(
            ["Zeitpunkt", "Benutzer", "Dokument", "Patient", "Seiten"],
            [1.8, 1.5, 2.6, 2.4, 0.8],
            eintraege.OrderByDescending(x => x.Zeitpunkt).Take(1000)
                .Select(x => (string[])[
                    x.Zeitpunkt.ToString("dd.MM.yyyy HH:mm"), x.Benutzer, x.Dokument, x.Patient, x.Seiten.ToString()]),
            3));
        return doc;
    }

    #endregion

    #region Aufnahmebogen und Tourenplan

    /// <summary>Aufnahmebogen zum Ausfüllen auf Papier – danach ins Programm eintragen.</summary>
    public static FlowDocument AufnahmebogenLeer()
    {
        // Uses no data, so every print is the same blank form; checkbox lines are plain paragraphs
        // with spaces that align the boxes.
        var doc = Neu();
        doc.Blocks.Add(Titel("Aufnahmebogen", "Zum Ausfüllen von Hand – danach in die PflegeApp übertragen"));

        doc.Blocks.Add(Ueberschrift("Person"));
        doc.Blocks.Add(LeereFelder(["Vorname", "Nachname", "Geburtsdatum", "Telefon"]));
        doc.Blocks.Add(Absatz("Geschlecht:     ☐ weiblich      ☐ männlich      ☐ divers"));

        doc.Blocks.Add(Ueberschrift("Adresse und Zugang"));
        doc.Blocks.Add(LeereFelder(["Straße, Hausnummer", "PLZ, Ort", "Zugang / Schlüssel", "Besonderheiten"]));

        doc.Blocks.Add(Ueberschrift("Versorgung"));
        doc.Blocks.Add(Absatz("Versorgungsart:     ☐ ambulant      ☐ stationär      "
                              + "☐ Tagespflege      ☐ 24-Stunden-Pflege"));
        doc.Blocks.Add(Absatz("Pflegegrad:     ☐ keiner    ☐ 1    ☐ 2    "
                              + "☐ 3    ☐ 4    ☐ 5    ☐ beantragt"));
        doc.Blocks.Add(LeereFelder(["Kranken- / Pflegekasse", "Versichertennummer", "Aufnahme am"]));

        doc.Blocks.Add(Ueberschrift("Gesundheit"));
        doc.Blocks.Add(LeereFelder(["Hausarzt (Name, Telefon)", "Allergien"]));
        doc.Blocks.Add(Absatz("Diagnosen", fett: true));
        doc.Blocks.Add(LeereTabelle(["Diagnose", "ICD-10", "Seit"], [5, 1.4, 1.4], 4));
        doc.Blocks.Add(Absatz("Medikamente", fett: true));
        doc.Blocks.Add(LeereTabelle(["Medikament", "Stärke", "Mo", "Mi", "Ab", "Na", "Hinweis"],
            [3, 1.5, 0.8, 0.8, 0.8, 0.8, 2.5], 6));

        doc.Blocks.Add(Ueberschrift("Angehörige und Kontakte"));
        doc.Blocks.Add(LeereTabelle(["Name", "Beziehung", "Telefon", "Notfall", "Auskunft"],
            [3, 2, 2.4, 1, 1.1], 3));

        doc.Blocks.Add(Ueberschrift("Gewünschte feste Einsätze"));
        doc.Blocks.Add(LeereTabelle(["Uhrzeit", "Leistung", "Wochentage"], [1.2, 5, 2.5], 4));

        doc.Blocks.Add(Ueberschrift("Einwilligungen"));
        doc.Blocks.Add(Absatz("☐  Einwilligung zur Verarbeitung der Gesundheitsdaten liegt vor"));
        doc.Blocks.Add(Absatz("☐  Entbindung von der Schweigepflicht gegenüber: ______________________________________"));
        doc.Blocks.Add(Absatz("☐  Pflegevertrag unterschrieben          ☐  Schlüsselübergabe dokumentiert"));

        doc.Blocks.Add(Unterschriften("Ort, Datum", "Unterschrift Patient / Betreuer", "Unterschrift Pflegefachkraft"));
        return doc;
    }

    /// <summary>
    /// Plan entries fall into three groups: cancelled (FaelltAus), open (active but without a
    /// carer) and assigned, which are grouped by carer Id into one tour each. Each tour is sorted
    /// by Beginn, so tour[0] is its earliest visit and supplies the tour name, carer and start
    /// time. Tours with a TourText come first, ordered by that text and then by carer name, and
    /// unnamed tours come last: texts "B", "", "A" sort as A, B, unnamed.
    /// </summary>
    public static FlowDocument Tourenplan(DateTime tag, IList<TourEinsatz> plan)
    {
        var doc = Neu();
        var aktiv = plan.Where(x => x.Status != EinsatzStatus.FaelltAus).ToList();
        var offen = aktiv.Where(x => x.Mitarbeiter is null).ToList();
        var ausfall = plan.Where(x => x.Status == EinsatzStatus.FaelltAus).ToList();
        var touren = aktiv
            .Where(x => x.Mitarbeiter is not null)
            .GroupBy(x => x.Mitarbeiter!.Id)
            .Select(g => g.OrderBy(x => x.Beginn).ToList())
            .OrderBy(t => string.IsNullOrEmpty(t[0].TourText) ? 1 : 0)
            .ThenBy(t => t[0].TourText)
            .ThenBy(t => t[0].Mitarbeiter!.Name)
            .ToList();

        // The visit count covers all active entries, open ones included; with 5 assigned and 2
        // open it shows 7 visits and 2 open.
        doc.Blocks.Add(Titel($"Tourenplan {tag:dddd, dd.MM.yyyy}",
            $"{aktiv.Count} Einsätze · {touren.Count} {(touren.Count == 1 ? "Tour" : "Touren")} · " +
            $"{offen.Count} offen · {ausfall.Count} fallen aus · Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr"));

        // Unassigned visits are shown in red ahead of all tours, so they are not overlooked on the
        // first page.
        if (offen.Count > 0)
        {
            doc.Blocks.Add(Absatz("Achtung: Noch nicht zugeteilte Einsätze!", Rot, 13, fett: true));
            doc.Blocks.Add(Tabelle(["Zeit", "Patient", "Leistung", "Grund"], [0.8, 2.2, 2.6, 4],
                offen.Select(x => (string[])[x.Uhrzeit, x.PatientName, x.Leistung, x.Grund]), 3));
        }

        if (ausfall.Count > 0)
        {
            doc.Blocks.Add(Absatz("Fällt aus", Grau, 13, fett: true));
            doc.Blocks.Add(Tabelle(["Zeit", "Patient", "Leistung", "Grund"], [0.8, 2.2, 2.6, 4],
                ausfall.Select(x => (string[])[x.Uhrzeit, x.PatientName, x.Leistung, x.Grund]), 3));
        }

        // Returns after the open and cancelled sections have been added, so those lists are still
        // printed when no tour exists.
        if (touren.Count == 0)
        {
            doc.Blocks.Add(Keine("An diesem Tag gibt es keine zugeteilten Einsätze."));
            return doc;
        }

        // Ersten Bereich nur umbrechen, wenn vorher Blöcke kamen – sonst landet eine Leerseite vorne drin
        bool erster = offen.Count == 0 && ausfall.Count == 0;

        foreach (var tour in touren)
        {
            var ma = tour[0].Mitarbeiter!;
            // With an empty TourText both the text and its dash are left out, so the heading
            // starts with "Tour" followed by the carer's name.
            var ueberschrift = $"Tour {(string.IsNullOrEmpty(tour[0].TourText) ? "" : tour[0].TourText + " – ")}{ma.Name} ({ma.Qualifikation}) – {tag:ddd dd.MM.yyyy}";
            var kopf = Ueberschrift(ueberschrift);
            // Every tour after the first starts on a new page, giving each carer a separate sheet.
            // The first tour also breaks when open or cancelled tables were printed before it.
            if (!erster) kopf.BreakPageBefore = true;
            erster = false;
            doc.Blocks.Add(kopf);

            // Sums only the Dauer of the visits, so the figure is time spent with patients, as the
            // label says, with no travel time between visits.
            int minuten = tour.Sum(x => x.Dauer);
            // The phone part, including its separator, is added only when a number is present.
            var tel = string.IsNullOrWhiteSpace(ma.Telefon) ? "" : " · Tel. " + ma.Telefon;
            doc.Blocks.Add(Absatz(
                $"{tour.Count} Einsätze · {minuten} Minuten beim Patienten · erster Einsatz {tour[0].Uhrzeit} Uhr{tel}",
                Grau, 12));

            doc.Blocks.Add(Tabelle(
                ["Zeit", "Patient", "Adresse / Zugang", "Leistung", "Min.", "Erledigt"],
                [0.8, 2, 3.2, 2.6, 0.6, 1],
                tour.Select(x => (string[])[
                    x.Uhrzeit,
                    x.PatientName,
                    Verbinde(x.Adresse, x.Zugang == "–" ? "" : x.Zugang),
                    // Grund nur hinter Leistung, wenn der Einsatz wirklich abweicht – sonst doppelt
                    string.IsNullOrEmpty(x.Grund) || x.Status == EinsatzStatus.Geplant
                        ? x.Leistung : x.Leistung + " – " + x.Grund,
                    x.Dauer.ToString(),
                    "☐"]),
                8));

            doc.Blocks.Add(Absatz("Besonderheiten / Übergabe:", Grau, 12));
            // Three blank fields with single-space labels leave lines for handwritten handover
            // notes below each tour.
            doc.Blocks.Add(LeereFelder([" ", " ", " "]));
        }

        return doc;
    }

    #endregion
}
