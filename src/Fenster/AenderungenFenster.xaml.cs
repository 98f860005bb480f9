/*
 * Shows the change log as a filtered, newest-first table and passes exactly the rows on screen to
 * the print preview. The constructor fills the period, area and user boxes from the log and then
 * sets _bereit, so every later filter change reruns Anzeigen. Anzeigen rebuilds _sichtbar, and
 * Drucken_Click prints that list with a summary of the current filters. With nurBezug, only one
 * record's entries are shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PflegeApp.Druck;
using PflegeApp.Modelle;
namespace PflegeApp.Fenster;

/// <summary>Änderungsprotokoll: wer hat wann was geändert — filter- und druckbar.
/// Mit nurBezug nur die Einträge zu einem Datensatz.</summary>
public partial class AenderungenFenster
{
    private const string Alle = "alle Bereiche";
    private const string AlleBenutzer = "alle Benutzer";
    /// <summary>
    /// Anzeigen turns the selected index 0–3 into a start date, so this order must match its
    /// switch.
    /// </summary>
    private static readonly string[] Zeitraeume = { "heute", "letzte 7 Tage", "letzte 30 Tage", "alles" };

    private readonly Datenbestand _daten;
    /// <summary>
    /// Stays false while the constructor sets selections, because each assignment raises
    /// SelectionChanged and would otherwise run Anzeigen on half-filled boxes.
    /// </summary>
    private bool _bereit;
    private readonly System.Guid? _nurBezug;
    private List<AenderungEintrag> _sichtbar = new();

    public AenderungenFenster(Datenbestand daten, System.Guid? nurBezug = null)
    {
        InitializeComponent();
        _daten = daten;
        _nurBezug = nurBezug;
        var eintraege = daten.Aenderungen ?? new List<AenderungEintrag>();
        ZeitraumBox.ItemsSource = Zeitraeume;
        // Für einen einzelnen Datensatz standardmäßig alles; sonst die letzte Woche.
        ZeitraumBox.SelectedIndex = nurBezug.HasValue ? 3 : 1;
        // The list holds only areas present when the window opens, with blanks dropped, duplicates
        // removed and the rest sorted, behind the "all" item at index 0.
        BereichBox.ItemsSource = new[] { Alle }.Concat(eintraege.Select(a => a.Bereich).Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct().OrderBy(b => b)).ToList();
        BereichBox.SelectedIndex = 0;
        BenutzerBox.ItemsSource = new[] { AlleBenutzer }.Concat(eintraege.Select(a => a.Benutzer).Where(b => !string.IsNullOrWhiteSpace(b))
            .Distinct().OrderBy(b => b)).ToList();
        BenutzerBox.SelectedIndex = 0;
        _bereit = true;
        Anzeigen();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e) { if (_bereit) Anzeigen(); }

    private void Anzeigen()
    {
        var eintraege = _daten.Aenderungen ?? new List<AenderungEintrag>();
        // For example, opened on the 10th with "letzte 7 Tage" selected, ab is the 3rd at 00:00,
        // so entries from the 3rd still count; "alles" uses MinValue and keeps every entry.
        System.DateTime ab = ZeitraumBox.SelectedIndex switch
        {
            0 => System.DateTime.Today,
            1 => System.DateTime.Today.AddDays(-7),
            2 => System.DateTime.Today.AddDays(-30),
            _ => System.DateTime.MinValue
        };
        var query = eintraege.Where(a => a.Zeitpunkt >= ab);
        if (_nurBezug.HasValue) query = query.Where(a => a.BezugId == _nurBezug); // nur Einträge zu DIESEM Datensatz
        if (BereichBox.SelectedItem is string bereich && bereich != Alle) query = query.Where(a => a.Bereich == bereich);
        if (BenutzerBox.SelectedItem is string benutzer && benutzer != AlleBenutzer) query = query.Where(a => a.Benutzer == benutzer);
        var suche = (SuchFeld.Text ?? "").Trim();
        if (suche.Length > 0)
            query = query.Where(a => (a.Name + " " + a.Was + " " + a.Benutzer + " " + a.Pc + " " + a.Bereich)
                .IndexOf(suche, System.StringComparison.CurrentCultureIgnoreCase) >= 0);

        // At most the newest 5000 rows are kept, and the count text shows the narrowing hint
        // whenever that cap is reached.
        _sichtbar = query.OrderByDescending(a => a.Zeitpunkt).Take(5000).ToList();
        Tabelle.ItemsSource = _sichtbar;
        AnzahlText.Text = $"{_sichtbar.Count} Einträge" + (_sichtbar.Count == 5000 ? " (die neuesten 5000 – bitte eingrenzen)" : "");
    }

    private void Drucken_Click(object sender, RoutedEventArgs e)
    {
        string zeitraum = ZeitraumBox.SelectedItem as string ?? "";
        string bereich = BereichBox.SelectedItem as string ?? "";
        string benutzer = BenutzerBox.SelectedItem as string ?? "";
        string suche = string.IsNullOrWhiteSpace(SuchFeld.Text) ? null : "Suche: " + SuchFeld.Text.Trim();
        // Blank parts are dropped, so the print header reads for example "heute · alle Bereiche ·
        // alle Benutzer · Suche: Wunde".
        string filter = string.Join(" · ", new[] { zeitraum, bereich, benutzer, suche }
            .Where(t => !string.IsNullOrWhiteSpace(t)));
        new DruckVorschauFenster(Vorlagen.Aenderungsprotokoll(_sichtbar, filter), "Änderungsprotokoll",
            daten: _daten, abRaus: true)
        { Owner = this }.ShowDialog();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();
}
