/*
 * Edits a working copy of the roster settings (shift types, staffing needs, planning rules) and
 * writes it back only when saving succeeds. The constructor fills in missing settings, copies them
 * and records each shift's name by Id. The grids and the rule fields bind straight to that copy,
 * and Uebernehmen commits pending grid edits before any step reads it. Pruefen checks the copy,
 * and the staffing proposal reuses its shift part. Speichern carries renamed shifts into the
 * roster and the needs, then swaps the copy in for the stored settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

public partial class DienstplanEinstellungenFenster : Window
{
    private readonly Datenbestand _daten;
    /// <summary>
    /// All edits go to this copy, so cancelling leaves the stored settings as they were apart from
    /// what the constructor's Ergaenzen call filled in.
    /// </summary>
    private readonly DienstplanEinstellungen _kopie;
    // alter Name je Schicht-Id → wird im Dienstplan nachgezogen, wenn umbenannt wird
    private readonly Dictionary<Guid, string> _alteNamen;

    /// <summary>
    /// Uses the given data's Dienstplanung, creating an empty one first if it is null.
    /// </summary>
    public DienstplanEinstellungenFenster(Datenbestand daten)
    {
        InitializeComponent();
        _daten = daten;
        daten.Dienstplanung ??= new DienstplanEinstellungen();
        // Ergaenzen runs on the stored settings before copying, so the copy and the name table
        // start from the same completed list of shifts.
        _daten.Dienstplanung.Ergaenzen();
        _kopie = _daten.Dienstplanung.Kopie();
        // Names as they are when the dialog opens; shifts added later have no entry here.
        _alteNamen = _kopie.Schichtarten.ToDictionary(s => s.Id, s => s.Name);

        SchichtGrid.ItemsSource = _kopie.Schichtarten;
        RegelBereich.DataContext = _kopie.Regeln;
        BedarfAnzeigen();
    }

    private void BedarfAnzeigen()
    {
        _kopie.Ergaenzen();
        // Zeilen nur für Schichten, die auch automatisch geplant werden
        var geplant = new HashSet<string>(
            _kopie.PlanDienste().Select(s => s.Name), StringComparer.OrdinalIgnoreCase);
        // Only rows whose shift is planned automatically are shown, matched by name regardless of
        // case. Rows of other shifts stay in the copy but are hidden.
        BedarfGrid.ItemsSource = _kopie.Bedarf.Where(b => geplant.Contains(b.Schicht)).ToList();
    }

    private void Reiter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a bubbling routed event, so selection changes inside the DataGrids
        // arrive here too; only a change of tab is handled.
        if (!ReferenceEquals(e.OriginalSource, Reiter)) return;
        Uebernehmen();
        // Index 1 is the "Bedarf" tab. Reloading runs Ergaenzen, so shifts just added in the shift
        // grid get their rows.
        if (Reiter.SelectedIndex == 1) BedarfAnzeigen(); // neue Schichten erscheinen
    }

    private void Uebernehmen()
    {
        // Commits the open cell, then the whole row, so values still being typed reach the bound
        // objects. If WPF refuses the commit with InvalidOperationException, the edit is dropped
        // instead of blocking the action.
        foreach (var grid in new[] { SchichtGrid, BedarfGrid })
            try { grid.CommitEdit(DataGridEditingUnit.Cell, true); grid.CommitEdit(DataGridEditingUnit.Row, true); }
            catch (InvalidOperationException) { grid.CancelEdit(); }
    }

    // Mitgelieferte Schichten: Name und Art stehen fest.
    private void SchichtGrid_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
    {
        // Compares the column header text, so these two headers must match the XAML exactly for
        // the lock on built-in shifts to hold.
        if (e.Row.Item is Schichtart a && a.Standard)
            if (e.Column.Header is string h && (h == "Name" || h == "Art")) e.Cancel = true;
    }

    private void SchichtGrid_InitializingNewItem(object? sender, InitializingNewItemEventArgs e)
    {
        if (e.NewItem is Schichtart neu)
        {
            neu.Typ = "Dienst"; neu.Beginn = "08:00"; neu.Ende = "16:30"; neu.PauseMinuten = 30;
            // This colour equals the "Rosa" entry in Farben, so the colour column shows a name for
            // new rows.
            neu.Farbe = "#F7CFE3"; neu.Planen = false;
        }
    }

    private void SchichtLoeschen_Click(object sender, RoutedEventArgs e)
    {
        // Commits edits first so the selected row holds what the user has typed.
        Uebernehmen();
        if (SchichtGrid.SelectedItem is not Schichtart s)
        {
            MessageBox.Show(this, "Bitte zuerst eine Schicht anklicken.", "Schicht löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (s.Standard)
        {
            MessageBox.Show(this, $"„{s.Name}“ gehört zu den mitgelieferten Schichten und kann nicht gelöscht werden.\n\n" +
                                  "Wird sie nicht gebraucht: „Autom. planen“ ausschalten.", "Schicht löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Schichten, die schon im Dienstplan stehen (unter ihrem alten Namen), bleiben
        string alterName = _alteNamen.GetValueOrDefault(s.Id, s.Name);
        int genutzt = _daten.Dienstplan.Count(x => string.Equals(x.Schicht, alterName, StringComparison.OrdinalIgnoreCase));
        if (genutzt > 0)
        {
            MessageBox.Show(this, $"„{s.Name}“ steht {genutzt}-mal im Dienstplan und kann darum nicht gelöscht werden.\n\n" +
                                  "Stattdessen „Autom. planen“ ausschalten.", "Schicht löschen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Removes the shift only; its needs rows in _kopie.Bedarf are left as they are.
        _kopie.Schichtarten.Remove(s);
    }

    // Bedarf aus den festen Einsätzen vorschlagen.
    // Der Dialog zeigt den Rechenweg, erst „Ja" übernimmt die Zahlen in die Tabelle.
    private void AusTourenplan_Click(object sender, RoutedEventArgs e)
    {
        Uebernehmen();
        // Only the shift checks run, because the proposal depends on valid shift times and not on
        // needs or rules.
        if (!Pruefen(out string fehler, nurSchichten: true)) { FehlerText.Text = fehler; return; }

        var vorschlag = Dienstplaner.BedarfAusTourenplan(_daten, _kopie, out var hinweise);
        // Index 0 is Monday, matching the seven-slot arrays Gesamt, Fachkraft and Einsaetze.
        var tage = new[] { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
        var zeilen = new List<string>
        {
            "Vorschlag aus den festen Einsätzen (Besuchszeiten aller Patienten):",
        };
        foreach (var v in vorschlag)
            zeilen.Add($"{v.Schicht}: " + string.Join("  ", Enumerable.Range(0, 7)
                .Select(i => $"{tage[i]} {v.Gesamt[i]}" + (v.Fachkraft[i] > 0 ? $" (FK {v.Fachkraft[i]})" : "") +
                             $" [{v.Einsaetze[i]} Eins.]")));
        zeilen.AddRange(hinweise);
        // The calculation stays on the tab even if the user answers No.
        BedarfErgebnis.Text = string.Join("\n", zeilen);
        if (MessageBox.Show(this, string.Join("\n", zeilen) +
            "\n\nDiese Zahlen in die Tabelle übernehmen? (Sonntag gilt auch für Feiertage.)",
            "Bedarf aus Tourenplan", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Ergaenzen runs first so the needs rows for the proposed shifts should exist. A shift
        // with no total or skilled row is skipped by the null-conditional calls.
        _kopie.Ergaenzen();
        foreach (var v in vorschlag)
        {
            var gesamt = _kopie.Bedarf.FirstOrDefault(b => !b.Fachkraft && string.Equals(b.Schicht, v.Schicht, StringComparison.OrdinalIgnoreCase));
            var fk = _kopie.Bedarf.FirstOrDefault(b => b.Fachkraft && string.Equals(b.Schicht, v.Schicht, StringComparison.OrdinalIgnoreCase));
            for (int i = 0; i < 7; i++)
            {
                gesamt?.Setzen(i, v.Gesamt[i]);
                fk?.Setzen(i, v.Fachkraft[i]);
            }
        }
        // The proposal changes the row objects in place, so the grid is refreshed to show the new
        // values.
        BedarfGrid.Items.Refresh();
    }

    /// <summary>
    /// Returns at the first failure with a message for the user and leaves the rest unchecked. With
    /// nurSchichten set it stops after the shift checks.
    /// </summary>
    private bool Pruefen(out string fehler, bool nurSchichten = false)
    {
        var namen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kuerzel = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var tasten = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in _kopie.Schichtarten)
        {
            if (string.IsNullOrWhiteSpace(s.Name)) { fehler = "Jede Schicht braucht einen Namen."; return false; }
            if (!namen.Add(s.Name)) { fehler = $"Den Namen „{s.Name}“ gibt es doppelt."; return false; }
            if (string.IsNullOrWhiteSpace(s.Kuerzel)) { fehler = $"„{s.Name}“ braucht ein Kürzel (z. B. F)."; return false; }
            if (s.Kuerzel.Length > 3) { fehler = $"Kürzel von „{s.Name}“ bitte höchstens 3 Zeichen."; return false; }
            if (!kuerzel.Add(s.Kuerzel)) { fehler = $"Das Kürzel „{s.Kuerzel}“ gibt es doppelt."; return false; }
            // Only non-empty keys are checked for duplicates, so any number of shifts may have no
            // key.
            if (!string.IsNullOrEmpty(s.Taste) && !tasten.Add(s.Taste))
            { fehler = $"Die Taste „{s.Taste}“ ist doppelt vergeben."; return false; }
            // Only the first character is checked, and it must be an uppercase A–Z; "a" is
            // rejected.
            if (!string.IsNullOrEmpty(s.Taste) && (s.Taste[0] < 'A' || s.Taste[0] > 'Z'))
            { fehler = $"Taste von „{s.Name}“: bitte ein Buchstabe A bis Z."; return false; }
            if (s.IstDienst)
            {
                if (!Zeit.Lesen(s.Beginn, out _) || !Zeit.Lesen(s.Ende, out _))
                { fehler = $"„{s.Name}“: Beginn und Ende bitte als Uhrzeit, z. B. 06:00 und 14:00."; return false; }
                // The second part is optional, but if either of its times is filled in, both must
                // be readable times.
                if ((!string.IsNullOrWhiteSpace(s.Beginn2) || !string.IsNullOrWhiteSpace(s.Ende2)) &&
                    (!Zeit.Lesen(s.Beginn2, out _) || !Zeit.Lesen(s.Ende2, out _)))
                { fehler = $"„{s.Name}“: zweiter Teil braucht Beginn und Ende (oder beide leer lassen)."; return false; }
                if (s.Stunden <= 0) { fehler = $"„{s.Name}“: Arbeitszeit ist 0 – Zeiten oder Pause prüfen."; return false; }
                // The limit of 10.01 lets a shift of exactly 10 hours pass.
                if (s.Stunden > 10.01) { fehler = $"„{s.Name}“: {s.Stunden:0.##} Std. Arbeitszeit – mehr als 10 Std. am Tag sind nicht erlaubt (§ 3 ArbZG)."; return false; }
                // Pausenpflicht nach § 4 ArbZG
                if (s.Bloecke().Any(b => b.Bis - b.Von > 360) && s.PauseMinuten < 30)
                { fehler = $"„{s.Name}“: mehr als 6 Std. am Stück – mindestens 30 Min. Pause (§ 4 ArbZG)."; return false; }
                // Both pause rules must hold; e.g. 9.5 hours with a 30-minute pause passes the
                // 6-hour rule but fails here.
                if (s.Stunden > 9 && s.PauseMinuten < 45)
                { fehler = $"„{s.Name}“: mehr als 9 Std. Arbeit – mindestens 45 Min. Pause (§ 4 ArbZG)."; return false; }
            }
        }
        if (nurSchichten) { fehler = ""; return true; }
        // "Fachkräfte" zählen bei "gesamt" mit und dürfen darum nicht mehr sein.
        foreach (var fk in _kopie.Bedarf.Where(b => b.Fachkraft))
        {
            var ges = _kopie.Bedarf.FirstOrDefault(b => !b.Fachkraft && string.Equals(b.Schicht, fk.Schicht, StringComparison.OrdinalIgnoreCase));
            // If a skilled row has no matching total row, it is not compared. Example: total Mo 3
            // with skilled Mo 4 fails, and total 3 with skilled 3 passes.
            for (int i = 0; i < 7; i++)
                if (ges is not null && fk.Wert(i) > ges.Wert(i))
                {
                    fehler = $"Bedarf {fk.Schicht}: mehr Fachkräfte als Pflegekräfte gesamt (Fachkräfte zählen bei „gesamt“ mit).";
                    return false;
                }
        }
        var r = _kopie.Regeln;
        if (r.MindestRuhezeit < 10 || r.MindestRuhezeit > 24) { fehler = "Ruhezeit bitte zwischen 10 und 24 Std. (gesetzlich mind. 11, in der Pflege mit Ausgleich 10)."; return false; }
        if (r.MaxTageAmStueck < 1 || r.MaxTageAmStueck > 12) { fehler = "Arbeitstage am Stück bitte zwischen 1 und 12."; return false; }
        if (r.MindestFreiAmStueck < 1 || r.MindestFreiAmStueck > 4) { fehler = "Mindestens freie Tage nach einem Arbeitsblock bitte zwischen 1 und 4."; return false; }
        if (r.MaxFreiAmStueck < 2 || r.MaxFreiAmStueck > 14) { fehler = "Höchstens freie Tage am Stück bitte zwischen 2 und 14."; return false; }
        // Runs after both single ranges, so e.g. minimum 4 with maximum 3 is caught only here.
        if (r.MaxFreiAmStueck < r.MindestFreiAmStueck) { fehler = "„Höchstens freie Tage“ darf nicht kleiner sein als „mindestens freie Tage“."; return false; }
        if (r.MaxNaechteAmStueck < 1 || r.MaxNaechteAmStueck > 7) { fehler = "Nächte am Stück bitte zwischen 1 und 7."; return false; }
        if (r.FreieTageNachNacht < 0 || r.FreieTageNachNacht > 4) { fehler = "Freie Tage nach Nachtdiensten bitte zwischen 0 und 4."; return false; }
        if (r.Toleranz < 0 || r.Toleranz > 20) { fehler = "Spielraum über Soll bitte zwischen 0 und 20 Std."; return false; }
        if (r.MaxUeberstunden < 0 || r.MaxUeberstunden > 60) { fehler = "Überstunden bitte zwischen 0 und 60 Std. im Monat."; return false; }
        if (r.Auslastung < 50 || r.Auslastung > 100) { fehler = "Auslastung bitte zwischen 50 und 100 %."; return false; }
        if (r.WunschfreiProMonat < 0 || r.WunschfreiProMonat > 31) { fehler = "Wunschfrei im Monat bitte zwischen 0 (ohne Grenze) und 31."; return false; }
        if (r.WunschfreiFrist < 0 || r.WunschfreiFrist > 31) { fehler = "Abgabefrist für Wunschfrei bitte zwischen 0 (ohne Frist) und 31."; return false; }
        // Checked last, after all ranges, so at least one shift must be planned automatically.
        if (!_kopie.PlanDienste().Any()) { fehler = "Mindestens eine Schicht braucht „Autom. planen“."; return false; }
        fehler = ""; return true;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        Uebernehmen();
        // Steht in einem Regel-Feld keine gültige Zahl, bleibt der Dialog offen.
        if (Validation.GetHasError(RegelBereich) || RegelBereich.Children.OfType<TextBox>().Any(Validation.GetHasError))
        { FehlerText.Text = "Bei den Regeln steht keine gültige Zahl (rot umrandet)."; Reiter.SelectedIndex = 2; return; }
        if (!Pruefen(out string fehler)) { FehlerText.Text = fehler; return; }

        // umbenannte Schichten auch im Dienstplan und im Bedarf nachziehen
        var aenderungen = new List<Action>();
        foreach (var s in _kopie.Schichtarten)
            if (_alteNamen.TryGetValue(s.Id, out var alt) && !string.Equals(alt, s.Name, StringComparison.Ordinal))
            {
                foreach (var x in _daten.Dienstplan.Where(x => string.Equals(x.Schicht, alt, StringComparison.OrdinalIgnoreCase)).ToList())
                    aenderungen.Add(() => x.Schicht = s.Name);
                foreach (var z in _kopie.Bedarf.Where(b => string.Equals(b.Schicht, alt, StringComparison.OrdinalIgnoreCase)).ToList())
                    aenderungen.Add(() => z.Schicht = s.Name);
            }
        aenderungen.ForEach(a => a());

        _kopie.Ergaenzen();
        // The copy becomes the stored settings object itself; nothing is copied back field by
        // field.
        _daten.Dienstplanung = _kopie;
        Sitzung.Protokoll(_daten, "Dienstplan-Einstellungen geändert (Schichten, Bedarf, Regeln)", "");
        DialogResult = true;
    }

    private void Abbrechen_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    // Farbauswahl für das Schicht-Feld „Farbe"
    public static readonly List<FarbOption> Farben = new()
    {
        new() { Name = "Gelb", Hex = "#FFF1B8" },
        new() { Name = "Orange", Hex = "#FFD6A8" },
        new() { Name = "Blau", Hex = "#C6D6F5" },
        new() { Name = "Lila", Hex = "#E3D5F2" },
        new() { Name = "Rosa", Hex = "#F7CFE3" },
        new() { Name = "Beige", Hex = "#EFE3CF" },
        new() { Name = "Himmelblau", Hex = "#D6ECFA" },
        new() { Name = "Mint", Hex = "#CFF0E8" },
        new() { Name = "Grün hell", Hex = "#D3F0DA" },
        new() { Name = "Grün", Hex = "#A9DDB8" },
        new() { Name = "Türkis", Hex = "#BFE3EC" },
        new() { Name = "Rot hell", Hex = "#F5BDB6" },
        new() { Name = "Grau hell", Hex = "#F1F3F5" },
        new() { Name = "Grau", Hex = "#DDDDDD" },
        new() { Name = "Weiß", Hex = "#FFFFFF" },
    };
}
