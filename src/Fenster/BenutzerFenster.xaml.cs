/*
 * Lets a manager edit users in the grid, create users and set a new password for the selected
 * user. The grid is bound to the objects in Sitzung.Datei.Benutzer, so cell edits change them
 * directly. A new user goes through DatenSpeicher and then the grid is rebound. Each change is
 * logged through Sitzung.Protokoll with the Datenbestand passed in. OnClosing commits any open
 * grid edit, then refuses to close while no active user has the role Leitung.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Benutzer anlegen und das Passwort eines Benutzers neu setzen, falls jemand
/// es vergessen hat.
///
/// Benutzername und Rolle werden oben in der Tabelle direkt geändert (Doppelklick
/// auf die Zelle).
///
/// Das Fenster schließt nur, solange mindestens ein aktiver Benutzer die Rolle
/// Leitung hat.
/// </summary>
public partial class BenutzerFenster : Window
{
    /// <summary>
    /// Used only as the argument to Sitzung.Protokoll; the user list itself is read from
    /// Sitzung.Datei.
    /// </summary>
    private readonly Datenbestand _daten;

    public BenutzerFenster(Datenbestand daten)
    {
        InitializeComponent();
        _daten = daten;
        Anzeigen();
    }

    private void Anzeigen()
    {
        // Setting null before binding the same list makes the grid read it again, so a newly
        // created user appears.
        BenutzerGrid.ItemsSource = null;
        BenutzerGrid.ItemsSource = Sitzung.Datei.Benutzer;
    }

    private void Meldung(string text, bool fehler)
    {
        MeldungText.Text = text;
        // FindResource throws if no "Rot" or "Gruen" brush resource can be found from this window.
        MeldungText.Foreground = (System.Windows.Media.Brush)FindResource(fehler ? "Rot" : "Gruen");
    }

    private void PasswortSetzen_Click(object sender, RoutedEventArgs e)
    {
        // A user must be selected in the grid; the rows are Benutzer objects.
        if (BenutzerGrid.SelectedItem is not Benutzer ausgewaehlt)
        {
            Meldung("Bitte oben einen Benutzer anklicken.", true);
            return;
        }
        string? fehler = PruefePasswort(ResetPasswort1.Password, ResetPasswort2.Password);
        if (fehler != null)
        {
            Meldung(fehler, true);
            return;
        }
        DatenSpeicher.PasswortSetzen(ausgewaehlt, ResetPasswort1.Password);
        // Both boxes are cleared only after success, so a rejected entry stays in place for
        // correction.
        ResetPasswort1.Clear();
        ResetPasswort2.Clear();
        Sitzung.Protokoll(_daten, "Passwort neu gesetzt für " + ausgewaehlt.Benutzername, "");
        Meldung("Neues Passwort für " + ausgewaehlt.Anzeigename + " gesetzt.", false);
    }

    private void Anlegen_Click(object sender, RoutedEventArgs e)
    {
        string name = (NeuName.Text ?? "").Trim();
        string benutzername = (NeuBenutzername.Text ?? "").Trim();
        // Falls back to Pflegefachkraft when no role is selected.
        string rolle = NeuRolle.SelectedItem as string ?? "Pflegefachkraft";
        if (name.Length == 0 || benutzername.Length == 0)
        {
            Meldung("Bitte Name und Benutzername eingeben.", true);
            return;
        }
        // The comparison ignores case, so "pflege1" and "PFLEGE1" count as the same user name.
        if (Sitzung.Datei.Benutzer.Any(b => string.Equals(b.Benutzername, benutzername, StringComparison.OrdinalIgnoreCase)))
        {
            Meldung("Diesen Benutzernamen gibt es schon.", true);
            return;
        }
        string? fehler = PruefePasswort(NeuPasswort1.Password, NeuPasswort2.Password);
        if (fehler != null)
        {
            Meldung(fehler, true);
            return;
        }
        DatenSpeicher.BenutzerAnlegen(new Benutzer { Anzeigename = name, Benutzername = benutzername, Rolle = rolle }, NeuPasswort1.Password);
        Sitzung.Protokoll(_daten, $"Benutzer angelegt: {benutzername} ({rolle})", "");
        NeuName.Clear();
        NeuBenutzername.Clear();
        NeuPasswort1.Clear();
        NeuPasswort2.Clear();
        Anzeigen();
        Meldung(name + " wurde angelegt.", false);
    }

    private static string? PruefePasswort(string eins, string zwei)
    {
        // Null counts as empty. Length is checked before equality, so two matching 7-character
        // entries still get the length message.
        if ((eins ?? "").Length < 8)
            return "Das Passwort muss mindestens 8 Zeichen haben.";
        if (eins != zwei)
            return "Die beiden Passwörter sind nicht gleich.";
        return null;
    }

    private void Fertig_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Beim Schließen muss ein aktiver Benutzer mit der Rolle Leitung bleiben.
    /// Eine angefangene Zelle wird vorher festgeschrieben, sonst wäre die Prüfung
    /// blind für genau den Wechsel, den sie verhindern soll.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        try
        {
            BenutzerGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            BenutzerGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException)
        {
            // If committing throws InvalidOperationException, the pending edit is dropped and the
            // check below runs on the values already stored.
            BenutzerGrid.CancelEdit();
        }
        // The role comparison is exact and case-sensitive, and it matches the "Leitung" string
        // from the Rollen resource used by the grid.
        if (!Sitzung.Datei.Benutzer.Any(b => b.Aktiv && b.Rolle == "Leitung"))
        {
            MessageBox.Show(this,
                "Es muss mindestens ein aktiver Benutzer mit der Rolle „Leitung“ bleiben.",
                "Benutzer", MessageBoxButton.OK, MessageBoxImage.Warning);
            e.Cancel = true;
            return;
        }
        base.OnClosing(e);
    }
}
