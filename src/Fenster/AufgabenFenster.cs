/*
 * Code-behind for the task window, which lists tasks and appointments and edits the settings for
 * automatic deadline tasks. The constructor prepares the data and loads the rule panel, then picks
 * a starting filter. Fuellen rebuilds the grid from the checked filter radio button and the search
 * text, and then refreshes the button states through Tabelle_SelectionChanged. Every editing
 * action ends in Geaendert_Speichern, which flags the change, calls the optional save callback and
 * rebuilds the list. The rule panel is loaded by RegelnAnzeigen and written back by
 * RegelnSpeichern_Click, which also assigns waiting automatic tasks and runs the deadline check
 * again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

public partial class AufgabenFenster : Window
{
    private readonly Datenbestand _daten;
    private readonly Action? _speichern;
    /// <summary>
    /// Read once when the window is built. Null means no current colleague is known, so the "Meine"
    /// filter and taking over tasks are unavailable.
    /// </summary>
    private readonly Guid? _ich = Dienste.Buero.Ich;
    /// <summary>
    /// Fuellen does nothing until this is set, so events that fire before the constructor has
    /// finished never touch the grid.
    /// </summary>
    private bool _bereit;

    /// <summary>
    /// Becomes true after any action that saved. The caller can read it after the window closes.
    /// </summary>
    public bool Geaendert { get; private set; }

    public AufgabenFenster(Datenbestand daten, Action? speichern)
    {
        InitializeComponent();
        _daten = daten;
        _speichern = speichern;
        // Both collections are used later without null checks, so they are created here if they
        // are missing.
        _daten.Termine ??= new();
        _daten.Fristen ??= new();
        RegelnAnzeigen();
        _bereit = true;
        // Starts on "Meine" only when there is a current colleague with at least one task.
        // Checking a radio button fires Filter_Changed, which fills the grid because _bereit is
        // already true.
        if (_ich == null || Dienste.Buero.MeineAufgaben(_daten, _ich).Count == 0)
            FilterOffen.IsChecked = true;
        else
            FilterMeine.IsChecked = true;
        if (_ich == null) FilterMeine.IsEnabled = false;
        Fuellen();
    }

    /// <summary>Liste bauen: Filter, Suche, fällige zuerst.</summary>
    private void Fuellen()
    {
        if (!_bereit) return;
        var heute = DateTime.Today;
        IEnumerable<Termin> ausgewaehlt;
        // The final else covers "Alle offenen" and also the case where no radio button is checked.
        if (FilterMeine.IsChecked == true) ausgewaehlt = Buero.MeineAufgaben(_daten, _ich);
        else if (FilterNiemand.IsChecked == true) ausgewaehlt = Buero.OffeneAufgaben(_daten).Where(t => t.ZustaendigId == null);
        else if (FilterFristen.IsChecked == true) ausgewaehlt = Buero.OffeneAufgaben(_daten).Where(t => t.Automatisch);
        else if (FilterTermine.IsChecked == true)
            ausgewaehlt = _daten.Termine.Where(t => t != null && !t.IstAufgabe && t.Datum.Date >= heute).OrderBy(t => t.Datum).ThenBy(t => t.Zeitpunkt);
        else if (FilterErledigt.IsChecked == true)
            ausgewaehlt = _daten.Termine.Where(t => t != null && t.IstAufgabe && t.Erledigt
                && (t.ErledigtAm ?? t.Datum) >= heute.AddDays(-60)).OrderByDescending(t => t.ErledigtAm ?? t.Datum);
        else ausgewaehlt = Buero.OffeneAufgaben(_daten);

        // Every row is built with the same heute value, so due states stay consistent within one
        // refill.
        var zeilen = ausgewaehlt.Select(t => Buero.Zeile(_daten, t, heute)).ToList();
        var suche = (SuchFeld.Text ?? "").Trim();
        if (suche.Length > 0)
        {
            // Matches anywhere in the displayed texts, the note or the category, ignoring case
            // under the current culture. Empty fields never match.
            zeilen = zeilen.Where(z => Enthaelt(z.Was, suche) || Enthaelt(z.Patient, suche) || Enthaelt(z.Zustaendig, suche)
                                       || Enthaelt(z.Termin.Notiz, suche) || Enthaelt(z.Termin.Kategorie, suche)).ToList();
        }
        Tabelle.ItemsSource = zeilen;

        // The summary always counts all open tasks, whatever the filter or search. Only the
        // "angezeigt" figure reflects the grid, and overdue means dated before today.
        var alle = Buero.OffeneAufgaben(_daten);
        int meine = _ich == null ? 0 : alle.Count(t => t.ZustaendigId == _ich);
        ZahlText.Text = $"{alle.Count} offene Aufgabe(n), davon {alle.Count(t => t.Datum.Date < heute)} überfällig"
            + (_ich == null ? "" : $" · {meine} für dich")
            + $" · {alle.Count(t => t.ZustaendigId == null)} ohne Zuständigen · angezeigt: {zeilen.Count}";
        // Replacing ItemsSource can change the selection, so the button states are recomputed
        // here. This call is why both parameters are nullable.
        Tabelle_SelectionChanged(null, null);
    }

    private static bool Enthaelt(string text, string suche)
        => !string.IsNullOrEmpty(text) && text.IndexOf(suche, StringComparison.CurrentCultureIgnoreCase) >= 0;

    private void Filter_Changed(object sender, RoutedEventArgs e) => Fuellen();
    private void Suche_Changed(object sender, TextChangedEventArgs e) => Fuellen();

    // ---------------------------------------------------------------- Auswahl

    private List<AufgabeZeile> Gewaehlte => Tabelle.SelectedItems.OfType<AufgabeZeile>().ToList();

    private void Tabelle_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // Returns while the buttons are not yet connected.
        if (BearbeitenKnopf == null) return;
        var gewaehlte = Gewaehlte;
        BearbeitenKnopf.IsEnabled = gewaehlte.Count == 1;
        bool alleAufgaben = gewaehlte.Count > 0 && gewaehlte.All(z => z.Termin.IstAufgabe);
        ErledigtKnopf.IsEnabled = alleAufgaben;
        // The button reopens only when every selected task is already done. A mixed selection
        // shows "Erledigt".
        ErledigtKnopf.Content = alleAufgaben && gewaehlte.All(z => z.Termin.Erledigt) ? "Wieder öffnen" : "✓ Erledigt";
        // Enabled only if at least one selected open task belongs to someone else or to nobody.
        MirKnopf.IsEnabled = alleAufgaben && _ich != null
            && gewaehlte.Any(z => z.Termin.ZustaendigId != _ich && !z.Termin.Erledigt);
    }

    private void Tabelle_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Gewaehlte.Count == 1) Bearbeiten_Click(sender, e);
    }

    // ---------------------------------------------------------------- Buttons

    private void Geaendert_Speichern()
    {
        Geaendert = true;
        _speichern?.Invoke();
        Fuellen();
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        var neu = TerminFenster.Neu(this, _daten, new Termin
        {
            Art = FilterTermine.IsChecked == true ? "Termin" : "Aufgabe",
            Datum = DateTime.Today,
            ZustaendigId = FilterMeine.IsChecked == true ? _ich : null,
            Zustaendig = FilterMeine.IsChecked == true && _ich != null ? Sitzung.Angemeldet?.Anzeige ?? "" : ""
        });
        if (neu == null) return;
        Geaendert_Speichern();
        // Compares by reference, so the new entry is selected only if it passes the current filter
        // and search. Otherwise nothing is selected.
        Tabelle.SelectedItem = (Tabelle.ItemsSource as IEnumerable<AufgabeZeile>)?.FirstOrDefault(z => z.Termin == neu);
    }

    private void Bearbeiten_Click(object sender, RoutedEventArgs e)
    {
        var gewaehlt = Gewaehlte.FirstOrDefault();
        if (gewaehlt == null) return;
        if (TerminFenster.Bearbeiten(this, _daten, gewaehlt.Termin)) Geaendert_Speichern();
    }

    private void Erledigt_Click(object sender, RoutedEventArgs e)
    {
        // Appointments in the selection are ignored.
        var gewaehlte = Gewaehlte.Where(z => z.Termin.IstAufgabe).ToList();
        if (gewaehlte.Count == 0) return;
        // If any selected task is still open, all of them are marked done. They are reopened only
        // when all are done. For example, two done and one open leads to all three done.
        bool allesErledigt = gewaehlte.All(z => z.Termin.Erledigt);
        foreach (var zeile in gewaehlte) Buero.Erledigen(zeile.Termin, !allesErledigt);
        Geaendert_Speichern();
    }

    private void Mir_Click(object sender, RoutedEventArgs e)
    {
        if (_ich == null) return;
        // Completed tasks and appointments in the selection are skipped. The name falls back to
        // Sitzung.Name when there is no logged-in display name.
        foreach (var zeile in Gewaehlte.Where(z => z.Termin.IstAufgabe && !z.Termin.Erledigt))
        {
            zeile.Termin.ZustaendigId = _ich;
            zeile.Termin.Zustaendig = Sitzung.Angemeldet?.Anzeige ?? Sitzung.Name;
        }
        Geaendert_Speichern();
    }

    private void Drucken_Click(object sender, RoutedEventArgs e)
    {
        // Prints exactly the rows the grid currently shows, after both filter and search.
        var zeilen = Tabelle.ItemsSource as List<AufgabeZeile> ?? new List<AufgabeZeile>();
        string ueberschrift = FilterMeine.IsChecked == true ? "Aufgaben für " + Sitzung.Name
            : FilterNiemand.IsChecked == true ? "Aufgaben ohne Zuständigen"
            : FilterFristen.IsChecked == true ? "Automatische Fristen"
            : FilterTermine.IsChecked == true ? "Termine ab heute"
            : FilterErledigt.IsChecked == true ? "Erledigte Aufgaben (60 Tage)" : "Offene Aufgaben";
        new DruckVorschauFenster(Vorlagen.Aufgabenliste(_daten, ueberschrift, zeilen), ueberschrift,
                                 null, _daten, _speichern, true) { Owner = this }.ShowDialog();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------------------
    // Regeln für Frist-Aufgaben
    // ------------------------------------------------------------------------

    /// <summary>Anzeigename → Id für die Auswahlliste, „Niemand” ganz vorn.</summary>
    private List<Wahl> ZustaendigListe()
    {
        // The first entry has a null Id, so choosing it stores "nobody".
        var liste = new List<Wahl> { new() { Text = "– noch niemand –" } };
        liste.AddRange(Buero.Kollegen().Select(b => new Wahl { Id = b.Id, Text = b.Anzeige }));
        return liste;
    }

    private static void Setzen(ComboBox box, List<Wahl> liste, Guid? id)
    {
        box.ItemsSource = liste;
        // Falls back to the first entry when the id is null or no longer belongs to a colleague.
        box.SelectedItem = liste.FirstOrDefault(w => w.Id == id) ?? liste[0];
    }

    /// <summary>Richtet den Aufklapp-Bereich mit den Einstellungen aus.</summary>
    private void RegelnAnzeigen()
    {
        var r = _daten.Fristen;
        RegelVerordnung.IsChecked = r.Verordnungen;
        RegelGenehmigung.IsChecked = r.Genehmigungen;
        RegelBeratung.IsChecked = r.Beratungsbesuche;
        RegelEvaluation.IsChecked = r.Evaluationen;
        Setzen(ZustVerordnung, ZustaendigListe(), r.VerordnungenZustaendig);
        Setzen(ZustGenehmigung, ZustaendigListe(), r.GenehmigungenZustaendig);
        Setzen(ZustBeratung, ZustaendigListe(), r.BeratungsbesucheZustaendig);
        Setzen(ZustEvaluation, ZustaendigListe(), r.EvaluationenZustaendig);
        VorlaufFeld.Text = r.VorlaufTage.ToString();
        VorlaufText.Text = r.VorlaufTage.ToString();

        // Ändern dürfen nur Leitung und Verwaltung.
        bool darf = Dienste.Sitzung.IstLeitung || Dienste.Sitzung.Rolle == "Verwaltung";
        // Disabling the controls only affects what users can do in the window.
        // RegelnSpeichern_Click checks the same roles again before writing anything.
        foreach (var steuerelement in new System.Windows.Controls.Control[]
            { RegelVerordnung, RegelGenehmigung, RegelBeratung, RegelEvaluation,
              ZustVerordnung, ZustGenehmigung, ZustBeratung, ZustEvaluation, VorlaufFeld })
            steuerelement.IsEnabled = darf;
        RegelnHinweis.Text = darf ? "" : "Ändern dürfen Leitung und Verwaltung.";
    }

    private void RegelnSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // Users without rights are turned away without any message.
        if (!Dienste.Sitzung.IstLeitung && Dienste.Sitzung.Rolle != "Verwaltung") return;
        // Accepts 3 to 60 inclusive. Input such as "2" or "abc" shows the hint and writes nothing,
        // including the checkboxes.
        if (!int.TryParse((VorlaufFeld.Text ?? "").Trim(), out int vorlauf) || vorlauf < 3 || vorlauf > 60)
        {
            RegelnHinweis.Text = "Vorlauf bitte zwischen 3 und 60 Tagen.";
            VorlaufFeld.Focus();
            return;
        }
        var r = _daten.Fristen;
        r.Verordnungen = RegelVerordnung.IsChecked == true;
        r.Genehmigungen = RegelGenehmigung.IsChecked == true;
        r.Beratungsbesuche = RegelBeratung.IsChecked == true;
        r.Evaluationen = RegelEvaluation.IsChecked == true;
        r.VerordnungenZustaendig = (ZustVerordnung.SelectedItem as Wahl)?.Id;
        r.GenehmigungenZustaendig = (ZustGenehmigung.SelectedItem as Wahl)?.Id;
        r.BeratungsbesucheZustaendig = (ZustBeratung.SelectedItem as Wahl)?.Id;
        r.EvaluationenZustaendig = (ZustEvaluation.SelectedItem as Wahl)?.Id;
        r.VorlaufTage = vorlauf;
        VorlaufText.Text = vorlauf.ToString();

        // Offene automatische Aufgaben nach den neuen Regeln verteilen …
        int umverteilt = 0;
        // Only open, unassigned automatic tasks are touched, and tasks that already have someone
        // keep them. The part of Quelle before the first colon picks the rule, so "beratung:…"
        // takes BeratungsbesucheZustaendig.
        foreach (var t in Dienste.Buero.OffeneAufgaben(_daten).Where(t => t.Automatisch && t.ZustaendigId == null))
        {
            string art = t.Quelle.Split(':')[0];
            Guid? neu = art switch
            {
                "verordnung" => r.VerordnungenZustaendig,
                "genehmigung" => r.GenehmigungenZustaendig,
                "beratung" => r.BeratungsbesucheZustaendig,
                "evaluation" => r.EvaluationenZustaendig,
                _ => null
            };
            // An unknown prefix, or a rule with nobody set, leaves the task unassigned.
            if (neu == null) continue;
            t.ZustaendigId = neu;
            // The name is taken from the current colleagues and is empty if the id is not among
            // them.
            t.Zustaendig = Dienste.Buero.Kollegen().FirstOrDefault(b => b.Id == neu.Value)?.Anzeige ?? "";
            umverteilt++;
        }
        // … und neue Fristen gleich nach dem eben geänderten Vorlauf ausrechnen.
        var frist = Dienste.Fristenwaechter.Pruefen(_daten, DateTime.Now);
        RegelnHinweis.Text = $"Übernommen.{(frist.Neu > 0 ? $" {frist.Neu} neue Frist(en) angelegt." : "")}"
                             + (umverteilt > 0 ? $" {umverteilt} offene Frist(en) zugeteilt." : "");
        Geaendert_Speichern();
    }

    /// <summary>Eintrag der Zuständig-Auswahlliste (Id + Name).</summary>
    public sealed class Wahl { public Guid? Id { get; set; } public string Text { get; set; } = ""; }
}
