/*
 * Builds printable WPF FlowDocuments for four prints: an invoice list with totals, a weekly tour
 * staffing grid with that week's events, a task list, and a monthly duty roster. Every method
 * starts from Neu(), adds a heading through Titel, and adds its rows through Tabelle as string
 * arrays with relative column widths. The invoice, tour and task lists stop after a Keine notice
 * when there is nothing to list. The roster builds one Planindex for the whole month. In office
 * mode it first runs Dienstplanpruefer, and its results drive the red grid cells, the title
 * summary and the checklist at the end.
 */
using System.Windows;
using System.Windows.Documents;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

/// <summary>
/// Dokumente zum Drucken, alle als FlowDocument.
/// </summary>
public static partial class Vorlagen
{
    /// <summary>Rechnungsliste bzw. überfällige Rechnungen.</summary>
    public static FlowDocument Rechnungsliste(IList<Rechnung> rechnungen, string titel)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel(titel, $"Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr · {rechnungen.Count} Rechnung(en)"));

        // With no invoices the method returns before the table and the totals block, so an empty
        // list never shows zero sums.
        if (rechnungen.Count == 0)
        {
            doc.Blocks.Add(Keine("Keine Rechnungen."));
            return doc;
        }

        var tabelle = Tabelle(new[] { "Nr.", "Datum", "Patient", "An", "Monat", "Fällig", "Betrag", "Status" },
            new double[] { 1.5, 1.1, 1.8, 2.2, 1.3, 1.1, 1.2, 1.4 },
            rechnungen.Select(r => new[]
            {
                r.Nummer, r.DatumText, r.PatientName, r.EmpfaengerName, r.MonatText,
                r.Faellig.ToString("dd.MM.yyyy"), r.BetragText, r.Status
            }), 3);
        // Right-aligns index 6, the Betrag column when counted from zero.
        Rechtsbuendig(tabelle, new[] { 6 });
        tabelle.FontSize = 11.5;
        doc.Blocks.Add(tabelle);

        // Cancelled invoices are left out of the displayed sum. The open and overdue figures
        // depend only on IstOffen. An invoice counts as overdue only from the day after its due
        // date, so one due today is still just open.
        var offen = rechnungen.Where(r => r.IstOffen).ToList();
        doc.Blocks.Add(Felder(
            ("Summe angezeigt", Geld.Text(rechnungen.Where(r => !r.Storniert).Sum(r => r.Betrag))),
            ("davon offen", $"{offen.Count} Rechnung(en) · {Geld.Text(offen.Sum(r => r.Betrag))}"),
            ("davon überfällig", Geld.Text(offen.Where(r => DateTime.Today > r.Faellig.Date).Sum(r => r.Betrag)))));
        return doc;
    }

    /// <summary>
    /// Tourenplan als Wochen-Besetzung: jede Tour mit wer fährt — Stamm / Partner / Springer,
    /// für die Wand. Darunter die Ereignisse der Woche.
    /// </summary>
    public static FlowDocument TourBesetzungWoche(Datenbestand daten, DateTime montag)
    {
        // All seven columns, the week number and the date range in the title are derived from the
        // date returned here, not from the date passed in.
        montag = Dienstplaner.Montag(montag);
        var doc = Neu();
        doc.Blocks.Add(Titel(
            $"Touren-Besetzung KW {System.Globalization.ISOWeek.GetWeekOfYear(montag)}",
            $"{montag:dd.MM.yyyy} – {montag.AddDays(6):dd.MM.yyyy} · {daten.Einrichtung?.Name} · ★ = Stammfahrer, P = Tourenpartner, S = Springer"));

        var index = new Planindex(daten);
        var tage = Enumerable.Range(0, 7).Select(i => montag.AddDays(i)).ToList();
        // Tours without a code or not marked active never appear. Sorting by code length before
        // text puts F1, F2 and F10 in that order, where plain text order would give F1, F10, F2.
        var touren = daten.Dienstplanung.Touren.Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel))
            .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage))
            .ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel).ToList();
        if (touren.Count == 0)
        {
            doc.Blocks.Add(Keine("Es gibt noch keine festen Touren."));
            return doc;
        }

        var zeilen = new List<string[]>();
        foreach (var tour in touren)
        {
            var zeile = new List<string> { tour.Kuerzel + " (" + tour.ZeitText + ")" };
            foreach (var tag in tage)
            {
                var z = TourBesetzung.Zelle(index, daten, tour, tag);
                if (z.Fahrer.Count == 0)
                {
                    // An empty cell reads OFFEN only when the tour runs that day and nobody is
                    // assigned; otherwise it shows a dash.
                    zeile.Add(z.Faehrt ? "OFFEN" : "–");
                    continue;
                }
                // Several drivers in one cell are joined with " + ", each prefixed by the legend
                // symbol for their role, or by nothing for any other role.
                var namen = string.Join(" + ", z.Fahrer.Select(m => TourBesetzung.RolleVon(tour, m) switch
                {
                    BesetzungRolle.Stamm => "★ ",
                    BesetzungRolle.Partner => "P ",
                    BesetzungRolle.Springer => "S ",
                    _ => ""
                } + m.Name));
                // The assigned shift is added in brackets only when it is not simply the tour
                // code, compared without regard to case.
                if (z.Schicht.Length > 0 && !string.Equals(z.Schicht, tour.Kuerzel, StringComparison.OrdinalIgnoreCase))
                    namen += " (" + z.Schicht + ")";
                // Only the first warning is printed, so a cell stays readable even when the cell
                // holds several.
                if (z.Warnungen.Count > 0) namen += " – ! " + z.Warnungen[0];
                zeile.Add(namen);
            }
            zeilen.Add(zeile.ToArray());
        }
        // Day headers use the current culture's short weekday name, matching the event table
        // below.
        var kopf = new[] { "Tour" }.Concat(tage.Select(t => t.ToString("ddd dd.MM."))).ToArray();
        doc.Blocks.Add(Tabelle(kopf, new double[] { 1, 1.6, 1.6, 1.6, 1.6, 1.6, 1.6, 1.6 }, zeilen, 3));

        var ereignisse = new List<string[]>();
        // Events are gathered day by day in order. Their heading and table are added only when at
        // least one exists.
        foreach (var tag in tage)
            foreach (var ereignis in Ereignisse.Am(daten, tag, true))
                ereignisse.Add(new[] { tag.ToString("ddd dd.MM."), ereignis.Uhrzeit, ereignis.Text, ereignis.Art });
        if (ereignisse.Count > 0)
        {
            doc.Blocks.Add(Ueberschrift("Wichtig in dieser Woche"));
            doc.Blocks.Add(Tabelle(new[] { "Tag", "Uhrzeit", "Was", "Art" },
                new double[] { 1.2, 0.8, 6.0, 1.5 }, ereignisse, 3));
        }
        return doc;
    }

    /// <summary>Aufgabenliste (gefilterte Ereignisliste): was wann, wer zuständig, Notiz.</summary>
    public static FlowDocument Aufgabenliste(Datenbestand daten, string titel,
        IEnumerable<AufgabeZeile> zeilen)
    {
        var doc = Neu();
        // A null sequence is treated as empty, so the count in the subtitle reads 0 and the "Keine
        // Einträge" notice is shown.
        var liste = zeilen?.ToList() ?? new List<AufgabeZeile>();
        doc.Blocks.Add(Titel(titel,
            $"{daten.Einrichtung?.Name} · Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr · {liste.Count} Einträge"));
        if (liste.Count == 0)
        {
            doc.Blocks.Add(Keine("Keine Einträge."));
            return doc;
        }
        // A non-blank appointment note is appended to the task text, shortened to at most 160
        // characters.
        var zeilenText = liste.Select(z => new[]
        {
            z.Faellig, z.ArtText,
            z.Was + (string.IsNullOrWhiteSpace(z.Termin?.Notiz) ? "" : " – " + Kuerzen(z.Termin.Notiz, 160)),
            z.Patient, z.Zustaendig, z.Status
        });
        doc.Blocks.Add(Tabelle(new[] { "Fällig / Tag", "Art", "Was", "Patient", "Zuständig", "Status" },
            new double[] { 1.2, 1.0, 4.5, 1.8, 1.8, 1.3 }, zeilenText, 3));
        return doc;
    }

    private static string Kuerzen(string text, int max)
    {
        // Line breaks become spaces, so a note never breaks a table row over several lines. Null
        // becomes an empty string.
        var sauber = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Longer text is cut to max − 1 characters plus an ellipsis, so the result is exactly max
        // long. For example, a 200-character note with max 160 becomes 159 characters plus "…".
        return sauber.Length > max ? sauber[..(max - 1)] + "…" : sauber;
    }

    /// <summary>Qualifikation in der Planung: Reihenfolge wie in der Qualifikationsliste, Unbekannte zuletzt.</summary>
    public static int QualiReihenfolge(Mitarbeiter person) =>
        Array.IndexOf(Listen.Qualifikationen, person.Qualifikation) is >= 0 and var p ? p : 99;

    /// <summary>Aktive Mitarbeiter in der Reihenfolge der Dienstplanung — nach Qualifikation, dann Alphabet.</summary>
    private static List<Mitarbeiter> PlanTeam(Datenbestand daten) =>
        daten.Mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name))
            .OrderBy(QualiReihenfolge).ThenBy(m => m.Name).ToList();

    /// <summary>
    /// Dienstplan als Monatsmatrix zum Aushang, in Blättern zu je 30 Namen.
    /// Für das Büro wird vorher geprüft: Regelverstöße und Lücken rot im Raster,
    /// darunter die offenen Punkte als abhakbare Liste.
    /// </summary>
    public static FlowDocument DienstplanMonat(Datenbestand daten, DateTime monat, bool fuerBuero = false)
    {
        var index = new Planindex(daten);
        var start = Dienstplaner.Monatsanfang(monat);
        // The month's length comes from the calendar, so February 2024 gives 29 days and ende is
        // start plus 28 days.
        var tage = DateTime.DaysInMonth(start.Year, start.Month);
        var ende = start.AddDays(tage - 1);
        var bundesland = index.Bundesland;
        var team = PlanTeam(daten);

        // Prüfung vor dem Druck: offene Punkte rot im Raster, eine Liste darunter.
        var erkenntnisse = fuerBuero
            ? Dienstplanpruefer.Pruefen(index, daten.Mitarbeiter, start)
            : new List<DienstplanProblem>();
        // Only problems marked as errors that name a person mark a grid cell, keyed by person id
        // and calendar date. Outside office mode both sets stay empty, so nothing is printed in
        // red.
        var fehlerzellen = new HashSet<(Guid Person, DateTime Tag)>(erkenntnisse.Where(p => p.Fehler && p.Person != null)
            .Select(p => (p.Person!.Id, p.Datum.Date)));
        var luecken = fuerBuero
            ? new HashSet<(DateTime Tag, string Schicht)>(Dienstplanpruefer.Luecken(index, daten.Mitarbeiter, start, ende)
                .Select(l => (l.Datum, l.Schicht)))
            : new HashSet<(DateTime Tag, string Schicht)>();

        var doc = Neu();
        doc.FontSize = 9.0;
        // This error count drives the title's check summary, and its zero case claims that there
        // are no violations and no open shifts.
        var fehler = erkenntnisse.Count(p => p.Fehler);
        doc.Blocks.Add(fuerBuero
            ? Titel($"Dienstplan {start:MMMM yyyy} – Büro",
                $"{team.Count} Mitarbeiter · Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr · " +
                (fehler == 0 ? "Prüfung: keine Regelverstöße, alle Schichten besetzt" : $"Prüfung: {fehler} Punkt(e) offen (siehe unten)"))
            : Titel($"Dienstplan {start:MMMM yyyy}",
                $"Stand {DateTime.Now:dd.MM.yyyy} · Änderungen nur nach Absprache mit der Pflegedienstleitung"));

        // Blätter zu je 30 Namen, jedes weitere auf einer neuen Seite.
        const int proBlatt = 30;
        // Math.Max(1, …) makes an empty team still produce one sheet. With 65 names the sheets
        // start at 0, 30 and 60, and the last holds 5.
        for (int blatt = 0; (blatt * proBlatt) < Math.Max(1, team.Count); blatt++)
        {
            var bereich = team.Skip(blatt * proBlatt).Take(proBlatt).ToList();
            // For 65 names sheet 2 is last because 90 ≥ 65, and with exactly 60 names sheet 1 is
            // last. Only that sheet of an office print receives daten; all others get null.
            var letztes = (blatt + 1) * proBlatt >= team.Count;
            var tabelle = MonatsTabelle(index, bereich, start, tage, bundesland, fehlerzellen, luecken, fuerBuero && letztes ? daten : null, fuerBuero);
            // Every sheet after the first starts on a new page.
            if (blatt > 0) tabelle.BreakPageBefore = true;
            doc.Blocks.Add(tabelle);
        }

        // Kürzel-Erklärung: nur die in diesem Plan tatsächlich verwendeten, Dienste zuerst nach Beginn.
        var genutzt = new List<Schichtart>();
        foreach (var mitarbeiter in team)
            for (var tag = start; tag <= ende; tag = tag.AddDays(1))
            {
                var art = index.Art(mitarbeiter, tag);
                // Free days are listed only when they are wishes. Kinds are deduplicated by Name,
                // keeping the first one met while going through team order and then days.
                if (art is { IstFrei: false } or { IstWunsch: true })
                    if (!genutzt.Any(x => x.Name == art.Name)) genutzt.Add(art);
            }
        var legende = new Paragraph { FontSize = 8.5, Margin = new Thickness(0, 6, 0, 4), Foreground = Grau };
        legende.Inlines.Add(new Run("Kürzel: ") { FontWeight = FontWeights.SemiBold, Foreground = Schwarz });
        // Duties come first, ordered by their start time on the first of the month. Non-duties all
        // compare equal on the second key and are therefore ordered by short text.
        foreach (var art in genutzt.OrderBy(x => x.IstDienst ? 0 : 1).ThenBy(x => x.IstDienst ? x.DienstBeginn(start) : start).ThenBy(x => x.KurzText))
        {
            // Touren nur mit Zeit, andere Dienste mit Name und Zeit.
            legende.Inlines.Add(new Run(" " + art.KurzText + " ")
            { Background = art.Pinsel, Foreground = Schwarz, FontWeight = FontWeights.SemiBold });
            // A tour shows only its time, another duty its name and time, and a non-duty only its
            // name.
            var text = art.IstDienst
                ? art.IstTour ? (art.ZeitText ?? "") : art.Name + " " + art.ZeitText
                : art.Name;
            legende.Inlines.Add(new Run(" " + text + "   "));
        }
        legende.Inlines.Add(new LineBreak());
        legende.Inlines.Add(new Run(
            "· = frei. Zwei Zeilen in einem Feld: Teildienst aus zwei Touren (z. B. F1 und danach M1) oder Tour mit Zusatzaufgabe (+ZA)." +
            (fuerBuero ? " Fett = von Hand eingetragen (fest). Rot = Regelverstoß oder Lücke. Besetzung = Pflegekräfte im Dienst / Bedarf, darunter Fachkräfte. Soll = Wochenstunden ÷ 5 × Arbeitstage; Urlaub, krank und Fortbildung zählen mit dem Tages-Soll."
                       : "")));

        // Holidays are looked up for the month's year and state, then trimmed to the days between
        // start and ende.
        var feiertage = Feiertage.Liste(start.Year, bundesland).Where(f => f.Key >= start && f.Key <= ende)
            .ToDictionary(f => f.Key, f => f.Value);
        if (feiertage.Count > 0)
        {
            legende.Inlines.Add(new LineBreak());
            legende.Inlines.Add(new Run("Feiertage (" + bundesland + "): " +
                string.Join(", ", feiertage.OrderBy(f => f.Key).Select(f => $"{f.Key:dd.MM.} {f.Value}"))));
        }
        doc.Blocks.Add(legende);

        // Offene Punkte aus der Prüfung als abhakbare Liste, höchstens 25.
        if (fuerBuero)
        {
            // The checklist holds at most 25 errors. Any further ones are only counted in the grey
            // line below it.
            var offene = erkenntnisse.Where(p => p.Fehler).Take(25).ToList();
            if (offene.Count > 0)
            {
                doc.Blocks.Add(Absatz("Offene Punkte aus der Prüfung", Rot, 11, true));
                doc.Blocks.Add(Tabelle(new[] { "Erledigt", "Tag", "Wer", "Problem" },
                    new double[] { 0.8, 1.2, 2.4, 8 },
                    offene.Select(p => new[] { "☐", p.DatumText, p.Wer, p.Text }), 1));
                if (erkenntnisse.Count(p => p.Fehler) > offene.Count)
                    doc.Blocks.Add(Absatz($"… und {erkenntnisse.Count(p => p.Fehler) - offene.Count} weitere (im Programm unter „Prüfung“).", Grau, 9, false));
            }
        }

        // The office print adds a third signature field to the two used on the posted copy.
        var unten = fuerBuero
            ? Unterschriften("Erstellt / freigegeben (Pflegedienstleitung)", "Ausgehängt am", "Mitarbeitervertretung (falls vorhanden)")
            : Unterschriften("Freigegeben (Pflegedienstleitung)", "Ausgehängt am");
        unten.Margin = new Thickness(0, 18, 0, 0);
        doc.Blocks.Add(unten);
        return doc;
    }
}
