/*
 * A modal dialog that edits one calendar entry in place and is opened through Neu or Bearbeiten.
 * The constructor copies the entry into the controls and builds each selection list with a "none"
 * row at index 0. Speichern_Click checks the time and title, writes every field back into the same
 * Termin and closes with DialogResult true. Loeschen_Click only sets Geloescht, and Bearbeiten
 * then removes the entry from daten.Termine. For a program-created entry it marks the entry done
 * instead, so the entry stays in the list.
 */
using System.Windows;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Dialog für einen Eintrag im Terminkalender – Termin oder Aufgabe.
/// </summary>
public partial class TerminFenster : Window
{
    private readonly Datenbestand _daten;
    /// <summary>
    /// This is the caller's object, changed directly and not copied; a cancelled dialog leaves it
    /// untouched because only the two button handlers write to it.
    /// </summary>
    private readonly Termin _termin;

    /// <summary>true, wenn der Eintrag gelöscht wurde – der Aufrufer entfernt ihn dann selbst.</summary>
    public bool Geloescht { get; private set; }

    /// <summary>Eintrag für eine Auswahlliste: "Kein"-Zeile mit leerer Id.</summary>
    public sealed class Wahl
    {
        /// <summary>
        /// Null marks the "none" row, and Speichern_Click stores that null directly as the linked
        /// id.
        /// </summary>
        public Guid? Id { get; set; }
        public string Text { get; set; } = "";
    }

