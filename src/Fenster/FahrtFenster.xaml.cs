/*
 * Builds a trip record from the dialog's fields and checks it live: every input handler ends in
 * Pruefen, which rebuilds a Fahrt through Lesen and shows the errors and hints that Fahrtenbuecher
 * returns. The constructor fills the pickers and then either copies an existing trip or prefills a
 * new one, while _laden holds back all handlers until it ends. For new trips, vehicle, driver and
 * date changes cascade into odometer, tour and purpose suggestions. Paired flags tell program
 * writes from typing, so a typed tour or purpose is not overwritten. Saving re-runs the check,
 * asks about hints and hands the trip back through Ergebnis.
 */
using System;

using System.Collections.Generic;


using System.Linq;

using System.Windows;

using System.Windows.Controls;




using PflegeApp.Dienste;

using PflegeApp.Modelle;



namespace PflegeApp.Fenster;



/// <summary>Eine Fahrt im Fahrtenbuch</summary>

public partial class FahrtFenster

{

    private readonly Datenbestand _daten;

    /// <summary>
    /// The trip being edited, or null for a new one; when set, it supplies Id, Quelle, Erfasst and
    /// ErfasstVon in Lesen and switches off all prefilling.
    /// </summary>
    private readonly Fahrt? _alt;

    private readonly List<Fahrzeug> _autos;

    private readonly List<Mitarbeiter> _leute;

    /// <summary>
    /// True while the constructor fills the controls; handlers and Pruefen return early, so these
    /// writes neither count as typing nor trigger checks on half-filled fields.
    /// </summary>
    private bool _laden;

    private bool _zweckVonHand;          // Feld Zweck wurde von Hand geschrieben – nicht mehr überschreiben

    private bool _zweckSetzen;           // Zweckfeld wird gerade vom Programm gefüllt

    /// <summary>
    /// Set once the tour text changes other than through TourSetzen; from then on neither vehicle
    /// nor tour plan replaces it.
    /// </summary>
    private bool _tourVonHand;

    /// <summary>
    /// Marks TourFeld writes made by TourSetzen so Tour_Changed does not take them as typing.
    /// </summary>
    private bool _tourSetzen;

    private bool _versucht;              // Speichern wurde gedrückt (dann auch Pflichtfelder anzeigen)



    /// <summary>
    /// Only assigned right before DialogResult becomes true, so it is only meaningful after a
    /// successful save.
    /// </summary>
    public Fahrt Ergebnis { get; private set; } = null!;



    public FahrtFenster(Datenbestand daten, Fahrzeug? fahrzeug, Fahrt? bearbeiten = null)

