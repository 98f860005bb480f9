/*
 * Shows the current user's office messages from the shared Datenbestand, lets them send, reply and
 * delete, and reports back to the caller through two properties. The constructor builds the
 * recipient and patient choice lists, fills the list and marks everything as read. ListeFuellen
 * rebuilds the rows from Buero.Zeilen after every filter change, deletion or send, and then
 * refreshes the button states through Liste_SelectionChanged. Geaendert tells the caller the data
 * changed, and OeffnePatient names a record to open once the window has closed.
 */
using System.Windows;
using System.Windows.Input;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

public partial class NachrichtenFenster : Window
{
    private readonly Datenbestand _daten;
    private readonly string _pc;
    /// <summary>
    /// When null, the "An mich" and "Von mir" filters are disabled in the constructor.
    /// </summary>
    private readonly Guid? _ich = Buero.Ich;

    /// <summary>
    /// Set after marking read, deleting or sending, and never set back to false.
    /// </summary>
    public bool Geaendert { get; private set; }
    public Patient? OeffnePatient { get; private set; }

    /// <summary>
    /// An entry whose Id is null is the first choice in each box: everyone in the office, or no
    /// patient.
    /// </summary>
    public sealed class Wahl
    {
        public Guid? Id { get; set; }
        public string Text { get; set; } = "";
    }

    public NachrichtenFenster(Datenbestand daten, string pc, bool neu, Guid? an = null, Guid? patientId = null)
    {
        InitializeComponent();
        _daten = daten;
        _pc = pc ?? "";
        // Ensures the list exists, so the later Remove with ! cannot hit null.
        _daten.Nachrichten ??= [];

        var anWahl = new List<Wahl> { new() { Text = "Alle im Büro" } };
        anWahl.AddRange(Buero.Kollegen().Where(b => b.Id != _ich).Select(b => new Wahl { Id = b.Id, Text = b.Anzeige }));
        AnWahl.ItemsSource = anWahl;
        // With an null this matches the first entry, whose Id is also null; the fallback only
        // catches an unknown id.
        AnWahl.SelectedItem = anWahl.FirstOrDefault(w => w.Id == an) ?? anWahl[0];

        var patienten = new List<Wahl> { new() { Text = "– keiner –" } };
        // Only active patients are offered, so a reply to a message about an inactive patient
        // leaves the patient choice unchanged.
        patienten.AddRange(daten.Patienten.Where(p => p.Aktiv).OrderBy(p => p.Anzeigename).Select(p => new Wahl { Id = p.Id, Text = p.Anzeigename }));
        PatientWahl.ItemsSource = patienten;
        PatientWahl.SelectedItem = patienten.FirstOrDefault(w => w.Id == patientId) ?? patienten[0];

        if (_ich == null) { FilterAnMich.IsEnabled = false; FilterVonMir.IsEnabled = false; }

        ListeFuellen();
        // A true result from Buero.AlleGelesen counts as a change, even if the user then does
        // nothing.
        if (Buero.AlleGelesen(_daten, _ich)) Geaendert = true;

        Loaded += (_, _) =>
        {
            if (neu || Liste.Items.Count == 0) TextFeld.Focus();
        };
    }

    private void ListeFuellen()
    {
        // FilterAlle is checked in XAML, so Checked fires while InitializeComponent runs, before
        // Liste exists and before _daten is assigned.
        if (Liste == null || _daten == null) return;
        // int.MaxValue means the list is not capped.
        IEnumerable<NachrichtZeile> zeilen = Buero.Zeilen(_daten, _ich, DateTime.Now, int.MaxValue);
        // "An mich" drops the user's own messages and keeps those sent to everyone or to the user
        // alone.
        if (FilterAnMich.IsChecked == true)
            zeilen = zeilen.Where(z => !z.VonMir && (z.Nachricht.AnAlle || z.Nachricht.AnId == _ich));
        else if (FilterVonMir.IsChecked == true)
            zeilen = zeilen.Where(z => z.VonMir);

        var liste = zeilen.ToList();
        Liste.ItemsSource = liste;
        LeerText.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var neue = liste.Count(z => z.Ungelesen);
        // For example, 1 gives "1 neue Nachricht" and 3 gives "3 neue Nachrichten".
        UnterText.Text = neue > 0 ? $"{neue} neue Nachricht{(neue == 1 ? "" : "en")} (orange markiert)." : "Kurze Nachrichten an alle oder an einzelne Kollegen – auch an andere Büro-PCs und Standorte.";
        // A new ItemsSource clears the selection, so the button states are recomputed here.
        Liste_SelectionChanged(null, null);
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) => ListeFuellen();

