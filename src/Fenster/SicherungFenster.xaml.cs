/*
 * Shows the state of the data backup and edits its settings, which are stored in the shared data
 * model and written out through the save callback after every change. The constructor fills the
 * controls from the model and locks them by role, and Anzeigen then builds the state box and the
 * backup list; every action that changes something calls Anzeigen again. Backing up, listing and
 * restoring are left to Sicherungsdienst, while this window handles the dialogs, the confirmations
 * and the check of the chosen folder. After a successful restore the program restarts itself and
 * the current instance ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster
{
    /// <summary>Einstellungen und Bedienung der Datensicherung (Leitung): Ordner, Sicherung beim Beenden,
    /// Aufbewahrung, sofort sichern, Sicherungen anzeigen und – mit Bestätigung – eine wiederherstellen.
    /// Die Sicherung selbst läuft im <see cref="Sicherungsdienst"/>.</summary>
    public partial class SicherungFenster : Window
    {
        // Brushes einmalig, nicht je Anzeige neu.
        private static readonly Brush WarnGrund = Pinsel(253, 243, 231);
        private static readonly Brush WarnRand = Pinsel(224, 138, 30);
        private static readonly Brush GutGrund = Pinsel(234, 246, 238);
        private static readonly Brush GutRand = Pinsel(46, 139, 87);

        /// <summary>
        /// The shared data model: settings are written straight into its Sicherung part and then
        /// persisted through _speichern.
        /// </summary>
        private readonly Datenbestand _daten;
        private readonly Action _speichern;
        /// <summary>
        /// Stays false while the constructor fills the controls. Setting AutomatischBox.IsChecked
        /// already raises Checked, and this flag stops that from triggering a save.
        /// </summary>
        private readonly bool _bereit;

        public SicherungFenster(Datenbestand daten, Action speichern)
        {
            InitializeComponent();
            _daten = daten;
            _speichern = speichern;

            OrdnerFeld.Text = string.IsNullOrWhiteSpace(daten.Sicherung.Ordner) ? "(noch nicht gewählt)" : daten.Sicherung.Ordner;
            AutomatischBox.IsChecked = daten.Sicherung.BeimBeenden;
            AufbewahrenFeld.Text = daten.Sicherung.Aufbewahren.ToString();

            // Nur die Leitung ändert Einstellungen, stellt wieder her. Andere sehen und sichern.
            var istLeitung = Sitzung.IstLeitung;
            OrdnerKnopf.IsEnabled = istLeitung;
            AutomatischBox.IsEnabled = istLeitung;
            AufbewahrenFeld.IsReadOnly = !istLeitung;
            AuswahlWiederherstellenKnopf.IsEnabled = istLeitung;
            DateiWiederherstellenKnopf.IsEnabled = istLeitung;
            // Non-managers keep the "back up now" button and only get the hint text.
            NurLeitungText.Visibility = istLeitung ? Visibility.Collapsed : Visibility.Visible;

            _bereit = true;
            Anzeigen();
        }

        // ------------------------------------------------------------------
        //  Anzeige
        // ------------------------------------------------------------------

        private void Anzeigen()
        {
            // braucht picks the warning brushes over the good ones for the frame.
            var zustand = Sicherungsdienst.Zustand(_daten.Sicherung, out var braucht);
            ZustandText.Text = zustand;
            ZustandRahmen.Background = braucht ? WarnGrund : GutGrund;
            ZustandRahmen.BorderBrush = braucht ? WarnRand : GutRand;
            // Backing up needs a chosen folder, and it stays disabled while DatenSpeicher.Gesperrt
            // is set.
            JetztKnopf.IsEnabled = !string.IsNullOrWhiteSpace(_daten.Sicherung.Ordner) && !DatenSpeicher.Gesperrt;

            var dateien = Sicherungsdienst.Auflisten(_daten.Sicherung.Ordner);
            SicherungsListe.ItemsSource = dateien;
            SicherungsListe.Visibility = dateien.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            KeineSicherungText.Visibility = dateien.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Preselects the first row so "restore selected" has a target, without overriding a
            // row the user already picked.
            if (dateien.Count > 0 && SicherungsListe.SelectedIndex < 0)
            {
                SicherungsListe.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Returns false and shows the error if persisting throws, so callers can stop before going
        /// further. With no callback it does nothing and reports success.
        /// </summary>
        private bool Speichern()
        {
            try
            {
                _speichern?.Invoke();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Speichern fehlgeschlagen:\n\n" + ex.Message, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        // ------------------------------------------------------------------
        //  Einstellungen
        // ------------------------------------------------------------------

        private void OrdnerWaehlen_Click(object sender, RoutedEventArgs e)
        {
            var auswahl = new OpenFolderDialog
            {
                Title = "Sicherungsordner wählen (z. B. USB-Stick oder Netzlaufwerk)",
                Multiselect = false,
            };
            // Opens in the current backup folder only if it still exists, for example when a USB
            // stick is plugged in.
            if (!string.IsNullOrWhiteSpace(_daten.Sicherung.Ordner) && Directory.Exists(_daten.Sicherung.Ordner))
            {
                auswahl.InitialDirectory = _daten.Sicherung.Ordner;
            }
            if (auswahl.ShowDialog(this) != true || string.IsNullOrWhiteSpace(auswahl.FolderName))
            {
                return;
            }
            var ordner = auswahl.FolderName;

            // Der Datenordner selbst ist keine Sicherung, gehört nicht gewählt.
            if (string.Equals(
                Path.GetFullPath(ordner).TrimEnd('\\'),
                Path.GetFullPath(DatenSpeicher.Ordner).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Das ist der Datenordner des Programms. Bitte einen anderen Ordner wählen – am besten auf einem USB-Stick oder Netzlaufwerk.", "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Derselbe Datenträger wie Windows: fällt er aus, ist auch die Sicherung weg. Daher nachfragen.
            var laufwerk = Path.GetPathRoot(ordner) ?? "";
            // Compares drive roots: a folder "C:\Sicherung" has root "C:\", and if Windows is also
            // on "C:\", the user must confirm with Yes or the choice is dropped.
            var windowsLaufwerk = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
            if (string.Equals(laufwerk, windowsLaufwerk, StringComparison.OrdinalIgnoreCase) &&
                MessageBox.Show(
                    this,
                    "Der Ordner liegt auf demselben Laufwerk wie Windows (" + laufwerk + "). Geht dieser PC kaputt, ist auch die Sicherung weg.\n\nTrotzdem diesen Ordner verwenden?",
                    "Datensicherung",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            _daten.Sicherung.Ordner = ordner;
            // A new folder clears the error left by an earlier backup attempt.
            _daten.Sicherung.LetzterFehler = "";
            OrdnerFeld.Text = ordner;
            if (!Speichern())
            {
                // Skips the refresh and the offer of a first backup if saving failed.
                return;
            }
            Anzeigen();

            if (MessageBox.Show(this, "Soll gleich die erste Sicherung erstellt werden?", "Datensicherung", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Sichern();
            }
        }

        private void Einstellung_Changed(object sender, RoutedEventArgs e)
        {
            if (!_bereit)
            {
                return;
            }
            // Runs for both Checked and Unchecked, and reads the box so either event stores the
            // current state.
            _daten.Sicherung.BeimBeenden = AutomatischBox.IsChecked == true;
            Speichern();
        }

        private void Aufbewahren_LostFocus(object sender, RoutedEventArgs e)
        {
            // A read-only field means a non-manager, and that input is never stored.
            if (!_bereit || AufbewahrenFeld.IsReadOnly)
            {
                return;
            }
            // Bereich 3 bis 999.
            if (!int.TryParse((AufbewahrenFeld.Text ?? "").Trim(), out var wert) || wert < 3 || wert > 999)
            {
                // Bad input such as "2" or "abc" puts the stored value back in the field and
                // explains the range in the status line.
                AufbewahrenFeld.Text = _daten.Sicherung.Aufbewahren.ToString();
                StatusText.Text = "Bitte eine Zahl zwischen 3 und 999 eingeben.";
                return;
            }
            // Avoids a save when focus leaves without a real change.
            if (wert == _daten.Sicherung.Aufbewahren)
            {
                return;
            }
            _daten.Sicherung.Aufbewahren = wert;
            Speichern();
        }

        // ------------------------------------------------------------------
        //  Sichern und wiederherstellen
        // ------------------------------------------------------------------

        private void JetztSichern_Click(object sender, RoutedEventArgs e)
        {
            Sichern();
        }

        private void Sichern()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The returned target is shown in the status line with the current time.
                var ziel = Sicherungsdienst.Sichern(_daten, null);
                StatusText.Text = $"Gesichert um {DateTime.Now:HH:mm} Uhr: {ziel}";
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                MessageBox.Show(this, "Die Sicherung hat nicht geklappt:\n\n" + ex.Message, "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // Refreshes after both success and failure, so the state box and list show the result
            // of this attempt.
            Anzeigen();
        }

        private void AuswahlWiederherstellen_Click(object sender, RoutedEventArgs e)
        {
            // Anything other than a SicherungsDatei row, including no selection, gets a hint
            // instead.
            if (SicherungsListe.SelectedItem is not SicherungsDatei datei)
            {
                MessageBox.Show(this, "Bitte oben eine Sicherung anklicken.", "Wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Wiederherstellen(datei.Pfad);
        }

        private void DateiWiederherstellen_Click(object sender, RoutedEventArgs e)
        {
            var auswahl = new OpenFileDialog
            {
                Title = "Sicherungsdatei wählen",
                Filter = "PflegeApp-Sicherung (*.pflege)|*.pflege",
            };
            if (!string.IsNullOrWhiteSpace(_daten.Sicherung.Ordner) && Directory.Exists(_daten.Sicherung.Ordner))
            {
                auswahl.InitialDirectory = _daten.Sicherung.Ordner;
            }
            if (auswahl.ShowDialog(this) != true)
            {
                return;
            }
            Wiederherstellen(auswahl.FileName);
        }

        private void Wiederherstellen(string pfad)
        {
            // Checks the file first, so only a valid file reaches the confirmation. grund explains
            // a rejection and benutzer is shown in the question.
            if (!DatenSpeicher.IstGueltigeDatei(pfad, out var grund, out var benutzer))
            {
                MessageBox.Show(this, "Diese Datei ist keine gültige PflegeApp-Sicherung:\n\n" + grund, "Wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var stand = File.GetLastWriteTime(pfad);
            // Defaults to No, so pressing Enter does not replace the data.
            if (MessageBox.Show(
            this,
            $"Wirklich ALLE aktuellen Daten durch die Sicherung vom {stand:dd.MM.yyyy HH:mm} Uhr ersetzen?\n\n" +
            $"Datei: {Path.GetFileName(pfad)} ({benutzer} Benutzer)\n\n" +
            "Der jetzige Stand bleibt als Kopie im Datenordner. Danach startet das Programm neu.",
            "Wiederherstellen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) !=
            MessageBoxResult.Yes)
            {
                return;
            }

            // Protokoll vorher eintragen und speichern.
            Sitzung.Protokoll(_daten, "Sicherung wiederhergestellt (" + Path.GetFileName(pfad) + ")", "");
            if (!Speichern())
            {
                return;
            }
            try
            {
                Sicherungsdienst.Wiederherstellen(pfad, true);
            }
            catch (Exception ex)
            {
                // An exception ends here without restarting, and the message tells the user the
                // old data still stand.
                MessageBox.Show(this, "Wiederherstellen fehlgeschlagen. Die bisherigen Daten sind unverändert.\n\n" + ex.Message, "Wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            MessageBox.Show(this, "Die Sicherung wurde wiederhergestellt. Das Programm startet jetzt neu.", "Wiederherstellen", MessageBoxButton.OK, MessageBoxImage.Information);
            Neustart();
        }

        /// <summary>Startet das Programm neu und beendet diese Instanz.</summary>
        private static void Neustart()
        {
            try
            {
                // A restart is only started for a real exe. Shutdown then follows in every case,
                // even if the new process could not be started.
                var pfad = Environment.ProcessPath;
                // Nur bei der echten exe: bei "dotnet PflegeApp.dll" wäre der Prozesspfad der dotnet-Host.
                if (!string.IsNullOrEmpty(pfad) &&
                    pfad.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                    !Path.GetFileNameWithoutExtension(pfad).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
                {
                    Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
                }
            }
            catch
            {
                // Neustart klappt nicht: nicht schlimm, die Daten sind gültig, nur neu starten geht von Hand.
            }
            Application.Current.Shutdown();
        }

        private static Brush Pinsel(byte r, byte g, byte b)
        {
            var pinsel = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush unchangeable, so one static instance can be shared by all
            // windows of this type.
            pinsel.Freeze();
            return pinsel;
        }

        private void Schliessen_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