    {

        InitializeComponent();

        _daten = daten;

        _alt = bearbeiten;

        _laden = true;



        // Inactive vehicles stay listed when they belong to the edited trip or were passed in, so
        // the selection can still be shown; sorted by plate.
        _autos = daten.Fahrzeuge.Where(f => f.Aktiv || f.Id == bearbeiten?.FahrzeugId || f.Id == fahrzeug?.Id)

                     .OrderBy(f => f.Kennzeichen).ToList();

        FahrzeugBox.ItemsSource = _autos;



        // Inactive staff stay listed only when they drove the edited trip.
        _leute = daten.Mitarbeiter.Where(m => m.Aktiv || m.Id == bearbeiten?.MitarbeiterId)

                     .OrderBy(m => m.Name).ToList();

        FahrerBox.ItemsSource = _leute;



        ArtBox.ItemsSource = Fahrtarten.Alle;

        DatumFeld.DisplayDateEnd = DateTime.Today;



        if (bearbeiten is not null)

        {

            // ----- Bearbeiten: alle Werte übernehmen, Verlauf zeigen -----

            Title = "Fahrt ändern";

            TitelText.Text = "Fahrt ändern";

            UntertitelText.Text = "Jede Änderung wird mit Datum und Namen im Verlauf festgehalten – so will es das Finanzamt.";

            SpeichernKnopf.Content = "Änderung speichern";



            FahrzeugBox.SelectedItem = _autos.FirstOrDefault(a => a.Id == bearbeiten.FahrzeugId);

            DatumFeld.SelectedDate = bearbeiten.Datum.Date;

            var p = _leute.FirstOrDefault(m => m.Id == bearbeiten.MitarbeiterId);

            // When no listed staff member has the stored id, the stored driver name is shown as
            // free text in the editable box.
            if (p is not null) FahrerBox.SelectedItem = p; else FahrerBox.Text = bearbeiten.Fahrer;

            BeginnFeld.Text = bearbeiten.Beginn;

            EndeFeld.Text = bearbeiten.Ende;

            // An Art not in Fahrtarten.Alle could not be selected in the box, so it falls back to
            // Dienstfahrt.
            ArtBox.SelectedItem = Fahrtarten.Alle.Contains(bearbeiten.Art) ? bearbeiten.Art : "Dienstfahrt";

            // Zero odometer values show as empty fields; Zahl reads empty back as 0, so they
            // round-trip.
            KmStartFeld.Text = bearbeiten.KmStart > 0 ? bearbeiten.KmStart.ToString() : "";

            KmEndeFeld.Text = bearbeiten.KmEnde > 0 ? bearbeiten.KmEnde.ToString() : "";

            TourFeld.Text = bearbeiten.Tour;

            ZweckFeld.Text = bearbeiten.Zweck;

            // Stored goals use bare \n line breaks; they become the platform newline for the
            // multi-line box, and Lesen turns them back.
            ZieleFeld.Text = (bearbeiten.Ziele ?? "").Replace("\r", "").Replace("\n", Environment.NewLine);

            _zweckVonHand = true;

            _tourVonHand = true;



            var verlauf = bearbeiten.Verlauf.Count == 0 ? "" : "Bisherige Änderungen:\n" + string.Join("\n", bearbeiten.Verlauf);

            VerlaufText.Text = $"Eingetragen am {bearbeiten.Erfasst:dd.MM.yyyy HH:mm} von {Leer(bearbeiten.ErfasstVon)} ({bearbeiten.Quelle})."

                               + (verlauf == "" ? "" : "\n" + verlauf);

        }

        else

        {

            // ----- Neu: aus Personalplan und Fahrzeug vorbelegen -----

            var auto = fahrzeug is not null && _autos.Contains(fahrzeug) ? fahrzeug : _autos.FirstOrDefault();

            FahrzeugBox.SelectedItem = auto;

            DatumFeld.SelectedDate = DateTime.Today;

            ArtBox.SelectedItem = "Dienstfahrt";



            // Die angemeldete Person als Fahrer vorbelegen

            var ich = _leute.FirstOrDefault(m => string.Equals(m.Name, Sitzung.Angemeldet?.Anzeigename, StringComparison.OrdinalIgnoreCase));

            if (ich is not null) FahrerBox.SelectedItem = ich;



            // Order matters: the vehicle's tour is set first, the tour plan may then override it,
            // and the purpose is suggested last from the final tour.
            AutoUebernehmen(auto);

            TourAusPlan();

            ZweckVorschlagen();

        }



        // Pruefen ignored every call while _laden was true, so it runs once here on the complete
        // form.
        _laden = false;

        Pruefen();

    }



    private static string Leer(string text) => string.IsNullOrWhiteSpace(text) ? "–" : text;



    /// <summary>
    /// The selected item wins; otherwise the typed text is matched to a listed name ignoring case
    /// and surrounding spaces, and no match gives null.
    /// </summary>
    private Mitarbeiter? Fahrer =>

        (FahrerBox.SelectedItem as Mitarbeiter) ??

        _leute.FirstOrDefault(m => string.Equals(m.Name, (FahrerBox.Text ?? "").Trim(), StringComparison.OrdinalIgnoreCase));



    /// <summary>
    /// Keeps only the digits, so "12.345 km" reads as 12345; no digits or more than nine digits
    /// give 0, so the value always fits in an int.
    /// </summary>
    private static int Zahl(string text)

    {

        var ziffern = new string((text ?? "").Where(char.IsDigit).ToArray());

        return ziffern.Length > 0 && ziffern.Length <= 9 && int.TryParse(ziffern, out var n) ? n : 0;

    }



    /// <summary>
    /// Times Zeit can read are rewritten in its standard text; anything else is kept as typed, only
    /// trimmed.
    /// </summary>
    private static string ZeitNormal(string text)

        => Zeit.Lesen(text, out var t) ? Zeit.Text(t) : (text ?? "").Trim();



    /// <summary>Die Eingabe als Datensatz</summary>

    private Fahrt Lesen()

