/*
 * Walks a new patient record through seven panels, one visible at a time, and hands it to the
 * caller only when it is finished. All bindings write straight into a single Patient object, so
 * nothing is copied between steps. Every step change first commits open grid edits, and step one
 * cannot be left without first and last name. Entering the last step builds a summary and the
 * Pruefer hints. Finishing checks the names again, trims them, drops empty rows, warns about a
 * likely duplicate in the data store and adds an opening report.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Führt durch die Aufnahme eines neuen Menschen in die Pflege.
///
/// Schritt für Schritt bleibt übersichtlich – und am Ende zeigt der Assistent die
/// Prüfhinweise, bevor wirklich abgeschlossen wird.
///
/// Der Assistent arbeitet auf einem neuen Patienten, der erst beim Abschließen als
/// Ergebnis zurückgegeben wird. Bricht die Fachkraft vorher ab, bleibt nichts zurück.
/// </summary>
public partial class AufnahmeAssistent : Window
{
    /// <summary>
    /// Data store behind the duplicate search, the Stamm choices, the limit values for the hints,
    /// the preview and the service catalogue.
    /// </summary>
    private readonly Datenbestand _daten;
    /// <summary>
    /// The one record every binding edits; it is created in the constructor and never replaced.
    /// </summary>
    private readonly Patient _patient;
    /// <summary>
    /// Panels in display order; the index must match SchrittNamen and the children of
    /// SchrittLeiste.
    /// </summary>
    private readonly FrameworkElement[] _schritte;
    /// <summary>
    /// Zero-based index of the visible panel, changed only by ZeigeSchritt.
    /// </summary>
    private int _schritt;

    /// <summary>Der aufgenommene Patient – oder null, wenn die Fachkraft abgebrochen hat.</summary>
    public Patient? Ergebnis { get; private set; }

    public AufnahmeAssistent(Datenbestand daten)
    {
        InitializeComponent();

        _daten = daten;
        // Defaults for a fresh admission: today as admission date, the first care type, no stated
        // gender, active.
        _patient = new Patient
        {
            Aufnahmedatum = DateTime.Today,
            Versorgungsart = Listen.Versorgungsarten[0],
            Geschlecht = "keine Angabe",
            Aktiv = true
        };
        DataContext = _patient;

        // Fills the choices of the Stamm column once, from the current data store.
        StammSpalte.ItemsSource = Tourenplaner.StammAuswahl(daten);

        _schritte = [Schritt1, Schritt2, Schritt3, Schritt4, Schritt5, Schritt6, Schritt7];
        // With Maximum equal to the step count, Value = nummer + 1 gives a full bar on the last
        // step (index 6 gives 7 of 7).
        Fortschritt.Maximum = _schritte.Length;

        // Die Zeile oben zeigt alle Schritte mit Häkchen für die bereits erledigten.
        foreach (string schritt in SchrittNamen)
        {
            // ZeigeSchritt casts these children to TextBlock by index, so the bar must hold
            // exactly one TextBlock per step name.
            SchrittLeiste.Children.Add(new TextBlock { Text = schritt, Margin = new Thickness(0, 0, 20, 0), FontSize = 13.5 });
        }

        // All panels share one Grid cell, so showing step 0 also collapses the six others that
        // would otherwise overlap it.
        ZeigeSchritt(0);
        // Focus is deferred until the window has loaded and is shown.
        Loaded += (_, _) => VornameFeld.Focus();
    }

    /// <summary>Alle Eingabetabellen – zum Übernehmen aller Eingaben.</summary>
    private DataGrid[] Tabellen => [DiagnosenGrid, MedikamenteGrid, KontakteGrid, BesuchszeitenGrid, VerordnungenGrid];

    private static readonly string[] SchrittNamen = ["Person", "Adresse", "Versorgung", "Gesundheit", "Kontakte", "Einsätze", "Prüfen"];

    /// <summary>Zeigt den gewählten Schritt und hebt ihn in der Schrittleiste hervor.</summary>
    private void ZeigeSchritt(int nummer)
    {
        _schritt = nummer;

        for (int i = 0; i < _schritte.Length; i++)
        {
            _schritte[i].Visibility = i == nummer ? Visibility.Visible : Visibility.Collapsed;
        }

        // FindResource throws if one of these keys is not found among the window or application
        // resources.
        Brush aktiv = (Brush)FindResource("Primaer");
        Brush erledigt = (Brush)FindResource("Gruen");
        Brush offen = (Brush)FindResource("TextGrau");
        for (int i = 0; i < SchrittLeiste.Children.Count; i++)
        {
            TextBlock anzeige = (TextBlock)SchrittLeiste.Children[i];
            // For nummer 2: "✓ Person" and "✓ Adresse" in green, "Versorgung" in the primary
            // colour and semibold, the rest grey.
            anzeige.Text = (i < nummer ? "✓ " : "") + SchrittNamen[i];
            anzeige.Foreground = i == nummer ? aktiv : i < nummer ? erledigt : offen;
            anzeige.FontWeight = i == nummer ? FontWeights.SemiBold : FontWeights.Normal;
        }

        Fortschritt.Value = nummer + 1;
        SchrittText.Text = $"Schritt {nummer + 1} von {_schritte.Length}";
        ZurueckKnopf.IsEnabled = nummer > 0;

        // On the last step Weiter becomes the finish button, and the summary is rebuilt on every
        // visit so edits made after going back show up.
        bool letzter = nummer == _schritte.Length - 1;
        WeiterKnopf.Content = letzter ? "Aufnehmen und speichern" : "Weiter";
        if (letzter)
        {
            ZeigeZusammenfassung();
        }
    }

    private void Weiter_Click(object sender, RoutedEventArgs e)
    {
        // Commits first so rows still in edit mode are in the patient before the name check, the
        // summary or the finish.
        TabellenUebernehmen();

        // Ohne Namen lässt sich niemand verwalten – darum wird er schon im ersten Schritt geprüft.
        if (_schritt == 0 && !NameVorhanden())
        {
            return;
        }

        // On the last step the same button finishes instead of moving on.
        if (_schritt < _schritte.Length - 1)
        {
            ZeigeSchritt(_schritt + 1);
        }
        else
        {
            Abschliessen();
        }
    }

    private void Zurueck_Click(object sender, RoutedEventArgs e)
    {
        // Commits on the way back too, because the panel being left collapses.
        TabellenUebernehmen();
        if (_schritt > 0)
        {
            ZeigeSchritt(_schritt - 1);
        }
    }

    private void Abbrechen_Click(object sender, RoutedEventArgs e)
    {
        // Hat die Fachkraft schon etwas eingegeben, lohnt die Nachfrage.
        bool etwasEingegeben = !string.IsNullOrWhiteSpace(_patient.Vorname)
                               || !string.IsNullOrWhiteSpace(_patient.Nachname);
        // Only text in a name field triggers the question; input in later steps alone closes
        // without asking.
        if (etwasEingegeben
            && MessageBox.Show(this, "Aufnahme wirklich abbrechen? Die Eingaben gehen verloren.",
                "Abbrechen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Closes the dialog; Ergebnis stays null.
        DialogResult = false;
    }

    private void Vorschau_Click(object sender, RoutedEventArgs e)
    {
        TabellenUebernehmen();
        // Renders the record as currently entered, before Abschliessen trims names or drops empty
        // rows.
        var vorlage = Vorlagen.Akte(_patient, AkteBereich.Alles);
        new DruckVorschauFenster(vorlage, "Aufnahme – Patientenakte", _patient, _daten) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Überträgt offene Tabelleneingaben in die Daten – sonst gingen die zuletzt getippten
    /// Zeilen verloren, wenn das Feld nie den Fokus verlässt.
    ///
    /// Lehnt eine Tabelle die Übernahme mit einer Ausnahme ab, wird ihre offene
    /// Bearbeitung verworfen.
    /// </summary>
    private void TabellenUebernehmen()
    {
        foreach (DataGrid tabelle in Tabellen)
        {
            try
            {
                // The cell is committed before the row so the value still being typed reaches the
                // item before the row edit ends.
                tabelle.CommitEdit(DataGridEditingUnit.Cell, true);
                tabelle.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch (System.InvalidOperationException)
            {
                // A rejected commit discards only this grid's pending edit, and the loop carries
                // on with the remaining grids.
                tabelle.CancelEdit();
            }
        }
    }

    /// <summary>Prüft Vor- und Nachname – fehlt einer, gibt es einen Hinweis und den Sprung ins leere Feld.</summary>
    private bool NameVorhanden()
    {
        if (!string.IsNullOrWhiteSpace(_patient.Vorname) && !string.IsNullOrWhiteSpace(_patient.Nachname))
        {
            return true;
        }

        MessageBox.Show(this, "Bitte mindestens Vorname und Nachname eingeben.", "Angabe fehlt",
            MessageBoxButton.OK, MessageBoxImage.Information);
        // Focus goes to the first empty field, so with both empty it lands on Vorname.
        if (string.IsNullOrWhiteSpace(_patient.Vorname))
        {
            VornameFeld.Focus();
        }
        else
        {
            NachnameFeld.Focus();
        }
        return false;
    }

    private void Abschliessen()
    {
        // Names can be cleared after step one has been left, so they are checked again here and
        // the wizard jumps back to step one.
        if (!NameVorhanden())
        {
            ZeigeSchritt(0);
            return;
        }

        // Runs before the duplicate question; if that is answered No, rows are already removed and
        // names trimmed, and the wizard stays on the last step.
        LeereZeilenEntfernen();

        _patient.Vorname = _patient.Vorname.Trim();
        _patient.Nachname = _patient.Nachname.Trim();

        // Bei Verdacht auf eine Dublette warnen, ohne zu blockieren.
        Patient? vorhanden = _daten.Patienten.FirstOrDefault(p =>
            string.Equals(p.Nachname.Trim(), _patient.Nachname, StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Vorname.Trim(), _patient.Vorname, StringComparison.OrdinalIgnoreCase)
            && (p.Geburtsdatum == null || _patient.Geburtsdatum == null
                || p.Geburtsdatum.Value.Date == _patient.Geburtsdatum.Value.Date));
        // A match needs equal first and last names, ignoring case and spaces around stored names,
        // plus the same birth day or a missing birth date on either side. A new entry with no
        // birth date therefore matches every stored namesake.
        if (vorhanden != null
            && MessageBox.Show(this, $"Es gibt bereits „{vorhanden.Anzeigename}“ (geb. {vorhanden.GeburtsdatumText}).\n\nTrotzdem als neuen Patienten aufnehmen?",
                "Möglicherweise doppelt", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Placed at index 0, ahead of any existing reports, with the session user as author.
        _patient.Berichte.Insert(0, new Bericht
        {
            Zeitpunkt = DateTime.Now,
            Verfasser = Sitzung.Name,
            Text = "Patient aufgenommen (Aufnahme-Assistent)."
        });

        // Ergebnis is set before DialogResult, because setting DialogResult to true closes the
        // window.
        Ergebnis = _patient;
        DialogResult = true;
    }

    /// <summary>Entfernt leere Zeilen, bevor der Patient übergeben wird.</summary>
    private void LeereZeilenEntfernen()
    {
        // A row counts as empty only when all checked fields are blank; an appointment with a time
        // but no service is still removed.
        Entferne(_patient.Diagnosen, d => string.IsNullOrWhiteSpace(d.Bezeichnung) && string.IsNullOrWhiteSpace(d.IcdCode));
        Entferne(_patient.Medikamente, med => string.IsNullOrWhiteSpace(med.Name));
        Entferne(_patient.Kontakte, k => string.IsNullOrWhiteSpace(k.Name) && string.IsNullOrWhiteSpace(k.Telefon));
        Entferne(_patient.Besuchszeiten, b => string.IsNullOrWhiteSpace(b.Leistung));
        Entferne(_patient.Verordnungen, v => string.IsNullOrWhiteSpace(v.Leistung) && string.IsNullOrWhiteSpace(v.Arzt));
    }

    private static void Entferne<T>(System.Collections.Generic.IList<T> liste, System.Func<T, bool> istLeer)
    {
        // Walks backwards so RemoveAt never shifts an unvisited item; removing index 2 of 4 leaves
        // indices 0 and 1 where they were.
        for (int i = liste.Count - 1; i >= 0; i--)
        {
            if (istLeer(liste[i]))
            {
                liste.RemoveAt(i);
            }
        }
    }

    /// <summary>Fasst die Eingaben zusammen und zeigt die Prüfhinweise.</summary>
    private void ZeigeZusammenfassung()
    {
        Patient p = _patient;
        System.Text.StringBuilder zeilen = new();
        zeilen.AppendLine($"Name: {Oder(p.VollerName)}   ·   geb. {p.GeburtsdatumText}   ·   {p.Geschlecht}");
        zeilen.AppendLine($"Adresse: {Oder(p.AdresseEinzeilig)}");
        zeilen.AppendLine($"Versorgung: {p.Versorgungsart}   ·   {p.PflegegradText}   ·   Kasse: {Oder(p.Krankenkasse)}");
        zeilen.AppendLine($"Hausarzt: {Oder(p.HausarztName)}   ·   Allergien: {Oder(p.Allergien)}");

        // Each count looks at one field only, so a diagnosis with just an ICD code counts 0 here
        // although it is kept when finishing.
        int diagnosen = Zaehle(p.Diagnosen, d => d.Bezeichnung);
        int medikamente = Zaehle(p.Medikamente, med => med.Name);
        int kontakte = Zaehle(p.Kontakte, k => k.Name);
        int besuche = Zaehle(p.Besuchszeiten, b => b.Leistung);
        int verordnungen = Zaehle(p.Verordnungen, v => v.Leistung);
        zeilen.Append($"Diagnosen: {diagnosen}   ·   Medikamente: {medikamente}   ·   Kontakte: {kontakte}   ·   ");
        zeilen.Append($"Feste Einsätze: {besuche}   ·   Verordnungen: {verordnungen}");

        ZusammenfassungText.Text = zeilen.ToString();

        // The hints use today's date and the stored limit values; they are only shown and never
        // block finishing.
        List<Hinweis> hinweise = Pruefer.PruefePatient(p, DateTime.Today, _daten.Grenzwerte);
        PruefListe.ItemsSource = hinweise;
        AllesOkText.Visibility = hinweise.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Blank values become an en dash, others are shown trimmed.
    /// </summary>
    private static string Oder(string wert) => string.IsNullOrWhiteSpace(wert) ? "–" : wert.Trim();

    private static int Zaehle<T>(IEnumerable<T> liste, System.Func<T, string> text)
        => liste.Count(eintrag => !string.IsNullOrWhiteSpace(text(eintrag)));

    // ---- Einsätze ------------------------------------------------------------

    /// <summary>Wählt die Leistungen eines Einsatzes aus dem Katalog des Dienstes.</summary>
    private void BesuchKatalog_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the grid is read-only or the clicked row has no Besuchszeit behind it.
        if (BesuchszeitenGrid.IsReadOnly || sender is not FrameworkElement element
            || element.DataContext is not Besuchszeit besuch)
        {
            return;
        }
        TabellenUebernehmen();
        if (LeistungAuswahlFenster.Bearbeiten(this, _daten, besuch, $"Leistungen für {besuch.Uhrzeit} Uhr"))
        {
            // Refreshes only after a confirmed edit, so the read-only Leistung column shows the
            // new text.
            BesuchszeitenGrid.Items.Refresh();
        }
    }

    /// <summary>Legt einen neuen Einsatz an und öffnet sofort die Leistungsauswahl.</summary>
    private void BesuchNeu_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Commits only this grid, not all of them, before the new row is added.
            BesuchszeitenGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            BesuchszeitenGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (System.InvalidOperationException)
        {
            BesuchszeitenGrid.CancelEdit();
        }
        Besuchszeit neuer = new() { Uhrzeit = "08:00" };
        if (!LeistungAuswahlFenster.Bearbeiten(this, _daten, neuer, "Neuer Einsatz"))
        {
            return;
        }
        // The appointment is kept only when the dialog was confirmed and set a billing entry or a
        // service.
        if (string.IsNullOrWhiteSpace(neuer.Abrechnung) && string.IsNullOrWhiteSpace(neuer.Leistung))
        {
            return;
        }
        _patient.Besuchszeiten.Add(neuer);
        BesuchszeitenGrid.SelectedItem = neuer;
        BesuchszeitenGrid.ScrollIntoView(neuer);
        // Puts the current cell on the first column, the time, and opens it for editing so the
        // default 08:00 can be overwritten at once.
        BesuchszeitenGrid.CurrentCell = new DataGridCellInfo(neuer, BesuchszeitenGrid.Columns[0]);
        BesuchszeitenGrid.Focus();
        BesuchszeitenGrid.BeginEdit();
    }
}
