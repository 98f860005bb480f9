/*
 * Shows every active patient's visits as cards in one column per active tour, with a first column
 * for visits whose tour is empty or not active, either for one weekday or for the whole week.
 * Every edit (drag to another tour, double-click for the time, right-click for services) writes
 * straight into the shared Besuchszeit objects and then rebuilds all columns through Aufbauen. A
 * JSON snapshot of each patient's visit list is taken in the constructor. Closing without
 * confirming restores that snapshot, while Fertig_Click or a Yes in OnClosing keeps the edits and
 * sets Uebernommen.
 */
namespace PflegeApp.Fenster;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

/// <summary>
/// Tafelansicht: pro Tour eine Spalte, Patienten dort einsetzen, wo sie hingehören – Ziehen, Doppelklick für die
/// Uhrzeit, Farbbalken für wer kommen darf, Hinweis bei Überschneidungen. Oben wählt man den Tag oder die ganze Woche.
/// </summary>
public partial class PlantafelFenster : Window
{
    private readonly Datenbestand _daten;
    private readonly IList<Tour> _touren;
    /// <summary>
    /// Patient id to the serialized visit list as it was on opening; Zuruecksetzen restores only
    /// patients found here.
    /// </summary>
    private readonly Dictionary<Guid, string> _sicherung;
    /// <summary>
    /// Set by every successful edit; together with _fertig it decides between keeping and restoring
    /// in OnClosing.
    /// </summary>
    private bool _geaendert;
    private bool _fertig;
    /// <summary>
    /// Set only by Verwerfen so OnClosing neither asks nor keeps, and goes straight to the restore.
    /// </summary>
    private bool _ohneFrage;
    /// <summary>
    /// Counts tour moves for the status line and the log entry; time and service edits set
    /// _geaendert but do not count here.
    /// </summary>
    private int _verschoben;

    /// <summary>Ob etwas geändert wurde und der Aufrufer es übernehmen soll.</summary>
    public bool Uebernommen => _fertig && _geaendert;

    public PlantafelFenster(Datenbestand daten, IList<Tour> touren, string knopfText = "Übernehmen")
    {
        InitializeComponent();
        _daten = daten;
        _touren = touren ?? [];
        FertigKnopf.Content = knopfText;

        // Sicherung für den Abbrechen-Knopf: die Besuchszeiten der Patienten laufen direkt im Modell.
        _sicherung = _daten.Patienten.ToDictionary(p => p.Id, p => System.Text.Json.JsonSerializer.Serialize(p.Besuchszeiten.ToList()));

        TagKnopf("Alle Tage", -1);
        for (int i = 0; i < 7; i++) TagKnopf(Tourenverwaltung.TagKurz[i], i);
        int heute = Array.IndexOf(Tourenverwaltung.Woche, DateTime.Today.DayOfWeek);
        // If today is not found in Woche, IndexOf gives -1 and button 0 ("Alle Tage") is checked
        // instead; checking raises Checked, which rebuilds the board.
        _tagKnoepfe[heute + 1].IsChecked = true;        // "Alle Tage" ist Knopf 0, danach nach Woche geordnet
        // Builds again unconditionally, so the board is filled even if the Checked handler above
        // returned early.
        Aufbauen();
    }

    // ---- Tag & Auswahl ------------------------------------------------------------------------

    private readonly List<RadioButton> _tagKnoepfe = [];

    /// <summary>Die zurzeit gezeigten Spalten.</summary>
    internal List<TafelSpalte> Spalten => SpaltenListe.ItemsSource as List<TafelSpalte> ?? [];

    /// <summary>Den gezeigten Tag wechseln (<c>-1</c>: ganze Woche).</summary>
    internal void TagWaehlen(int index) => _tagKnoepfe[index + 1].IsChecked = true;

    private void TagKnopf(string text, int index)
    {
        var knopf = new RadioButton { Content = text, GroupName = "Tag", Tag = index, Margin = new Thickness(0, 0, 2, 0) };
        knopf.SetResourceReference(StyleProperty, "Umschalter");
        // Each newly checked day button rebuilds the whole board; unchecking the old one raises
        // nothing here.
        knopf.Checked += (_, _) => Aufbauen();
        _tagKnoepfe.Add(knopf);
        TagLeiste.Children.Add(knopf);
    }

