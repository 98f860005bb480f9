/*
 * The print preview every printout of the program ends in. The FlowDocument is paged once through
 * KopfFussPaginator (A4, margins, header with facility and document name, footer with page number)
 * into an XPS package held in memory; the viewer shows those fixed pages and the print dialog
 * prints the very same pages, so the paper matches the preview. After a print the print log gets
 * an entry (who, when, which document, which patient, how many pages), then the save callback and
 * the after-print action run. With abRaus the preview closes itself after printing.
 */
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

/// <summary>Druckvorschau mit Kopf- und Fußzeile; druckt und trägt ins Druckprotokoll ein.</summary>
public partial class DruckVorschauFenster : Window
{
    private readonly string _name;
    private readonly Patient? _patient;
    private readonly Datenbestand? _daten;
    private readonly Action? _speichern;
    private readonly bool _querformat;
    private readonly bool _abRaus;
    private readonly Action? _nachDruck;
    private readonly Uri _adresse = new($"pack://druckvorschau{Guid.NewGuid():N}.xps");
    private readonly Package _paket;
    private readonly XpsDocument _xps;
    private readonly FixedDocumentSequence _seiten;

    /// <summary>A4 bei 96 dpi, im Querformat gedreht.</summary>
    public static Size Seite(bool querformat) => querformat ? new Size(1122.5, 793.70) : new Size(793.70, 1122.5);

    /// <summary>Seitenränder (links, oben, rechts, unten); oben und unten stehen Kopf- und Fußzeile.</summary>
    public static Thickness Rand(bool querformat) => new(72, 100, 60, 80);

    /// <summary>
    /// patient kommt ins Druckprotokoll, speichern und nachDruck laufen nach dem Drucken;
    /// mit abRaus schließt sich die Vorschau nach dem Drucken.
    /// </summary>
    public DruckVorschauFenster(FlowDocument dokument, string name, Patient? patient = null, Datenbestand? daten = null,
        Action? speichern = null, bool querformat = false, bool abRaus = false, Action? nachDruck = null)
    {
        InitializeComponent();
        _name = name;
        _patient = patient;
        _daten = daten;
        _speichern = speichern;
        _querformat = querformat;
        _abRaus = abRaus;
        _nachDruck = nachDruck;
        Title = "Druckvorschau – " + name;

        // The document is paged only once: a FlowDocument holds its images in one place, so the
        // preview and the print both use the fixed pages written here.
        var paginator = new KopfFussPaginator(dokument, Seite(querformat), Rand(querformat),
            daten?.Einrichtung?.Name ?? "", name, $"Stand {DateTime.Now:dd.MM.yyyy HH:mm} · Seite");
        _paket = Package.Open(new MemoryStream(), FileMode.Create, FileAccess.ReadWrite);
        PackageStore.AddPackage(_adresse, _paket);
        _xps = new XpsDocument(_paket, CompressionOption.NotCompressed, _adresse.AbsoluteUri);
        XpsDocument.CreateXpsDocumentWriter(_xps).Write(paginator);
        _seiten = _xps.GetFixedDocumentSequence();
        Anzeige.Document = _seiten;
        SeitenText.Text = $"{_seiten.DocumentPaginator.PageCount} Seite(n)";
        Closed += (_, _) =>
        {
            _xps.Close();
            PackageStore.RemovePackage(_adresse);
            _paket.Close();
        };
    }

    private void Drucken_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        dialog.PrintTicket.PageOrientation = _querformat ? PageOrientation.Landscape : PageOrientation.Portrait;
        if (dialog.ShowDialog() != true) return;
        dialog.PrintDocument(_seiten.DocumentPaginator, _name);

        // Wer, wann, was, wie lang – der Datenschutz-Nachweis.
        _daten?.Druckprotokoll.Add(new DruckEintrag
        {
            Zeitpunkt = DateTime.Now,
            Benutzer = Sitzung.Name,
            Dokument = _name,
            Patient = _patient?.Anzeigename ?? "",
            Seiten = _seiten.DocumentPaginator.PageCount
        });
        _speichern?.Invoke();
        _nachDruck?.Invoke();
        if (_abRaus) Close();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();
}
