/*
 * Pages a FlowDocument onto whole sheets and draws a header and a footer into the margins. The
 * document gets the sheet size, the margins as page padding and one column as wide as the sheet;
 * the document's own paginator then lays out the content inside the margins. Each page is wrapped
 * in a visual that adds the facility name on the left and the title on the right of the top margin,
 * and the footer text with the page number in the bottom margin. Empty texts draw nothing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace PflegeApp.Druck;

/// <summary>Seitenumbruch eines Dokuments mit Kopf- und Fußzeile auf jeder Seite.</summary>
public class KopfFussPaginator : DocumentPaginator
{
    private readonly FlowDocument _dokument;
    private readonly DocumentPaginator _innen;
    private readonly Thickness _rand;
    private readonly string _einrichtung;
    private readonly string _titel;
    private readonly string _fuss;

    /// <summary>
    /// Seite ist das ganze Blatt, rand der Bereich für Kopf und Fuß; fuss endet auf „Seite“,
    /// die Seitenzahl wird angehängt.
    /// </summary>
    public KopfFussPaginator(FlowDocument dokument, Size seite, Thickness rand, string einrichtung, string titel, string fuss)
    {
        _dokument = dokument;
        _rand = rand;
        _einrichtung = einrichtung ?? "";
        _titel = titel ?? "";
        _fuss = fuss ?? "";
        dokument.PageWidth = seite.Width;
        dokument.PageHeight = seite.Height;
        dokument.PagePadding = rand;
        // A column as wide as the sheet keeps a wide page from being split into columns.
        dokument.ColumnWidth = seite.Width;
        _innen = ((IDocumentPaginatorSource)dokument).DocumentPaginator;
        _innen.PageSize = seite;
    }

    /// <summary>Anzahl der Seiten; das Lesen bricht das ganze Dokument um.</summary>
    public override int PageCount
    {
        get
        {
            if (!_innen.IsPageCountValid) _innen.ComputePageCount();
            return _innen.PageCount;
        }
    }

    public override bool IsPageCountValid => _innen.IsPageCountValid;

    /// <summary>Das ganze Blatt.</summary>
    public override Size PageSize
    {
        get => _innen.PageSize;
        set => _innen.PageSize = value;
    }

    public override IDocumentPaginatorSource Source => _dokument;

    /// <summary>Eine Seite mit Kopf- und Fußzeile.</summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var innen = _innen.GetPage(pageNumber);
        var blatt = PageSize;
        var rahmen = new DrawingVisual();
        using (var zeichnen = rahmen.RenderOpen())
        {
            double pixel = VisualTreeHelper.GetDpi(rahmen).PixelsPerDip;
            double links = _rand.Left, rechts = blatt.Width - _rand.Right;
            // The header sits in the lower part of the top margin, the footer in the upper part of
            // the bottom margin.
            double kopf = _rand.Top * 0.45, fuss = blatt.Height - _rand.Bottom * 0.6;
            if (_einrichtung.Length > 0)
                zeichnen.DrawText(Text(_einrichtung, pixel), new Point(links, kopf));
            if (_titel.Length > 0)
            {
                var titel = Text(_titel, pixel);
                zeichnen.DrawText(titel, new Point(rechts - titel.Width, kopf));
            }
            if (_einrichtung.Length > 0 || _titel.Length > 0)
                zeichnen.DrawLine(new Pen(Brushes.Gray, 0.5), new Point(links, kopf + 18), new Point(rechts, kopf + 18));
            if (_fuss.Length > 0)
            {
                // E.g. "Stand 01.04.2026 · Seite" becomes "Stand 01.04.2026 · Seite 3 von 7".
                var text = Text($"{_fuss} {pageNumber + 1} von {PageCount}", pixel);
                zeichnen.DrawText(text, new Point(rechts - text.Width, fuss));
            }
        }
        var seite = new ContainerVisual();
        seite.Children.Add(innen.Visual);
        seite.Children.Add(rahmen);
        return new DocumentPage(seite, blatt, new Rect(blatt), new Rect(blatt));
    }

    private static FormattedText Text(string text, double pixel)
        => new(text, CultureInfo.GetCultureInfo("de-DE"), FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, Brushes.DimGray, pixel);
}