    /// <summary>Der gewählte Tag (<c>null</c>: ganze Woche).</summary>
    private DayOfWeek? GewaehlterTag
    {
        get
        {
            // The index lives in the button's Tag; with no button checked it falls back to -1, the
            // whole week.
            int i = _tagKnoepfe.FirstOrDefault(k => k.IsChecked == true) is { Tag: int t } ? t : -1;
            return i >= 0 ? Tourenverwaltung.Woche[i] : null;
        }
    }

    private static string TagName(DayOfWeek tag) => TagLang[Array.IndexOf(Tourenverwaltung.Woche, tag)];

    private Tour? TourZu(string? kuerzel)
        => string.IsNullOrWhiteSpace(kuerzel) ? null : _touren.FirstOrDefault(t => t.Aktiv && string.Equals(t.Kuerzel, kuerzel, StringComparison.OrdinalIgnoreCase));

    // ---- Aufbau -------------------------------------------------------------------------------

    private void Aufbauen()
    {
        // Returns early until the window is initialized and the XAML elements exist.
        if (!IsInitialized || SpaltenListe == null) return;
        var tag = GewaehlterTag;
        // Remembers the horizontal scroll position, because replacing ItemsSource below recreates
        // every column.
        double rollen = TafelRollen?.HorizontalOffset ?? 0;

        // alle Einsätze; am gewählten Tag nur die, die da stattfinden
        var einsaetze = _daten.Patienten.Where(p => p.Aktiv)
            .SelectMany(p => p.Besuchszeiten.Select(b => (Patient: p, Besuch: b)))
            .Where(x => tag == null || x.Besuch.GiltAm(tag.Value))
            .OrderBy(x => x.Besuch.Startzeit).ThenBy(x => x.Patient.Anzeigename).ToList();

        var spalten = new List<TafelSpalte>();

        // erste Spalte: alle Einsätze ohne Tour
        var ohne = einsaetze.Where(x => TourZu(x.Besuch.Tour) == null).ToList();
        var ohneSpalte = new TafelSpalte
        {
            Kuerzel = "",
            Titel = "Ohne Tour",
            Untertitel = ohne.Count == 0 ? "alles verteilt ✓" : "noch keiner Tour zugeordnet",
            Summe = ohne.Count == 0 ? "" : $"{Einsaetze(ohne.Count)} · {ohne.Sum(x => x.Besuch.DauerMinuten)} Min.",
            Farbe = Pinsel(ohne.Count == 0 ? "#E3F0F4" : "#FBE3CF"),
            Karten = ohne.Select(x => Karte(x.Patient, x.Besuch, null, tag)).ToList(),
        };
        spalten.Add(ohneSpalte);

        // Orders by position (Lage), then by Kuerzel length, then by Kuerzel, so "T2" comes before
        // "T10".
        foreach (var tour in _touren.Where(t => t.Aktiv).OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel, StringComparer.OrdinalIgnoreCase))
        {
            var meine = einsaetze.Where(x => string.Equals(x.Besuch.Tour, tour.Kuerzel, StringComparison.OrdinalIgnoreCase)).ToList();
            // In the week view every tour counts as running; on a single day a tour that does not
            // run that day is shown at 0.55 opacity.
            bool faehrt = tag == null || tour.FaehrtAm(tag.Value);
            string mit = _daten.Mitarbeiter.FirstOrDefault(m => m.Id == tour.StammMitarbeiterId)?.Name ?? "";
            var spalte = new TafelSpalte
            {
                Kuerzel = tour.Kuerzel,
                Tour = tour,
                Titel = string.IsNullOrWhiteSpace(tour.Bezeichnung) ? tour.Kuerzel : tour.Kuerzel + " · " + tour.Bezeichnung,
                Untertitel = tour.ZeitText + " Uhr" + (mit.Length > 0 ? " · " + mit : "") + (faehrt ? "" : " · fährt an dem Tag nicht"),
                Farbe = tour.Pinsel,
                Deckkraft = faehrt ? 1 : 0.55,
                Karten = meine.Select(x => Karte(x.Patient, x.Besuch, tour, tag)).ToList(),
                Summe = Summe(tour, meine.Select(x => x.Besuch).ToList(), tag),
            };
            // Overlaps are checked only for a single day, since the week view mixes cards from
            // different days in one column.
            if (tag != null) Ueberschneidungen(spalte.Karten);
            spalten.Add(spalte);
        }

        // A new list each time, so the ItemsControl regenerates all columns and cards.
        SpaltenListe.ItemsSource = spalten;

