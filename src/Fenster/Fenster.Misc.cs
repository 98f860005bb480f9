/*
 * Two WPF dialog windows over the shared Datenbestand. LeistungAuswahlFenster turns a billing
 * string of service numbers into ticked rows of the price catalogue, grouped by payer and filtered
 * by a search box. Every tick runs Aktualisieren, which rebuilds the billing string, the payer,
 * the catalogue duration and qualification, and the hint lines. The static Bearbeiten copies those
 * results onto a visit only when the dialog is confirmed. MitarbeiterFenster edits the staff list
 * directly through its grid, shows the selected person's vacation for the current year, and adds
 * one-day sick entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Welche Leistungen es gibt, wer sie bezahlt, und wie viele Minuten.
/// Der Katalog steht in den Einstellungen – was alt ist oder umzieht,
/// stellt der Pflegedienst dort selbst um.
/// </summary>
public partial class LeistungAuswahlFenster : Window
{
    /// <summary>Ergebnis: Leistung(en), Kostenträger, Pflichtminuten.</summary>
    public string Abrechnung { get; private set; } = "";
    public string Leistung { get; private set; } = "";
    public string Kostentraeger { get; private set; } = "";
    public int Minuten { get; private set; }
    /// <summary>Anforderung laut Rahmenvertrag – steht im Abrechnungssatz.</summary>
    public string Anforderung { get; private set; } = "beliebig";

    /// <summary>
    /// Fallback payer handed to Hauptkostentraeger on every refresh; an empty incoming payer
    /// becomes the Pflegekasse constant.
    /// </summary>
    private readonly string _alterKostentraeger;
    private readonly Datenbestand _daten;
    private bool _geaendert; // erst nach Anklicken die Sammelzeile neu schreiben
    private AbrechnungsEinstellungen _einstellungen;
    private List<LeistungWahl> _liste = new();
    /// <summary>
    /// Numbers from the incoming billing string that match no catalogue entry; they are kept and
    /// appended after the ticked numbers rather than dropped.
    /// </summary>
    private List<string> _unbekannt = new();

    public LeistungAuswahlFenster(
        Datenbestand daten,
        string abrechnung,
        string leistung,
        string kostentraeger = "",
        string? titel = null)
    {
        InitializeComponent();
        if (!string.IsNullOrWhiteSpace(titel)) TitelText.Text = titel;
        _alterKostentraeger = string.IsNullOrWhiteSpace(kostentraeger) ? StandardKostentraeger : kostentraeger;
        _daten = daten;
        // The settings object is created on the shared Datenbestand if missing, so _einstellungen
        // and daten.Abrechnung refer to the same instance.
        daten.Abrechnung ??= new AbrechnungsEinstellungen();
        _einstellungen = daten.Abrechnung;
        // The banner shows only when LeerAuffuellen reports a count above zero, meaning it filled
        // an empty catalogue.
        var leer = Leistungskatalog.LeerAuffuellen(_einstellungen);
        LeerText.Visibility = leer > 0 ? Visibility.Visible : Visibility.Collapsed;
        KatalogKnopf.Visibility = Sitzung.DarfAbrechnung ? Visibility.Visible : Visibility.Collapsed;
        // The list must exist before Aktualisieren reads it. LeistungFeld is set first, and
        // because _geaendert is still false, the passed-in text survives the first refresh.
        ListeAufbauen(abrechnung);
        LeistungFeld.Text = leistung ?? "";
        Aktualisieren();
        Loaded += (_, _) => SuchFeld.Focus();
    }

    private const string StandardKostentraeger = "Pflegekasse (SGB XI)";

    private void ListeAufbauen(string abrechnung)
    {
        var einstellungen = _einstellungen;
        var katalog = Leistungskatalog.Auswahl(einstellungen);
        var gewaehlt = Leistungskatalog.Nummern(abrechnung).Select(Leistungskatalog.Schluessel).ToHashSet();
        // Reihenfolge keeps the catalogue index. Sorting by payer rank and then by that index
        // keeps each payer's rows contiguous for the grouping below, in catalogue order.
        _liste = katalog.Select((l, i) => new LeistungWahl
        {
            Leistung = l,
            Reihenfolge = i,
            PreisText = PreisText(l, einstellungen.Punktwert),
            PlanText = $"{Leistungskatalog.MinutenVon(l)} Min. · {Leistungskatalog.QualifikationVon(l)}",
            Gewaehlt = gewaehlt.Contains(Leistungskatalog.Schluessel(l.Kuerzel))
        })
            .OrderBy(x => Rang(x.Kostentraeger))
            .ThenBy(x => x.Reihenfolge)
            .ToList();
        var bekannt = katalog.Select(l => Leistungskatalog.Schluessel(l.Kuerzel)).ToHashSet();
        // Unknown numbers keep their order from the billing string.
        _unbekannt = Leistungskatalog.Nummern(abrechnung)
            .Where(n => !bekannt.Contains(Leistungskatalog.Schluessel(n))).ToList();
        var ansicht = new ListCollectionView(_liste);
        ansicht.GroupDescriptions.Add(new PropertyGroupDescription(nameof(LeistungWahl.Kostentraeger)));
        ansicht.Filter = Passt;
        LeistungListe.ItemsSource = ansicht;
    }

    // Der Leistungskatalog ist der Vertrag mit jeder Kasse. Was dort umgestellt
    // wird, zählt für die Liste hier – und beim Abrechnen.
    private void KatalogBearbeiten_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing first captures the current ticks in Abrechnung, and rebuilding from that
        // string carries them into the edited catalogue. Numbers the new catalogue lacks move into
        // _unbekannt.
        Aktualisieren();
        var abrechnung = Abrechnung;
        if (new KatalogFenster(_daten, () => Dienste.DatenSpeicher.Speichern(_daten)) { Owner = this }.ShowDialog() != true) return;
        // The settings are read again from _daten after the catalogue dialog returns.
        _einstellungen = _daten.Abrechnung ?? new AbrechnungsEinstellungen();
        _einstellungen.Katalog ??= new();
        ListeAufbauen(abrechnung);
        LeerText.Visibility = Visibility.Collapsed;
        Aktualisieren();
    }

    internal IReadOnlyList<LeistungWahl> Zeilen => _liste;

    private static int Rang(string kostentraeger)
        => Array.IndexOf(Listen.Kostentraeger, kostentraeger) is var i && i >= 0 ? i : 99;

    /// <summary>Was die Leistung kostet – nach dem, was die Kasse tatsächlich zahlt.</summary>
    private static string PreisText(KatalogLeistung leistung, decimal punktwert)
    {
        // A per-hour rate is shown with " / Std.". Points are converted to money only when the
        // point value is positive; otherwise only the points appear. Any other Art shows Wert as a
        // plain amount.
        if (leistung.Art == "pro Stunde (€)") return Geld.Text(leistung.Wert) + " / Std.";
        if (leistung.Art == "Punkte")
            return punktwert > 0 ? $"{leistung.Wert:0} Punkte = {Geld.Text(Leistungskatalog.Preis(leistung, punktwert, 0))}" : $"{leistung.Wert:0} Punkte";
        return Geld.Text(leistung.Wert);
    }

    /// <summary>Die Liste zeigt immer die angekreuzten Leistungen, egal was im Suchfeld steht –
    /// sonst bucht man aus Versehen ab.</summary>
    private bool Passt(object eintrag)
    {
        var suche = (SuchFeld?.Text ?? "").Trim();
        // With an empty search, every row passes.
        if (suche.Length == 0 || eintrag is not LeistungWahl z) return true;
        return z.Gewaehlt
            || z.Bezeichnung.IndexOf(suche, StringComparison.OrdinalIgnoreCase) >= 0
            || Leistungskatalog.Schluessel(z.Kuerzel).Contains(Leistungskatalog.Schluessel(suche));
    }

    private void SuchFeld_TextChanged(object sender, TextChangedEventArgs e)
        => (LeistungListe.ItemsSource as ListCollectionView)?.Refresh();

    private void Wahl_Click(object sender, RoutedEventArgs e)
    {
        // The click fires after the binding has already updated Gewaehlt, so Aktualisieren sees
        // the new tick.
        _geaendert = true;
        Aktualisieren();
    }

    internal void Waehlen(string nummer, bool an)
    {
        // Matching compares Schluessel keys, not raw text. An unknown number returns without
        // effect, so entries in _unbekannt cannot be ticked here.
        var eintrag = _liste.FirstOrDefault(x => Leistungskatalog.Schluessel(x.Kuerzel) == Leistungskatalog.Schluessel(nummer));
        if (eintrag == null) return;
        eintrag.Gewaehlt = an;
        _geaendert = true;
        Aktualisieren();
    }

    /// <summary>Angekreuzt – aber nach Kostenträger und Reihenfolge im Katalog.</summary>
    private List<LeistungWahl> Gewaehlte => _liste.Where(x => x.Gewaehlt)
        .OrderBy(x => Rang(x.Kostentraeger))
        .ThenBy(x => x.Reihenfolge)
        .ToList();

    private void Aktualisieren()
    {
        var gewaehlt = Gewaehlte;
        // Example: ticked A and B with unknown X gives "A + B + X". Ticked numbers come first in
        // payer and catalogue order, then unknown numbers.
        var alle = gewaehlt.Select(x => x.Kuerzel).Concat(_unbekannt).ToList();
        Abrechnung = string.Join(" + ", alle);
        NummernText.Text = alle.Count == 0 ? "– noch nichts angekreuzt –" : Abrechnung;
        // Once a tick has changed, the free-text service field is overwritten with the names of
        // the ticked rows.
        if (_geaendert) LeistungFeld.Text = string.Join(", ", gewaehlt.Select(x => x.Bezeichnung));
        Kostentraeger = Leistungskatalog.Hauptkostentraeger(
            gewaehlt.Select(x => x.Leistung), _alterKostentraeger);
        // The duration and qualification come from the full billing string, including any unknown
        // numbers.
        var (minuten, anforderung) = Leistungskatalog.Vorschlag(_einstellungen, Abrechnung);
        Minuten = minuten;
        Anforderung = anforderung;
        DauerText.Text = gewaehlt.Count == 0 ? "" : $"Dauer laut Katalog: {minuten} Min. · Wer darf: {anforderung}";
        // When more than one distinct payer is ticked, a note is added that the invoice will be
        // split.
        var kassen = gewaehlt.Select(x => x.Kostentraeger).Distinct().ToList();
        KostentraegerText.Text = gewaehlt.Count == 0 ? ""
            : "Bezahlt von: " + string.Join(" und ", kassen)
            + (kassen.Count > 1 ? " – die App teilt die Rechnung von selbst auf." : "");
        var hinweise = new List<string>();
        if (_unbekannt.Count > 0)
            hinweise.Add("Nicht im Katalog: " + string.Join(", ", _unbekannt)
                + " – bleibt stehen, wird aber nicht berechnet. Bitte im Katalog anlegen oder hier ersetzen.");
        // Any ticked row paid by the HKP payer adds the prescription reminder.
        if (gewaehlt.Any(x => x.Kostentraeger == "Krankenkasse (HKP, SGB V)"))
            hinweise.Add("Behandlungspflege (HKP): Dafür braucht es eine gültige ärztliche Verordnung (Akte → Verordnungen).");
        HinweisText.Text = string.Join("\n", hinweise);
        HinweisText.Visibility = hinweise.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Öffnet das Fenster, speichert aber nichts – gibt nur true/false zurück.</summary>
    public static bool Bearbeiten(Window? besitzer, Datenbestand daten, Besuchszeit besuch, string titel)
    {
        var fenster = new LeistungAuswahlFenster(daten, besuch.Abrechnung, besuch.Leistung, besuch.Kostentraeger, titel) { Owner = besitzer };
        if (fenster.ShowDialog() != true)
            return false;
        // Change is detected on the keys, so two spellings with equal keys count as unchanged. The
        // method still returns true and writes the texts back either way.
        var geaendert = Leistungskatalog.Schluessel(fenster.Abrechnung) != Leistungskatalog.Schluessel(besuch.Abrechnung);
        besuch.Abrechnung = fenster.Abrechnung;
        besuch.Leistung = fenster.Leistung;
        besuch.Kostentraeger = fenster.Kostentraeger;
        // Anderes Feld, andere Dauer – aber nur, wenn etwas gewählt wurde. Ein leer eingeklappter
        // Eintrag darf die Dauer nicht wegräumen.
        if (geaendert && fenster.Minuten > 0)
        {
            besuch.DauerMinuten = fenster.Minuten;
            besuch.Anforderung = fenster.Anforderung;
        }
        return true;
    }

    private void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        // Refreshing first makes the results reflect the final ticks before they are read.
        Aktualisieren();
        Leistung = LeistungFeld.Text.Trim();
        if (Leistung.Length == 0)
            Leistung = string.Join(", ", Gewaehlte.Select(x => x.Bezeichnung));
        // Setting DialogResult closes the modal dialog, and ShowDialog returns true.
        DialogResult = true;
    }
}

/// <summary>Wer ist da, wie viel Urlaub, Krankheit.</summary>
public partial class MitarbeiterFenster : Window
{
    readonly Datenbestand _daten;
    public MitarbeiterFenster(Datenbestand daten)
    {
        InitializeComponent();
        _daten = daten;
        // The grid edits daten.Mitarbeiter itself. New rows and typed values land in the shared
        // list without a separate save step.
        MitarbeiterGrid.ItemsSource = daten.Mitarbeiter;
        MitarbeiterGrid.SelectionChanged += (_, _) => AuswahlAnzeigen();
        // The first person is preselected, so the sick-day buttons and the absence grid have a
        // target.
        if (daten.Mitarbeiter.Count > 0) MitarbeiterGrid.SelectedIndex = 0;
        AuswahlAnzeigen();
    }

    void AuswahlAnzeigen()
    {
        // The grid's new-row placeholder and unnamed rows fall to the prompt text.
        if (MitarbeiterGrid.SelectedItem is Mitarbeiter m && !string.IsNullOrWhiteSpace(m.Name))
        {
            // A new Planindex is built on each selection. The remainder is days allowed minus days
            // entered and goes negative when more days are entered than allowed.
            var urlaub = Dienstplaner.UrlaubImJahr(new Planindex(_daten), m, DateTime.Today.Year);
            AuswahlText.Text = $"{m.Name} – Urlaub {DateTime.Today.Year}: {urlaub} von {m.Urlaubstage} Tagen eingetragen "
                + $"(Rest {m.Urlaubstage - urlaub}). Neue Zeile unten anklicken oder Schnellknopf rechts benutzen.";
        }
        else AuswahlText.Text = "Oben einen Mitarbeiter anklicken.";
    }

    void Krank_Click(object sender, RoutedEventArgs e)
    {
        // Open edits are committed first, so a row just typed counts as selectable.
        TabellenUebernehmen();
        if (MitarbeiterGrid.SelectedItem is not Mitarbeiter m)
        { MessageBox.Show(this, "Bitte zuerst oben einen Mitarbeiter anklicken.", "Krank melden", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        var tage = 0;
        // Tag "0" means today and "1" tomorrow. A missing or unparsable Tag leaves the offset at
        // 0.
        if (sender is FrameworkElement f && f.Tag is string s) int.TryParse(s, out tage);
        var von = DateTime.Today.AddDays(tage);
        // A day already covered by an absence is refused, so no duplicate entry is created.
        if (m.IstAbwesend(von))
        { MessageBox.Show(this, m.Name + " ist an diesem Tag schon als abwesend eingetragen.", "Krank melden", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        // The sick entry covers one day, with Von equal to Bis.
        m.Fehlzeiten.Add(new Fehlzeit { Von = von, Bis = von, Grund = "krank" });
    }

    void Fertig_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        TabellenUebernehmen();
        // Leerzeilen gehen mit, sonst landen sie als eingebildete Mitarbeiter im Dienstplan.
        for (var i = _daten.Mitarbeiter.Count - 1; i >= 0; i--)
            if (string.IsNullOrWhiteSpace(_daten.Mitarbeiter[i].Name)) _daten.Mitarbeiter.RemoveAt(i);
        base.OnClosing(e);
    }

    void TabellenUebernehmen()
    {
        foreach (var g in new[] { MitarbeiterGrid, FehlzeitenGrid })
            try { g.CommitEdit(DataGridEditingUnit.Cell, true); g.CommitEdit(DataGridEditingUnit.Row, true); }
            catch (InvalidOperationException) { g.CancelEdit(); }
    }
}