    public TerminFenster(Datenbestand daten, Termin termin, bool neu)
    {
        InitializeComponent();
        _daten = daten;
        _termin = termin;

        TitelText.Text = neu ? "Neuer Termin / neue Aufgabe"
            : termin.IstAufgabe ? "Aufgabe bearbeiten"
            : "Termin bearbeiten";
        LoeschenKnopf.Visibility = neu ? Visibility.Collapsed : Visibility.Visible;

        // Kategorien
        KategorieWahl.ItemsSource = TerminKategorien.Alle;
        // A category outside TerminKategorien.Alle is shown as "Sonstiges", and saving then writes
        // "Sonstiges".
        KategorieWahl.SelectedItem = TerminKategorien.Alle.Contains(termin.Kategorie)
            ? termin.Kategorie : "Sonstiges";

        // Patienten – nur aktive, aber einen schon verknüpften gibt es nie ab.
        var patienten = new List<Wahl> { new() { Text = "– keiner –" } };
        // The already linked patient is kept even when inactive; otherwise the none row would be
        // selected and saving would clear the link.
        patienten.AddRange(_daten.Patienten
            .Where(p => p.Aktiv || p.Id == termin.PatientId)
            .OrderBy(p => p.Anzeigename)
            .Select(p => new Wahl { Id = p.Id, Text = p.Anzeigename }));
        PatientWahl.ItemsSource = patienten;
        // When termin.PatientId is null, the none row (Id null) matches directly; the fallback is
        // only reached for an id missing from Patienten.
        PatientWahl.SelectedItem = patienten.FirstOrDefault(w => w.Id == termin.PatientId)
            ?? patienten[0];

        // Mitarbeiter – nur aktive, dazu ein schon verknüpfter.
        var mitarbeiter = new List<Wahl> { new() { Text = "– keiner –" } };
        mitarbeiter.AddRange(_daten.Mitarbeiter
            .Where(m => m.Aktiv || m.Id == termin.MitarbeiterId)
            .OrderBy(m => m.Name)
            .Select(m => new Wahl { Id = m.Id, Text = m.Name }));
        MitarbeiterWahl.ItemsSource = mitarbeiter;
        MitarbeiterWahl.SelectedItem = mitarbeiter.FirstOrDefault(w => w.Id == termin.MitarbeiterId)
            ?? mitarbeiter[0];

        // Tour – die Kürzel aus dem Dienstplan; die leere Zeile steht für "keine Tour".
        var touren = new List<string> { "" };
        // Sorting by length first gives "T1", "T2", "T10" instead of "T1", "T10", "T2".
        touren.AddRange(_daten.Dienstplanung.Touren
            .Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel))
            .Select(t => t.Kuerzel)
            .OrderBy(k => k.Length).ThenBy(k => k));
        TourWahl.ItemsSource = touren;
        // The match ignores case, and a stored tour that is not among the active ones falls back
        // to "", so saving clears it.
        TourWahl.SelectedItem = touren.FirstOrDefault(t => string.Equals(t, termin.Tour ?? "", StringComparison.OrdinalIgnoreCase)) ?? "";

        // Zuständig – für Aufgaben.
        var benutzer = new List<Wahl> { new() { Text = "– noch niemand –" } };
        // Without an open Sitzung.Datei, only the "– noch niemand –" row remains.
        foreach (var b in (Sitzung.Datei?.Benutzer ?? new List<Benutzer>()).Where(b => b.Aktiv).OrderBy(b => b.Anzeigename))
            benutzer.Add(new Wahl { Id = b.Id, Text = $"{b.Anzeigename} ({b.Rolle})" });
        // An assigned user who is inactive or unknown is appended with the stored name, so saving
        // keeps the assignment.
        if (termin.ZustaendigId != null && benutzer.All(w => w.Id != termin.ZustaendigId))
            benutzer.Add(new Wahl { Id = termin.ZustaendigId, Text = termin.Zustaendig });
        ZustaendigWahl.ItemsSource = benutzer;
        ZustaendigWahl.SelectedItem = benutzer.FirstOrDefault(w => w.Id == termin.ZustaendigId) ?? benutzer[0];

        TitelFeld.Text = termin.Titel ?? "";
        DatumFeld.SelectedDate = termin.Datum.Date;
        UhrzeitFeld.Text = termin.Uhrzeit ?? "";
        WichtigBox.IsChecked = termin.Wichtig;
        ErledigtBox.IsChecked = termin.Erledigt;
        NotizFeld.Text = termin.Notiz ?? "";

        ErstelltText.Text = neu ? ""
            : $"Angelegt am {termin.Erstellt:dd.MM.yyyy HH:mm} von {termin.ErstelltVon}" +
              (termin.Erledigt ? $" · erledigt am {termin.ErledigtAm:dd.MM.yyyy HH:mm} von {termin.ErledigtVon}" : "");

        // Checking a radio button fires Art_Changed, which sets the task area and the date label
        // to match the entry's kind.
        if (termin.IstAufgabe) AufgabeWahl.IsChecked = true;
        else TerminWahl.IsChecked = true;

        // Eine vom Programm angelegte Frist wird nicht gelöscht, sondern verworfen
        // (als erledigt abgehakt, damit sie nicht als offen stehen bleibt).
        if (!neu && termin.Automatisch)
        {
            LoeschenKnopf.Content = "Verwerfen";
            LoeschenKnopf.ToolTip = "Diese Frist wird nicht gebraucht: als erledigt abhaken (sie wird nicht neu angelegt).";
            // This replaces the creation line set above and shows only the date of completion.
            ErstelltText.Text = "Vom Programm angelegte Frist – hakt sich selbst ab, sobald die Sache in der Akte eingetragen ist." +
                                (termin.Erledigt ? $" · erledigt am {termin.ErledigtAm:dd.MM.yyyy} ({termin.ErledigtVon})" : "");
        }
        // Focus waits for Loaded, when the window's controls are displayed.
        Loaded += (_, _) => TitelFeld.Focus();
    }

    /// <summary>Neuen Eintrag erfassen. <paramref name="vorlage"/> trägt etwas vorbelegt ein.</summary>
    public static Termin? Neu(Window? owner, Datenbestand daten, Termin? vorlage = null)
    {
        // The template object itself is edited and later added, so the caller must not reuse it
        // for another entry.
        var t = vorlage ?? new Termin { Art = "Aufgabe", Datum = DateTime.Today };
        // This runs before the dialog opens, so a cancelled template keeps the name as well.
        if (string.IsNullOrWhiteSpace(t.ErstelltVon)) t.ErstelltVon = Sitzung.Name;
        var fenster = new TerminFenster(daten, t, neu: true) { Owner = owner };
        if (fenster.ShowDialog() != true) return null;
        (daten.Termine ??= new List<Termin>()).Add(t);
        return t;
    }

    /// <summary>Einen Eintrag ändern. Gibt false, wenn nichts gespeichert wurde.</summary>
    public static bool Bearbeiten(Window? owner, Datenbestand daten, Termin? termin)
    {
        if (termin == null) return false;
        var fenster = new TerminFenster(daten, termin, neu: false) { Owner = owner };
        if (fenster.ShowDialog() != true) return false;
        // An automatic entry never sets Geloescht, so a discarded deadline stays in the list,
        // marked done.
        if (fenster.Geloescht) daten.Termine?.Remove(termin);
        return true;
    }

    /// <summary>Eine Aufgabe hat immer auch einen Tag, fällig bis zu ihm.</summary>
    private void Art_Changed(object sender, RoutedEventArgs e)
    {
        // Both radio buttons call this on Checked only; the shared GroupName unchecks the other
        // one.
        var istAufgabe = AufgabeWahl.IsChecked == true;
        AufgabeBereich.Visibility = istAufgabe ? Visibility.Visible : Visibility.Collapsed;
        DatumName.Text = istAufgabe ? "Fällig bis" : "Tag";
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        // Uhrzeit prüfen: leer ist erlaubt, sonst wird sie einheitlich geschrieben.
        var uhrzeit = (UhrzeitFeld.Text ?? "").Trim();
        if (uhrzeit.Length > 0)
        {
            // A failed parse shows the message and returns without a DialogResult, so the dialog
            // stays open with the input unchanged.
            if (!Zeit.Lesen(uhrzeit, out var ts))
            {
                FehlerText.Text = "Uhrzeit bitte so: 09:30 (oder leer lassen).";
                UhrzeitFeld.Focus();
                return;
            }
            // Valid input is rewritten through Zeit.Text so that all stored times share one form.
            uhrzeit = Zeit.Text(ts);
        }

        // The title may be empty when a patient is chosen; index 0 is the none row and -1 means no
        // selection.
        if (string.IsNullOrWhiteSpace(TitelFeld.Text) && PatientWahl.SelectedIndex <= 0)
        {
            FehlerText.Text = "Bitte kurz eintragen, worum es geht.";
            TitelFeld.Focus();
            return;
        }

        var istAufgabe = AufgabeWahl.IsChecked == true;
        _termin.Art = istAufgabe ? "Aufgabe" : "Termin";
        _termin.Kategorie = KategorieWahl.SelectedItem as string ?? "Sonstiges";
        _termin.Titel = (TitelFeld.Text ?? "").Trim();
        // With no date picked, today is used.
        _termin.Datum = (DatumFeld.SelectedDate ?? DateTime.Today).Date;
        _termin.Uhrzeit = uhrzeit;
        _termin.PatientId = (PatientWahl.SelectedItem as Wahl)?.Id;
        _termin.MitarbeiterId = (MitarbeiterWahl.SelectedItem as Wahl)?.Id;
        _termin.Tour = TourWahl.SelectedItem as string ?? "";
        _termin.Wichtig = WichtigBox.IsChecked == true;
        _termin.Notiz = (NotizFeld.Text ?? "").Trim();
        var zustaendig = ZustaendigWahl.SelectedItem as Wahl;
        // A Termin never keeps a responsible user, and the name is stored only for a real user,
        // never for the placeholder text.
        _termin.ZustaendigId = istAufgabe ? zustaendig?.Id : null;
        _termin.Zustaendig = istAufgabe && zustaendig?.Id != null ? zustaendig.Text : "";
        // Only tasks can be done, so switching an entry to Termin clears its done state.
        var erledigt = istAufgabe && ErledigtBox.IsChecked == true;
        // The timestamp is set only on the change from open to done, so saving a done task again
        // keeps the original time and user.
        if (erledigt && !_termin.Erledigt)
        {
            _termin.ErledigtAm = DateTime.Now;
            _termin.ErledigtVon = Sitzung.Name;
        }
        if (!erledigt)
        {
            _termin.ErledigtAm = null;
            _termin.ErledigtVon = "";
        }
        _termin.Erledigt = erledigt;

        if (string.IsNullOrWhiteSpace(_termin.ErstelltVon)) _termin.ErstelltVon = Sitzung.Name;

        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        // Here the form fields are not written back; the entry is only marked done, and an
        // existing completion time is kept.
        if (_termin.Automatisch)
        {
            if (MessageBox.Show(this, "Diese Frist verwerfen?\n\nSie wird als erledigt abgehakt und nicht neu angelegt.",
                    "Verwerfen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            if (!_termin.Erledigt)
            {
                _termin.Erledigt = true;
                _termin.ErledigtAm = DateTime.Now;
                _termin.ErledigtVon = Sitzung.Name + " (verworfen)";
            }
            DialogResult = true;
            return;
        }
        if (MessageBox.Show(this, "Diesen Eintrag löschen?", "Löschen",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Removing the entry from the list is left to Bearbeiten. New entries never get here
        // because the button is collapsed.
        Geloescht = true;
        DialogResult = true;
    }
}
