/*
 * Validates a connection code, device name and server address, then joins the shared office
 * through VerbundEinrichtung.Anschliessen while showing progress text. On success it backs up the
 * local data file if replacement was requested, saves the joined data, fills Ergebnis and closes
 * with DialogResult true. The _laeuft flag is shared by the click and Closing handlers, so the
 * window can't close or start a second join while one is running.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Anschließen an das Mehrplatz-Büro.
///
/// Der Benutzer gibt den Verbindungs-Code, den Server und den Namen des Geräts an.
/// Soll der eigene Bestand ersetzt werden, wird die bisherige Datei vorher als
/// Sicherung abgelegt.
/// </summary>
public partial class AnschliessenFenster : Window
{
    /// <summary>
    /// Set once in the constructor. It controls both the warning's visibility and whether a backup
    /// copy is made.
    /// </summary>
    private readonly bool _ersetzen;
    /// <summary>
    /// True only while a join is running. It blocks re-entry into the click handler and cancels
    /// every close attempt.
    /// </summary>
    private bool _laeuft;

    /// <summary>„Verbunden mit X: …“, sobald der Anschluss geklappt hat.</summary>
    public string Ergebnis { get; private set; } = "";

    public AnschliessenFenster(bool ersetzen, string server)
    {
        InitializeComponent();
        _ersetzen = ersetzen;
        ErsetzenHinweis.Visibility = ersetzen ? Visibility.Visible : Visibility.Collapsed;

        // Vernünftige Vorgabe, aber änderbar.
        ServerFeld.Text = string.IsNullOrWhiteSpace(server) ? "https://pflege-server.example/api.php" : server;
        NameFeld.Text = Environment.MachineName;

        // Focus goes to the code field because it is the only field the constructor leaves empty.
        Loaded += (_, _) => CodeFeld.Focus();

        // Während ein Anschluss im Gang ist, geht das Fenster nicht weg.
        Closing += (_, e) => { if (_laeuft) e.Cancel = true; };
    }

    private async void Verbinden_Click(object sender, RoutedEventArgs e)
    {
        if (_laeuft) return;

        var code = CodeFeld.Text;
        var server = ServerFeld.Text.Trim();
        var name = string.IsNullOrWhiteSpace(NameFeld.Text) ? Environment.MachineName : NameFeld.Text.Trim();

        // Only the length of the normalized code is checked, and it must be 20. A wrong length
        // stops here, before any network call.
        if (Verbund.CodeNormal(code).Length != 20)
        {
            StatusText.Text = "Der Code hat 20 Zeichen (5 Gruppen à 4). Bitte genau abschreiben.";
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Rot");
            CodeFeld.Focus();
            return;
        }

        if (!HandyServer.AdresseOk(server, out var grund))
        {
            StatusText.Text = grund;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Rot");
            return;
        }

        // The flag and buttons are set before the first await, so a second click or Escape can't
        // act during the join.
        _laeuft = true;
        VerbindenKnopf.IsEnabled = false;
        AbbrechenKnopf.IsEnabled = false;
        Fortschritt.Visibility = Visibility.Visible;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource("TextGrau");

        // The Progress is created on the UI thread, so each reported text is posted back there to
        // StatusText.
        var lauf = new Progress<string>(text => StatusText.Text = text);
        try
        {
            var (bestand, tresordatei, zustand, beitritt) = await VerbundEinrichtung.Anschliessen(
                server, code, name, VerbundEinrichtung.HttpFabrik(server), lauf);

            // Das eigene Buch wird aufbewahrt, bevor die Einrichtung es ersetzt.
            if (_ersetzen && File.Exists(DatenSpeicher.Datei))
                File.Copy(DatenSpeicher.Datei,
                    Path.Combine(DatenSpeicher.Ordner, "daten_vor_mehrplatz.pflege"), overwrite: true);

            VerbundEinrichtung.AnschlussSpeichern(bestand, tresordatei, zustand, beitritt.Schluessel);

            Ergebnis = $"Verbunden mit „{(string.IsNullOrWhiteSpace(beitritt.Einrichtung) ? "dem Büro" : beitritt.Einrichtung)}“: " +
                       $"{bestand.Patienten.Count} Patienten, {bestand.Mitarbeiter.Count} Mitarbeiter, {tresordatei.Benutzer.Count} Zugänge.";
            // The flag is cleared before DialogResult is set, because setting it closes the window
            // and the Closing handler would otherwise cancel that.
            _laeuft = false;
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Failures from the join, the backup copy or saving all land here. The fields keep
            // their values so the user can retry.
            _laeuft = false;
            StatusText.Text = ex.Message;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Rot");
            VerbindenKnopf.IsEnabled = true;
            AbbrechenKnopf.IsEnabled = true;
            Fortschritt.Visibility = Visibility.Collapsed;
        }
    }
}
