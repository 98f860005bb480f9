/*
 * Builds printable WPF FlowDocuments: a vehicle logbook for one vehicle and period, a login sheet
 * that gives a staff member a one-time code and optionally a user name, and a table of recorded
 * changes. The logbook gets its trips, totals and mileage gaps from Fahrtenbuecher and lays them
 * out in one table. Each gap becomes a full-width warning row placed just before the trip that
 * follows it, and cancelled trips stay in the table, greyed and unnumbered. A summary, the list of
 * changes and a signature block follow the table. All three documents start from Neu() and share
 * the static brushes and block helpers of this partial class.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

/// <summary>Fertig aufgebaute Dokumente: Fahrtenbuch, Anmeldezettel, Änderungsprotokoll.</summary>
public static partial class Vorlagen
{
    /// <summary>
    /// The brushes are built once and shared by every document: StornoGrau marks cancelled rows,
    /// RotHell gap rows and KopfGrund the header row.
    /// </summary>
    private static readonly Brush Primaer = Farbe(0x1F, 0x6F, 0x8B), Grau = Farbe(0x5F, 0x6B, 0x75), Linie = Farbe(0xC9, 0xD1, 0xD8),
        KopfGrund = Farbe(0xEC, 0xF1, 0xF4), Rot = Farbe(0xB0, 0x2A, 0x1E), RotHell = Farbe(0xFB, 0xEA, 0xE8), Schwarz = Farbe(0x1E, 0x2A, 0x32),
        WochenendeGrund = Farbe(0xE9, 0xEE, 0xF2), FehlerGrund = Farbe(0xFB, 0xEA, 0xE8), GutGrund = Farbe(0xE6, 0xF4, 0xEC), StornoGrau = Farbe(0x9A, 0xA4, 0xAD);

    public static FlowDocument Fahrtenbuch(Datenbestand daten, Fahrzeug auto, DateTime von, DateTime bis)
    {
        var c = CultureInfo.GetCultureInfo("de-DE");
        // The list includes cancelled trips, which the next line filters out for totals and the km
        // range; the table shows all of them.
        var alle = Fahrtenbuecher.ImZeitraum(daten, auto.Id, von, bis, true);
        var aktive = alle.Where(f => !f.Storniert).ToList();
        var summe = Fahrtenbuecher.Summen(aktive);
        var luecken = Fahrtenbuecher.Luecken(daten, auto, von, bis);
        // A period from day 1 to the last day of that same month is shown as month name and year;
        // any other period, including one starting on day 1 but ending in another month, is shown
        // as two dates.
        var zeitraumText = von.Day == 1 && bis.Date == von.AddMonths(1).AddDays(-1).Date
            ? von.ToString("MMMM yyyy", c) : $"{von:dd.MM.yyyy} – {bis:dd.MM.yyyy}";

        var d = Neu();
        d.FontSize = 9;
        // The km range runs from the lowest start reading to the highest end reading of the
        // non-cancelled trips and is left out when there are none.
        d.Blocks.Add(Titel("Fahrtenbuch " + auto.Kennzeichen + " – " + zeitraumText,
            Verbinde(auto.Bezeichnung, daten.Einrichtung?.Name, $"Stand {DateTime.Now:dd.MM.yyyy HH:mm} Uhr",
                aktive.Count == 0 ? "" : "km-Stand " + Fahrtenbuecher.KmText(aktive.Min(f => f.KmStart)) + " → " + Fahrtenbuecher.KmText(aktive.Max(f => f.KmEnde)))));

        // Columns get star widths, so the weights are relative. The table draws only its top and
        // left border, and each cell draws its right and bottom edge, so inner lines are never
        // doubled.
        Table T(double[] spalten)
        {
            var t = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8), BorderBrush = Linie, BorderThickness = new Thickness(1, 1, 0, 0) };
            foreach (var sp in spalten) t.Columns.Add(new TableColumn { Width = new GridLength(sp, GridUnitType.Star) });
            return t;
        }

        // The eleven weights must match the eleven headers below and the ColumnSpan of 11 used for
        // the full-width rows.
        var tbuch = T(new[] { 0.55, 1.05, 1.15, 1.7, 1.05, 1.05, 0.7, 1.25, 2.1, 5.2, 1.7 });
        var gruppe = new TableRowGroup();
        var zk = new TableRow { Background = KopfGrund };
        foreach (var text in new[] { "Nr.", "Datum", "Zeit", "Fahrer", "km Beginn", "km Ende", "km", "Art", "Reisezweck", "Reiseziel / besuchte Personen", "Bemerkung" })
            zk.Cells.Add(FahrtZelle(text, true, false, null, TextAlignment.Left));
        gruppe.Rows.Add(zk);
        // Gaps are keyed by the trip after them. ToDictionary throws on a duplicate key, so each
        // trip may follow at most one gap.
        var luckeVor = luecken.ToDictionary(l => l.Bis.Id, l => l);
        // Only non-cancelled trips take a number, so active, cancelled, active is printed as 1, –,
        // 2.
        int lfd = 0;
        foreach (var f in alle)
        {
            // A gap row is printed only before a non-cancelled trip, while the summary below
            // counts every gap in the list.
            if (!f.Storniert && luckeVor.TryGetValue(f.Id, out var lu))
            {
                var zl = new TableRow { Background = RotHell };
                var z = FahrtZelle($"Lücke im Kilometerstand: {Fahrtenbuecher.KmText(lu.Km)} km zwischen km {lu.Von.KmEnde} und km {f.KmStart} sind nicht eingetragen.", true, false, Rot, TextAlignment.Left);
                z.ColumnSpan = 11;
                zl.Cells.Add(z);
                gruppe.Rows.Add(zl);
            }
            bool sto = f.Storniert;
            var grund = sto ? StornoGrau : null;
            // The remark is built from the parts that are present, for example "STORNIERT" plus
            // the date and then ": " plus the reason when there is no name. Active trips get a
            // note for phone entries and the number of edits.
            var bemerkung = sto
                ? "STORNIERT" + (f.StorniertAm.HasValue ? $" {f.StorniertAm:dd.MM.yy}" : "") + (string.IsNullOrWhiteSpace(f.StorniertVon) ? "" : " (" + f.StorniertVon + ")") + (string.IsNullOrWhiteSpace(f.StornoGrund) ? "" : ": " + f.StornoGrund)
                : Verbinde(f.Quelle == "Handy" ? "per Handy" : "", f.Verlauf.Count > 0 ? $"{f.Verlauf.Count}× geändert (s. u.)" : "");
            var z2 = new TableRow();
            // The pre-increment gives the first active trip the number 1.
            z2.Cells.Add(FahrtZelle(sto ? "–" : ++lfd + "", false, false, grund, TextAlignment.Center));
            z2.Cells.Add(FahrtZelle(f.Datum.ToString("ddd dd.MM.", c), false, sto, grund, TextAlignment.Left));
            z2.Cells.Add(FahrtZelle(f.ZeitText, false, sto, grund, TextAlignment.Left));
            z2.Cells.Add(FahrtZelle(f.Fahrer, false, sto, grund, TextAlignment.Left));
            z2.Cells.Add(FahrtZelle(f.KmStart + "", false, sto, grund, TextAlignment.Right));
            z2.Cells.Add(FahrtZelle(f.KmEnde + "", false, sto, grund, TextAlignment.Right));
            z2.Cells.Add(FahrtZelle(f.Km + "", true, sto, grund, TextAlignment.Right));
            z2.Cells.Add(FahrtZelle(f.Art, false, sto, grund, TextAlignment.Left));
            z2.Cells.Add(FahrtZelle(f.ZweckText, false, sto, grund, TextAlignment.Left));
            // A business trip without a destination shows "– fehlt –" in red. A cancelled row
            // keeps its grey, because the ?? only applies when grund is null.
            z2.Cells.Add(FahrtZelle(string.IsNullOrWhiteSpace(f.Ziele) ? (f.Art == "Dienstfahrt" ? "– fehlt –" : "") : f.Ziele, false, sto, grund ?? (string.IsNullOrWhiteSpace(f.Ziele) && f.Art == "Dienstfahrt" ? Rot : null), TextAlignment.Left));
            // The remark is never struck through, so the cancellation reason stays readable; it is
            // red for cancelled trips and grey otherwise.
            z2.Cells.Add(FahrtZelle(bemerkung, false, false, sto ? Rot : Grau, TextAlignment.Left));
            gruppe.Rows.Add(z2);
        }
        // An empty period still prints the header row, followed by one placeholder row across all
        // columns.
        if (alle.Count == 0)
        {
            var zz = new TableRow();
            var cell = FahrtZelle("Keine Fahrten in diesem Zeitraum.", false, false, Grau, TextAlignment.Left);
            cell.ColumnSpan = 11;
            zz.Cells.Add(cell);
            gruppe.Rows.Add(zz);
        }
        tbuch.RowGroups.Add(gruppe);
        d.Blocks.Add(tbuch);

        var zeile = new Paragraph { FontSize = 10, Margin = new Thickness(0, 2, 0, 6) };
        zeile.Inlines.Add(new Run("Summe " + zeitraumText + ": ") { FontWeight = FontWeights.SemiBold });
        // The business share uses 100.0, which makes the division floating point, and is shown
        // only when the total is above zero. For example, 300 of 400 km gives "75.0 %".
        zeile.Inlines.Add(new Run($"{aktive.Count} Fahrten, {Fahrtenbuecher.KmText(summe.Gesamt)} km – " +
            $"Dienstfahrten {Fahrtenbuecher.KmText(summe.Dienst)} km" + (summe.Gesamt > 0 ? $" ({100.0 * summe.Dienst / summe.Gesamt:0.0} %)" : "") +
            $", Wohnung–Arbeit {Fahrtenbuecher.KmText(summe.Arbeitsweg)} km, Privatfahrten {Fahrtenbuecher.KmText(summe.Privat)} km."));
        if (luecken.Count > 0)
        {
            zeile.Inlines.Add(new LineBreak());
            zeile.Inlines.Add(new Run($"Achtung: {luecken.Count} Lücke(n) im Kilometerstand, zusammen {Fahrtenbuecher.KmText(luecken.Sum(l => l.Km))} km – bitte klären und nachtragen.")
            { Foreground = Rot, FontWeight = FontWeights.SemiBold });
        }
        d.Blocks.Add(zeile);

        // Every history entry of every trip, cancelled ones included, becomes one line prefixed
        // with the trip's date, driver and km range, in the same order as the table.
        var geaendert = alle.Where(f => f.Verlauf.Count > 0).SelectMany(f => f.Verlauf.Select(v => $"Fahrt {f.Datum:dd.MM.} ({f.Fahrer}, km {f.KmStart}–{f.KmEnde}): {v}")).ToList();
        if (geaendert.Count > 0)
        {
            d.Blocks.Add(Absatz("Änderungen und Stornierungen", Primaer, 10.5, true));
            foreach (var z in geaendert) d.Blocks.Add(Absatz("• " + z, Grau, 8.5));
        }
        d.Blocks.Add(Absatz("Vertraulich: enthält Namen und Adressen von Patienten (vom Finanzamt verlangte Angabe der besuchten Personen). Einträge werden nicht gelöscht, nur storniert; Änderungen sind nur innerhalb von " + Fahrtenbuecher.AenderbarTage + " Tagen möglich und werden protokolliert.", Grau, 8));

        var unter = Unterschriften("Geprüft (Leitung / Verwaltung), Datum");
        unter.Margin = new Thickness(0, 22, 0, 0);
        d.Blocks.Add(unter);
        return d;
    }

    /// <summary>
    /// The text is split at line breaks into runs joined by LineBreak, and carriage returns are
    /// removed first so CRLF and LF give the same result. Null becomes one empty run, strikethrough
    /// is set on each run, and the colour falls back to Schwarz.
    /// </summary>
    private static TableCell FahrtZelle(string text, bool fett, bool durchgestrichen, Brush? farbe, TextAlignment ausrichtung)
    {
        var absatz = new Paragraph { Margin = new Thickness(0), FontSize = 8.5, FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal,
            TextAlignment = ausrichtung, Foreground = farbe ?? Schwarz };
        var zeilen = (text ?? "").Replace("\r", "").Split('\n');
        for (int i = 0; i < zeilen.Length; i++)
        {
            if (i > 0) absatz.Inlines.Add(new LineBreak());
            var lauf = new Run(zeilen[i]);
            if (durchgestrichen) lauf.TextDecorations = TextDecorations.Strikethrough;
            absatz.Inlines.Add(lauf);
        }
        return new TableCell(absatz) { Padding = new Thickness(3, 2, 3, 2), BorderBrush = Linie, BorderThickness = new Thickness(0, 0, 0.75, 0.75) };
    }

    /// <summary>
    /// Step numbers depend on benutzer: with a user name, step 3 is choosing a password and the
    /// last step is 4; without one, the last step is 3. The browser hint appears only when
    /// appAdresse is not blank, and a null code prints as an empty box.
    /// </summary>
    public static FlowDocument Anmeldezettel(string mitarbeiter, string code, string appAdresse, string einrichtung, string benutzer = "")
    {
        var d = Neu();
        d.Blocks.Add(Titel("Anmeldung Mitarbeiter-App", Verbinde(mitarbeiter, einrichtung, "erstellt am " + DateTime.Now.ToString("dd.MM.yyyy"))));
        d.Blocks.Add(Ueberschrift("So geht's"));
        d.Blocks.Add(Absatz("1.  Auf dem Handy die App „PflegeApp Mitarbeiter“ öffnen."));
        if (!string.IsNullOrWhiteSpace(appAdresse))
            d.Blocks.Add(Absatz("     Noch keine App? Im Handy-Browser (Chrome) diese Adresse öffnen: " + appAdresse + "  –  dann im Menü ⋮ „Zum Startbildschirm hinzufügen“ bzw. „App installieren“ wählen.", Grau, 12));
        d.Blocks.Add(Absatz("2.  „Erstes Mal? Mit Anmeldecode anmelden“ tippen und diesen Code eintippen (Groß-/Kleinschreibung und Bindestriche sind egal):"));
        // Der Code steht groß und gerahmt in einer eigenen Zeile.
        d.Blocks.Add(new Paragraph(new Run(code ?? "")) { FontFamily = new FontFamily("Consolas"), FontSize = 30, FontWeight = FontWeights.Bold,
            Padding = new Thickness(12), Margin = new Thickness(0, 10, 0, 14), BorderBrush = Primaer, BorderThickness = new Thickness(2), TextAlignment = TextAlignment.Center });
        if (!string.IsNullOrWhiteSpace(benutzer))
        {
            d.Blocks.Add(Absatz("3.  Gleich danach legst du dein eigenes Passwort fest (mindestens 8 Zeichen). Dein Benutzername:"));
            d.Blocks.Add(new Paragraph(new Run(benutzer)) { FontFamily = new FontFamily("Consolas"), FontSize = 24, FontWeight = FontWeights.Bold,
                Margin = new Thickness(24, 4, 0, 10) });
            d.Blocks.Add(Absatz("     Ab dann meldest du dich mit Benutzername und Passwort an und ab – auch auf einem anderen Handy (z. B. dem Tour-Handy). Den Code brauchst du danach nicht mehr.", Grau, 12));
        }
        d.Blocks.Add(Absatz((string.IsNullOrWhiteSpace(benutzer) ? "3." : "4.") + "  Fertig. Die App zeigt deine Touren der nächsten Tage und deinen Dienstplan. Einsätze kannst du direkt auf dem Handy mit Unterschrift des Patienten quittieren, dich krank melden und Notizen ans Büro schicken."));
        d.Blocks.Add(Ueberschrift("Wichtig – Datenschutz"));
        d.Blocks.Add(Absatz("• Der Code gilt nur für dich und nur einmal. Nach der Anmeldung diesen Zettel bitte vernichten (Schredder). Dein Passwort verrätst du niemandem – auch nicht dem Büro."));
        d.Blocks.Add(Absatz("• Geteiltes Tour-Handy: Nach dem Dienst unter „Mehr“ → „Abmelden“. Dann sind deine Daten vom Handy gelöscht."));
        d.Blocks.Add(Absatz("• Auf dem Handy stehen Patientendaten. Das Handy immer mit PIN, Muster oder Fingerabdruck sperren und nicht weitergeben."));
        d.Blocks.Add(Absatz("• Handy verloren oder Passwort vergessen? Sofort im Büro melden – dann wird der Zugang gesperrt und du bekommst einen neuen Code.", Rot, 13, true));
        d.Blocks.Add(Absatz("• Alles ist verschlüsselt: Den Schlüssel kennen nur die PflegeApp im Büro und dein Handy – nicht einmal der Server kann die Daten lesen.", Grau, 12));
        d.Blocks.Add(Unterschriften("Erhalten (Unterschrift Mitarbeiter, Datum)", "Ausgegeben von (Büro)"));
        return d;
    }

    /// <summary>
    /// Null or empty input gives a title and a placeholder only. Otherwise the rows are sorted
    /// newest first and limited to 3000, and filter only appears in the subtitle; the entries are
    /// not filtered here.
    /// </summary>
    public static FlowDocument Aenderungsprotokoll(IList<AenderungEintrag> eintraege, string filter)
    {
        var d = Neu();
        d.Blocks.Add(Titel("Änderungsprotokoll", "Wer hat wann was geändert" + (string.IsNullOrWhiteSpace(filter) ? "" : " · " + filter)));
        if (eintraege == null || eintraege.Count == 0) { d.Blocks.Add(Keine("Keine Einträge.")); return d; }
        d.Blocks.Add(Tabelle(new[] { "Wann", "Wer", "PC", "Bereich", "Was / Wer", "Änderung" },
            new[] { 1.3, 1.5, 1.2, 1.4, 1.8, 3.6 },
            eintraege.OrderByDescending(x => x.Zeitpunkt).Take(3000)
                .Select(x => new[] { x.Zeitpunkt.ToString("dd.MM.yyyy HH:mm"), x.Benutzer, x.Pc, x.Bereich, x.Name, x.Was }), 3));
        return d;
    }
}
