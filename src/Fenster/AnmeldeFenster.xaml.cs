/*
 * Runs before the main window and ends with a DialogResult of true only once Daten holds an opened
 * data set. The constructor shows the login panel or the first-setup panel, depending on whether
 * storage is already set up. Joining a server or restoring a backup switches from setup to login.
 * Setup itself creates the data set, shows the emergency key in a third panel and keeps Weiter
 * disabled until the user confirms having stored it. Meldung carries a note for the caller.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Anmeldung vor dem Start:
/// - Anmeldung mit Benutzername und Passwort oder mit dem Notfallschlüssel;
/// - beim ersten Start Einrichtung: Anzeigename des ersten Benutzers, Benutzername, Passwort;
///   dabei wird der Notfallschlüssel erstellt und zum Drucken angeboten.
/// Ergebnis: <see cref="Daten"/>.
/// </summary>
public partial class AnmeldeFenster : Window
{
    /// <summary>
    /// Set by Einrichten_Click through the out parameter and read again when the key is printed;
    /// otherwise null.
    /// </summary>
    private string _notfallCode;

    /// <summary>Der nach erfolgreicher Anmeldung geöffnete Datenbestand.</summary>
    public Datenbestand Daten { get; private set; }

    /// <summary>
    /// Note for the caller after the dialog closes: either the request to set a new password after
    /// emergency opening or the message returned by setup; null after a normal login.
    /// </summary>
    public string Meldung { get; private set; }

    public AnmeldeFenster()
    {
        InitializeComponent();
        if (DatenSpeicher.IstEingerichtet)
        {
            AnmeldenBereich.Visibility = Visibility.Visible;
            // Focus is set on Loaded because the window is not yet shown while the constructor
            // runs.
            Loaded += (s, e) => BenutzerFeld.Focus();
        }
        else
        {
            EinrichtenBereich.Visibility = Visibility.Visible;
            Loaded += (s, e) => NameNeuFeld.Focus();
        }
    }

    private void Anmelden_Click(object sender, RoutedEventArgs e)
    {
        AnmeldeFehler.Text = "";
        if (string.IsNullOrWhiteSpace(BenutzerFeld.Text) || PasswortFeld.Password.Length == 0)
        {
            AnmeldeFehler.Text = "Bitte Benutzername und Passwort eingeben.";
            return;
        }
        Mouse.OverrideCursor = Cursors.Wait;
        Datenbestand d;
        string fehler;
        // The finally block resets the wait cursor even if Anmelden throws; the exception itself
        // still leaves this handler.
        try { d = DatenSpeicher.Anmelden(BenutzerFeld.Text, PasswortFeld.Password, out fehler); }
        finally { Mouse.OverrideCursor = null; }
        // A null result means failure: the returned error text is shown, or a generic one if none
        // was given. Only the password is cleared, so the user name stays for a retry.
        if (d == null)
        {
            AnmeldeFehler.Text = fehler ?? "Anmeldung fehlgeschlagen.";
            PasswortFeld.Clear();
            PasswortFeld.Focus();
            return;
        }
        Daten = d;
        // Setting DialogResult closes the modal window and makes ShowDialog return true to the
        // caller.
        DialogResult = true;
    }

    private void NotfallZeigen_Click(object sender, RoutedEventArgs e)
    {
        NotfallBereich.Visibility = Visibility.Visible;
        NotfallFeld.Focus();
    }

    private void Notfall_Click(object sender, RoutedEventArgs e)
    {
        AnmeldeFehler.Text = "";
        var d = DatenSpeicher.MitNotfallschluesselOeffnen(NotfallFeld.Text, out string fehler);
        // On a null result the window stays open with the error text; success additionally sets
        // Meldung with the request for a new password.
        if (d == null)
        {
            AnmeldeFehler.Text = fehler ?? "Öffnen fehlgeschlagen.";
            return;
        }
        Daten = d;
        Meldung = "Mit dem Notfallschlüssel geöffnet. Bitte jetzt unter Einstellungen → Benutzer ein neues Passwort setzen.";
        DialogResult = true;
    }

    /// <summary>Neuer PC im LAN: Verbindung zum Server eines bestehenden Hauses herstellen.</summary>
    private void Anschliessen_Click(object sender, RoutedEventArgs e)
    {
        EinrichtenFehler.Text = "";
        var fenster = new AnschliessenFenster(ersetzen: false, server: "") { Owner = this };
        // On cancel the setup panel stays as it is; on success it is replaced by the login panel,
        // and the result text is shown above the login fields.
        if (fenster.ShowDialog() != true) return;
        // Verbunden → zur Anmeldung wechseln.
        EinrichtenBereich.Visibility = Visibility.Collapsed;
        AnmeldenBereich.Visibility = Visibility.Visible;
        AnmeldeHinweis.Text = fenster.Ergebnis + " Bitte jetzt mit Ihrem eigenen Benutzernamen und Passwort anmelden.";
        AnmeldeHinweis.Visibility = Visibility.Visible;
        BenutzerFeld.Focus();
    }

    /// <summary>Einrichtung: aus einer Sicherungsdatei (z. B. vom USB-Stick) den Datenbestand übernehmen.</summary>
    private void SicherungLaden_Click(object sender, RoutedEventArgs e)
    {
        EinrichtenFehler.Text = "";
        var dlg = new OpenFileDialog
        {
            Title = "Sicherungsdatei wählen (z. B. vom USB-Stick)",
            Filter = "PflegeApp-Sicherung (*.pflege)|*.pflege",
        };
        if (dlg.ShowDialog(this) != true) return;
        // The file is checked first, so Wiederherstellen never runs on a file that fails the
        // check; only the reason is shown.
        if (!DatenSpeicher.IstGueltigeDatei(dlg.FileName, out string fehler, out _))
        {
            EinrichtenFehler.Text = "Das ist keine gültige PflegeApp-Sicherung: " + fehler;
            return;
        }
        // A restore does not log anyone in: Daten stays null, and the login panel takes over for
        // the previous credentials or the emergency key.
        try { Sicherungsdienst.Wiederherstellen(dlg.FileName, false); }
        catch (Exception ex) { EinrichtenFehler.Text = "Wiederherstellen fehlgeschlagen: " + ex.Message; return; }
        // Sicherung übernommen → zur Anmeldung wechseln.
        EinrichtenBereich.Visibility = Visibility.Collapsed;
        AnmeldenBereich.Visibility = Visibility.Visible;
        AnmeldeHinweis.Text = "Die Sicherung wurde übernommen. Bitte mit den bisherigen Zugangsdaten anmelden (oder mit dem Notfallschlüssel).";
        AnmeldeHinweis.Visibility = Visibility.Visible;
        BenutzerFeld.Focus();
    }

    private void Einrichten_Click(object sender, RoutedEventArgs e)
    {
        EinrichtenFehler.Text = "";
        var name = (NameNeuFeld.Text ?? "").Trim();
        var benutzer = (BenutzerNeuFeld.Text ?? "").Trim();
        var p1 = PasswortNeu1.Password;
        // Checks run in this order: name and user, length, then match. For example, "abc12345"
        // typed twice passes, while "abc1234" fails on length before the repeat is compared.
        if (name.Length == 0 || benutzer.Length == 0) { EinrichtenFehler.Text = "Bitte Name und Benutzername eingeben."; return; }
        if (p1.Length < 8) { EinrichtenFehler.Text = "Das Passwort muss mindestens 8 Zeichen haben."; return; }
        if (p1 != PasswortNeu2.Password) { EinrichtenFehler.Text = "Die beiden Passwörter sind nicht gleich."; return; }

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Any exception keeps the setup panel open with its message; on success Daten and the
            // emergency key are both set before the panels switch.
            Daten = DatenSpeicher.Einrichten(name, benutzer, p1, out _notfallCode, out string meldung);
            Meldung = meldung;
        }
        catch (Exception ex) { EinrichtenFehler.Text = "Einrichtung fehlgeschlagen: " + ex.Message; return; }
        finally { Mouse.OverrideCursor = null; }

        EinrichtenBereich.Visibility = Visibility.Collapsed;
        CodeBereich.Visibility = Visibility.Visible;
        CodeText.Text = _notfallCode;
        // If setup returned no message, the fallback text about test patients is shown.
        UebernahmeText.Text = Meldung ?? "Zum Ausprobieren wurden Testpatienten angelegt.";
    }

    private void CodeDrucken_Click(object sender, RoutedEventArgs e)
    {
        // Nach dem Drucken den Datenbestand speichern.
        new DruckVorschauFenster(Vorlagen.Notfallschluessel(_notfallCode, Daten?.Einrichtung?.Name ?? ""), "Notfallschlüssel",
            daten: Daten, abRaus: false, nachDruck: () => DatenSpeicher.Speichern(Daten)) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit check enables Weiter.
    /// </summary>
    private void CodeGesichert_Changed(object sender, RoutedEventArgs e) => WeiterKnopf.IsEnabled = CodeGesichertBox.IsChecked == true;

    private void Weiter_Click(object sender, RoutedEventArgs e)
    {
        // Prevents closing with a true result while no data set is open.
        if (Daten == null) return;
        DialogResult = true;
    }
}
