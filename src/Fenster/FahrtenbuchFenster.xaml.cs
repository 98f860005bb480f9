/*
 * Shows one car's trips for one month beside a list of all cars, and lets staff create and edit
 * cars and add, edit, cancel and print trips. The shared state is the car selected in AutoListe
 * and the first day of the shown month in _monat. AutosZeigen rebuilds the car list and then calls
 * AutoFormularZeigen and FahrtenZeigen, and FahrtenZeigen ends in Knoepfe, which sets the buttons
 * for the selected trip. Every change is written into the shared Datenbestand first and is then
 * followed by a call to the save delegate.
 */
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PflegeApp.Fenster;

/// <summary>
/// Das Fahrtenbuch fürs Finanzamt: je Dienst-Auto getrennt, mit fortlaufendem
/// Kilometer-Start/Ende, dienstlich/privat/Wohnung-Arbeit und Lückenanzeige.
/// </summary>
public partial class FahrtenbuchFenster : Window
{
    /// <summary>
    /// Fixed German culture, so month names in MonatText and the empty-list message are German
    /// whatever the machine's culture is.
    /// </summary>
    private static readonly System.Globalization.CultureInfo De = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Data set owned by the caller; cars and trips are added and removed in place, so the caller
    /// sees every change.
    /// </summary>
    private readonly Datenbestand _daten;
    /// <summary>
    /// Save callback whose bool result is ignored everywhere here; a null argument becomes a
    /// callback that does nothing and returns true.
    /// </summary>
    private readonly Func<bool> _speichern;

    /// <summary>
    /// Always the first day of the shown month; the month end is derived from it as one month later
    /// minus one day.
    /// </summary>
    private DateTime _monat;
    /// <summary>
    /// True while the window itself replaces or refreshes the car list, so
    /// AutoListe_SelectionChanged and Auto_LostFocus ignore the events this raises.
    /// </summary>
    private bool _laden;

    /// <param name="fahrzeugId">Freiwillig: dieses Auto beim Öffnen wählen.</param>
    public FahrtenbuchFenster(Datenbestand daten, Func<bool> speichern, DateTime? monat = null,
        Guid? fahrzeugId = null)
    {
        InitializeComponent();
        _daten = daten;
        _speichern = speichern ?? (() => true);
        var jetzt = monat ?? DateTime.Today;
        // Cuts any date back to the first of its month, e.g. the 17th becomes the 1st, which the
        // month-end arithmetic relies on.
        _monat = new DateTime(jetzt.Year, jetzt.Month, 1);
        // Only the button is locked for other roles; NeuesAuto_Click checks the role again itself.
        NeuesAutoKnopf.IsEnabled = DarfVerwalten;
        if (!DarfVerwalten)
        {
            NeuesAutoKnopf.ToolTip = "Autos anlegen dürfen Leitung und Verwaltung.";
        }

        // An id that is not found, or no id, falls back to the active car with the alphabetically
        // first plate; with no active car, AutosZeigen takes the first row, which is then a
        // retired car.
        var jetztAuto = fahrzeugId.HasValue
            ? _daten.Fahrzeuge.FirstOrDefault(f => f.Id == fahrzeugId.Value)
            : null;
        AutosZeigen(jetztAuto ?? _daten.Fahrzeuge.Where(f => f.Aktiv).OrderBy(f => f.Kennzeichen).FirstOrDefault());
    }

    /// <summary>
    /// Leadership or the role string "Verwaltung", compared case-sensitively, may create and edit
    /// cars.
    /// </summary>
    private static bool DarfVerwalten => Sitzung.IstLeitung || Sitzung.Rolle == "Verwaltung";

    private Fahrzeug? Auto => (AutoListe.SelectedItem as FahrzeugZeile)?.Fahrzeug;

    private Fahrt? Ausgewaehlt => FahrtenListe.SelectedItem as Fahrt;

