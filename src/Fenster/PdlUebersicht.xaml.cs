/*
 * Code-behind for the start page that two entry points fill: Anzeigen takes UebersichtDaten
 * (greeting, backup banner, key-figure tiles, notes, deadlines, absences, record status) and
 * ArbeitsplatzAnzeigen takes ArbeitsplatzDaten (tasks, messages, today's events, tours). Both end
 * by calling SchwerpunktAnwenden, which hides cards and filters the tiles for the chosen start
 * page, so the filter holds whichever of the two runs last. The control never navigates itself:
 * each click reads the clicked row from the button's DataContext and raises an event for the host.
 * The _wahlSetzen flag keeps selections made in code from being reported as the user's choice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Die Übersicht – die erste Seite, die jeden Morgen aufgeht.
/// Begrüßung, heute wichtig, Kennzahlen, wichtigste Hinweise und fällige Fristen.
/// </summary>
public partial class PdlUebersicht : UserControl
{
    // ----- Farben des Sicherungs-Banners (Warnung / alles gut) -----
    private static readonly Brush WarnGrund = Pinsel(0xFD, 0xF3, 0xE7);
    /// <summary>
    /// Shared static brushes, frozen in Pinsel; one set is chosen per refresh from
    /// SicherungWarnung.
    /// </summary>
    private static readonly Brush WarnRand = Pinsel(0xE0, 0x8A, 0x1E);
    private static readonly Brush GutGrund = Pinsel(0xFF, 0xFF, 0xFF);
    private static readonly Brush GutRand = Pinsel(0xD9, 0xE0, 0xE5);
    private static readonly Brush WarnText = Pinsel(0x8A, 0x4B, 0x0C);
    private static readonly Brush GutText = Pinsel(0x5F, 0x6B, 0x75);

    /// <summary>
    /// True while code sets the combo box selection, so Schwerpunkt_Changed ignores the
    /// SelectionChanged that follows; without it, the constructor and ArbeitsplatzAnzeigen would
    /// report the stored start page back through SchwerpunktGewaehlt.
    /// </summary>
    private bool _wahlSetzen;

    /// <summary>
    /// The int is passed on unchanged from FristEintrag.Bereich or OffenerPunkt.Bereich, or is the
    /// fixed 7 for absent patients.
    /// </summary>
    public event Action<Patient, int>? PatientGewaehlt;
    public event Action<Hinweis>? HinweisGewaehlt;
    public event Action<UebersichtZiel>? ZielGewaehlt;
    public event Action? DruckenGewuenscht;
    public event Action? AktualisierenGewuenscht;

    /// <summary>Startseite umschalten – meldet den gewählten Wert.</summary>
    public event Action<string>? SchwerpunktGewaehlt;

    /// <summary>
    /// Null until the first Anzeigen call; while null, SchwerpunktAnwenden sets card visibility but
    /// leaves the tiles alone.
    /// </summary>
    public UebersichtDaten? Daten { get; private set; }
    public ArbeitsplatzDaten? Persoenlich { get; private set; }

    /// <summary>Die gewählte Startseite ("" = alles).</summary>
    private string _schwerpunkt = "";

    public PdlUebersicht()
    {
        InitializeComponent();
        // Both assigning ItemsSource and setting SelectedIndex can raise SelectionChanged, so the
        // flag must already be set.
        _wahlSetzen = true;
        SchwerpunktWahl.ItemsSource = Startseiten.Alle
            .Select(s => new SchwerpunktEintrag { Wert = s.Wert, Text = s.Anzeige })
            .ToList();
        SchwerpunktWahl.SelectedIndex = 0; // Gesamtübersicht, bis der Benutzer anmeldet
        _wahlSetzen = false;
    }

    /// <summary>Persönlicher Teil der Übersicht: Startseite des Benutzers, Aufgaben,
    /// Nachrichten, Ereignisse des Tages und Online-Anzeige; danach wird die
    /// gewählte Startseite angewendet.</summary>
    public void ArbeitsplatzAnzeigen(ArbeitsplatzDaten daten)
    {
        Persoenlich = daten;
        // A missing start page becomes "", the value that keeps all tiles. It is stored before the
        // selection changes, so the filter follows it even if no combo entry matches.
        _schwerpunkt = daten.Startseite ?? "";
        _wahlSetzen = true;
        // If no entry has this Wert, the current selection stays, and the combo can then show
        // another entry than the one _schwerpunkt filters by.
        SchwerpunktWahl.SelectedItem =
            (SchwerpunktWahl.ItemsSource as List<SchwerpunktEintrag>)?.FirstOrDefault(
                e => e.Wert == _schwerpunkt) ?? SchwerpunktWahl.SelectedItem;
        // The start page can be changed only when MitBenutzer is true.
        SchwerpunktWahl.IsEnabled = daten.MitBenutzer;
        _wahlSetzen = false;

        AufgabenTitel.Text = daten.MitBenutzer ? "Meine Aufgaben" : "Offene Aufgaben";
        // Without a user the count of all open tasks is shown instead, e.g. AlleOffen = 3 gives "3
        // offen".
        AufgabenText.Text = daten.MitBenutzer
            ? daten.AufgabenText
            : $"{daten.AlleOffen} offen"; // ohne Benutzer: offene Aufgaben im Betrieb
        AufgabenListe.ItemsSource = daten.MeineAufgaben;

        NachrichtenText.Text = daten.NachrichtenText;
        // The keys "Orange" and "TextGrau" must be resolvable from this control or the
        // application, otherwise FindResource throws.
        NachrichtenText.Foreground = daten.Ungelesen > 0
            ? (Brush)FindResource("Orange")
            : (Brush)FindResource("TextGrau");
        NachrichtenText.FontWeight = daten.Ungelesen > 0
            ? FontWeights.SemiBold : FontWeights.Normal;
        NachrichtenListe.ItemsSource = daten.Nachrichten;

        // Ereignisse des Tages
        EreignisListe.ItemsSource = daten.HeuteWichtig;
        KeinEreignisText.Visibility = Sichtbar(daten.HeuteWichtig.Count == 0);
        OnlineText.Text = daten.Online;
        OnlineText.Visibility = Sichtbar(!string.IsNullOrEmpty(daten.Online));
        // Runs last so the tour list and the driverless-tours button reflect both the new start
        // page and the new Persoenlich.
        SchwerpunktAnwenden();
    }

    /// <summary>Je Startseite Karten ein- oder ausblenden und die
    /// Kennzahlen filtern. Touren ohne Fahrer erscheinen außerhalb der
    /// Tourenplanung als Knopf.</summary>
    private void SchwerpunktAnwenden()
    {
        var ansicht = _schwerpunkt ?? "";
        var tour = ansicht == Startseiten.Tourenplanung;
        var p = Persoenlich;
        // Die heutigen Touren nur in der Tourenplanung
        TourenTitel.Visibility = Sichtbar(tour && p != null && p.TourenHeute.Count > 0);
        TourenListe.Visibility = TourenTitel.Visibility;
        TourenListe.ItemsSource = p?.TourenHeute;
        TourenOffenKnopf.Visibility = Sichtbar(!tour && p != null && p.TourenOffen > 0);
        TourenOffenText.Text = p == null ? "" :
            $"{p.TourenOffen} Tour(en) heute ohne Fahrer – Besetzung öffnen";
        // Karten je Startseite
        FristenKarte.Visibility = Sichtbar(ansicht != Startseiten.Tourenplanung);
        NichtDaKarte.Visibility = Sichtbar(ansicht != Startseiten.Abrechnung);
        AktenKarte.Visibility = Sichtbar(ansicht != Startseiten.Tourenplanung);
        // Tiles need Daten; Anzeigen calls this method again once data arrives.
        if (Daten == null) return;
        // "" and any unlisted value give null, meaning all tiles. Otherwise a whitelist of
        // targets: on Abrechnung only tiles whose Ziel is TourenplanHeute, Hinweise, Patienten or
        // Abrechnung remain, in their Kennzahlen order.
        UebersichtZiel[]? ziele = ansicht switch
        {
            Startseiten.Tourenplanung => new[]
            {
                UebersichtZiel.TourenplanHeute, UebersichtZiel.TourenplanMorgen,
                UebersichtZiel.Dienstplan, UebersichtZiel.Hinweise,
            },
            Startseiten.Abrechnung => new[]
            {
                UebersichtZiel.TourenplanHeute, UebersichtZiel.Hinweise,
                UebersichtZiel.Patienten, UebersichtZiel.Abrechnung,
            },
            Startseiten.Verwaltung => new[]
            {
                UebersichtZiel.Hinweise, UebersichtZiel.Patienten,
                UebersichtZiel.Dienstplan, UebersichtZiel.Abrechnung,
            },
            _ => null,
        };
        KachelListe.ItemsSource = ziele == null
            ? Daten.Kennzahlen
            : Daten.Kennzahlen.Where(k => ziele.Contains(k.Ziel)).ToList();
    }

    // ----- Startseite umschalten -----

    public sealed class SchwerpunktEintrag
    {
        /// <summary>
        /// Wert is compared with _schwerpunkt and reported; Text is what the combo shows through
        /// DisplayMemberPath.
        /// </summary>
        public string Wert { get; init; } = "";
        public string Text { get; init; } = "";
    }

    private void Schwerpunkt_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Also returns when the selection is cleared and SelectedItem is null.
        if (_wahlSetzen || SchwerpunktWahl.SelectedItem is not SchwerpunktEintrag wahl) return;
        _schwerpunkt = wahl.Wert;
        SchwerpunktAnwenden();
        SchwerpunktGewaehlt?.Invoke(wahl.Wert);
    }

    // ----- Aufgaben, Nachrichten, Ereignisse, Touren -----

    private void Aufgabe_Click(object sender, RoutedEventArgs e)
    {
        // Rows without a Termin do nothing.
        if (Eintrag<AufgabeZeile>(sender)?.Termin is { } t) AufgabeGewaehlt?.Invoke(t);
    }
    private void AufgabeErledigt_Click(object sender, RoutedEventArgs e)
    {
        if (Eintrag<AufgabeZeile>(sender)?.Termin is { } t) AufgabeErledigt?.Invoke(t);
    }
    /// <summary>
    /// Passes null through a non-nullable signature, so AufgabeGewaehlt handlers receive null for a
    /// new task and a Termin for an existing one.
    /// </summary>
    private void NeueAufgabe_Click(object sender, RoutedEventArgs e) =>
        AufgabeGewaehlt?.Invoke(null!);
    private void AlleAufgaben_Click(object sender, RoutedEventArgs e) => AufgabenGewuenscht?.Invoke();
    /// <summary>
    /// Clicking a message and "Alle" both raise false; only NeueNachricht passes true, and the
    /// clicked message itself is not passed.
    /// </summary>
    private void Nachricht_Click(object sender, RoutedEventArgs e) => NachrichtenGewuenscht?.Invoke(false);
    private void NeueNachricht_Click(object sender, RoutedEventArgs e) => NachrichtenGewuenscht?.Invoke(true);
    private void AlleNachrichten_Click(object sender, RoutedEventArgs e) =>
        NachrichtenGewuenscht?.Invoke(false);
    private void Ereignis_Click(object sender, RoutedEventArgs e)
    {
        if (Eintrag<Ereignis>(sender) is { } ereignis) EreignisGewaehlt?.Invoke(ereignis);
    }
    /// <summary>
    /// Wired to both the driverless-tours button and every tour row; no tour is passed.
    /// </summary>
    private void TourenHeute_Click(object sender, RoutedEventArgs e) => TourenHeuteGewuenscht?.Invoke();

    public event Action<Termin>? AufgabeGewaehlt;
    public event Action<Termin>? AufgabeErledigt;
    public event Action? AufgabenGewuenscht;
    public event Action<bool>? NachrichtenGewuenscht;
    public event Action<Ereignis>? EreignisGewaehlt;
    public event Action? TourenHeuteGewuenscht;

    public void Anzeigen(UebersichtDaten daten)
    {
        // Stored first because SchwerpunktAnwenden at the end reads Daten to filter the tiles.
        Daten = daten;
        GrussText.Text = daten.Gruss;
        // Day and month names follow the current culture; a Stand of 14:05 ends in "· Stand 14:05
        // Uhr".
        DatumText.Text = $"{daten.Stand:dddd, dd. MMMM yyyy} · Stand {daten.Stand:HH:mm} Uhr";

        SicherungText.Text = daten.SicherungText;
        // Sicherungs-Banner bei einer Warnung hervorheben
        SicherungBanner.Background = daten.SicherungWarnung ? WarnGrund : GutGrund;
        SicherungBanner.BorderBrush = daten.SicherungWarnung ? WarnRand : GutRand;
        SicherungText.Foreground = daten.SicherungWarnung ? WarnText : GutText;
        SicherungText.FontWeight = daten.SicherungWarnung ? FontWeights.SemiBold : FontWeights.Normal;
        // In a warning the dot takes the orange border colour, otherwise the grey text colour.
        SicherungSymbol.Foreground = daten.SicherungWarnung ? WarnRand : GutText;

        // The unfiltered list is set here and replaced by the filtered copy in SchwerpunktAnwenden
        // at the end of this method.
        KachelListe.ItemsSource = daten.Kennzahlen;

        HinweisListe.ItemsSource = daten.Wichtigste;
        // Unterwegs-Karte nur, wenn Einträge vorliegen
        UnterwegsListeAnzeige.ItemsSource = daten.Unterwegs;
        UnterwegsKarte.Visibility = Sichtbar(daten.Unterwegs.Count > 0);
        UnterwegsStand.Text = $"Stand {daten.Stand:HH:mm} Uhr · neu, sobald vom Handy etwas kommt";
        KeineHinweiseText.Visibility = Sichtbar(daten.Wichtigste.Count == 0);
        // E.g. WeitereHinweise = 4 gives "… und 4 weitere – …"; at 0 the line is empty and
        // collapsed.
        WeitereHinweiseText.Text = daten.WeitereHinweise > 0
            ? $"… und {daten.WeitereHinweise} weitere – alle stehen rechts in der Patientenansicht."
            : "";
        WeitereHinweiseText.Visibility = Sichtbar(daten.WeitereHinweise > 0);

        FristenUntertitel.Text = "Nächste 14 Tage und Überfälliges. " +
                                 "Ein Klick öffnet die Akte.";
        FristListe.ItemsSource = daten.Fristen;
        KeineFristenText.Visibility = Sichtbar(daten.Fristen.Count == 0);
        WeitereFristenText.Text = daten.WeitereFristen > 0
            ? $"… und {daten.WeitereFristen} weitere (siehe Ausdruck)."
            : "";
        WeitereFristenText.Visibility = Sichtbar(daten.WeitereFristen > 0);

        // Abwesende Mitarbeiter, höchstens sechs Dienstplanlücken, abwesende Patienten
        MitarbeiterAbwesendListe.ItemsSource = daten.MitarbeiterAbwesend;
        KeineMitarbeiterText.Visibility = Sichtbar(daten.MitarbeiterAbwesend.Count == 0);
        // At most six gaps are listed while the title shows for any count; with nine gaps, six
        // rows appear and the other three are not mentioned.
        LueckenListe.ItemsSource = daten.DienstplanLuecken.Take(6).ToList();
        LueckenTitel.Visibility = Sichtbar(daten.DienstplanLuecken.Count > 0);
        PatientenAbwesendListe.ItemsSource = daten.PatientenAbwesend;
        KeinePatientenText.Visibility = Sichtbar(daten.PatientenAbwesend.Count == 0);
        // Stand der Akten und offene Punkte
        AktenText.Text = daten.AktenText;
        // The ProgressBar keeps its default range of 0 to 100, so AktenAnteil is read on that
        // scale.
        AktenBalken.Value = daten.AktenAnteil;
        PunkteListe.ItemsSource = daten.OffenePunkte;
        // The "all complete" line needs at least one record; with AktenGesamt = 0 neither it nor
        // any open item is shown.
        AktenAllesText.Visibility = Sichtbar(daten.AktenGesamt > 0 && daten.OffenePunkte.Count == 0);
        SchwerpunktAnwenden();
    }

    /// <summary>
    /// Collapsed, not Hidden, so hidden parts take no space in the stacked layout.
    /// </summary>
    private static Visibility Sichtbar(bool ja) => ja ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Buttons in an ItemTemplate inherit their row item as DataContext; a sender that is not a
    /// FrameworkElement or an item of another type gives null, and the handlers then do nothing.
    /// </summary>
    private static T? Eintrag<T>(object sender) where T : class =>
        (sender as FrameworkElement)?.DataContext as T;

    // ----- Klicks -----

    private void Kachel_Click(object sender, RoutedEventArgs e)
    {
        if (Eintrag<Kennzahl>(sender) is { } kennzahl) ZielGewaehlt?.Invoke(kennzahl.Ziel);
    }

    private void Hinweis_Click(object sender, RoutedEventArgs e)
    {
        if (Eintrag<Hinweis>(sender) is { } hinweis) HinweisGewaehlt?.Invoke(hinweis);
    }

    private void Frist_Click(object sender, RoutedEventArgs e)
    {
        // Deadlines without a patient are ignored; the deadline's Bereich goes along with the
        // patient.
        if (Eintrag<FristEintrag>(sender) is { Patient: { } p } eintrag)
            PatientGewaehlt?.Invoke(p, eintrag.Bereich);
    }

    // Abwesender Patient: direkt zum Patienten
    private void AbwesendPatient_Click(object sender, RoutedEventArgs e)
    {
        if (Eintrag<AbwesendEintrag>(sender) is { Patient: { } p })
            PatientGewaehlt?.Invoke(p, Pruefer.ReiterAbwesenheiten);
    }

    private void Punkt_Click(object sender, RoutedEventArgs e)
    {
        // A null or empty Patienten list is ignored; otherwise only the first patient is opened.
        if (Eintrag<OffenerPunkt>(sender) is { Patienten.Count: > 0 } punkt)
            PatientGewaehlt?.Invoke(punkt.Patienten[0], punkt.Bereich);
    }

    /// <summary>Dienstplanlücke: zum Dienstplan.</summary>
    private void Luecke_Click(object sender, RoutedEventArgs e) =>
        ZielGewaehlt?.Invoke(UebersichtZiel.Dienstplan);

    /// <summary>Unterwegs: zum heutigen Tourenplan.</summary>
    private void Unterwegs_Click(object sender, RoutedEventArgs e) =>
        ZielGewaehlt?.Invoke(UebersichtZiel.TourenplanHeute);

    /// <summary>
    /// Neither reloading nor printing happens in this control; both buttons only raise their event.
    /// </summary>
    private void Aktualisieren_Click(object sender, RoutedEventArgs e) => AktualisierenGewuenscht?.Invoke();
    private void Drucken_Click(object sender, RoutedEventArgs e) => DruckenGewuenscht?.Invoke();

    /// <summary>Klick auf das Sicherungs-Banner.</summary>
    public event Action? SicherungGewuenscht;

    private void Sicherung_Click(object sender, RoutedEventArgs e) => SicherungGewuenscht?.Invoke();

    private static Brush Pinsel(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush unmodifiable, which lets one static instance be shared by every
        // control and thread.
        brush.Freeze();
        return brush;
    }
}
