/*
 * Runs the monthly billing window across three tabs: checking the month's recorded services,
 * drafting invoices, and managing issued invoices. AllesBerechnen refreshes all three from the
 * shared Datenbestand and the month chosen in MonatBox. Changes such as creating, paying or
 * cancelling invoices are made on _daten, saved through the caller's callback, and then shown
 * again by recomputing. The cached lists _zeilen, _allgemein and _entwuerfe always belong to the
 * month that was last computed. The _bereit flag keeps event handlers from recomputing while the
 * constructor is still setting up controls.
 */
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Monatsabrechnung und Rechnungen für Angehörige.
/// </summary>
public partial class AbrechnungFenster : Window
{
    /// <summary>
    /// Grey brush for reference lines in the amount list, such as the cap amount or the co-payment,
    /// which are not part of a total.
    /// </summary>
    private static readonly System.Windows.Media.Brush Grau =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(95, 107, 117));
    /// <summary>
    /// Default text brush for amount lines; Zeile uses it when no colour is given.
    /// </summary>
    private static readonly System.Windows.Media.Brush Dunkel =
        new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 42, 50));

    /// <summary>
    /// Shared data store; invoice status changes are written straight into it and stay in memory
    /// until Speichern runs.
    /// </summary>
    private readonly Datenbestand _daten;
    /// <summary>
    /// Save callback from the caller; it may be null because it is only ever invoked with ?.; it is
    /// also passed on to the catalog and print preview windows.
    /// </summary>
    private readonly Action _speichern;
    /// <summary>
    /// Per-patient check rows for the current month; the grid, the check-list printout, the service
    /// records and the CSV export all read from it.
    /// </summary>
    private List<AbrechnungsZeile> _zeilen = [];
    private List<string> _allgemein = [];
    /// <summary>
    /// Invoice drafts for the current month; used for the grid and the summary, while creating
    /// invoices always computes fresh drafts.
    /// </summary>
    private List<Rechnungsentwurf> _entwuerfe = [];
    /// <summary>
    /// Stays false until the constructor has finished, so selection and checkbox events raised
    /// during setup are ignored.
    /// </summary>
    private readonly bool _bereit;

    public AbrechnungFenster(Datenbestand daten, Action speichern)
    {
        InitializeComponent();
        _daten = daten;
        _speichern = speichern;

        // Monate: aktueller Monat plus 11 zurück
        var aktuell = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var monate = new List<MonatAuswahl>();
        // Index 0 is the current month and index 11 is eleven months back; because every entry
        // starts on the 1st, AddMonths never has to shorten a day.
        for (var i = 0; i < 12; i++)
        {
            var m = aktuell.AddMonths(-i);
            monate.Add(new MonatAuswahl { Erster = m, Text = m.ToString("MMMM yyyy") });
        }
        // Setting SelectedIndex below raises Monat_Changed, which does nothing yet because _bereit
        // is still false.
        MonatBox.ItemsSource = monate;
        // Bis zum 10. ist der Vormonat vorgewählt
        MonatBox.SelectedIndex = DateTime.Today.Day <= 10 ? 1 : 0;

        HinweisListe.ItemsSource = Rechnungsrechner.Hinweise;
        // Checking the box raises Filter_Changed, which is likewise ignored until _bereit is set.
        NurOffeneBox.IsChecked = true;

        // The flag is set first, and the single initial computation then runs once with every
        // control already initialised.
        _bereit = true;
        AllesBerechnen();
    }

    /// <summary>
    /// Falls back to the first day of the current month when nothing is selected, so callers always
    /// get a first-of-month date.
    /// </summary>
    private DateTime Monat => (MonatBox.SelectedItem as MonatAuswahl)?.Erster
                              ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>Prüfung und Rechnungsentwürfe neu berechnen.</summary>
    private void AllesBerechnen()
    {
        // Wait cursor for the whole recomputation; the finally block resets it even if one of the
        // steps throws.
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Each step reads _daten and Monat again, so one call after any change brings every
            // tab up to date.
            Pruefen();
            EntwuerfeBerechnen();
            AusgangAnzeigen();
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
        }
    }

    /// <summary>Datei sichern (nach einer Änderung oder einem Export).</summary>
    private bool Speichern()
    {
        // Returns false after showing the error, so Ausstellen can stop before refreshing; the
        // other callers ignore the result.
        try
        {
            _speichern?.Invoke();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Speichern fehlgeschlagen:\n\n" + ex.Message, "Abrechnung",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void Monat_Changed(object sender, RoutedEventArgs e)
    {
        if (_bereit) AllesBerechnen();
    }

    private void Katalog_Click(object sender, RoutedEventArgs e)
    {
        var fenster = new KatalogFenster(_daten, _speichern) { Owner = this };
        // Recomputes only when the catalog dialog reports true, because prices and the IBAN there
        // feed the drafts and their hints.
        if (fenster.ShowDialog() == true)
            AllesBerechnen();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    private void Vorschau(System.Windows.Documents.FlowDocument dokument, string name, Patient patient)
    {
        // Callers pass null! as the patient for documents that cover several patients.
        new Druck.DruckVorschauFenster(dokument, name, patient, _daten, _speichern, false) { Owner = this }.ShowDialog();
    }

    // ------------------------------------------------------------------
    //  1. MONATSABRECHNUNG
    // ------------------------------------------------------------------

    private void Pruefen()
    {
        // Pruefe gives one row per patient for the month, and AllgemeineProbleme gives issues that
        // are not tied to any patient.
        _zeilen = Abrechnungspruefer.Pruefe(_daten, Monat);
        _allgemein = Abrechnungspruefer.AllgemeineProbleme(_daten);

        AbrechnungsGrid.ItemsSource = _zeilen;
        // Example: 5 rows, 2 of them with problems, gives "5 Patienten · … · 3 bereit · 2 bitte
        // prüfen".
        var bereit = _zeilen.Count(z => z.ProblemAnzahl == 0);
        var leistungen = _zeilen.Sum(z => z.Anzahl);
        ZusammenfassungText.Text = $"{Monat:MMMM yyyy}: {_zeilen.Count} Patienten · {leistungen} quittierte Leistungen · " +
                                   $"{bereit} bereit · {_zeilen.Count - bereit} bitte prüfen";
        AllgemeinText.Text = string.Join("  ", _allgemein);
        AllgemeinText.Visibility = _allgemein.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // The grid has just been given a new source, so the detail panel is redrawn from whatever
        // is selected now, or shows its placeholder.
        DetailAnzeigen();
    }

    private void DetailAnzeigen()
    {
        if (AbrechnungsGrid.SelectedItem is not AbrechnungsZeile zeile)
        {
            DetailTitel.Text = "Patient anklicken";
            ProblemListe.ItemsSource = null;
            return;
        }
        DetailTitel.Text = zeile.ProblemAnzahl == 0
            ? $"{zeile.PatientName}: alles in Ordnung"
            : $"{zeile.PatientName}: {zeile.ProblemAnzahl} Punkt(e) prüfen";
        // Shows a single placeholder line instead of an empty list when the patient has no
        // problems.
        ProblemListe.ItemsSource = zeile.ProblemAnzahl == 0
            ? new[] { "Keine Probleme gefunden – bereit zur Abrechnung." }
            : zeile.Probleme;
    }

    private void Auswahl_Changed(object sender, SelectionChangedEventArgs e) => DetailAnzeigen();

    private void Pruefliste_Click(object sender, RoutedEventArgs e)
        => Vorschau(Druck.Vorlagen.AbrechnungsPruefliste(_zeilen, _allgemein, Monat),
            $"Abrechnung {Monat:MMMM yyyy} – Prüfliste", null!);

    private void AlleNachweise_Click(object sender, RoutedEventArgs e)
    {
        // Only patients with at least one recorded service get a service record in the combined
        // printout.
        var nachweise = _zeilen.Where(z => z.Anzahl > 0).Select(z => (z.Patient, z.Leistungen)).ToList();
        Vorschau(Druck.Vorlagen.Leistungsnachweise(nachweise, Monat, _daten.Einrichtung),
            $"Leistungsnachweise {Monat:MMMM yyyy}", null!);
    }

    private void Nachweis_Click(object sender, RoutedEventArgs e)
    {
        if (AbrechnungsGrid.SelectedItem is not AbrechnungsZeile zeile)
        {
            MessageBox.Show(this, "Bitte links einen Patienten anklicken.", "Leistungsnachweis", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Vorschau(Druck.Vorlagen.Leistungsnachweise([(zeile.Patient, zeile.Leistungen)], Monat, _daten.Einrichtung),
            $"Leistungsnachweis {Monat:MMMM yyyy}", zeile.Patient);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Exports nothing when the month has no recorded services at all.
        if (_zeilen.Sum(z => z.Anzahl) == 0)
        {
            MessageBox.Show(this, "In diesem Monat gibt es keine quittierten Leistungen.", "Export",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var offen = _zeilen.Count(z => z.ProblemAnzahl > 0);
        // Asks for confirmation only when open points exist; anything other than Yes cancels the
        // export.
        if (offen > 0 && MessageBox.Show(this, $"Bei {offen} Patient(en) gibt es noch offene Punkte. Trotzdem exportieren?",
                "Export", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The suggested file name contains the month in year-month form.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Abrechnungsdaten speichern",
            Filter = "CSV-Datei für Excel (*.csv)|*.csv",
            FileName = $"Abrechnung_{Monat:yyyy-MM}.csv"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // UTF8Encoding(true) writes a byte-order mark, which Excel needs to read umlauts in a
            // CSV file correctly.
            System.IO.File.WriteAllText(dialog.FileName, Abrechnungspruefer.Csv(_zeilen, _daten.Einrichtung),
                new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Datei konnte nicht gespeichert werden:\n" + ex.Message, "Export",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The log entry is written only after the file was written, and Speichern then saves that
        // entry.
        Sitzung.Protokoll(_daten, $"Abrechnungsdaten exportiert ({Monat:MMMM yyyy})", "");
        Speichern();
        MessageBox.Show(this, "Gespeichert. Achtung: Die Datei enthält Gesundheits- und Versichertendaten und ist NICHT " +
                              "verschlüsselt. Bitte nur sicher weitergeben und danach löschen.",
            "Export", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ------------------------------------------------------------------
    //  2. RECHNUNGEN FÜR ANGEHÖRIGE
    // ------------------------------------------------------------------

    /// <summary>Rechnungsentwürfe für den gewählten Monat neu berechnen.</summary>
    private void EntwuerfeBerechnen()
    {
        // Remembers the selected patient's Id, because Berechnen returns new draft objects and the
        // old selection cannot be kept by reference.
        var auswahl = (EntwurfGrid.SelectedItem as Rechnungsentwurf)?.Patient?.Id;
        _entwuerfe = Rechnungsrechner.Berechnen(_daten, Monat);
        EntwurfGrid.ItemsSource = _entwuerfe;

        if (auswahl is { } id)
            EntwurfGrid.SelectedItem = _entwuerfe.FirstOrDefault(x => x.Patient.Id == id);

        // The money totals leave out drafts that cannot be calculated, while the "bereit" and
        // "schon erstellt" counts use all drafts.
        var berechnet = _entwuerfe.Where(x => !x.NichtMoeglich).ToList();
        RechnungSummeText.Text = $"{Monat:MMMM yyyy}: {berechnet.Count} Patienten · " +
                                 $"Leistungen gesamt {Geld.Text(berechnet.Sum(x => x.Gesamt))} · " +
                                 $"Pflegekasse {Geld.Text(berechnet.Sum(x => x.BetragPflegekasse))} · " +
                                 $"Krankenkasse {Geld.Text(berechnet.Sum(x => x.BetragKrankenkasse))} · " +
                                 $"Patienten {Geld.Text(berechnet.Sum(x => x.BetragPatient))} · " +
                                 $"{_entwuerfe.Count(x => x.Status == "bereit")} bereit, {_entwuerfe.Count(x => x.SchonErstellt)} schon erstellt";

        var hinweise = new List<string>();
        // Catalog entries count only when Aktiv, so a catalog whose entries are all inactive also
        // triggers the hint.
        if (_daten.Abrechnung.Katalog.Count(l => l.Aktiv) == 0)
            hinweise.Add("Der Leistungskatalog ist leer – oben rechts „Leistungen und Preise“ öffnen (dort gibt es einen Beispielkatalog).");
        if (string.IsNullOrWhiteSpace(_daten.Abrechnung.Iban))
            hinweise.Add("Für Rechnungen an Patienten fehlt die Bankverbindung (Leistungen und Preise).");
        KatalogHinweisText.Text = string.Join("  ", hinweise);
        KatalogHinweisText.Visibility = hinweise.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        EntwurfAnzeigen();
    }

    private void Entwurf_Changed(object sender, SelectionChangedEventArgs e) => EntwurfAnzeigen();

    private void EntwurfAnzeigen()
    {
        // With no draft selected, the panel is cleared and both buttons are disabled, so neither
        // click handler works on stale data.
        if (EntwurfGrid.SelectedItem is not Rechnungsentwurf x)
        {
            EntwurfTitel.Text = _entwuerfe.Count == 0 ? "In diesem Monat gibt es keine quittierten Leistungen." : "Patient anklicken";
            BetragListe.ItemsSource = null;
            EntwurfProbleme.ItemsSource = null;
            EntwurfProblemTitel.Visibility = Visibility.Collapsed;
            ErstellenKnopf.IsEnabled = false;
            EntwurfAnsehenKnopf.IsEnabled = false;
            return;
        }

        EntwurfTitel.Text = $"{x.PatientName} · {x.Patient.PflegegradText} · {x.Patient.Versorgungsart}";

        var zeilen = new List<BetragZeile>();
        // Amount lines appear only for drafts that can be calculated; otherwise just the problems
        // and the "already created" note are shown.
        if (!x.NichtMoeglich)
        {
            zeilen.Add(Zeile("Leistungen gesamt", x.Gesamt, fett: true));
            if (x.SummePflege > 0)
            {
                zeilen.Add(Zeile("Pflegesachleistungen", x.SummePflege));
                zeilen.Add(Zeile($"Höchstbetrag ({x.Patient.SachleistungProzent} %)", x.Hoechstbetrag, farbe: Grau));
            }
            if (x.SummePflegeFrei > 0) zeilen.Add(Zeile("Pflegekasse außerhalb des Höchstbetrags", x.SummePflegeFrei));
            if (x.SummeEntlastung > 0) zeilen.Add(Zeile("Entlastungsleistungen", x.SummeEntlastung));
            if (x.SummeKrankenkasse > 0) zeilen.Add(Zeile("Häusliche Krankenpflege", x.SummeKrankenkasse));
            if (x.Zuzahlung > 0) zeilen.Add(Zeile("davon Zuzahlung des Patienten", x.Zuzahlung, farbe: Grau));
            if (x.SummePrivat > 0) zeilen.Add(Zeile("Privat / Investitionskosten", x.SummePrivat));
            // A line with a single space and no value serves as a blank spacer before the three
            // invoice totals.
            zeilen.Add(new BetragZeile { Text = " " });
            zeilen.Add(Zeile("Rechnung an Pflegekasse", x.BetragPflegekasse, fett: true));
            zeilen.Add(Zeile("Rechnung an Krankenkasse", x.BetragKrankenkasse, fett: true));
            zeilen.Add(Zeile("Rechnung an Patient", x.BetragPatient, fett: true));
        }
        if (x.SchonErstellt)
            zeilen.Add(new BetragZeile { Text = "Für diesen Monat gibt es schon Rechnungen (siehe Rechnungsausgang).", Farbe = Grau });
        BetragListe.ItemsSource = zeilen;

        EntwurfProbleme.ItemsSource = x.Probleme;
        EntwurfProblemTitel.Visibility = x.Probleme.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Creating needs a calculable draft that has not been created yet and has invoices;
        // viewing only needs invoices.
        ErstellenKnopf.IsEnabled = !x.NichtMoeglich && !x.SchonErstellt && x.Rechnungen.Count > 0;
        EntwurfAnsehenKnopf.IsEnabled = x.Rechnungen.Count > 0;
    }

    /// <summary>
    /// Builds one amount line, with the amount formatted by Geld.Text, semibold when fett is set,
    /// and the Dunkel brush unless another colour is given.
    /// </summary>
    private static BetragZeile Zeile(string text, decimal betrag, bool fett = false, System.Windows.Media.Brush? farbe = null)
        => new()
        {
            Text = text,
            Wert = Geld.Text(betrag),
            Gewicht = fett ? FontWeights.SemiBold : FontWeights.Normal,
            Farbe = farbe ?? Dunkel
        };

    private void EntwurfAnsehen_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a selection or without invoices, matching the disabled state of the
        // button.
        if (EntwurfGrid.SelectedItem is not Rechnungsentwurf x || x.Rechnungen.Count == 0) return;
        // Nur ansehen (als Entwurf)
        Vorschau(Druck.Vorlagen.Rechnungen(x.Rechnungen, _daten.Einrichtung, _daten.Abrechnung, entwurf: true),
            $"Rechnungsentwurf {x.PatientName} {Monat:MMMM yyyy}", x.Patient);
    }

    private void AlleEntwuerfe_Click(object sender, RoutedEventArgs e)
    {
        // Collects the invoices of every draft that is calculable and not yet created into one
        // preview.
        var alle = _entwuerfe.Where(x => !x.NichtMoeglich && !x.SchonErstellt).SelectMany(x => x.Rechnungen).ToList();
        if (alle.Count == 0)
        {
            MessageBox.Show(this, "Es gibt keine offenen Rechnungsentwürfe für diesen Monat.", "Rechnungen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Vorschau(Druck.Vorlagen.Rechnungen(alle, _daten.Einrichtung, _daten.Abrechnung, entwurf: true),
            $"Rechnungsentwürfe {Monat:MMMM yyyy}", null!);
    }

    private void Erstellen_Click(object sender, RoutedEventArgs e)
    {
        if (EntwurfGrid.SelectedItem is not Rechnungsentwurf x) return;
        // Recomputes this patient's draft instead of using the cached grid row, so changes made
        // since the display are checked again before numbers are assigned.
        var frisch = Rechnungsrechner.Berechnen(_daten, x.Patient, Monat);   // neu prüfen
        // Lists at most 8 problems; with 11 problems the message shows 8 bullets and a final "…".
        // The default button is No.
        if (frisch.Probleme.Count > 0 &&
            MessageBox.Show(this, $"Es gibt noch {frisch.Probleme.Count} offene(n) Punkt(e):\n\n• " +
                                  string.Join("\n• ", frisch.Probleme.Take(8)) +
                                  (frisch.Probleme.Count > 8 ? "\n• …" : "") +
                                  "\n\nTrotzdem Rechnungen erstellen?",
                "Rechnungen erstellen", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // A patient's problems can be overridden here by confirming, unlike the bulk action.
        Ausstellen([frisch]);
    }

    private void AlleErstellen_Click(object sender, RoutedEventArgs e)
    {
        // Recomputes all drafts and keeps only the problem-free ones, so patients with open points
        // must always be created one by one.
        var entwuerfe = Rechnungsrechner.Berechnen(_daten, Monat)
                        .Where(x => !x.NichtMoeglich && !x.SchonErstellt && x.Probleme.Count == 0 && x.Rechnungen.Count > 0).ToList();
        if (entwuerfe.Count == 0)
        {
            MessageBox.Show(this, "Kein Patient hat den Status „bereit“. Patienten mit offenen Punkten bitte einzeln prüfen und erstellen.",
                "Rechnungen erstellen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(this, $"Rechnungen für {entwuerfe.Count} Patient(en) erstellen ({entwuerfe.Sum(x => x.Rechnungen.Count)} Rechnungen)?\n\n" +
                                  "Danach bekommen sie feste Nummern und können nicht mehr geändert, nur noch storniert werden.",
                "Rechnungen erstellen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        Ausstellen(entwuerfe);
    }

    /// <summary>Erstellt die Rechnungen und bietet danach gleich Ansicht/Druck an.</summary>
    private void Ausstellen(List<Rechnungsentwurf> entwuerfe)
    {
        var neu = new List<Rechnung>();
        foreach (var x in entwuerfe)
        {
            // A null result is skipped; each patient that gets invoices receives its own log entry
            // listing their numbers.
            var ergebnis = Rechnungsrechner.Ausstellen(_daten, x, Sitzung.Name);
            if (ergebnis is not null)
            {
                neu.AddRange(ergebnis);
                Sitzung.Protokoll(_daten, $"Rechnungen erstellt ({Monat:MMMM yyyy}: {string.Join(", ", ergebnis.Select(r => r.Nummer))})", x.PatientName);
            }
        }

        // If saving fails, the method stops without recomputing or offering the preview.
        if (!Speichern()) return;
        AllesBerechnen();

        // The range in the message takes the first and last invoice in order of creation.
        if (neu.Count == 0) return;
        if (MessageBox.Show(this, $"{neu.Count} Rechnung(en) erstellt ({neu.First().Nummer} bis {neu.Last().Nummer}).\n\nJetzt ansehen bzw. drucken?",
                "Rechnungen erstellt", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            Vorschau(Druck.Vorlagen.Rechnungen(neu, _daten.Einrichtung, _daten.Abrechnung),
                $"Rechnungen {Monat:MMMM yyyy}", null!);
    }

    // ------------------------------------------------------------------
    //  3. RECHNUNGSAUSGANG
    // ------------------------------------------------------------------

    private IEnumerable<Rechnung> AngezeigteRechnungen()
    {
        // Both filters work on all stored invoices; the result is sorted newest date first and by
        // descending number within the same date.
        IEnumerable<Rechnung> abfrage = _daten.Rechnungen;
        if (NurOffeneBox.IsChecked == true) abfrage = abfrage.Where(r => r.IstOffen);
        if (NurMonatBox.IsChecked == true) abfrage = abfrage.Where(r => r.Monat == Monat);
        return abfrage.OrderByDescending(r => r.Datum).ThenByDescending(r => r.Nummer).ToList();
    }

    private void AusgangAnzeigen()
    {
        var anzeige = AngezeigteRechnungen().ToList();
        RechnungGrid.ItemsSource = anzeige;

        // The summary always counts every open invoice, whatever the filters show. An invoice
        // counts as overdue from the day after its due date.
        var offen = _daten.Rechnungen.Where(r => r.IstOffen).ToList();
        var ueberfaellig = offen.Count(r => DateTime.Today > r.Faellig.Date);
        AusgangSummeText.Text = $"{_daten.Rechnungen.Count} Rechnungen insgesamt · offen: {offen.Count} über {Geld.Text(offen.Sum(r => r.Betrag))}" +
                                (ueberfaellig > 0 ? $" · davon {ueberfaellig} überfällig" : "") +
                                " · Doppelklick öffnet die Rechnung";
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (_bereit) AusgangAnzeigen();
    }

    /// <summary>
    /// Shows a hint and returns null when no row is selected, so callers only have to check for
    /// null.
    /// </summary>
    private Rechnung? AusgewaehlteRechnung()
    {
        if (RechnungGrid.SelectedItem is Rechnung r) return r;
        MessageBox.Show(this, "Bitte zuerst eine Rechnung anklicken.", "Rechnungsausgang", MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    private void RechnungDrucken_Click(object sender, RoutedEventArgs e)
    {
        if (AusgewaehlteRechnung() is not { } r) return;
        // The patient may no longer exist; then null is passed on to the preview.
        var patient = _daten.Patienten.FirstOrDefault(p => p.Id == r.PatientId);
        Vorschau(Druck.Vorlagen.Rechnungen([r], _daten.Einrichtung, _daten.Abrechnung), "Rechnung " + r.Nummer, patient!);
    }

    private void RechnungGrid_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Opens the invoice only when the double-click left a row selected, not when it hit empty
        // space or a header.
        if (RechnungGrid.SelectedItem is Rechnung) RechnungDrucken_Click(sender, e);
    }

    private void Bezahlt_Click(object sender, RoutedEventArgs e)
    {
        if (AusgewaehlteRechnung() is not { } r) return;
        // Cancelled invoices cannot change their paid state, and a paid invoice can only be set
        // back to open after confirmation.
        if (r.Storniert)
        {
            MessageBox.Show(this, "Diese Rechnung ist storniert.", "Bezahlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (r.BezahltAm.HasValue)
        {
            if (MessageBox.Show(this, "Die Rechnung " + r.Nummer + " ist als bezahlt markiert. Wieder auf „offen“ setzen?", "Bezahlt",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            r.BezahltAm = null;
            Sitzung.Protokoll(_daten, "Rechnung " + r.Nummer + " wieder offen", r.PatientName);
        }
        else
        {
            // Today's date is recorded as the payment date.
            r.BezahltAm = DateTime.Today;
            Sitzung.Protokoll(_daten, "Rechnung " + r.Nummer + " bezahlt", r.PatientName);
        }
        // Only the outgoing list and its summary are refreshed after saving.
        Speichern();
        AusgangAnzeigen();
    }

    private void Stornieren_Click(object sender, RoutedEventArgs e)
    {
        if (AusgewaehlteRechnung() is not { } r) return;
        if (r.Storniert)
        {
            MessageBox.Show(this, "Diese Rechnung ist schon storniert.", "Stornieren", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Cancellation always covers the whole set, meaning every invoice of this patient and
        // month that is not yet cancelled, and never a single invoice. The default button is No.
        var satz = _daten.Rechnungen.Where(x => x.PatientId == r.PatientId && x.Monat == r.Monat && !x.Storniert).ToList();
        if (MessageBox.Show(this, $"Alle {satz.Count} Rechnung(en) von {r.PatientName} für {r.MonatText} stornieren?\n\n" +
                                  string.Join("\n", satz.Select(x => $"{x.Nummer} an {x.EmpfaengerName}: {x.BetragText}")) +
                                  "\n\nSie bleiben mit dem Vermerk „storniert“ erhalten. Danach können die Rechnungen neu erstellt werden. " +
                                  "Bereits verschickte Rechnungen bitte beim Empfänger zurückziehen.",
                "Stornieren", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        foreach (var x in satz)
            Rechnungsrechner.Stornieren(x, "storniert von " + Sitzung.Name);
        Sitzung.Protokoll(_daten, "Rechnungen storniert (" + string.Join(", ", satz.Select(x => x.Nummer)) + ")", r.PatientName);
        Speichern();
        // A full recompute, so the drafts tab picks up the changed invoice set for this month.
        AllesBerechnen();
    }

    private void ListeDrucken_Click(object sender, RoutedEventArgs e)
    {
        var liste = AngezeigteRechnungen().ToList();
        // The heading follows the filters, for example "Offene Rechnungen" followed by the month
        // name and year when both boxes are checked.
        var ueberschrift = NurOffeneBox.IsChecked == true ? "Offene Rechnungen" : "Rechnungsausgang";
        if (NurMonatBox.IsChecked == true) ueberschrift += " " + Monat.ToString("MMMM yyyy");
        Vorschau(Druck.Vorlagen.Rechnungsliste(liste, ueberschrift), ueberschrift, null!);
    }
}

/// <summary>Eine Zeile der Beträge im Rechnungsentwurf.</summary>
public class BetragZeile
{
    public string Text { get; set; } = "";
    public string Wert { get; set; } = "";
    public FontWeight Gewicht { get; set; } = FontWeights.Normal;
    public System.Windows.Media.Brush? Farbe { get; set; }
}
