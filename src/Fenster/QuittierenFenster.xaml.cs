/*
 * Shows a planned tour visit for confirmation and, on save, turns the edited times, the ticked
 * service rows and the signature into a Durchfuehrung in Ergebnis. The constructor builds one
 * ticked checkbox plus a hidden reason box per service row, taken from the billing codes or, when
 * those yield none, from the service text; _nachNummern remembers which source was used.
 * Speichern_Click runs its checks in a fixed order, and any failed check or declined question
 * returns with Ergebnis still null and the window open. Only when every check passes does it drop
 * skipped codes from billing, prefix the remark and close the dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Quittierung eines Pflegeeinsatzes: Leistungen und Dauer gegenzeichnen.
/// </summary>
public partial class QuittierenFenster : Window
{
    /// <summary>
    /// Stays null until Speichern_Click passes every check, so a caller can read it after the
    /// dialog returns true.
    /// </summary>
    public Durchfuehrung? Ergebnis { get; private set; }

    private readonly TourEinsatz _einsatz;
    /// <summary>
    /// The first element holds the row's number or text line, not the catalog description, so
    /// messages and remarks show that value.
    /// </summary>
    private readonly List<(string Nummer, CheckBox Haken, TextBox Grund)> _punkte = [];
    /// <summary>
    /// True when rows came from billing codes; only then is the billing field filtered on save.
    /// </summary>
    private bool _nachNummern;

    public QuittierenFenster(TourEinsatz einsatz, AbrechnungsEinstellungen? abrechnung = null)
    {
        // Must run first: LeistungenAufbauen adds rows to LeistungsListe, which exists only after
        // this call.
        InitializeComponent();
        _einsatz = einsatz;

        LeistungenAufbauen(abrechnung);

        KopfText.Text = $"{einsatz.PatientName} · {einsatz.Datum:dddd, dd.MM.yyyy} · {einsatz.MitarbeiterName}";
        BeginnFeld.Text = einsatz.Uhrzeit;
        // The start is shown as the stored text, while the end is formatted via Zeit.Text; both
        // are parsed again on save.
        EndeFeld.Text = Zeit.Text(einsatz.Ende);
        LeistungFeld.Text = einsatz.Leistung;
        AbrechnungFeld.Text = einsatz.Besuch?.Abrechnung ?? "";

        // Stift in Marineblau – wirkt auf Papier und im Feld gleich.
        Unterschrift.DefaultDrawingAttributes = new DrawingAttributes
        {
            Color = Color.FromRgb(26, 42, 108),
            Width = 2.5,
            Height = 2.5,
            FitToCurve = true
        };
    }

    /// <summary>
    /// Nach Nummern, wenn die Schlüssel im Leistungskatalog bekannt sind –
    /// dann kommt im Klartext mit, was dahintersteckt. Sonst zeilenweise
    /// nach dem Leistungstext.
    /// </summary>
    private void LeistungenAufbauen(AbrechnungsEinstellungen? abrechnung)
    {
        // If the billing codes yield no numbers, the same call is applied to the service text
        // instead.
        var nummern = Leistungskatalog.Nummern(_einsatz.Besuch?.Abrechnung);

        _nachNummern = nummern.Count > 0;
        var zeilen = _nachNummern
            ? nummern
            : Leistungskatalog.Nummern(_einsatz.Besuch?.Leistung);

        foreach (var nummer in zeilen)
        {
            // A description is looked up only for code rows with settings passed in; a missing
            // catalog entry leaves just the number.
            var bezeichnung = _nachNummern && abrechnung is not null
                ? Leistungskatalog.Finden(abrechnung, nummer)?.Bezeichnung ?? ""
                : "";

            // Standardmäßig angekreuzt – wer nichts tut, bestätigt, dass der
            // geplante Einsatz stattfand. Was nicht stattfand, muss man
            // bewusst aus dem Haken nehmen; sonst kann es niemand mehr
            // begründen.
            var haken = new CheckBox
            {
                IsChecked = true,
                Margin = new Thickness(0, 4, 0, 0),
                Content = new TextBlock
                {
                    Text = string.IsNullOrEmpty(bezeichnung)
                        ? nummer
                        : $"{nummer}  {bezeichnung}",
                    TextWrapping = TextWrapping.Wrap
                }
            };

            // Starts collapsed because the row starts ticked.
            var grund = new TextBox
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(24, 4, 0, 6),
                ToolTip = "Warum nicht erbracht? z. B. „Patient lehnt ab“, „schläft“, „Material fehlt“"
            };
            grund.SetResourceReference(StyleProperty, "Eingabe");
            // Grund nur, wenn nicht erbracht – Pflicht für die Abrechnung.
            haken.Checked += (_, _) => grund.Visibility = Visibility.Collapsed;
            // Re-ticking only hides the box and keeps its text; that text is ignored because save
            // reads reasons from unticked rows only.
            haken.Unchecked += (_, _) =>
            {
                grund.Visibility = Visibility.Visible;
                grund.Focus();
            };

            // Adding checkbox then reason box keeps each reason directly under its service.
            LeistungsListe.Children.Add(haken);
            LeistungsListe.Children.Add(grund);
            _punkte.Add((nummer, haken, grund));
        }

        // With no rows, _punkte stays empty, so the save checks on skipped services never trigger.
        if (_punkte.Count == 0)
        {
            LeistungsListe.Children.Add(new TextBlock
            {
                Text = "Für diesen Einsatz sind keine einzelnen Leistungen hinterlegt.",
                Foreground = Brushes.Gray
            });
        }
    }

    private void Loeschen_Click(object sender, RoutedEventArgs e) => Unterschrift.Strokes.Clear();

    private void OhneUnterschrift_Changed(object sender, RoutedEventArgs e)
    {
        // Das Grundfeld ist nur offen, wenn ohne Unterschrift gespeichert
        // werden soll.
        GrundFeld.IsEnabled = OhneUnterschriftBox.IsChecked == true;
        // Disabling does not clear the text; save uses it only while the box is ticked.
        if (GrundFeld.IsEnabled) GrundFeld.Focus();
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        if (!Zeit.Lesen(BeginnFeld.Text, out var beginn) || !Zeit.Lesen(EndeFeld.Text, out var ende))
        {
            MessageBox.Show(this, "Bitte Beginn und Ende als Uhrzeit eingeben (z. B. 07:30).",
                "Uhrzeit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Equal times pass, so a zero-length visit is accepted.
        if (ende < beginn)
        {
            MessageBox.Show(this, "Das Ende liegt vor dem Beginn.",
                "Uhrzeit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Any state other than true, including null, counts as not delivered.
        var nichtErbracht = _punkte.Where(p => p.Haken.IsChecked != true).ToList();

        // Jede nicht erbrachte Leistung braucht einen Grund – sonst kann die
        // Kasse sie schlicht streichen, ohne dass belegt ist, warum.
        var ohneGrund = nichtErbracht.Where(p => (p.Grund.Text ?? "").Trim().Length < 3).ToList();
        if (ohneGrund.Count > 0)
        {
            MessageBox.Show(this,
                "Bitte für jede nicht erbrachte Leistung den Grund eintragen:\n\n" +
                string.Join("\n", ohneGrund.Select(p => "• " + p.Nummer)),
                "Grund fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            ohneGrund[0].Grund.Focus();
            return;
        }

        // Nichts angehakt, obwohl Leistungen in der Liste standen → der
        // Einsatz fand womöglich gar nicht statt. Dann gehört er im
        // Tourenplan gestrichen, nicht quittiert.
        if (_punkte.Count > 0 && nichtErbracht.Count == _punkte.Count &&
            MessageBox.Show(this,
                "Keine der Leistungen erbracht?\n\n" +
                "Wenn der Einsatz gar nicht stattgefunden hat, bitte im Tourenplan " +
                "„Einsatz streichen“.\n\nTrotzdem so quittieren?",
                "Nichts erbracht", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Nicht erbrachte Leistungen mit Grund in die Bemerkung – so ist
        // später sofort klar, warum eine Position weniger gekommen ist.
        var nichtErbrachtTexte = nichtErbracht
            .Select(p => $"{p.Nummer} ({p.Grund.Text.Trim()})")
            .ToList();

        // Abrechnung nur noch für das, was auch wirklich stattfand.
        var nichtErbrachtSchluessel = new HashSet<string>(
            nichtErbracht.Select(p => Leistungskatalog.Schluessel(p.Nummer)));

        var abrechnung = (AbrechnungFeld.Text ?? "").Trim();
        // Filters the field as currently edited, not the original codes, and rejoins with " + ":
        // if it yields X, Y and Z and Y was unticked, the result is "X + Z". If every code was
        // skipped it becomes empty; in text mode the field is kept as typed.
        if (_nachNummern && nichtErbrachtSchluessel.Count > 0)
        {
            abrechnung = string.Join(" + ", Leistungskatalog
                .Nummern(abrechnung)
                .Where(n => !nichtErbrachtSchluessel.Contains(Leistungskatalog.Schluessel(n))));
        }

        var bemerkung = (BemerkungFeld.Text ?? "").Trim();
        if (nichtErbrachtTexte.Count > 0)
        {
            // The user's note follows the list: "Nicht erbracht: X (schläft) · note".
            bemerkung = "Nicht erbracht: " + string.Join("; ", nichtErbrachtTexte)
                + (bemerkung.Length > 0 ? " · " + bemerkung : "");
        }

        // Ohne Unterschrift speichert nur mit nachvollziehbarem Grund –
        // der Haken allein reicht nicht.
        bool ohne = OhneUnterschriftBox.IsChecked == true;
        var grund = (GrundFeld.Text ?? "").Trim();
        // Unlike service reasons, any non-empty text suffices here.
        if (ohne && grund.Length == 0)
        {
            MessageBox.Show(this,
                "Bitte kurz den Grund eintragen, warum der Patient nicht unterschreiben kann.",
                "Grund fehlt", MessageBoxButton.OK, MessageBoxImage.Information);
            GrundFeld.Focus();
            return;
        }

        // Exported at the canvas's current size; with "ohne" ticked no image is made and the value
        // is empty.
        var unterschrift = ohne ? "" : Bilder.UnterschriftAlsPng(
            Unterschrift.Strokes,
            Unterschrift.ActualWidth,
            Unterschrift.ActualHeight);

        // An empty image without "ohne" is saved only after Yes, then with no reason stored.
        if (!ohne && unterschrift.Length == 0 &&
            MessageBox.Show(this,
                "Es wurde nicht unterschrieben. Trotzdem ohne Unterschrift speichern?\n\n" +
                "(Die Abrechnungs-Prüfung meldet das später.)",
                "Keine Unterschrift", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Datum drops the time part; a visit without staff gets Guid.Empty and the session name,
        // and a blank service field falls back to the planned service.
        Ergebnis = new Durchfuehrung
        {
            Datum = _einsatz.Datum.Date,
            PatientId = _einsatz.Patient.Id,
            BesuchId = _einsatz.Besuch.Id,
            MitarbeiterId = _einsatz.Mitarbeiter?.Id ?? Guid.Empty,
            Mitarbeiter = _einsatz.Mitarbeiter?.Name ?? Sitzung.Name,
            Leistung = string.IsNullOrWhiteSpace(LeistungFeld.Text) ? _einsatz.Leistung : LeistungFeld.Text.Trim(),
            Kostentraeger = _einsatz.Kostentraeger,
            Abrechnung = abrechnung,
            Beginn = Zeit.Text(beginn),
            Ende = Zeit.Text(ende),
            Bemerkung = bemerkung,
            NichtErbracht = string.Join("; ", nichtErbrachtTexte),
            Unterschrift = unterschrift,
            OhneUnterschriftGrund = ohne ? grund : "",
            Erfasst = DateTime.Now,
            ErfasstVon = Sitzung.Name
        };
        // Closes the dialog with a true result; Ergebnis is already set at this point.
        DialogResult = true;
    }
}
