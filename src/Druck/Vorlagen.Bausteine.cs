/*
 * Assembles printable flow documents from small static builders that each return one paragraph or
 * table for the caller to add to a document. The table builders share one layout scheme,
 * star-width columns, zero cell spacing and explicit padding. The blank tables to fill in by hand
 * reuse the filled-table path by feeding it rows of single spaces with taller padding. Text
 * helpers turn missing values into a dash before they reach a cell. Rechnungen is the public
 * entry: it appends every invoice to one document, or adds a title and a notice when the sequence
 * is empty.
 */
namespace PflegeApp.Druck;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PflegeApp.Modelle;

/// <summary>
/// Formulare und Berichte als FlowDocument – druck- und exportfertig.
/// </summary>
public static partial class Vorlagen
{
    /// <summary>
    /// Null text becomes an empty run and a null colour falls back to Schwarz. The bold flag maps
    /// to SemiBold, not Bold.
    /// </summary>
    private static Paragraph Absatz(string text, Brush farbe = null, double groesse = 13, bool fett = false)
        => new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0, 0, 0, 6), Foreground = farbe ?? Schwarz, FontSize = groesse, FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal };

    /// <summary>Hinweis bei fehlenden Angaben.</summary>
    private static Paragraph Keine(string text)
    {
        // Only italics are added on top of Absatz, so a notice keeps the default size of 13 and
        // the bottom margin of 6.
        var absatz = Absatz(text, Grau, fett: false);
        absatz.FontStyle = FontStyles.Italic;
        return absatz;
    }

    private static Paragraph AllergieKasten(Patient p)
    {
        var abs = new Paragraph
        {
            Background = RotHell,
            BorderBrush = Rot,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 6, 0, 10)
        };
        // The label is always bold red. A whitespace-only Allergien value counts as empty, just
        // like null.
        abs.Inlines.Add(new Run("ALLERGIEN: ") { FontWeight = FontWeights.Bold, Foreground = Rot });
        // Leer bedeutet nicht «keine», sondern «nicht erfasst».
        abs.Inlines.Add(new Run(string.IsNullOrWhiteSpace(p.Allergien) ? "nicht erfasst – bitte erfragen!" : p.Allergien) { FontWeight = FontWeights.SemiBold });
        return abs;
    }

    private static Table Tabelle(string[] kopf, double[] breiten, IEnumerable<string[]> zeilen, double zeilenAbstand = 3)
    {
        // The table draws only its top and left edges, and each cell from Zelle adds its right and
        // bottom edges. Together every cell is boxed by single lines with none doubled.
        var tabelle = new Table { CellSpacing = 0, Margin = new Thickness(0, 2, 0, 10), BorderBrush = Linie, BorderThickness = new Thickness(1, 1, 0, 0) };
        // Widths are relative shares, so breiten {1, 3} gives the second column three quarters of
        // the width.
        foreach (var breite in breiten)
            tabelle.Columns.Add(new TableColumn { Width = new GridLength(breite, GridUnitType.Star) });

        var gruppe = new TableRowGroup();
        var kopfZeile = new TableRow { Background = KopfGrund };
        foreach (var feld in kopf)
            kopfZeile.Cells.Add(Zelle(feld, fett: true, oben: 3));
        gruppe.Rows.Add(kopfZeile);

        foreach (var zeile in zeilen)
        {
            var z = new TableRow();
            foreach (var feld in zeile)
                z.Cells.Add(Zelle(feld, fett: false, zeilenAbstand ));
            gruppe.Rows.Add(z);
        }
        tabelle.RowGroups.Add(gruppe);
        return tabelle;
    }

    private static TableCell Zelle(string text, bool fett, double oben)
    {
        // With a zero margin, the cell padding alone sets the spacing inside the cell.
        var absatz = new Paragraph(new Run(text ?? "")) { Margin = new Thickness(0), FontWeight = fett ? FontWeights.SemiBold : FontWeights.Normal };
        return new TableCell(absatz)
        {
            Padding = new Thickness(5, oben, 5, 3),
            BorderBrush = Linie,
            BorderThickness = new Thickness(0, 0, 1, 1)
        };
    }

    /// <summary>Beschriftung und ausgefüllter Wert je Zeile.</summary>
    private static Table Felder(params (string Beschriftung, string Wert)[] felder)
    {
        var tabelle = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        // The label column gets 1 share and the value column 2.6, so labels take about 28 % of the
        // width (1 / 3.6).
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(2.6, GridUnitType.Star) });
        var gruppe = new TableRowGroup();
        foreach (var (beschriftung, wert) in felder)
        {
            var zeile = new TableRow();
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(beschriftung)) { Margin = new Thickness(0), Foreground = Grau }) { Padding = new Thickness(0, 2, 8, 2) });
            // Only values pass through Oder, so an empty value prints as a dash and surrounding
            // spaces are trimmed. Labels are used as given.
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(Oder(wert))) { Margin = new Thickness(0) }) { Padding = new Thickness(0, 2, 0, 2) });
            gruppe.Rows.Add(zeile);
        }
        tabelle.RowGroups.Add(gruppe);
        return tabelle;
    }

    /// <summary>Beschriftung und leere Schreiblinie je Zeile.</summary>
    private static Table LeereFelder(params string[] namen)
    {
        var tabelle = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 8) };
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(2.6, GridUnitType.Star) });
        var gruppe = new TableRowGroup();
        foreach (var name in namen)
        {
            var zeile = new TableRow();
            // The extra top padding of 14 leaves writing room above the line.
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(name)) { Margin = new Thickness(0), Foreground = Grau }) { Padding = new Thickness(0, 14, 8, 2) });
            // The single space gives the cell a line of text height, so the bottom rule shows even
            // though there is no text.
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(" ")) { Margin = new Thickness(0) })
            {
                Padding = new Thickness(0, 14, 0, 2),
                BorderBrush = Grau,
                BorderThickness = new Thickness(0, 0, 0, 0.75)
            });
            gruppe.Rows.Add(zeile);
        }
        tabelle.RowGroups.Add(gruppe);
        return tabelle;
    }

    /// <summary>Tabelle mit leeren Zeilen zum Ausfüllen von Hand.</summary>
    private static Table LeereTabelle(string[] kopf, double[] breiten, int anzahlZeilen)
    {
        // Each blank row holds one space per header column, so its cell count always matches the
        // header. With anzahlZeilen 0 only the header is printed, and a negative count makes
        // Enumerable.Range throw.
        var zeilen = Enumerable.Range(0, anzahlZeilen).Select(nummer => kopf.Select(spalte => " ").ToArray());
        return Tabelle(kopf, breiten, zeilen, zeilenAbstand: 14);
    }

    /// <summary>Unterschriftenzeile mit einer Spalte je Beschriftung.</summary>
    private static Table Unterschriften(params string[] beschriftungen)
    {
        // A spacing of 24 keeps each column's top border as a separate signature line. The top
        // margin of 40 leaves room to sign above it.
        Table tabelle = new() { CellSpacing = 24, Margin = new Thickness(0, 40, 0, 0) };
        for (int i = 0; i < beschriftungen.Length; i++)
            tabelle.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var gruppe = new TableRowGroup();
        var zeile = new TableRow();
        foreach (var beschriftung in beschriftungen)
        {
            zeile.Cells.Add(new TableCell(new Paragraph(new Run(beschriftung))
            {
                Margin = new Thickness(0),
                FontSize = 11,
                Foreground = Grau
            })
            {
                // With only a top border, the label sits under the line.
                BorderBrush = Schwarz,
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(0, 4, 0, 0)
            });
        }
        gruppe.Rows.Add(zeile);
        tabelle.RowGroups.Add(gruppe);
        return tabelle;
    }

    /// <summary>
    /// False prints a dash, not a word.
    /// </summary>
    private static string JaNein(bool wert) => wert ? "ja" : "–";

    private static string Datum(DateTime? datum) => datum.HasValue ? datum.Value.ToString("dd.MM.yyyy") : "–";

    /// <summary>
    /// For example, "  Meier " becomes "Meier", and null becomes "–".
    /// </summary>
    private static string Oder(string wert) => string.IsNullOrWhiteSpace(wert) ? "–" : wert.Trim();

    /// <summary>
    /// Blank parts are dropped before joining, so no separators are doubled: ("A", "", " B ") gives
    /// "A · B".
    /// </summary>
    private static string Verbinde(params string[] teile)
        => string.Join(" · ", teile.Where(teil => !string.IsNullOrWhiteSpace(teil)).Select(teil => teil.Trim()));

    private static Brush Farbe(byte r, byte g, byte b)
    {
        var pinsel = new SolidColorBrush(Color.FromRgb(r, g, b));
        // A frozen brush can no longer be changed, so one instance can be shared by every element
        // that uses it.
        pinsel.Freeze();
        return pinsel;
    }

    public static FlowDocument Rechnungen(IEnumerable<Rechnung> rechnungen,
        Einrichtung einrichtung, AbrechnungsEinstellungen einstellungen, bool entwurf = false)
    {
        var dokument = Neu();
        // erste stays true until the first invoice is handled, so the last argument to
        // RechnungTeil is false only for the first invoice.
        var erste = true;
        foreach (var rechnung in rechnungen)
        {
            RechnungTeil(dokument, rechnung, einrichtung, einstellungen, entwurf, !erste);
            erste = false;
        }
        // If erste is still true, the sequence was empty, and a titled notice appears instead of
        // an empty document.
        if (erste)
        {
            dokument.Blocks.Add(Titel("Rechnung", ""));
            dokument.Blocks.Add(Keine("Keine Rechnungen vorhanden."));
        }
        return dokument;
    }
}