        int strittig = spalten.Sum(s => s.Karten.Count(k => !string.IsNullOrEmpty(k.WarnText)));
        // spalten.Count - 1 leaves out the "Ohne Tour" column from the tour count.
        StatusText.Text = (tag != null ? TagName(tag.Value) + ": " : "Ganze Woche: ")
            + $"{Einsaetze(einsaetze.Count)} in {spalten.Count - 1} Touren"
            + (ohne.Count > 0 ? $" · {ohne.Count} ohne Tour" : " · alle verteilt")
            + (strittig > 0 ? $" · {strittig} mit Hinweis (rot)" : "")
            + (_verschoben > 0 ? $" · {_verschoben}-mal verschoben" : "");
        // Deferred to Loaded priority so the offset is applied after the new columns have been
        // laid out.
        Dispatcher.BeginInvoke(() => TafelRollen?.ScrollToHorizontalOffset(rollen), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private TafelKarte Karte(Patient patient, Besuchszeit besuch, Tour? tour, DayOfWeek? tag)
    {
        string abr = (besuch.Abrechnung ?? "").Trim(), lei = (besuch.Leistung ?? "").Trim();
        var karte = new TafelKarte
        {
            Patient = patient,
            Besuch = besuch,
            Leistung = abr.Length == 0 ? (lei.Length == 0 ? "– keine Leistung –" : lei) : (lei.Length == 0 ? abr : abr + " · " + lei),
            Info = $"{besuch.DauerMinuten} Min. · {besuch.Tage} · {AnforderungKurz(besuch.Anforderung)}",
            Streifen = Pinsel(AnforderungFarbe(besuch.Anforderung)),
        };
        // passt der Einsatz in die Tourzeit?
        var warn = new List<string>();
        // Checked only for a card in a tour whose start and end both parse and whose end is after
        // the start; tours past midnight get no out-of-hours warning.
        if (tour != null && Zeit.Lesen(tour.Beginn, out var tourAb) && Zeit.Lesen(tour.Ende, out var tourBis) && tourBis > tourAb)
        {
            var ab = besuch.Startzeit;
            // A duration under 5 minutes counts as 5. Example: tour 07:00–12:00, visit at 11:50
            // with 20 minutes ends 12:10, which is after 12:00, so it is flagged.
            var bis = ab + TimeSpan.FromMinutes(Math.Max(5, besuch.DauerMinuten));
            if (ab < tourAb || bis > tourBis) warn.Add("liegt außerhalb der Tourzeit " + tour.ZeitText);
        }
        karte.WarnText = string.Join(" · ", warn);
        karte.Hintergrund = warn.Count > 0 ? Pinsel("#FDF0EE") : Pinsel("#FAFBFC");
        karte.Hilfe = $"{patient.Anzeigename}\n"
            + $"{besuch.Uhrzeit} Uhr, {besuch.DauerMinuten} Min., {besuch.Tage}\n"
            + $"Leistungen: {(abr.Length > 0 ? abr : "–")}" + (lei.Length > 0 ? " (" + lei + ")" : "") + "\n"
            + $"Wer darf: {besuch.Anforderung}\n\n"
            + "Ziehen = andere Tour · Doppelklick = Uhrzeit · Rechtsklick = Leistungen";
        return karte;
    }

    /// <summary>Markiert Einsätze einer Tour, die nacheinander zur selben Zeit liegen würden.</summary>
    private static void Ueberschneidungen(List<TafelKarte> karten)
    {
        // Compares each card only with the card directly before it in the sorted list. Example: A
        // at 08:00 for 30 minutes ends 08:30; B at 08:20 starts before that, so B is marked, not
        // A.
        for (int i = 1; i < karten.Count; i++)
        {
            var davor = karten[i - 1];
            var zeile = karten[i];
            var vorbei = davor.Besuch.Startzeit + TimeSpan.FromMinutes(Math.Max(5, davor.Besuch.DauerMinuten));
            if (zeile.Besuch.Startzeit < vorbei)
            {
                string hinweis = $"überschneidet sich mit {davor.Name} ({davor.Zeit})";
                // Appends to an out-of-hours warning already set by Karte instead of replacing it.
                zeile.WarnText = string.IsNullOrEmpty(zeile.WarnText) ? hinweis : zeile.WarnText + " · " + hinweis;
                zeile.Hintergrund = Pinsel("#FDF0EE");
            }
        }
    }

    private static string Summe(Tour tour, List<Besuchszeit> besuche, DayOfWeek? tag)
    {
        int minuten = besuche.Sum(b => b.DauerMinuten);
        // The week view shows only the count, because duration and utilisation per day would not
        // add up.
        if (tag == null) return Einsaetze(besuche.Count) + " in der Woche";
        string s = $"{Einsaetze(besuche.Count)} · {minuten} Min. beim Patienten";
        if (Zeit.Lesen(tour.Beginn, out var ab) && Zeit.Lesen(tour.Ende, out var bis))
        {
            // If the end is not after the start, the tour runs past midnight and 1440 minutes are
            // added. Example: 06:00–13:00 with a 30-minute pause gives 420 - 30 = 390 available
            // minutes.
            double verfuegbar = (bis - ab).TotalMinutes + (bis <= ab ? 1440 : 0) - tour.PauseMinuten;
            if (verfuegbar > 0)
            {
                // Continuing the example: 5 visits with 200 minutes give 200 + 5 * 10 = 250, and
                // 250 / 390 rounds to 64 %.
                double ausgelastet = minuten + besuche.Count * Tourenplaner.Fahrzeit;   // je Einsatz pauschal 10 Min. Anfahrt
                s += $" · ausgelastet {Math.Round(100 * ausgelastet / verfuegbar):0} %";
            }
        }
        return s;
    }

    private static string Einsaetze(int anzahl) => anzahl == 1 ? "1 Einsatz" : $"{anzahl} Einsätze";

    /// <summary>Kurze, gut lesbare Bezeichnung der Anforderung für die Karten.</summary>
    private static string AnforderungKurz(string anforderung) => anforderung switch
    {
        "Pflegefachkraft" => "Fachkraft",
        "Pflegekraft" => "Pflegekraft",
        _ => "jeder",
    };

    /// <summary>Farbe des Balkens links auf der Karte – zeigt auf einen Blick, wer einsteigen darf.</summary>
    private static string AnforderungFarbe(string anforderung) => anforderung switch
    {
        "Pflegefachkraft" => "#1F6F8B",
        "Pflegekraft" => "#2E9E6A",
        _ => "#B7C2CB",
    };

    private static Brush Pinsel(string farbe)
    {
        // Frozen so the brush is read-only and can be shared between cards and columns.
        var pinsel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(farbe));
        pinsel.Freeze();
        return pinsel;
    }

