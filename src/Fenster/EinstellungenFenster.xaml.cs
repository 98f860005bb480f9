/*
 * Edits a shared Datenbestand's facility address details and alert limits, and offers buttons for
 * backup, catalogue, users, multi-workstation setup and the data folder. Address fields and limits
 * are written back only in Speichern_Click, and Abbrechen leaves them untouched. The backup,
 * catalogue and user dialogs save the whole Datenbestand straight away, before any pending edits
 * in this window are applied. Test-data reload and blank start do no work here: they set public
 * flags and close with DialogResult true, so the caller must read TestdatenNeuLaden, BlankoStarten
 * and BlankoDienstplanLeeren to tell them apart from a normal save. FahrzeugZeile is a display row
 * for a vehicle grid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster
{
    public partial class EinstellungenFenster : Window
    {
        /// <summary>
        /// The shared data set, which the sub-dialogs save directly.
        /// </summary>
        private readonly Datenbestand _daten;
        /// <summary>
        /// The same object as _daten.Einrichtung, so the assignments in Speichern_Click change the
        /// shared data without a further step.
        /// </summary>
        private readonly Einrichtung _einrichtung;
        /// <summary>
        /// The working list the grid edits; the defaults button reassigns it, and it reaches _daten
        /// only on save.
        /// </summary>
        private List<Grenzwert> _grenzwerte;

        /// <summary>Wahr, wenn die Testdaten neu geladen werden sollen.</summary>
        public bool TestdatenNeuLaden { get; private set; }
        /// <summary>Wahr, wenn zum Blanko-Start zurückgesetzt werden soll.</summary>
        public bool BlankoStarten { get; private set; }
        /// <summary>Wahr, wenn der Dienstplan beim Blanko-Start auch geleert werden soll.</summary>
        public bool BlankoDienstplanLeeren { get; private set; }
        /// <summary>Öffnet den Mehrplatz-Assistenten (Knopf „Mehrplatz …“).</summary>
        public Action? MehrplatzOeffnen { get; set; }

        /// <summary>
        /// Does nothing when no caller has assigned MehrplatzOeffnen.
        /// </summary>
        private void Mehrplatz_Click(object sender, RoutedEventArgs e) => MehrplatzOeffnen?.Invoke();

        public EinstellungenFenster(Datenbestand daten)
        {
            InitializeComponent();
            _daten = daten;
            _einrichtung = daten.Einrichtung;
            // The grid is bound to a separate list built from Kopie() of each limit, so grid edits
            // reach _daten.Grenzwerte only when Speichern_Click assigns the list.
            _grenzwerte = daten.Grenzwerte.Select(g => g.Kopie()).ToList();
            GrenzwertGrid.ItemsSource = _grenzwerte;

            var einrichtung = daten.Einrichtung;
            NameFeld.Text = einrichtung.Name;
            StrasseFeld.Text = einrichtung.Strasse;
            OrtFeld.Text = einrichtung.PlzOrt;
            TelefonFeld.Text = einrichtung.Telefon;
            IkFeld.Text = einrichtung.Institutionskennzeichen;
            // Shows the data file path, read-only.
            OrdnerFeld.Text = DatenSpeicher.Datei;
        }

        private void Speichern_Click(object sender, RoutedEventArgs e)
        {
            // Null text counts as empty, so a name of only spaces is rejected and focus returns to
            // the field.
            string name = (NameFeld.Text ?? "").Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, "Bitte einen Namen für die Einrichtung eingeben.",
                    "Angabe fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
                NameFeld.Focus();
                return;
            }
            // Cell then row are committed so that a value still being typed counts in the negative
            // check below; if the grid refuses the commit with InvalidOperationException, the open
            // edit is dropped instead.
            try
            {
                // eine noch offene Eingabe im Grenzwert-Gitter eintragen
                GrenzwertGrid.CommitEdit(DataGridEditingUnit.Cell, true);
                GrenzwertGrid.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch (System.InvalidOperationException)
            {
                GrenzwertGrid.CancelEdit();
            }
            // Zero is allowed, but a single negative limit blocks the whole save and nothing is
            // written.
            if (_grenzwerte.Any(g => g.Wert < 0))
            {
                MessageBox.Show(this, "Grenzwerte dürfen nicht negativ sein.", "Grenzwerte",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reached only after both checks pass, so a rejected save changes nothing; the other
            // fields are trimmed but may be empty.
            _einrichtung.Name = name;
            _einrichtung.Strasse = (StrasseFeld.Text ?? "").Trim();
            _einrichtung.PlzOrt = (OrtFeld.Text ?? "").Trim();
            _einrichtung.Telefon = (TelefonFeld.Text ?? "").Trim();
            _einrichtung.Institutionskennzeichen = (IkFeld.Text ?? "").Trim();
            _daten.Grenzwerte = _grenzwerte;
            // Setting DialogResult closes the modal window; this method itself writes nothing to
            // disk.
            DialogResult = true;
        }

        private void Sicherung_Click(object sender, RoutedEventArgs e)
        {
            // The callback lets the backup dialog save _daten as it stands, without this window's
            // unapplied field and limit edits.
            new SicherungFenster(_daten, () => DatenSpeicher.Speichern(_daten)) { Owner = this }
                .ShowDialog();
        }

        private void Katalog_Click(object sender, RoutedEventArgs e)
        {
            new KatalogFenster(_daten, () => DatenSpeicher.Speichern(_daten)) { Owner = this }
                .ShowDialog();
        }

        private void Benutzer_Click(object sender, RoutedEventArgs e)
        {
            // Saves once the user dialog closes, whatever its result.
            new BenutzerFenster(_daten) { Owner = this }.ShowDialog();
            DatenSpeicher.Speichern(_daten);
        }

        private void GrenzwerteStandard_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the list and rebinds the grid; the defaults take effect only on save, and
            // Abbrechen discards them.
            _grenzwerte = Grenzwertregeln.Standard();
            GrenzwertGrid.ItemsSource = _grenzwerte;
        }

        private void OrdnerOeffnen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is created first so Explorer opens it rather than failing on a
                // missing path; the quotes keep a path with spaces as one argument.
                Directory.CreateDirectory(DatenSpeicher.Ordner);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "\"" + DatenSpeicher.Ordner + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any failure, including from starting the process, is only reported and the
                // window stays open.
                MessageBox.Show(this, "Ordner konnte nicht geöffnet werden:\n" + ex.Message,
                    "Einstellungen", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Testdaten_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this,
                "Alle aktuellen Daten werden durch die erfundenen Testpatienten ersetzt.\n\n" +
                "Eine Sicherung der bisherigen Datei bleibt als „daten_sicherung.pflege“ im Datenordner.\n\n" +
                "Fortfahren?",
                "Testdaten neu laden", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // Field and limit edits in this window are not applied on this path.
            TestdatenNeuLaden = true;
            DialogResult = true;
        }

        private void Blanko_Click(object sender, RoutedEventArgs e)
        {
            // No patients and no test facility entries means nothing to clear, so no prompts
            // follow.
            if (BlankoStart.Leer(_daten) && !BlankoStart.HatTestEinrichtung(_daten))
            {
                MessageBox.Show(this, "Es sind schon keine Patienten und keine Testdaten mehr gespeichert.",
                    "Blanko-Start", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(this,
                $"Blanko-Start: Alle {_daten.Patienten.Count} Patienten werden entfernt – " +
                "mit Einsätzen, Berichten, Medikamenten, " +
                "Leistungsnachweisen, Rechnungen, Terminen, Nachrichten, Fahrtenbuch und den " +
                "Test-Angaben der Einrichtung.\n\n" +
                $"Es bleiben: {_daten.Mitarbeiter.Count} Mitarbeiter, {_daten.Dienstplanung.Touren.Count} Touren, " +
                "Schichten und Regeln, Leistungskatalog, Benutzer und die Handy-Zugänge.\n\n" +
                "Vorher wird der jetzige Stand als „daten_vor_blanko_…“ im Datenordner gesichert.\n\nFortfahren?",
                "Blanko-Start", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            // The default button is No, so pressing Enter keeps the roster.
            var dienstplanAuch = MessageBox.Show(this,
                $"Den Dienstplan auch leeren ({_daten.Dienstplan.Count} eingetragene Dienste)?\n\n" +
                "Ja = Dienstplan leer, neu planen\nNein = Dienstplan bleibt wie er ist",
                "Blanko-Start", MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                MessageBoxResult.No);
            // Cancel or None abandons the whole blank start, even after the first confirmation.
            if (dienstplanAuch == MessageBoxResult.Cancel || dienstplanAuch == MessageBoxResult.None)
                return;
            BlankoDienstplanLeeren = dienstplanAuch == MessageBoxResult.Yes;
            BlankoStarten = true;
            // As with test data, field and limit edits are not applied here.
            DialogResult = true;
        }
    }

    /// <summary>Eine Zeile in einem Auto-Gitter.</summary>
    public class FahrzeugZeile
    {
        /// <summary>
        /// Must be set before Kennzeichen is read, because that getter dereferences it and shows a
        /// placeholder for a blank or whitespace plate.
        /// </summary>
        public Fahrzeug Fahrzeug { get; set; } = null!;
        /// <summary>Anzeige im Gitter – ein frisch hinzugefügtes Auto hat hier noch nichts stehen.</summary>
        public string Kennzeichen => string.IsNullOrWhiteSpace(Fahrzeug.Kennzeichen)
            ? "(neues Auto)" : Fahrzeug.Kennzeichen;
        public string Info { get; set; } = "";
    }
}
