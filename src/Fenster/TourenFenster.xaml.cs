/*
 * Edits working copies of the tours and, directly, the patients' visit lists, and keeps all of it
 * provisional until Save. The constructor copies every tour, stores each patient's visits as JSON
 * and records the codes as they were at opening. While editing, Tour_PropertyChanged moves visit
 * assignments along when a code changes, and every edit ends in Aktualisieren, which redraws the
 * detail card, both grids, the check list and the info line. Speichern_Click validates with
 * Pruefen, applies renames through Umbenennen and replaces the stored tour list. OnClosing
 * restores every patient's visits from the JSON unless Save succeeded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>Fenster „Touren“: Touren anlegen und pflegen – Kürzel, Zeiten, Tage, Besetzung, Farbe – und ihnen die Einsätze der Patienten zuordnen</summary>
public partial class TourenFenster : Window
{
    /// <summary>
    /// Index 0 means no filter; indices 1 to 7 are read as Tourenverwaltung.Woche[index - 1] in
    /// AktualisierenIntern, so the order has to match that array.
    /// </summary>
    private static readonly string[] TagNamen = { "alle Tage", "Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag" };

    private readonly Datenbestand _daten;
    /// <summary>
    /// Working copies shown in the list; the stored tour collection is only replaced by them in
    /// Speichern_Click.
    /// </summary>
    private readonly ObservableCollection<Tour> _touren;
    /// <summary>
    /// Last accepted code per tour id: the value an invalid edit is reset to, and the old name used
    /// when visits are moved to a renamed tour.
    /// </summary>
    private readonly Dictionary<Guid, string> _aktuelleKuerzel = new();
    /// <summary>
    /// Codes at opening; tours created or copied here have no entry. Used for duty-roster counts,
    /// because the roster keeps the old codes until Save, and to build the rename map.
    /// </summary>
    private readonly Dictionary<Guid, string> _alteKuerzel;
    /// <summary>
    /// Patient id to JSON of that patient's visit list at opening, taken before any edit; OnClosing
    /// restores from it when the window closes without saving.
    /// </summary>
    private readonly Dictionary<Guid, string> _sicherung;
    /// <summary>
    /// The stored settings object; its Touren collection stays untouched until Save replaces it.
    /// </summary>
    private readonly DienstplanEinstellungen _alteEinstellungen;
    /// <summary>
    /// Set only after a successful Save; OnClosing uses it to decide whether to roll back.
    /// </summary>
    private bool _gespeichert;
    /// <summary>
    /// Makes several grid edits in one dispatcher round queue only one delayed refresh.
    /// </summary>
    private bool _aktualisierenGeplant;
    /// <summary>
    /// Stops re-entry: setting DataContext and ItemsSource during a refresh can raise events that
    /// call Aktualisieren again.
    /// </summary>
    private bool _inAktualisieren;
    /// <summary>
    /// Catalogue choice for the next new visit; both fields empty means nothing has been chosen
    /// yet.
    /// </summary>
    private string _neuLeistung = "";
    private string _neuAbrechnung = "";

    public TourenFenster(Datenbestand daten)
    {
        InitializeComponent();
        _daten = daten;
        // Attaches a fresh settings object when none exists, so the code below can always read
        // Touren and Schichtarten.
        _daten.Dienstplanung ??= new DienstplanEinstellungen();
        _alteEinstellungen = _daten.Dienstplanung;
        // Kopie per tour, so edits reach the stored tours only when Save replaces the collection.
        _touren = new ObservableCollection<Tour>(_alteEinstellungen.Touren.Select(t => t.Kopie()));

        // The first entry has an empty Hex and stands for the automatic colour by shift position;
        // the remaining entries come from Tour.Farbtafel.
        FarbAuswahl.ItemsSource = new[] { new FarbOption { Name = "nach Lage (Früh gelb …)", Hex = "" } }
            .Concat(Tour.Farbtafel.Select(f => new FarbOption { Name = f.Name, Hex = f.Hex }))
            .ToList();
        // Taken before any tour is subscribed or edited, so it holds the codes exactly as stored.
        _alteKuerzel = _touren.ToDictionary(t => t.Id, t => t.Kuerzel);
        foreach (var tour in _touren)
        {
            Beobachten(tour);
        }

        // ToList plus serialising gives a string snapshot, which later edits to the same visit
        // objects cannot change.
        _sicherung = _daten.Patienten.ToDictionary(p => p.Id, p => JsonSerializer.Serialize(p.Besuchszeiten.ToList()));

        // An empty Wert is the automatic entry; the other values match the strings offered in
        // NeuAnforderung.
        AnforderungAuswahl.ItemsSource = new List<WertText>
        {
            new() { Wert = "", Text = "automatisch (aus den Einsätzen)" },
            new() { Wert = "Pflegefachkraft", Text = "mindestens Pflegefachkraft" },
            new() { Wert = "Pflegekraft", Text = "mindestens Pflegekraft" },
            new() { Wert = "beliebig", Text = "beliebig" }
        };
        StammAuswahl.ItemsSource = Tourenplaner.StammAuswahl(_daten);
        TagFilter.ItemsSource = TagNamen;
        // Starts unfiltered, showing all days.
        TagFilter.SelectedIndex = 0;

        NeuPatient.ItemsSource = _daten.Patienten.Where(p => p.Aktiv).OrderBy(p => p.Anzeigename).ToList();
        NeuAnforderung.SelectedItem = "Pflegekraft";
        NeuLeistungAnzeigen();

        // Wrapped in a ListCollectionView so Sortieren can set CustomSort on it.
        TourListe.ItemsSource = new ListCollectionView(_touren);
        Sortieren();
        if (_touren.Count > 0)
        {
            // Selecting raises TourListe_SelectionChanged, which refreshes; the explicit call
            // below also covers the case with no tours.
            TourListe.SelectedIndex = 0;
        }
        Aktualisieren();
    }

    /// <summary>
    /// Null when nothing is selected; most handlers return early in that case.
    /// </summary>
    private Tour? Gewaehlt => TourListe.SelectedItem as Tour;

    /// <summary>Hält das alte Kürzel jeder Tour fest – daran erkennt das System später eine Umbenennung</summary>
    private void Beobachten(Tour tour)
    {
        // Every tour added to _touren must pass through here, otherwise code edits are neither
        // checked nor moved to its visits.
        _aktuelleKuerzel[tour.Id] = tour.Kuerzel;
        tour.PropertyChanged += Tour_PropertyChanged;
    }

    private void Tour_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only code changes matter here; other fields are refreshed by the click and focus
        // handlers.
        if (e.PropertyName != nameof(Tour.Kuerzel) || sender is not Tour tour)
        {
            return;
        }
        // alt stays null for a tour without an entry.
        _aktuelleKuerzel.TryGetValue(tour.Id, out var alt);
        var leer = string.IsNullOrEmpty(tour.Kuerzel);
        var doppelt = !leer && _touren.Any(t => t != tour && string.Equals(t.Kuerzel, tour.Kuerzel, StringComparison.OrdinalIgnoreCase));
        // Without a previous code there is nothing to reset to, so an empty or duplicate code is
        // kept and is rejected by Pruefen at Save instead.
        if ((leer || doppelt) && !string.IsNullOrEmpty(alt))
        {
            FehlerText.Text = leer ? "Jede Tour braucht ein Kürzel (z. B. F1)." : $"Das Kürzel {tour.Kuerzel} gibt es schon – bitte ein anderes nehmen.";
            // Nach Abschluss der Bindungen zurück auf das alte Kürzel
            // Queued at background priority so the reset runs after the binding has finished
            // writing. The reset raises this handler again with the old code, which passes.
            // Example: tours F1 and F2 exist and F2 is renamed to "f1"; the message is shown and
            // F2 returns.
            Dispatcher.BeginInvoke(new Action(() => tour.Kuerzel = alt), DispatcherPriority.Background);
            return;
        }
        // Umbenannt: die Zuteilungen der Einsätze mitziehen – bei „Speichern" schreibt
        // Umbenennen den Dienstplan und die Rücklagen gleich mit um
        if (!string.IsNullOrEmpty(alt) && alt != tour.Kuerzel)
        {
            // Case-insensitive, over all patients: renaming F1 to F3 changes every visit marked
            // "F1" or "f1" to "F3". These changes go straight into patient data and are undone by
            // OnClosing if the window is not saved.
            foreach (var p in _daten.Patienten)
            {
                foreach (var b in p.Besuchszeiten)
                {
                    if (string.Equals(b.Tour, alt, StringComparison.OrdinalIgnoreCase))
                    {
                        b.Tour = tour.Kuerzel;
                    }
                }
            }
        }
        // Accepted from now on, so the next rename or reset starts from this code.
        _aktuelleKuerzel[tour.Id] = tour.Kuerzel;
        // The sort order depends on the code, so the list is sorted again.
        Sortieren();
        Aktualisieren();
    }

    private void Sortieren()
    {
        if (TourListe.ItemsSource is ListCollectionView sicht)
        {
            // Orders by position (LageReihenfolge), then by code length, then alphabetically
            // ignoring case, so F2 comes before F10 because it is shorter.
            sicht.CustomSort = Comparer<object>.Create((a, b) =>
            {
                var x = (Tour)a;
                var y = (Tour)b;
                var nach = DienstplanEinstellungen.LageReihenfolge(x.Lage).CompareTo(DienstplanEinstellungen.LageReihenfolge(y.Lage));
                if (nach != 0)
                {
                    return nach;
                }
                var nachLaenge = x.Kuerzel.Length.CompareTo(y.Kuerzel.Length);
                return nachLaenge == 0 ? string.Compare(x.Kuerzel, y.Kuerzel, StringComparison.OrdinalIgnoreCase) : nachLaenge;
            });
        }
    }

    /// <summary>
    /// A nested call while a refresh is running is dropped; the running refresh already shows the
    /// current state.
    /// </summary>
    private void Aktualisieren()
    {
        if (_inAktualisieren)
        {
            return;
        }
        _inAktualisieren = true;
        try
        {
            AktualisierenIntern();
        }
        finally
        {
            _inAktualisieren = false;
        }
    }

    private void AktualisierenIntern()
    {
        var tour = Gewaehlt;
        // Shows the empty-list hint only while no tour exists.
        KeineTourText.Visibility = _touren.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DetailKarte.DataContext = tour;
        DetailKarte.IsEnabled = tour != null;
        UebernehmenKnopf.IsEnabled = tour != null;

        // Of the visits OhneTour returns, those whose code matches a tour in the working list are
        // removed, so only visits that match no current tour remain.
        var ohne = Tourenverwaltung.OhneTour(_daten).Where(x => !_touren.Any(t => string.Equals(t.Kuerzel, x.Besuch.Tour, StringComparison.OrdinalIgnoreCase))).ToList();
        OhneTourGrid.ItemsSource = ohne;
        OhneTourTitel.Text = ohne.Count == 0 ? "Alle Einsätze sind einer Tour zugeordnet ✓" : $"Noch keiner Tour zugeordnet ({ohne.Count}) – markieren und „in diese Tour“ (oder doppelt anklicken)";

        if (tour == null)
        {
            EinsatzGrid.ItemsSource = null;
            PruefListe.ItemsSource = null;
            TourInfo.Text = "";
            EinsatzTitel.Text = "Einsätze der Tour";
            return;
        }
        var liste = Tourenverwaltung.Einsaetze(_daten, tour.Kuerzel);
        // Runs on the full list before the day filter is applied.
        Tourenverwaltung.HinweiseSetzen(tour, liste);
        var filter = TagFilter.SelectedIndex;
        // The filter index is shifted by one: index 3 (Mittwoch) reads Woche[2].
        var gefiltert = filter <= 0 ? liste : liste.Where(x => x.Besuch.GiltAm(Tourenverwaltung.Woche[filter - 1])).ToList();
        EinsatzGrid.ItemsSource = gefiltert;
        EinsatzTitel.Text = $"Einsätze der Tour {tour.Kuerzel} ({gefiltert.Count}{(filter > 0 ? " am " + TagNamen[filter] : "")})";

        PruefListe.ItemsSource = Tourenverwaltung.Pruefen(_daten, tour);
        var anforderung = Tourenverwaltung.AnforderungWoche(_daten, tour);
        // Counts by the code at opening, because the roster is renamed only on Save; new tours
        // have no such entry and use their current code.
        var anzahl = Tourenverwaltung.ImDienstplan(_daten, _alteKuerzel.TryGetValue(tour.Id, out var altesKuerzel) ? altesKuerzel : tour.Kuerzel);
        // Stunden wie im Dienstplan: Zeiten (Nacht läuft über 24 Uhr) abzüglich Pause
        var stunden = _alteEinstellungen.Art(tour.Kuerzel)?.Stunden ?? 0;
        if (Zeit.Lesen(tour.Beginn, out var beginn) && Zeit.Lesen(tour.Ende, out var ende))
        {
            var spanne = ende - beginn;
            // Overnight tours add a day: 22:00 to 06:00 with 30 minutes pause gives -960 + 1440 -
            // 30 = 450 minutes, shown as 7.5 hours. Equal start and end count as 24 hours.
            stunden = (spanne.TotalMinutes + (ende <= beginn ? 1440 : 0) - tour.PauseMinuten) / 60.0;
        }
        // Partner ids are looked up among the staff; ids with no match or without a name are left
        // out of the text.
        TourInfo.Text = $"Arbeitszeit {stunden:0.##} Std. · Lage: {tour.Lage} · braucht mindestens: {anforderung} · {liste.Count} Einsätze, {liste.Sum(x => x.Besuch.DauerMinuten)} Min. pro Woche beim Patienten · " +
            (anzahl > 0 ? $"steht {anzahl}-mal im Dienstplan" : "noch nicht im Dienstplan") +
            (string.IsNullOrEmpty(tour.Mit) ? "" : " · Teildienst: immer zusammen mit " + tour.Mit) +
            ((tour.Partner?.Count ?? 0) == 0 ? "" : " · Tourpartner: " + string.Join(", ", tour.Partner!.Select(id => _daten.Mitarbeiter.FirstOrDefault(m => m.Id == id)?.Name).Where(n => !string.IsNullOrEmpty(n))));
    }

    private void TourListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An old error message would be misleading for a different tour.
        FehlerText.Text = "";
        Aktualisieren();
    }

    /// <summary>In der Grid wird eine Zeile erst geändert, wenn bearbeitbare Texte die Zelle verlassen</summary>
    private void SpaeterAktualisieren()
    {
        // Queued at background priority so it runs after the grid has finished its own edit;
        // CommitEdit then writes the row into the visit before the refresh reads it. If commit is
        // not possible at that moment, the exception is ignored and the refresh runs anyway.
        if (_aktualisierenGeplant)
        {
            return;
        }
        _aktualisierenGeplant = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _aktualisierenGeplant = false;
            try
            {
                EinsatzGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch (InvalidOperationException)
            {
            }
            Aktualisieren();
        }), DispatcherPriority.Background);
    }

    private void TagFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        Aktualisieren();
    }

    /// <summary>
    /// Refreshes the info line and checks after times, pause or partial-shift partner were edited.
    /// </summary>
    private void Feld_LostFocus(object sender, RoutedEventArgs e)
    {
        Aktualisieren();
    }

    /// <summary>Tagesknopf der Tour (CheckBox) – auf Klick aktualisieren</summary>
    private void Tag_Click(object sender, RoutedEventArgs e)
    {
        Aktualisieren();
    }

    private void Anforderung_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised while the constructor fills the combo box; the
        // constructor refreshes at its end.
        if (IsLoaded)
        {
            Aktualisieren();
        }
    }

    /// <summary>
    /// CellEditEnding fires before the new value is written to the visit, so refreshing now would
    /// show the old value.
    /// </summary>
    private void EinsatzGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        SpaeterAktualisieren();
    }

    /// <summary>Tagesknopf im Einsatz der Grid – ebenfalls verzögert aktualisieren</summary>
    private void EinsatzTag_Click(object sender, RoutedEventArgs e)
    {
        SpaeterAktualisieren();
    }

    private string FreiesKuerzel(string buchstabe)
    {
        // Returns the first free code from letter+1 to letter+99, ignoring case: with F1 and F2
        // taken, "F" gives F3.
        for (var i = 1; i < 100; i++)
        {
            var kuerzel = buchstabe + i;
            if (!_touren.Any(t => string.Equals(t.Kuerzel, kuerzel, StringComparison.OrdinalIgnoreCase)))
            {
                return kuerzel;
            }
        }
        // Only when all 99 are taken: the letter plus three upper-case hex characters from a new
        // Guid.
        return buchstabe + Guid.NewGuid().ToString("N")[..3].ToUpperInvariant();
    }

    private void NeueTour_Click(object sender, RoutedEventArgs e)
    {
        // Defaults to 06:30 to 12:30 with a free F code; the user can change everything in the
        // detail card.
        var tour = new Tour { Kuerzel = FreiesKuerzel("F"), Beginn = "06:30", Ende = "12:30" };
        tour.FarbeWahl = Tour.FreieFarbe(_touren);
        Beobachten(tour);
        _touren.Add(tour);
        TourListe.SelectedItem = tour;
        // Focus and selection let the user overwrite the suggested code right away.
        KuerzelFeld.Focus();
        KuerzelFeld.SelectAll();
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt is not Tour quelle)
        {
            return;
        }
        // The copy gets its own Id, so it has no entry in _alteKuerzel and is treated as a new
        // tour with no roster entries.
        var tour = quelle.Kopie();
        tour.Id = Guid.NewGuid();
        tour.FarbeWahl = Tour.FreieFarbe(_touren);
        // Keeps the leading letters: "M12" gives "M" and then the next free M code; a code
        // starting with a digit falls back to "T".
        var buchstabe = new string(quelle.Kuerzel.TakeWhile(char.IsLetter).ToArray());
        tour.Kuerzel = FreiesKuerzel(string.IsNullOrEmpty(buchstabe) ? "T" : buchstabe);
        // The regular staff member is not copied.
        tour.StammMitarbeiterId = Guid.Empty;
        // Subscribed only after the new code is set, so Beobachten records that code as its
        // starting value.
        Beobachten(tour);
        _touren.Add(tour);
        TourListe.SelectedItem = tour;
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt is not Tour tour)
        {
            return;
        }
        // Looks up the code at opening, because the roster still uses it; tours created here use
        // their current code.
        var alt = _alteKuerzel.TryGetValue(tour.Id, out var name) ? name : tour.Kuerzel;
        var imPlan = string.IsNullOrEmpty(alt) ? 0 : Tourenverwaltung.ImDienstplan(_daten, alt);
        if (imPlan > 0)
        {
            MessageBox.Show(this, $"Tour {tour.Kuerzel} steht {imPlan}-mal im Dienstplan und kann darum nicht gelöscht werden.\n\n" +
                "Stattdessen das Häkchen „aktiv“ wegnehmen – dann wird sie nicht mehr geplant.",
                "Tour löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var anzahl = Tourenverwaltung.Einsaetze(_daten, tour.Kuerzel).Count;
        if (MessageBox.Show(this, $"Tour {tour.Kuerzel} löschen?" + (anzahl > 0 ? $"\n\nIhre {anzahl} Einsätze bleiben beim Patienten und sind dann keiner Tour zugeordnet." : ""),
            "Tour löschen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // Einsätze von der Tour abmelden, sie bleiben beim Patienten
        foreach (var p in Tourenverwaltung.Einsaetze(_daten, tour.Kuerzel))
        {
            // An empty code makes the visit unassigned, so it appears in the lower grid again.
            p.Besuch.Tour = "";
        }
        // Unsubscribed before removal so later code edits of the removed object have no effect.
        tour.PropertyChanged -= Tour_PropertyChanged;
        _touren.Remove(tour);
        // Selecting the first remaining tour refreshes through SelectionChanged; the explicit
        // refresh below covers an empty list.
        if (_touren.Count > 0)
        {
            TourListe.SelectedIndex = 0;
        }
        Aktualisieren();
    }

    private void InTour_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt is not Tour tour)
        {
            return;
        }
        // Uses the selection of the lower grid; assignment is by the tour's current code.
        var markiert = OhneTourGrid.SelectedItems.OfType<TourPosten>().ToList();
        if (markiert.Count == 0)
        {
            FehlerText.Text = "Bitte unten zuerst einen oder mehrere Einsätze markieren.";
            return;
        }
        foreach (var einsatz in markiert)
        {
            einsatz.Besuch.Tour = tour.Kuerzel;
        }
        FehlerText.Text = "";
        Aktualisieren();
    }

    private void OhneTourGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A double click assigns the selected rows of the lower grid the same way as the button.
        InTour_Click(sender, e);
    }

    private void AusTour_Click(object sender, RoutedEventArgs e)
    {
        var markiert = EinsatzGrid.SelectedItems.OfType<TourPosten>().ToList();
        if (markiert.Count == 0)
        {
            FehlerText.Text = "Bitte in der Tour zuerst einen oder mehrere Einsätze markieren.";
            return;
        }
        foreach (var einsatz in markiert)
        {
            // The visit stays with its patient; only the assignment is cleared.
            einsatz.Besuch.Tour = "";
        }
        FehlerText.Text = "";
        Aktualisieren();
    }

    /// <summary>Den Einsatz samt allen Leistungen löschen – anders als „aus der Tour nehmen" verschwindet er ganz</summary>
    private void EinsatzLoeschen_Click(object sender, RoutedEventArgs e)
    {
        var markiert = EinsatzGrid.SelectedItems.OfType<TourPosten>().ToList();
        if (markiert.Count == 0)
        {
            FehlerText.Text = "Bitte in der Tour zuerst den Einsatz markieren, der ganz gelöscht werden soll.";
            return;
        }
        // Lists every selected visit in the confirmation so the user sees what will be removed.
        var liste = string.Join("\n", markiert.Select(x => $"• {x.Besuch.Uhrzeit} {x.Patient.Anzeigename}: {x.Besuch.Leistung}"));
        if (MessageBox.Show(this, "Diese Einsätze ganz löschen (auch beim Patienten)?\n\n" + liste +
            "\n\nWenn sie nur in eine andere Tour sollen: „Markierte aus der Tour nehmen“.",
            "Einsatz löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        foreach (var einsatz in markiert)
        {
            // Removes the visit object from its patient's list; OnClosing brings it back if the
            // window is closed without saving.
            einsatz.Patient.Besuchszeiten.Remove(einsatz.Besuch);
        }
        Aktualisieren();
    }

    private void NeuerEinsatz_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt is not Tour tour)
        {
            return;
        }
        if (NeuPatient.SelectedItem is not Patient patient)
        {
            FehlerText.Text = "Bitte zuerst den Patienten wählen.";
            return;
        }
        if (!Zeit.Lesen(NeuUhrzeit.Text, out var uhr))
        {
            FehlerText.Text = "Uhrzeit bitte im Format 07:30 eingeben.";
            return;
        }
        // Accepts only whole minutes from 1 to 600.
        if (!int.TryParse(NeuDauer.Text.Trim(), out var minuten) || minuten is < 1 or > 600)
        {
            FehlerText.Text = "Dauer bitte in Minuten (1 bis 600).";
            return;
        }
        // At least one of the two catalogue values has to be set.
        if (string.IsNullOrWhiteSpace(_neuAbrechnung) && string.IsNullOrWhiteSpace(_neuLeistung))
        {
            FehlerText.Text = "Bitte zuerst „Leistungen wählen“ anklicken und im Katalog ankreuzen, was gemacht wird.";
            return;
        }
        var einsatz = new Besuchszeit
        {
            Uhrzeit = Zeit.Text(uhr),
            DauerMinuten = minuten,
            Leistung = _neuLeistung,
            Abrechnung = _neuAbrechnung,
            Anforderung = NeuAnforderung.SelectedItem as string ?? "Pflegekraft",
            Tour = tour.Kuerzel,
            Mo = tour.Mo, Di = tour.Di, Mi = tour.Mi, Do = tour.Do, Fr = tour.Fr, Sa = tour.Sa, So = tour.So
        };
        // The third argument is passed as the default payer for KostentraegerFuer.
        einsatz.Kostentraeger = Leistungskatalog.KostentraegerFuer(_daten.Abrechnung, einsatz.Abrechnung, "Pflegekasse (SGB XI)");
        patient.Besuchszeiten.Add(einsatz);
        FehlerText.Text = "";
        // Clears the catalogue choice so the next visit needs a new one.
        _neuLeistung = "";
        _neuAbrechnung = "";
        NeuLeistungAnzeigen();
        // Suggests the next start time as start plus duration plus 10 minutes: 07:00 with 20
        // minutes gives 07:30.
        NeuUhrzeit.Text = Zeit.Text(uhr + TimeSpan.FromMinutes(minuten + 10));
        Aktualisieren();
    }

    private void NeuKatalog_Click(object sender, RoutedEventArgs e)
    {
        // Opens prefilled with the current choice; cancelling keeps it unchanged.
        var auswahl = new LeistungAuswahlFenster(_daten, _neuAbrechnung, _neuLeistung)
        {
            Owner = this
        };
        if (auswahl.ShowDialog() != true)
        {
            return;
        }
        _neuAbrechnung = auswahl.Abrechnung;
        _neuLeistung = auswahl.Leistung;
        // Dauer und Besetzungswunsch aus dem Katalog als Vorschlag – geändert ist schnell
        if (auswahl.Minuten > 0)
        {
            NeuDauer.Text = auswahl.Minuten.ToString();
            NeuAnforderung.SelectedItem = auswahl.Anforderung;
        }
        NeuLeistungAnzeigen();
    }

    private void NeuLeistungAnzeigen()
    {
        var leer = _neuLeistung.Length == 0 && _neuAbrechnung.Length == 0;
        // Shows the service, else the billing text, else a grey placeholder.
        NeuLeistungText.Text = leer ? "Leistungen wählen …" : (_neuLeistung.Length > 0 ? _neuLeistung : _neuAbrechnung);
        NeuLeistungText.Foreground = leer ? (System.Windows.Media.Brush)FindResource("TextGrau") : (System.Windows.Media.Brush)FindResource("TextDunkel");
        NeuAbrechnungText.Text = _neuAbrechnung;
    }

    /// <summary>Leistungs-Knopf im Einsatz der Grid – ankreuzen, was genau gemacht wird</summary>
    private void EinsatzKatalog_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the row's TourPosten.
        if (sender is not FrameworkElement { DataContext: TourPosten posten })
        {
            return;
        }
        try
        {
            // Writes a pending row edit first so the dialog sees the current values; if that
            // fails, the edit is cancelled and the uncommitted cell values are dropped.
            EinsatzGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException)
        {
            EinsatzGrid.CancelEdit();
        }
        // Refreshes only when Bearbeiten returns true.
        if (LeistungAuswahlFenster.Bearbeiten(this, _daten, posten.Besuch, $"Leistungen: {posten.Patient.Anzeigename}, {posten.Besuch.Uhrzeit} Uhr"))
        {
            Aktualisieren();
        }
    }

    /// <summary>Öffnet die Plantafel mit allen Touren; was dort übernommen wird, bleibt erst mit „Speichern" erhalten</summary>
    private void Plantafel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            EinsatzGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException)
        {
            EinsatzGrid.CancelEdit();
        }
        // ToList gives a new list but the same tour objects, so changes made in the planning board
        // apply to the working copies directly.
        var fenster = new PlantafelFenster(_daten, _touren.ToList(), "Übernehmen") { Owner = this };
        fenster.ShowDialog();
        FehlerText.Text = fenster.Uebernommen ? "Plantafel übernommen – zum Behalten unten „Speichern“ klicken." : "";
        Aktualisieren();
    }

    private void TourDrucken_Click(object sender, RoutedEventArgs e)
    {
        if (Gewaehlt == null)
        {
            return;
        }
        Vorschau(new[] { Gewaehlt }, $"Tour {Gewaehlt.Kuerzel}");
    }

    private void AlleDrucken_Click(object sender, RoutedEventArgs e)
    {
        // Only active tours, ordered like the list: position, code length, then code.
        Vorschau(_touren.Where(t => t.Aktiv).OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel).ToList(), "Alle Touren");
    }

    private void Vorschau(IList<Tour> touren, string name)
    {
        // Commits the open row so the printout contains the last edit.
        EinsatzGrid.CommitEdit(DataGridEditingUnit.Row, true);
        new DruckVorschauFenster(Vorlagen.Tourenliste(_daten, touren), name, null, _daten) { Owner = this }.ShowDialog();
    }

    private bool Pruefen(out string fehler)
    {
        // Case-insensitive, so "f1" and "F1" count as the same code.
        var verwendet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tour in _touren)
        {
            if (string.IsNullOrWhiteSpace(tour.Kuerzel))
            {
                fehler = "Jede Tour braucht ein Kürzel (z. B. F1).";
                return false;
            }
            if (!tour.Kuerzel.All(char.IsLetterOrDigit))
            {
                fehler = $"Kürzel „{tour.Kuerzel}“: bitte nur Buchstaben und Ziffern.";
                return false;
            }
            if (!char.IsLetter(tour.Kuerzel[0]))
            {
                fehler = $"Kürzel „{tour.Kuerzel}“ bitte mit einem Buchstaben anfangen (F1, M1, S1).";
                return false;
            }
            if (!verwendet.Add(tour.Kuerzel))
            {
                fehler = $"Das Kürzel {tour.Kuerzel} gibt es doppelt.";
                return false;
            }
            // A tour code must not equal the name or code of any stored shift type.
            var konflikt = _alteEinstellungen.Schichtarten.FirstOrDefault(s =>
                string.Equals(s.Name, tour.Kuerzel, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Kuerzel, tour.Kuerzel, StringComparison.OrdinalIgnoreCase));
            if (konflikt != null)
            {
                fehler = $"Das Kürzel {tour.Kuerzel} ist schon für „{konflikt.Name}“ vergeben – bitte z. B. {tour.Kuerzel}1 nehmen.";
                return false;
            }
            // Ein Kürzel, das sich aus zwei vorhandenen Touren zusammensetzt (z. B. „F1M1" aus
            // F1 und M1), ist deren Teildienst und keine eigene Tour
            for (var i = 1; i < tour.Kuerzel.Length; i++)
            {
                var erster = _touren.FirstOrDefault(t => t != tour && string.Equals(t.Kuerzel, tour.Kuerzel[..i], StringComparison.OrdinalIgnoreCase));
                var zweiter = _touren.FirstOrDefault(t => t != tour && string.Equals(t.Kuerzel, tour.Kuerzel[i..], StringComparison.OrdinalIgnoreCase));
                if (erster != null && zweiter != null && !ReferenceEquals(erster, zweiter))
                {
                    fehler = $"„{tour.Kuerzel}“ ist schon der Teildienst aus {erster.Kuerzel} und {zweiter.Kuerzel} – dafür bitte keine eigene Tour anlegen. " +
                        $"Im Dienstplan einfach {tour.Kuerzel} eintragen; bei {erster.Kuerzel} „Teildienst mit {zweiter.Kuerzel}“ wählen, dann plant die App beide für eine Person.";
                    return false;
                }
            }
            if (!Zeit.Lesen(tour.Beginn, out var beginn) || !Zeit.Lesen(tour.Ende, out var ende))
            {
                fehler = $"Tour {tour.Kuerzel}: Beginn und Ende bitte als Uhrzeit (z. B. 06:30 und 12:30).";
                return false;
            }
            // Handles overnight tours like AktualisierenIntern: 22:00 to 06:00 gives -960 + 1440 =
            // 480 minutes, and equal times give 24 hours.
            var minuten = (ende - beginn).TotalMinutes;
            if (minuten <= 0)
            {
                minuten += 24 * 60;
            }
            var arbeit = minuten - tour.PauseMinuten;
            if (arbeit <= 0)
            {
                fehler = $"Tour {tour.Kuerzel}: Arbeitszeit ist 0 – Zeiten prüfen.";
                return false;
            }
            // The 10-hour limit is checked before the pause rules, so 11 hours shows this message
            // instead of a pause message.
            if (arbeit > 10 * 60)
            {
                fehler = $"Tour {tour.Kuerzel}: mehr als 10 Std. Arbeit sind nicht erlaubt (§ 3 ArbZG).";
                return false;
            }
            // Example: 06:00 to 13:00 with no pause is 420 minutes of work, above 360, so at least
            // 30 minutes of pause are required.
            if (arbeit > 6 * 60 && tour.PauseMinuten < 30)
            {
                fehler = $"Tour {tour.Kuerzel}: über 6 Std. Arbeit – mindestens 30 Min. Pause eintragen (§ 4 ArbZG).";
                return false;
            }
            if (arbeit > 9 * 60 && tour.PauseMinuten < 45)
            {
                fehler = $"Tour {tour.Kuerzel}: über 9 Std. Arbeit – mindestens 45 Min. Pause (§ 4 ArbZG).";
                return false;
            }
        }
        // Teildienst-Partner müssen nacheinander liegen
        foreach (var tour in _touren.Where(t => !string.IsNullOrEmpty(t.Mit)))
        {
            // The partner is found by its code at opening, as Save renames it, else by its current
            // code; a tour naming itself counts as not found.
            var partner = _touren.FirstOrDefault(t => _alteKuerzel.TryGetValue(t.Id, out var alt) && string.Equals(alt, tour.Mit, StringComparison.OrdinalIgnoreCase))
                ?? _touren.FirstOrDefault(t => string.Equals(t.Kuerzel, tour.Mit, StringComparison.OrdinalIgnoreCase));
            if (partner == null || partner == tour)
            {
                fehler = $"Tour {tour.Kuerzel}: „Teildienst mit {tour.Mit}“ – diese Tour gibt es nicht (oder leer lassen).";
                return false;
            }
            // Results are not checked here because the first loop has already rejected every tour
            // whose times do not parse.
            Zeit.Lesen(tour.Beginn, out var tb);
            Zeit.Lesen(tour.Ende, out var te);
            Zeit.Lesen(partner.Beginn, out var pb);
            Zeit.Lesen(partner.Ende, out var pe);
            // Half-open overlap test: 06:00–10:00 and 10:00–14:00 only touch and are accepted.
            if (tb < pe && pb < te)
            {
                fehler = $"Tour {tour.Kuerzel} und {partner.Kuerzel} überschneiden sich zeitlich – als Teildienst müssen sie nacheinander liegen.";
                return false;
            }
        }
        fehler = "";
        return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Writes the open grid row into the visits before validating; if that fails, the edit
            // is dropped.
            EinsatzGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException)
        {
            EinsatzGrid.CancelEdit();
        }
        // Ein Kürzel, das noch im Feld steht (ohne Tab verlassen), wird sonst nicht gemeldet
        KuerzelFeld.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        if (!Pruefen(out var fehler))
        {
            FehlerText.Text = fehler;
            return;
        }
        // Umbenannte Touren: ihre Einsätze und der Dienstplan folgen
        var umbenannt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tour in _touren)
        {
            // Only tours that already existed at opening can be renamed; old and new code are
            // compared case-sensitively here.
            if (_alteKuerzel.TryGetValue(tour.Id, out var alt) && !string.IsNullOrEmpty(alt) && alt != tour.Kuerzel)
            {
                umbenannt[alt] = tour.Kuerzel;
            }
        }
        if (umbenannt.Count > 0)
        {
            // Receives the old-to-new map together with the stored settings; visit assignments
            // were already moved while editing.
            Tourenverwaltung.Umbenennen(_daten, umbenannt, _alteEinstellungen, einsaetze: false);
        }
        foreach (var tour in _touren)
        {
            // A partner given by its old code is changed to the new one: F1 renamed to F3 turns
            // F2's "Teildienst mit F1" into F3.
            if (!string.IsNullOrEmpty(tour.Mit) && umbenannt.TryGetValue(tour.Mit, out var neuMit))
            {
                tour.Mit = neuMit;
            }
            // Teildienst-Partner kann nicht man selbst sein
            if (string.Equals(tour.Mit, tour.Kuerzel, StringComparison.OrdinalIgnoreCase))
            {
                tour.Mit = "";
            }
        }
        // A new collection around the working copies replaces the stored one; from here on they
        // are the stored tours.
        _daten.Dienstplanung!.Touren = new ObservableCollection<Tour>(_touren);
        _daten.Dienstplanung.TourenNeu();
        Sitzung.Protokoll(_daten, $"Touren geändert ({_touren.Count} Touren)");
        // Set before DialogResult, which closes the window and runs OnClosing, so the rollback
        // there is skipped.
        _gespeichert = true;
        DialogResult = true;
    }

    private void Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        // Closing without saving lets OnClosing restore the visits; Esc does the same because the
        // button has IsCancel.
        DialogResult = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Runs on every close without a successful Save, including the window's close button.
        if (!_gespeichert)
        {
            // Einsätze, die hier angelegt/geändert wurden, mit zurückdrehen
            foreach (var p in _daten.Patienten)
            {
                if (_sicherung.TryGetValue(p.Id, out var alt))
                {
                    // Each restored visit is a new object deserialised from the JSON; patients
                    // with no snapshot are left as they are. The working tour copies need no
                    // rollback because the stored list was never replaced.
                    var gemerkt = JsonSerializer.Deserialize<List<Besuchszeit>>(alt) ?? new List<Besuchszeit>();
                    p.Besuchszeiten.Clear();
                    foreach (var b in gemerkt)
                    {
                        p.Besuchszeiten.Add(b);
                    }
                }
            }
        }
        foreach (var tour in _touren)
        {
            // Removes the handlers from all remaining tours so none of them refers back to this
            // window.
            tour.PropertyChanged -= Tour_PropertyChanged;
        }
        base.OnClosing(e);
    }
}