    /// <summary>
    /// Rows are rebuilt from scratch, so new or renamed cars land in sort order; the flag stops the
    /// resulting SelectionChanged, and the form and trips are redrawn exactly once below.
    /// </summary>
    private void AutosZeigen(Fahrzeug? auswahl)
    {
        _laden = true;
        var zeilen = _daten.Fahrzeuge
            .OrderBy(f => f.Aktiv ? 0 : 1)       // ausgemusterte ans Ende
            .ThenBy(f => f.Kennzeichen)
            .Select(f => new FahrzeugZeile { Fahrzeug = f, Info = AutoInfo(f) })
            .ToList();
        AutoListe.ItemsSource = zeilen;
        // Finds the wanted car by reference; if it is null or missing, the first row is selected.
        AutoListe.SelectedItem = zeilen.FirstOrDefault(z => z.Fahrzeug == auswahl) ?? zeilen.FirstOrDefault();
        _laden = false;

        AutoFormularZeigen();
        FahrtenZeigen();
    }

    /// <summary>Zeile unter dem Kennzeichen: Bezeichnung · Tour · letzter Stand.</summary>
    private string AutoInfo(Fahrzeug f)
    {
        // Parts are added only when present and joined by a middle dot, so an active car with only
        // Tour "3" and no reading shows just "Tour 3", and a bare car shows an empty line.
        var stueck = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.Bezeichnung))
        {
            stueck.Add(f.Bezeichnung);
        }
        if (!string.IsNullOrWhiteSpace(f.Tour))
        {
            stueck.Add("Tour " + f.Tour);
        }
        var km = Fahrtenbuecher.LetzterKm(_daten, f);
        // A reading of zero or less counts as none and is left out.
        if (km > 0)
        {
            stueck.Add(Fahrtenbuecher.KmText(km) + " km");
        }
        if (!f.Aktiv)
        {
            stueck.Add("nicht mehr in Benutzung");
        }
        return string.Join(" · ", stueck);
    }

    private void AutoFormularZeigen()
    {
        var auto = Auto;
        AutoFormular.DataContext = auto;
        AutoFormular.Visibility = auto != null ? Visibility.Visible : Visibility.Collapsed;
        if (auto == null)
        {
            return;
        }
        var hatFahrten = Fahrtenbuecher.Gueltige(_daten, auto.Id).Any();
        // Without the role the whole form is disabled, so other staff see car data but cannot
        // change it.
        AutoFormular.IsEnabled = DarfVerwalten;
        // This field has no binding; it is filled here and parsed in KmStand_LostFocus, and zero
        // is shown as an empty field.
        KmStandFeld.Text = auto.KmStand > 0 ? auto.KmStand.ToString() : "";
        // Der Stand ergibt sich dann aus den Fahrten – von Hand nicht änderbar.
        KmStandFeld.IsReadOnly = hatFahrten;
        KmStandFeld.ToolTip = hatFahrten
            ? "Steht fest, sobald Fahrten eingetragen sind – der Stand ergibt sich dann aus den Fahrten."
            : "Kilometerstand, als das Auto ins Fahrtenbuch kam";
    }

    private void AutoListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skipped during programmatic rebuilds, because AutosZeigen redraws on its own and
        // ListeAuffrischen keeps the current selection.
        if (_laden)
        {
            return;
        }
        AutoFormularZeigen();
        FahrtenZeigen();
    }

    private void NeuesAuto_Click(object sender, RoutedEventArgs e)
    {
        // The handler enforces the role itself instead of relying only on the disabled button.
        if (!DarfVerwalten)
        {
            return;
        }
        // Gibt es noch ein leeres Auto-Formular? Dann genau das nehmen, statt blind
        // noch ein leeres anzulegen.
        var leer = _daten.Fahrzeuge.FirstOrDefault(f => string.IsNullOrWhiteSpace(f.Kennzeichen));
        if (leer == null)
        {
            leer = new Fahrzeug();
            _daten.Fahrzeuge.Add(leer);
            // Only a newly created car is logged; reusing an existing plateless car logs nothing.
            Sitzung.Protokoll(_daten, "Fahrtenbuch: neues Auto angelegt", "");
        }
        AutosZeigen(leer);
        // Leaving the plate field runs Auto_LostFocus, which writes and saves.
        KennzeichenFeld.Focus();
        StatusText.Text = "Kennzeichen eintragen – beim Verlassen des Feldes wird gespeichert.";
    }

    /// <summary>Beim Verlassen eines Auto-Feldes: Bindung schreiben, Liste auffrischen, speichern.</summary>
    private void Auto_LostFocus(object sender, RoutedEventArgs e)
    {
        var auto = Auto;
        // Also wired to the checkbox Click, where sender is no TextBox and the binding has already
        // written Aktiv.
        if (auto == null || _laden)
        {
            return;
        }
        (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The binding was pushed just before, so the check sees the new plate; a case-insensitive
        // duplicate such as "ab 123" next to "AB 123" only raises a warning and is still saved.
        var doppelt = !string.IsNullOrWhiteSpace(auto.Kennzeichen) &&
                      _daten.Fahrzeuge.Any(f => f != auto &&
                                                string.Equals(f.Kennzeichen, auto.Kennzeichen, StringComparison.OrdinalIgnoreCase));
        StatusText.Text = doppelt ? $"Achtung: Das Kennzeichen {auto.Kennzeichen} gibt es schon zweimal." : "";
        // Plate and active state change the row text and whether trips may be added, so both views
        // are redrawn.
        ListeAuffrischen();
        FahrtenZeigen();
        _speichern();
    }

    private void KmStand_LostFocus(object sender, RoutedEventArgs e)
    {
        var auto = Auto;
        // A read-only field means trips exist, so typed text is ignored.
        if (auto == null || KmStandFeld.IsReadOnly)
        {
            return;
        }
        // Keeps only digits, so "48.500 km" becomes 48500; none or more than nine digits gives 0,
        // which keeps int.Parse inside the int range.
        var ziffern = new string((KmStandFeld.Text ?? "").Where(char.IsDigit).ToArray());
        auto.KmStand = ziffern.Length > 0 && ziffern.Length <= 9 ? int.Parse(ziffern) : 0;
        // Writes the stored value back, so the user sees what was kept.
        KmStandFeld.Text = auto.KmStand > 0 ? auto.KmStand.ToString() : "";
        ListeAuffrischen();
        _speichern();
    }

    private void ListeAuffrischen()
    {
        // Updates Info on the existing rows instead of rebuilding them, which keeps the selection;
        // Items.Refresh makes the ListBox read them again while the flag hides any selection
        // event.
        if (AutoListe.ItemsSource is List<FahrzeugZeile> zeilen)
        {
            foreach (var z in zeilen)
            {
                z.Info = AutoInfo(z.Fahrzeug);
            }
        }
        _laden = true;
        AutoListe.Items.Refresh();
        _laden = false;
    }

    private void FahrtenZeigen()
    {
        MonatText.Text = _monat.ToString("MMMM yyyy", De);
        var auto = Auto;
        // Trips can only be added to an active car that has a plate.
        NeuKnopf.IsEnabled = auto != null && auto.Aktiv && !string.IsNullOrWhiteSpace(auto.Kennzeichen);

        if (auto == null)
        {
            FahrtenListe.ItemsSource = null;
            LeerText.Text = _daten.Fahrzeuge.Count == 0
                ? "Noch kein Auto angelegt. Links mit „+ Auto“ das erste Dienstauto eintragen (Kennzeichen und km-Stand)."
                : "Links ein Auto auswählen.";
            LeerText.Visibility = Visibility.Visible;
            SummeText.Text = LueckenText.Text = VerlaufText.Text = "";
            Knoepfe();
            return;
        }

        // One month on minus one day, e.g. the first of April gives the 30th; this is only correct
        // because _monat is always a first of month.
        var monatsEnde = _monat.AddMonths(1).AddDays(-1);
        var liste = Fahrtenbuecher.ImZeitraum(_daten, auto.Id, _monat, monatsEnde,
            StornierteBox.IsChecked == true);
        // Auswahl über den Monatswechsel hinweg merken.
        var vorher = Ausgewaehlt?.Id;
        // A new source drops the selection, so the trip id read before is used to select the same
        // trip again if it is still listed.
        FahrtenListe.ItemsSource = liste;
        if (vorher != null)
        {
            FahrtenListe.SelectedItem = liste.FirstOrDefault(f => f.Id == vorher.Value);
        }
        LeerText.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        LeerText.Text = $"Keine Fahrten mit {auto.Kennzeichen} im {_monat.ToString("MMMM yyyy", De)}."
            + (auto.Aktiv ? " Die Pflegekräfte tragen ihre Fahrten am Handy ein – oder hier mit „Fahrt eintragen“." : "");

        // The count skips cancelled trips, which are listed only while the checkbox is on.
        var (gesamt, dienstlich, wohnArbeit, privat) = Fahrtenbuecher.Summen(liste);
        var anzahl = liste.Count(f => !f.Storniert);
        // Business share rounded to whole percent, e.g. 300 of 400 km gives " (75 %)"; with zero
        // km the share is left out rather than dividing by zero.
        var dienstProzent = gesamt > 0 ? $" ({100.0 * dienstlich / gesamt:0} %)" : "";
        SummeText.Text =
            $"{anzahl} Fahrt{(anzahl == 1 ? "" : "en")} · {Fahrtenbuecher.KmText(gesamt)} km "
            + $"– dienstlich {Fahrtenbuecher.KmText(dienstlich)} km{dienstProzent}, "
            + $"Wohnung–Arbeit {Fahrtenbuecher.KmText(wohnArbeit)} km, privat {Fahrtenbuecher.KmText(privat)} km"
            + $" · km-Stand jetzt {Fahrtenbuecher.KmText(Fahrtenbuecher.LetzterKm(_daten, auto))}";

        // Gaps are asked for the car and month from the data set, not taken from the shown list;
        // five are spelled out and the rest counted, so seven gaps end with "und 2 weitere".
        var luecken = Fahrtenbuecher.Luecken(_daten, auto, _monat, monatsEnde);
        LueckenText.Text = luecken.Count == 0
            ? ""
            : "⚠ Lücken im Kilometerstand (fehlt eine Fahrt?): "
              + string.Join("; ", luecken.Take(5).Select(l => $"{l.Km} km zwischen {l.Von.Datum:dd.MM.} ({l.Von.Fahrer}) und {l.Bis.Datum:dd.MM.} ({l.Bis.Fahrer})"))
              + (luecken.Count > 5 ? $" … und {luecken.Count - 5} weitere" : "");
        // Buttons depend on the selection restored above, so they are set last.
        Knoepfe();
    }

    /// <summary>Wer eine Fahrt ändern darf: Leitung und Verwaltung; sonst die, die sie eingetragen hat oder gefahren ist.</summary>
    private bool DarfAendern(Fahrt f) =>
        Fahrtenbuecher.Aenderbar(f) &&
        (DarfVerwalten
         || string.Equals(f.ErfasstVon, Sitzung.Name, StringComparison.OrdinalIgnoreCase)
         || string.Equals(f.Fahrer, Sitzung.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Managers may cancel any uncancelled trip, even one Fahrtenbuecher.Aenderbar no longer
    /// allows; others need edit rights, which include that check.
    /// </summary>
    private bool DarfStornieren(Fahrt? f) => f != null && !f.Storniert && (DarfVerwalten || DarfAendern(f));

    private void Knoepfe()
    {
        var fahrt = Ausgewaehlt;
        AendernKnopf.IsEnabled = fahrt != null && DarfAendern(fahrt);
        // The tooltip names the first blocking reason in this order: cancelled, not editable per
        // Aenderbar, not permitted; none when editing is allowed.
        AendernKnopf.ToolTip = fahrt == null ? null
            : fahrt.Storniert ? "Stornierte Fahrten bleiben, wie sie sind."
            : !Fahrtenbuecher.Aenderbar(fahrt) ? "Ändern geht nur 7 Tage nach dem Eintragen (Finanzamt). Falsche Fahrt stornieren und neu eintragen."
            : !DarfAendern(fahrt) ? "Ändern dürfen Leitung, Verwaltung und wer die Fahrt eingetragen hat."
            : null;
        StornoKnopf.IsEnabled = DarfStornieren(fahrt);
        // A missing author shows a dash, and all history entries are appended after a middle dot.
        VerlaufText.Text = fahrt == null
            ? ""
            : $"Eingetragen {fahrt.Erfasst:dd.MM.yyyy HH:mm} von {(string.IsNullOrWhiteSpace(fahrt.ErfasstVon) ? "–" : fahrt.ErfasstVon)} ({fahrt.Quelle})"
              + (fahrt.Verlauf.Count == 0 ? "" : " · " + string.Join(" · ", fahrt.Verlauf));
    }

    private void FahrtenListe_SelectionChanged(object sender, SelectionChangedEventArgs e) => Knoepfe();

    private void FahrtenListe_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Opens the editor only when the Ändern button is enabled, so the same permission rules
        // apply to double clicks.
        if (Ausgewaehlt != null && AendernKnopf.IsEnabled)
        {
            Aendern_Click(sender, e);
        }
    }

    /// <summary>
    /// Shared by the checkbox's Checked and Unchecked events.
    /// </summary>
    private void Anzeige_Changed(object sender, RoutedEventArgs e) => FahrtenZeigen();

    private void MonatZurueck_Click(object sender, RoutedEventArgs e)
    {
        // Adding whole months to a first of month always gives a first of month again.
        _monat = _monat.AddMonths(-1);
        FahrtenZeigen();
    }

    private void MonatVor_Click(object sender, RoutedEventArgs e)
    {
        _monat = _monat.AddMonths(1);
        FahrtenZeigen();
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        var auto = Auto;
        if (auto == null)
        {
            return;
        }
        // A null trip opens the dialog for a new entry on the selected car.
        var fenster = new FahrtFenster(_daten, auto, null) { Owner = this };
        if (fenster.ShowDialog() != true || fenster.Ergebnis == null)
        {
            return;
        }
        var neu = fenster.Ergebnis;
        _daten.Fahrten.Add(neu);
        // The car is looked up by the trip's FahrzeugId, with the selected car as fallback, so the
        // window follows the trip.
        var fahrzeug = _daten.Fahrzeuge.FirstOrDefault(f => f.Id == neu.FahrzeugId) ?? auto;
        Sitzung.Protokoll(_daten, $"Fahrtenbuch: Fahrt eingetragen ({fahrzeug.Kennzeichen}, {neu.Datum:dd.MM.yyyy}, {neu.Km} km)", "");
        _speichern();
        // Jumps to the trip's month so the new entry is shown and can be selected.
        _monat = new DateTime(neu.Datum.Year, neu.Datum.Month, 1);
        AutosZeigen(fahrzeug);
        // Set after AutosZeigen, because it replaced the grid's source.
        FahrtenListe.SelectedItem = (FahrtenListe.ItemsSource as List<Fahrt>)?.FirstOrDefault(f => f.Id == neu.Id);
        StatusText.Text = $"Fahrt gespeichert: {neu.Km} km.";
    }

    private void Aendern_Click(object sender, RoutedEventArgs e)
    {
        var fahrt = Ausgewaehlt;
        if (fahrt == null || !DarfAendern(fahrt))
        {
            return;
        }
        // Auto is set here, since trips are only listed while a car is selected.
        var fenster = new FahrtFenster(_daten, Auto!, fahrt) { Owner = this };
        if (fenster.ShowDialog() != true || fenster.Ergebnis == null)
        {
            return;
        }
        // The Verlauf count before and after the call is the only sign of a change; if it did not
        // grow, nothing is logged or saved.
        var anzahl = fahrt.Verlauf.Count;
        // The lambda turns car ids into plates, with "?" for an unknown id.
        Fahrtenbuecher.Aendern(fahrt, fenster.Ergebnis, Sitzung.Name,
            id => _daten.Fahrzeuge.FirstOrDefault(f => f.Id == id)?.Kennzeichen ?? "?");
        if (fahrt.Verlauf.Count == anzahl)
        {
            StatusText.Text = "Nichts geändert.";
            return;
        }
        Sitzung.Protokoll(_daten, $"Fahrtenbuch: Fahrt vom {fahrt.Datum:dd.MM.yyyy} geändert", "");
        _speichern();
        // Reloads by the trip's car, since the edit may have moved the trip to another car.
        var fahrzeug = _daten.Fahrzeuge.FirstOrDefault(f => f.Id == fahrt.FahrzeugId) ?? Auto;
        AutosZeigen(fahrzeug);
        FahrtenListe.SelectedItem = (FahrtenListe.ItemsSource as List<Fahrt>)?.FirstOrDefault(f => f.Id == fahrt.Id);
        StatusText.Text = "Änderung gespeichert und im Verlauf vermerkt.";
    }

    private void Stornieren_Click(object sender, RoutedEventArgs e)
    {
        var fahrt = Ausgewaehlt;
        // DarfStornieren already rejects null; the second test lets fahrt be used as non-null
        // below.
        if (!DarfStornieren(fahrt) || fahrt == null)
        {
            return;
        }
        var grund = Abfrage.Text(this, "Fahrt stornieren",
            $"Fahrt vom {fahrt.Datum:dd.MM.yyyy} ({fahrt.Fahrer}, km {fahrt.KmStart}–{fahrt.KmEnde}) stornieren?\n\n"
            + "Die Fahrt bleibt durchgestrichen im Fahrtenbuch stehen (Finanzamt). Warum wird sie storniert?",
            "", "Stornieren", true);
        // Null means the question was cancelled; the trip is left as it is.
        if (grund == null)
        {
            return;
        }
        Fahrtenbuecher.Stornieren(fahrt, grund, Sitzung.Name);
        Sitzung.Protokoll(_daten, $"Fahrtenbuch: Fahrt vom {fahrt.Datum:dd.MM.yyyy} storniert – {grund}", "");
        _speichern();
        // The car rows are refreshed because their km text comes from LetzterKm, which reads the
        // data again.
        ListeAuffrischen();
        FahrtenZeigen();
        StatusText.Text = "Fahrt storniert. Mit „Stornierte zeigen“ bleibt sie sichtbar.";
    }

    private void Drucken_Click(object sender, RoutedEventArgs e)
    {
        var auto = Auto;
        if (auto == null)
        {
            return;
        }
        // Prints exactly the month range that is shown.
        var von = _monat;
        var bis = _monat.AddMonths(1).AddDays(-1);
        var dokument = Vorlagen.Fahrtenbuch(_daten, auto, von, bis);
        // The preview gets the data set and the save callback with its result dropped.
        new DruckVorschauFenster(dokument, $"Fahrtenbuch {auto.Kennzeichen} {_monat:MM.yyyy}", null,
            _daten, () => _speichern(), true) { Owner = this }.ShowDialog();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Leere Auto-Formulare (Kennzeichen nie ausgefüllt, noch keine Fahrt) wieder aufräumen.
        foreach (var leer in _daten.Fahrzeuge
                     .Where(f => string.IsNullOrWhiteSpace(f.Kennzeichen))
                     .ToList())
        {
            // A plateless car that already has trips is kept, so no trip is left without its car.
            if (!_daten.Fahrten.Any(f => f.FahrzeugId == leer.Id))
            {
                _daten.Fahrzeuge.Remove(leer);
            }
        }
        // Saves on every close, even when nothing changed.
        _speichern();
    }
}