    private NachrichtZeile? Gewaehlt => Liste?.SelectedItem as NachrichtZeile;

    private void Liste_SelectionChanged(object? sender, System.Windows.Controls.SelectionChangedEventArgs? e)
    {
        var z = Gewaehlt;
        // A reply needs a known sender and must not be one's own message.
        AntwortenKnopf.IsEnabled = z != null && !z.VonMir && z.Nachricht.VonId != null;
        // Enabled only while the linked patient still exists, whether active or not.
        AkteKnopf.IsEnabled = z?.Nachricht.PatientId != null && _daten.Patienten.Any(p => p.Id == z.Nachricht.PatientId);
        // People in a leading role can delete any message; everyone else can delete only their
        // own.
        LoeschenKnopf.IsEnabled = z != null && (z.VonMir || Sitzung.IstLeitung);
    }

    private void Liste_DoubleClick(object sender, MouseButtonEventArgs e) { if (AntwortenKnopf.IsEnabled) Antworten_Click(sender, e); }

    private void Antworten_Click(object sender, RoutedEventArgs e)
    {
        var z = Gewaehlt;
        if (z == null) return;
        // If the sender is not among the choices, the recipient choice stays as it is.
        var anWahl = (AnWahl.ItemsSource as List<Wahl>)?.FirstOrDefault(w => w.Id == z.Nachricht.VonId);
        if (anWahl != null) AnWahl.SelectedItem = anWahl;
        if (z.Nachricht.PatientId is { } wer && PatientWahl.ItemsSource is List<Wahl> patienten) { var w = patienten.FirstOrDefault(p => p.Id == wer); if (w != null) PatientWahl.SelectedItem = w; }
        TextFeld.Focus();
    }

    private void Akte_Click(object sender, RoutedEventArgs e)
    {
        var id = Gewaehlt?.Nachricht.PatientId;
        OeffnePatient = id == null ? null : _daten.Patienten.FirstOrDefault(p => p.Id == id.Value);
        // If no patient is found, the window stays open and OeffnePatient stays null.
        if (OeffnePatient != null) Close();
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        var z = Gewaehlt;
        if (z == null) return;
        if (MessageBox.Show(this, "Diese Nachricht für alle löschen?", "Löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        _daten.Nachrichten!.Remove(z.Nachricht);
        Geaendert = true;
        ListeFuellen();
    }

    // Strg+Enter schickt direkt ab – das Fenster bleibt offen, das Feld wird geleert (siehe Senden_Click)
    private void TextFeld_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        { e.Handled = true; Senden_Click(sender, e); }
    }

    private void Senden_Click(object sender, RoutedEventArgs e)
    {
        var text = (TextFeld.Text ?? "").Trim();
        // Text made only of whitespace counts as empty.
        if (text.Length == 0) { FehlerText.Text = "Bitte zuerst etwas schreiben."; TextFeld.Focus(); return; }
        FehlerText.Text = "";
        // A null Id sends to everyone, or links no patient.
        var n = Buero.Senden(_daten, text, (AnWahl.SelectedItem as Wahl)?.Id, (PatientWahl.SelectedItem as Wahl)?.Id, WichtigBox.IsChecked == true, _pc);
        Geaendert = true;
        // Switching back to "Alle" keeps the new message visible in the list.
        TextFeld.Text = ""; WichtigBox.IsChecked = false; FilterAlle.IsChecked = true;
        ListeFuellen();
        // The new message is found by reference, because the rows are rebuilt.
        Liste.SelectedItem = (Liste.ItemsSource as List<NachrichtZeile>)?.FirstOrDefault(z => ReferenceEquals(z.Nachricht, n));
        FehlerText.Text = "";
        UnterText.Text = $"Gesendet {n.AnText}" + (Verbund.Aktiv != null ? " – die anderen PCs bekommen sie in wenigen Sekunden." : ".");
    }
}
