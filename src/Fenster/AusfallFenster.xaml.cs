/*
 * Collects one absence for one patient and previews, on every input change, which of the patient's
 * planned visits it hits. The constructor fills the lists and default dates and only then sets
 * _bereit, so input events start calling Aktualisiere. The quick-select buttons clear that flag
 * while they set both dates, so the preview is rebuilt once. Aktualisiere and Speichern_Click run
 * the same checks in the same order (patient, both dates, day order, PruefeZeitfenster).
 * Aktualisiere only shows text, while Speichern_Click stops with a message box or fills
 * GewaehlterPatient and Ergebnis and closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Ein Patient ist krank, im Urlaub oder im Krankenhaus. Das Fenster nimmt den
/// Zeitraum auf und zeigt, welche Einsätze ausfallen oder verschoben werden.
/// </summary>
public partial class AusfallFenster : Window
{
    /// <summary>
    /// Both are set only by Speichern_Click, just before DialogResult becomes true, so callers read
    /// them only after the dialog returned true.
    /// </summary>
    public Patient GewaehlterPatient { get; private set; } = null!;
    public Abwesenheit Ergebnis { get; private set; } = null!;

    /// <summary>
    /// False while several controls are being set together, so the change events they fire don't
    /// each rebuild the preview from half-set input.
    /// </summary>
    private bool _bereit;

    public AusfallFenster(IEnumerable<Patient> patienten, Patient? vorauswahl)
    {
        InitializeComponent();

        // Only active patients are offered, sorted by last name and then first name. A
        // preselection that is not in this list is ignored and the box stays empty.
        var liste = patienten.Where(e => e.Aktiv).OrderBy(e => e.Nachname).ThenBy(e => e.Vorname).ToList();
        PatientBox.ItemsSource = liste;
        if (vorauswahl != null && liste.Contains(vorauswahl))
            PatientBox.SelectedItem = vorauswahl;

        // Index 0 makes the first listed reason the default. The box is editable, so free text is
        // accepted too; it is read through GrundBox.Text on save.
        GrundBox.ItemsSource = Listen.AbwesenheitsGruende;
        GrundBox.SelectedIndex = 0;

        // Vorgabe: morgen, ein Tag.
        VonDatum.SelectedDate = DateTime.Today.AddDays(1);
        BisDatum.SelectedDate = DateTime.Today.AddDays(1);

        _bereit = true;
        Aktualisiere();
    }

    private void Eingabe_Changed(object sender, RoutedEventArgs e)
    {
        if (_bereit) Aktualisiere();
    }

    private void Schnellwahl_Click(object sender, RoutedEventArgs e)
    {
        DateTime heute = DateTime.Today;
        // A sender without a string Tag yields "", which matches no case, so the dates stay
        // unchanged and only the preview is refreshed.
        string zielName = (sender as FrameworkElement)?.Tag as string ?? "";
        _bereit = false;
        switch (zielName)
        {
            case "heute":
                VonDatum.SelectedDate = heute;
                BisDatum.SelectedDate = heute;
                break;
            case "morgen":
                VonDatum.SelectedDate = heute.AddDays(1);
                BisDatum.SelectedDate = heute.AddDays(1);
                break;
            // The week choices start tomorrow: if today is a Monday, "woche" gives Tuesday through
            // the next Monday, seven days inclusive.
            case "woche":
                VonDatum.SelectedDate = heute.AddDays(1);
                BisDatum.SelectedDate = heute.AddDays(7);
                break;
            case "zwei":
                VonDatum.SelectedDate = heute.AddDays(1);
                BisDatum.SelectedDate = heute.AddDays(14);
                break;
        }
        _bereit = true;
        Aktualisiere();
    }

    private void Aktualisiere()
    {
        var patient = PatientBox.SelectedItem as Patient;
        if (patient == null || VonDatum.SelectedDate == null || BisDatum.SelectedDate == null)
        {
            BetroffenListe.ItemsSource = null;
            ErgebnisText.Text = "Bitte Patient und Zeitraum wählen.";
            return;
        }
        // Only the date part counts, so equal first and last days mean a single-day absence.
        DateTime von = VonDatum.SelectedDate.Value.Date;
        DateTime bis = BisDatum.SelectedDate.Value.Date;
        if (bis < von)
        {
            BetroffenListe.ItemsSource = null;
            ErgebnisText.Text = "Der letzte Tag liegt vor dem ersten Tag.";
            return;
        }

        string? fehler = PruefeZeitfenster(von, bis, out TimeSpan? zeitVon, out TimeSpan? zeitBis);
        if (fehler != null)
        {
            BetroffenListe.ItemsSource = null;
            ErgebnisText.Text = fehler;
            return;
        }

        // A valid time window always sets both values, so a non-null end time means visits in the
        // window are moved rather than cancelled.
        bool verschieben = zeitBis != null;
        ErgebnisTitel.Text = verschieben ? "Diese Einsätze werden verschoben" : "Diese Einsätze fallen aus";

        var betroffen = Pruefer.BetroffeneEinsaetze(patient, von, bis, zeitVon, zeitBis);
        BetroffenListe.ItemsSource = betroffen.Select(einsatz => einsatz.Beschreibung).ToList();

        // With no hits, the text tells a patient with no fixed visit times apart from one whose
        // visits all lie outside the range.
        if (betroffen.Count == 0)
            ErgebnisText.Text = patient.Besuchszeiten.Count == 0
                ? "Für diesen Patienten sind keine festen Einsätze eingetragen."
                : "In diesem Zeitraum sind keine Einsätze geplant.";
        else if (verschieben)
            ErgebnisText.Text = $"{betroffen.Count} Einsatz/Einsätze liegen im Zeitfenster und werden automatisch auf {Zeit.Text(zeitBis!.Value)} Uhr verschoben:";
        else if (betroffen.Count == 1)
            ErgebnisText.Text = "1 geplanter Einsatz fällt aus:";
        else
            ErgebnisText.Text = $"{betroffen.Count} geplante Einsätze fallen aus:";
    }

    /// <summary>Prüft die optionalen Uhrzeiten. Liefert bei Fehler den Meldungstext, sonst null.</summary>
    private string? PruefeZeitfenster(DateTime von, DateTime bis, out TimeSpan? zeitVon, out TimeSpan? zeitBis)
    {
        // Starting both outputs at null makes every return report "no time window" unless both
        // times pass.
        zeitVon = null;
        zeitBis = null;
        string ab = (VonZeitFeld.Text ?? "").Trim();
        string bisText = (BisZeitFeld.Text ?? "").Trim();
        // Both fields blank means a whole-day absence, which is not an error.
        if (ab.Length == 0 && bisText.Length == 0) return null;

        // Times are accepted only when the first and last day are the same date.
        if (von != bis)
            return "Uhrzeiten gehen nur bei einem einzelnen Tag (z. B. Arzttermin). Sonst die Felder leer lassen.";
        TimeSpan a, b;
        if (!Zeit.Lesen(ab, out a) || !Zeit.Lesen(bisText, out b))
            return "Bitte beide Uhrzeiten wie 10:00 und 12:00 eingeben – oder beide leer lassen.";
        // Equal times are rejected as well: 10:00 to 10:00 fails, while 10:00 to 12:00 passes.
        if (b <= a)
            return "Die Bis-Uhrzeit muss nach der Ab-Uhrzeit liegen.";

        zeitVon = a;
        zeitBis = b;
        return null;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        var patient = PatientBox.SelectedItem as Patient;
        if (patient == null)
        {
            MessageBox.Show(this, "Bitte einen Patienten auswählen.", "Angabe fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (VonDatum.SelectedDate == null || BisDatum.SelectedDate == null)
        {
            MessageBox.Show(this, "Bitte ersten und letzten Tag wählen.", "Angabe fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        DateTime von = VonDatum.SelectedDate.Value.Date;
        DateTime bis = BisDatum.SelectedDate.Value.Date;
        if (bis < von)
        {
            MessageBox.Show(this, "Der letzte Tag liegt vor dem ersten Tag.", "Zeitraum prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        string? fehler = PruefeZeitfenster(von, bis, out TimeSpan? zeitVon, out TimeSpan? zeitBis);
        if (fehler != null)
        {
            MessageBox.Show(this, fehler, "Uhrzeit prüfen", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A blank or whitespace-only reason is stored as "Sonstiges".
        string grund = string.IsNullOrWhiteSpace(GrundBox.Text) ? "Sonstiges" : GrundBox.Text.Trim();

        GewaehlterPatient = patient;
        // The times are stored as text through Zeit.Text, and as empty strings when no window was
        // given.
        Ergebnis = new Abwesenheit
        {
            Von = von,
            Bis = bis,
            VonUhrzeit = zeitVon is TimeSpan z1 ? Zeit.Text(z1) : "",
            BisUhrzeit = zeitBis is TimeSpan z2 ? Zeit.Text(z2) : "",
            Grund = grund,
            Hinweis = (HinweisFeld.Text ?? "").Trim()
        };
        // Setting DialogResult closes the modal dialog. Cancelling needs no handler, because the
        // other button has IsCancel.
        DialogResult = true;
    }
}