    {

        var fahrer = Fahrer;

        // A fresh record on every call; for new trips id, source, entry time and author are a new
        // Guid, "PC", now and the session name. Goals become trimmed non-empty lines joined by \n,
        // so "a\r\n\r\n b " becomes "a\nb".
        return new Fahrt

        {

            Id = _alt?.Id ?? Guid.NewGuid(),

            FahrzeugId = (FahrzeugBox.SelectedItem as Fahrzeug)?.Id ?? Guid.Empty,

            Datum = (DatumFeld.SelectedDate ?? DateTime.Today).Date,

            Beginn = ZeitNormal(BeginnFeld.Text),

            Ende = ZeitNormal(EndeFeld.Text),

            MitarbeiterId = fahrer?.Id ?? Guid.Empty,

            Fahrer = fahrer?.Name ?? (FahrerBox.Text ?? "").Trim(),

            KmStart = Zahl(KmStartFeld.Text),

            KmEnde = Zahl(KmEndeFeld.Text),

            Art = (ArtBox.SelectedItem as string) ?? "Dienstfahrt",

            Tour = (TourFeld.Text ?? "").Trim().ToUpperInvariant(),

            Zweck = (ZweckFeld.Text ?? "").Trim(),

            Ziele = string.Join("\n", (ZieleFeld.Text ?? "").Replace("\r", "").Split('\n').Select(z => z.Trim()).Where(z => z.Length > 0)),

            Quelle = _alt?.Quelle ?? "PC",

            Erfasst = _alt?.Erfasst ?? DateTime.Now,

            ErfasstVon = _alt?.ErfasstVon ?? Sitzung.Name,

        };

    }



    /// <summary>Meldungen neu ermitteln und anzeigen. Pflichtfelder erst zeigen, wenn Speichern versucht wurde.</summary>

    private void Pruefen()

    {

        if (_laden) return;



        var fahrt = Lesen();

        var (fehler, hinweise) = Fahrtenbuecher.Pruefen(_daten, fahrt, _alt?.Id);



        // Before the first save attempt, messages starting with "Bitte" are dropped so a fresh
        // form shows no required-field prompts; hints always show.
        if (!_versucht) fehler = fehler.Where(f => !f.StartsWith("Bitte")).ToList();



        FehlerText.Text = string.Join("\n", fehler);

        FehlerText.Visibility = fehler.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        HinweisText.Text = string.Join("\n", hinweise);

        HinweisText.Visibility = hinweise.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        MeldungsRahmen.Visibility = fehler.Count + hinweise.Count > 0 ? Visibility.Visible : Visibility.Collapsed;



        // The distance only shows when a start is given and the end is not below it, e.g. 12000 to
        // 12045 shows the km text for 45.
        KmAnzeige.Text = fahrt.KmStart > 0 && fahrt.KmEnde >= fahrt.KmStart

                         ? "= " + Fahrtenbuecher.KmText(fahrt.Km) + " km" : "";

    }



    /// <summary>Wagen gewählt: letzten Kilometerstand und abweichende Tour aus dem Wagen</summary>

    private void AutoUebernehmen(Fahrzeug? auto)

    {

        // Edits keep their stored odometer and tour; for new trips each vehicle change replaces
        // the start km with that vehicle's last reading, 0 meaning empty.
        if (auto is null || _alt is not null) return;



        var letzter = Fahrtenbuecher.LetzterKm(_daten, auto);

        KmStartFeld.Text = letzter > 0 ? letzter.ToString() : "";



        if (!_tourVonHand && !string.IsNullOrWhiteSpace(auto.Tour))

            TourSetzen(auto.Tour);

    }



    /// <summary>Tour aus dem Tourenplan des Fahrers dieses Tages (nur solange von Hand nichts geschrieben wurde)</summary>

    private void TourAusPlan()

    {

        if (_alt is not null || _tourVonHand) return;

        var fahrer = Fahrer;

        if (fahrer is null) return;

        // Falls back to today when no date is picked, as Lesen does.
        var tour = Fahrtenbuecher.TourVon(_daten, fahrer.Id, DatumFeld.SelectedDate ?? DateTime.Today);

        if (!string.IsNullOrEmpty(tour)) TourSetzen(tour);

    }



    private void TourSetzen(string tour)

    {

        // The flag brackets the write so Tour_Changed sees it as programmatic; the purpose is then
        // re-suggested for the new tour.
        _tourSetzen = true;

        TourFeld.Text = tour;

        _tourSetzen = false;

        ZweckVorschlagen();

    }



    /// <summary>Vorschlag für das Feld Zweck</summary>

    private void ZweckVorschlagen()