    private static readonly string[] TagLang = ["Montag", "Dienstag", "Mittwoch", "Donnerstag", "Freitag", "Samstag", "Sonntag"];

    // ---- Ziehen, Doppelklick, Rechtsklick -----------------------------------------------

    private void Karte_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Runs on the preview event, so it sees the press before child elements of the card can
        // handle it.
        if (sender is not FrameworkElement { DataContext: TafelKarte karte }) return;
        if (e.ClickCount == 2)                                       // Doppelklick: Uhrzeit ändern
        {
            // The second click of a double-click must not leave a drag candidate behind that a
            // small mouse movement would turn into a drag.
            _ziehKarte = null;
            UhrzeitAendern(karte);
            e.Handled = true;
            return;
        }
        // The press position is kept relative to the window so the MouseMove handler can measure
        // the distance.
        _start = e.GetPosition(this);
        _ziehKarte = karte;
    }

    private void Karte_MouseMove(object sender, MouseEventArgs e)
    {
        if (_ziehKarte == null || e.LeftButton != MouseButtonState.Pressed) return;
        var weg = e.GetPosition(this) - _start;
        // A drag starts only once the mouse has moved past the system drag threshold on at least
        // one axis.
        if (Math.Abs(weg.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(weg.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        var karte = _ziehKarte;
        // Cleared before DoDragDrop so one press starts at most one drag; DoDragDrop does not
        // return until the drag has ended.
        _ziehKarte = null;
        if (sender is not DependencyObject quelle) return;
        DragDrop.DoDragDrop(quelle, new DataObject(typeof(TafelKarte), karte), DragDropEffects.Move);
    }

    private TafelKarte? _ziehKarte;
    private Point _start;

    private void Karte_RechtsKlick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: TafelKarte karte }) return;
        e.Handled = true;
        // Bearbeiten decides whether anything changed; only then is the board marked as changed
        // and rebuilt.
        if (!LeistungAuswahlFenster.Bearbeiten(this, _daten, karte.Besuch, $"Leistungen: {karte.Name}, {karte.Zeit} Uhr")) return;
        _geaendert = true;
        Aufbauen();
    }

    // ---- Drop auf eine Spalte -----------------------------------------------------------

    private static TafelSpalte? SpalteVon(object sender) => (sender as FrameworkElement)?.DataContext as TafelSpalte;

    private static void Hervorheben(object sender, bool an)
    {
        // Only the column Border gets the highlight, through the resource keys "Primaer" and
        // "Rahmen".
        if (sender is not Border border) return;
        if (an)
        {
            border.SetResourceReference(Border.BorderBrushProperty, "Primaer");
            border.BorderThickness = new Thickness(3);
        }
        else
        {
            border.SetResourceReference(Border.BorderBrushProperty, "Rahmen");
            border.BorderThickness = new Thickness(1);
        }
    }

    private void Spalte_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(typeof(TafelKarte))) Hervorheben(sender, true);
    }

    private void Spalte_DragOver(object sender, DragEventArgs e)
    {
        // Move is offered only for a dragged card over an element whose DataContext is a column;
        // anything else shows the no-drop effect.
        e.Effects = e.Data.GetDataPresent(typeof(TafelKarte)) && SpalteVon(sender) != null
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Spalte_DragLeave(object sender, DragEventArgs e) => Hervorheben(sender, false);

    private void Spalte_Drop(object sender, DragEventArgs e)
    {
        Hervorheben(sender, false);
        if (SpalteVon(sender) is not { } ziel || e.Data.GetData(typeof(TafelKarte)) is not TafelKarte karte) return;
        e.Handled = true;
        // Deferred so the question dialog and the rebuild in Verschieben run after the drop event
        // and drag operation have finished, not while the column being replaced is still handling
        // the drop.
        Dispatcher.BeginInvoke(() => Verschieben(karte, ziel), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Verschiebt einen Einsatz auf eine andere Tour. <paramref name="nurDieserTag"/> aufteilen, falls an
    /// mehreren Tagen Einsätze sind: der Einsatz wird dann am gewählten Tag herausgelöst und kommt dort in die Tour
    /// (statt ihn an allen Tagen zu verlegen).</summary>
    internal void Verschieben(TafelKarte karte, TafelSpalte ziel, bool? nurDieserTag = null)
    {
        var besuch = karte.Besuch;
        var von = TourZu(besuch.Tour);
        // A drop into the column the card already sits in does nothing; the "Ohne Tour" column has
        // no Tour, and tour columns are compared by instance, because TourZu returns objects from
        // the same _touren list.
        if (von == null && ziel.Tour == null) return;
        if (von != null && ReferenceEquals(ziel.Tour, von)) return;
        var tag = GewaehlterTag;
        // Counts the weekdays the visit takes place on; only with a chosen day and more than one
        // weekday is there anything to split.
        int anzahlTage = Tourenverwaltung.Woche.Count(besuch.GiltAm);
        bool nurAmGewaehltenTag = false;
        if (tag != null && anzahlTage > 1)
        {
            // A caller can pass the answer directly and skip the question.
            if (nurDieserTag != null) nurAmGewaehltenTag = nurDieserTag.Value;
            else
            {
                string wohin = ziel.Tour == null ? "aus der Tour nehmen" : "in Tour " + ziel.Kuerzel + " legen";
                int frage = Abfrage.Auswahl(this, "Einsatz verschieben",
                    $"{karte.Name}, {besuch.Uhrzeit} Uhr – dieser Einsatz ist an: {besuch.Tage}.\n\n"
                    + char.ToUpper(wohin[0]) + wohin[1..] + $" – nur am {TagName(tag.Value)} oder an allen Tagen?",
                    "Nur am " + TagName(tag.Value), "An allen Tagen (" + besuch.Tage + ")");
                // A negative result means the dialog was dismissed and nothing is changed; 0 is
                // the first button, "Nur am …".
                if (frage < 0) return;
                nurAmGewaehltenTag = frage == 0;
            }
        }
        if (nurAmGewaehltenTag)
        {
            // A deep copy through a JSON round trip, with a new Id, so the copy and the original
            // do not share state.
            var kopie = System.Text.Json.JsonSerializer.Deserialize<Besuchszeit>(System.Text.Json.JsonSerializer.Serialize(besuch))!;
            kopie.Id = Guid.NewGuid();
            // The copy keeps only the chosen day and the original loses it. Example: a Mo/Mi/Fr
            // visit dropped on Wednesday becomes Mo/Fr in the old tour and Mi in the new one.
            foreach (var d in Tourenverwaltung.Woche) TagSetzen(kopie, d, d == tag!.Value);
            kopie.Tour = ziel.Kuerzel;
            TagSetzen(besuch, tag!.Value, false);
            int platz = karte.Patient.Besuchszeiten.IndexOf(besuch);     // gleich dahinter, behält die Reihenfolge im Tag
            karte.Patient.Besuchszeiten.Insert(platz < 0 ? karte.Patient.Besuchszeiten.Count : platz + 1, kopie);
        }
        else
        {
            // Dropping on "Ohne Tour" writes its empty Kuerzel, which TourZu then reads as no
            // tour.
            besuch.Tour = ziel.Kuerzel;                        // läuft direkt im Modell
        }
        _geaendert = true;
        _verschoben++;
        Aufbauen();
    }

    private static void TagSetzen(Besuchszeit besuch, DayOfWeek tag, bool an)
    {
        // Any other value leaves the visit unchanged.
        switch (tag)
        {
            case DayOfWeek.Monday: besuch.Mo = an; break;
            case DayOfWeek.Tuesday: besuch.Di = an; break;
            case DayOfWeek.Wednesday: besuch.Mi = an; break;
            case DayOfWeek.Thursday: besuch.Do = an; break;
            case DayOfWeek.Friday: besuch.Fr = an; break;
            case DayOfWeek.Saturday: besuch.Sa = an; break;
            case DayOfWeek.Sunday: besuch.So = an; break;
        }
    }

    private void UhrzeitAendern(TafelKarte karte)
    {
        var antwort = Abfrage.Text(this, "Uhrzeit ändern",
            $"Neue Uhrzeit für {karte.Name} ({karte.Leistung}) – gilt an allen Tagen dieses Einsatzes ({karte.Besuch.Tage}):",
            karte.Besuch.Uhrzeit, "Ändern");
        // null means the dialog was cancelled.
        if (antwort == null) return;
        if (!Zeit.Lesen(antwort, out var neu))
        {
            MessageBox.Show(this, "Bitte eine Uhrzeit wie 07:30 eingeben.", "Uhrzeit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Stored in Zeit.Text form, whatever spelling was typed; the new time applies to every day
        // of this visit.
        karte.Besuch.Uhrzeit = Zeit.Text(neu);
        _geaendert = true;
        Aufbauen();
    }

    // ---- Knöpfe -------------------------------------------------------------------------------

    private void Fertig_Click(object sender, RoutedEventArgs e)
    {
        // Must be set before DialogResult closes the window, so OnClosing neither asks nor
        // restores.
        _fertig = true;
        if (_geaendert) Sitzung.Protokoll(_daten, $"Plantafel: Einsätze verschoben ({_verschoben})", "");
        DialogResult = true;
    }

    private void Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        // Closes the window; OnClosing then skips the question because DialogResult is false, and
        // restores the snapshot if anything was changed.
        DialogResult = false;
    }

    /// <summary>Schließt das Fenster ohne Rückfrage – die Besuchszeiten sind dann wie beim Öffnen.</summary>
    internal void Verwerfen()
    {
        _ohneFrage = true;
        Close();
    }

    /// <summary>Setzt alle Besuchszeiten auf den Stand beim Öffnen zurück.</summary>
    private void Zuruecksetzen()
    {
        foreach (var patient in _daten.Patienten)
            if (_sicherung.TryGetValue(patient.Id, out var vorher))
            {
                var besuche = System.Text.Json.JsonSerializer.Deserialize<List<Besuchszeit>>(vorher) ?? [];
                // The list is refilled in place rather than replaced, so split copies added by
                // Verschieben disappear and the visits are new instances made from the snapshot.
                patient.Besuchszeiten.Clear();
                foreach (var b in besuche) patient.Besuchszeiten.Add(b);
            }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Asks only when closing with unsaved changes through the title bar or Close; Abbrechen
        // and Verwerfen skip the question.
        if (!_fertig && _geaendert && !_ohneFrage && DialogResult != false)
        {
            var antwort = MessageBox.Show(this, "Die Änderungen auf der Plantafel übernehmen?", "Plantafel",
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel keeps the window open.
            if (antwort == MessageBoxResult.Cancel) { e.Cancel = true; return; }
            // Yes keeps the edits: Uebernommen becomes true and no restore runs.
            if (antwort == MessageBoxResult.Yes) { _fertig = true; base.OnClosing(e); return; }
        }
        // Reached after No, after Abbrechen or after Verwerfen, and only then are the visits set
        // back to the snapshot.
        if (!_fertig && _geaendert) Zuruecksetzen();
        base.OnClosing(e);
    }
}