    {

        // A typed purpose is kept; the suggestion uses the selected Art and the upper-cased tour,
        // as Lesen stores it.
        if (_zweckVonHand) return;

        _zweckSetzen = true;

        ZweckFeld.Text = Fahrtenbuecher.ZweckVorschlag(ArtBox.SelectedItem as string ?? "Dienstfahrt", (TourFeld.Text ?? "").Trim().ToUpperInvariant());

        _zweckSetzen = false;

    }



    private void Fahrzeug_Changed(object sender, SelectionChangedEventArgs e)

    {

        if (_laden) return;

        AutoUebernehmen(FahrzeugBox.SelectedItem as Fahrzeug);

        Pruefen();

    }



    private void Fahrer_Changed(object sender, SelectionChangedEventArgs e)

    {

        if (_laden) return;

        TourAusPlan();

        Pruefen();

    }



    private void Art_Changed(object sender, SelectionChangedEventArgs e)

    {

        if (_laden) return;

        ZweckVorschlagen();

        Pruefen();

    }



    private void Tour_Changed(object sender, TextChangedEventArgs e)

    {

        if (_laden) return;

        // Any other tour change counts as typed for good, even clearing the field.
        if (!_tourSetzen) _tourVonHand = true;

        ZweckVorschlagen();

        Pruefen();

    }



    private void Zweck_Changed(object sender, TextChangedEventArgs e)

    {

        if (_laden) return;

        // Unlike the tour, clearing the purpose makes it automatic again, so the next suggestion
        // refills it.
        if (!_zweckSetzen) _zweckVonHand = !string.IsNullOrWhiteSpace(ZweckFeld.Text);

        Pruefen();

    }



    private void Eingabe_Changed(object sender, System.Windows.RoutedEventArgs e)

    {

        if (_laden) return;

        // Only a date change re-reads the tour plan, since the plan lookup depends on the date.
        if (ReferenceEquals(sender, DatumFeld)) TourAusPlan();

        Pruefen();

    }



    /// <summary>"Ziele holen" – Hausbesuche aus dem Tourenplan eintragen</summary>

    private void ZieleHolen_Click(object sender, System.Windows.RoutedEventArgs e)

    {

        var fahrt = Lesen();

        // A driver typed but not found in the list gives an empty id here, so without a tour the
        // lookup is refused.
        if (fahrt.MitarbeiterId == Guid.Empty && string.IsNullOrWhiteSpace(fahrt.Tour))

        {

            MessageBox.Show(this, "Bitte zuerst den Fahrer (oder die Tour) wählen.", "Fahrtenbuch",

                MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }



        var ziele = Fahrtenbuecher.ZieleAusTourenplan(_daten, fahrt.MitarbeiterId, fahrt.Datum,

                                                       fahrt.Beginn, fahrt.Ende, fahrt.Tour);

        if (string.IsNullOrWhiteSpace(ziele))

        {

            MessageBox.Show(this, $"Im Tourenplan vom {fahrt.Datum:dd.MM.yyyy} steht für {Leer(fahrt.Fahrer)}"

                                  + (string.IsNullOrWhiteSpace(fahrt.Tour) ? "" : " / Tour " + fahrt.Tour)

                                  + " kein Hausbesuch.",

                "Fahrtenbuch", MessageBoxButton.OK, MessageBoxImage.Information);

            return;

        }



        // Existing goals are only replaced after the user answers Yes.
        if (!string.IsNullOrWhiteSpace(ZieleFeld.Text)

            && MessageBox.Show(this, "Die Ziele durch die Patienten aus dem Tourenplan ersetzen?", "Fahrtenbuch",

                   MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)

            return;



        ZieleFeld.Text = ziele.Replace("\n", Environment.NewLine);

        Pruefen();

    }



    private void Speichern_Click(object sender, System.Windows.RoutedEventArgs e)

    {

        _versucht = true;

        // This call now also shows required-field messages; the check runs again on a fresh record
        // because Pruefen returns nothing to decide on.
        Pruefen();



        var fahrt = Lesen();

        var (fehler, hinweise) = Fahrtenbuecher.Pruefen(_daten, fahrt, _alt?.Id);

        if (fehler.Count > 0) return;



        // Hints do not block saving but need a Yes to go on.
        if (hinweise.Count > 0 && MessageBox.Show(this,

                "Bitte beachten:\n\n• " + string.Join("\n• ", hinweise) + "\n\nTrotzdem speichern?",

                "Fahrtenbuch", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)

            return;



        Ergebnis = fahrt;

        DialogResult = true;

    }

}
