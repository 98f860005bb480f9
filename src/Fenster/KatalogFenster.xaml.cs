/*
 * Edits a working copy of the billing settings in the grid and the side form, and writes it back
 * to the shared data only when Speichern_Click passes every check. The constructor deep-copies
 * daten.Abrechnung, binds its catalogue to the grid and fills the text boxes, so all edits land in
 * that copy. Each button action first commits any pending grid edit through TabelleUebernehmen.
 * The point value is pushed onto every catalogue row whenever it changes. Saving replaces
 * daten.Abrechnung with the copy, logs the change, runs the supplied save action and closes the
 * dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;
using PflegeApp.Druck;

namespace PflegeApp.Fenster;

/// <summary>Leistungskatalog: Anspruch, Standardwerte und Abrechnungsregeln.</summary>
public partial class KatalogFenster : Window
{
    /// <summary>
    /// Live data. Its Abrechnung is replaced only on save, and its invoices set the lower bound for
    /// the next invoice number.
    /// </summary>
    private readonly Datenbestand _daten;
    private readonly Action _speichern;
    /// <summary>
    /// Working copy bound to the grid and form, so closing without saving leaves _daten untouched.
    /// </summary>
    private readonly AbrechnungsEinstellungen _kopie;
    /// <summary>
    /// Point value currently applied to every row. It can differ from _kopie.Punktwert, which is
    /// only set on save.
    /// </summary>
    private decimal _punktwert;

    /// <summary>
    /// German formatting for every shown number, e.g. 1234.5 with N2 shows as "1.234,50".
    /// </summary>
    private static readonly CultureInfo Deutsch = new CultureInfo("de-DE");

    public KatalogFenster(Datenbestand daten, Action speichern)
    {
        InitializeComponent();
        _daten = daten;
        _speichern = speichern;
        _kopie = Kopieren(daten.Abrechnung);
        _punktwert = _kopie.Punktwert;

        // Each row holds its own point value, so it is set on every row here and again when the
        // field changes, after samples are added, and on new rows.
        foreach (var l in _kopie.Katalog) l.Punktwert = _punktwert;

        Leistungskatalog.StandardwerteSetzen(_kopie.Katalog);
        KatalogGrid.ItemsSource = _kopie.Katalog;

        // Four decimals, e.g. 0.05 shows as "0,0500".
        PunktwertFeld.Text = _kopie.Punktwert.ToString("0.0000", Deutsch);
        StandText.Text = "Gesetzliche Beträge, Stand " + _kopie.BetraegeStand
                         + ". Bei Änderungen hier anpassen.";

        Sach2.Text = Betrag(_kopie.SachleistungPg2);
        Sach3.Text = Betrag(_kopie.SachleistungPg3);
        Sach4.Text = Betrag(_kopie.SachleistungPg4);
        Sach5.Text = Betrag(_kopie.SachleistungPg5);
        Tag2.Text = Betrag(_kopie.TagespflegePg2);
        Tag3.Text = Betrag(_kopie.TagespflegePg3);
        Tag4.Text = Betrag(_kopie.TagespflegePg4);
        Tag5.Text = Betrag(_kopie.TagespflegePg5);
        EntlastungFeld.Text = Betrag(_kopie.Entlastungsbetrag);
        // Shows the percent without trailing zeros: 10 as "10", 10.5 as "10,5".
        ZuzahlungProzentFeld.Text = _kopie.ZuzahlungProzent.ToString("0.##", Deutsch);
        GebuehrFeld.Text = Betrag(_kopie.Verordnungsgebuehr);
        ZuzahlungTageFeld.Text = _kopie.ZuzahlungTage.ToString();

        PraefixFeld.Text = _kopie.RechnungsPraefix;
        NummerFeld.Text = _kopie.NaechsteNummer.ToString();
        ZielFeld.Text = _kopie.ZahlungszielTage.ToString();
        InhaberFeld.Text = _kopie.Kontoinhaber;
        IbanFeld.Text = _kopie.Iban;
        BicFeld.Text = _kopie.Bic;
        BankFeld.Text = _kopie.Bank;
        SteuerFeld.Text = _kopie.Steuerhinweis;

        BeispielWarnungAnzeigen();
    }

    private static string Betrag(decimal wert) => wert.ToString("N2", Deutsch);

    /// <summary>Arbeits-Kopie (tiefe Kopie über Serialisierung) – nichts ist gespeichert, bis wir es wollen.</summary>
    private static AbrechnungsEinstellungen Kopieren(AbrechnungsEinstellungen quelle)
    {
        // A null source and a null result from deserializing both fall back to a fresh default
        // object. Only what System.Text.Json serializes is carried over.
        var kopie = JsonSerializer.Deserialize<AbrechnungsEinstellungen>(
            JsonSerializer.Serialize(quelle ?? new AbrechnungsEinstellungen())) ?? new AbrechnungsEinstellungen();
        // A missing catalogue becomes an empty one, so the grid binding and the loops over Katalog
        // never meet null.
        kopie.Katalog ??= new ObservableCollection<KatalogLeistung>();
        return kopie;
    }

    /// <summary>Zeigt die Warnung, solange noch eine Beispiel-Leistung mit unverändertem Wert im Katalog steht.</summary>
    private void BeispielWarnungAnzeigen()
    {
        // Keyed by Schluessel(Kuerzel), the same key the duplicate check uses. ToDictionary throws
        // if two samples share a key.
        var beispiel = Leistungskatalog.Beispiel().ToDictionary(l => Leistungskatalog.Schluessel(l.Kuerzel));
        // A row counts as an untouched sample only while both Wert and Art equal the sample's.
        // Changing either one hides the warning for that row.
        bool unveraendert = _kopie.Katalog.Any(l =>
            beispiel.TryGetValue(Leistungskatalog.Schluessel(l.Kuerzel), out var b) && b.Wert == l.Wert && b.Art == l.Art);
        BeispielWarnung.Visibility = unveraendert ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Neu_Initialisieren(object sender, InitializingNewItemEventArgs e)
    {
        // New grid rows start with the current point value instead of none.
        if (e.NewItem is KatalogLeistung l)
        {
            l.Punktwert = _punktwert;
        }
    }

    private void Punktwert_LostFocus(object sender, RoutedEventArgs e)
    {
        // schon beim Verlassen auf den eingegebenen Wert umrechnen, nicht erst beim Speichern
        if (!Geld.Lesen(PunktwertFeld.Text, out decimal wert) || wert < 0) return;
        // Reached only for a readable value of at least 0. Otherwise the previous point value
        // stays, and Speichern_Click reports the field later.
        _punktwert = wert;
        foreach (var l in _kopie.Katalog) l.Punktwert = wert;
    }

    private void Beispiel_Click(object sender, RoutedEventArgs e)
    {
        // Commits pending edits first, so BeispielErgaenzen sees the grid's current rows.
        TabelleUebernehmen();
        int anzahl = Leistungskatalog.BeispielErgaenzen(_kopie);
        // Rows just added get the point value too. anzahl is the number added, and it is 0 when
        // all samples are already present.
        foreach (var l in _kopie.Katalog) l.Punktwert = _punktwert;
        BeispielWarnungAnzeigen();
        MessageBox.Show(this, anzahl == 0
                ? "Alle Beispiel-Leistungen stehen schon im Katalog."
                : $"{anzahl} Beispiel-Leistung(en) ergänzt. Bitte die Preise prüfen und anpassen – sie sind erfunden.",
            "Leistungskatalog", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Drucken_Click(object sender, RoutedEventArgs e)
    {
        TabelleUebernehmen();
        // Applies the field text even if the field never lost focus, so the preview uses what is
        // typed.
        Punktwert_LostFocus(this, new RoutedEventArgs());
        var kopie = Kopieren(_kopie);   // Vorschau nutzt die gerade eingetragenen Preise, ohne schon zu speichern
        // Needed because _kopie.Punktwert still holds the value from opening until save.
        kopie.Punktwert = _punktwert;
        new DruckVorschauFenster(Vorlagen.Preisliste(kopie, _daten.Einrichtung), "Preisliste",
                                 null, _daten, _speichern, false) { Owner = this }.ShowDialog();
    }

    private void TabelleUebernehmen()
    {
        try
        {
            // Commits the cell first, then the row, so a cell still in edit mode reaches the bound
            // item before the row is committed.
            KatalogGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            KatalogGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException)
        {
            // If committing fails, the pending edit is discarded rather than kept.
            KatalogGrid.CancelEdit();
        }
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        TabelleUebernehmen();

        // Katalog prüfen: jede Nr. nur einmal
        var vergeben = new HashSet<string>();
        // The loop stops at the first problem and shows a message, so nothing reaches _daten. Rows
        // already passed may by then have had Kostentraeger or Art reset in the copy.
        foreach (var l in _kopie.Katalog)
        {
            // Rows with neither a number nor a name are skipped here and removed below.
            if (string.IsNullOrWhiteSpace(l.Kuerzel) && string.IsNullOrWhiteSpace(l.Bezeichnung)) continue;   // leere Zeile
            if (string.IsNullOrWhiteSpace(l.Kuerzel))
            {
                Fehler("Die Leistung „" + l.Bezeichnung + "“ hat keine Nr."); return;
            }
            // Duplicates are compared by Schluessel(Kuerzel), not by the raw text.
            if (!vergeben.Add(Leistungskatalog.Schluessel(l.Kuerzel)))
            {
                Fehler($"Die Nr. „{l.Kuerzel}“ kommt mehrmals vor. Jede Nr. darf nur einmal vorkommen."); return;
            }
            if (l.Wert < 0)
            {
                Fehler($"„{l.Kuerzel}“: Der Wert darf nicht negativ sein."); return;
            }
            // An unknown payer or billing type is replaced by a default rather than rejected.
            if (!Listen.Kostentraeger.Contains(l.Kostentraeger)) l.Kostentraeger = "Pflegekasse (SGB XI)";
            if (!Abrechnungsarten.Alle.Contains(l.Art)) l.Art = "Pauschale (€)";
        }
        // ToList takes a snapshot, so removing rows does not change the collection while it is
        // being enumerated.
        foreach (var l in _kopie.Katalog.Where(l => string.IsNullOrWhiteSpace(l.Kuerzel) && string.IsNullOrWhiteSpace(l.Bezeichnung)).ToList())
            _kopie.Katalog.Remove(l);   // vollständig leere Zeilen entfernen

        // Zahlen dieses Fensters prüfen
        if (!Lesen(PunktwertFeld, "Punktwert", out decimal punktwert)) return;
        // Short-circuits: the first unreadable field shows its message and stops the save.
        if (!Lesen(Sach2, "Sachleistung PG 2", out decimal s2) || !Lesen(Sach3, "Sachleistung PG 3", out decimal s3) ||
            !Lesen(Sach4, "Sachleistung PG 4", out decimal s4) || !Lesen(Sach5, "Sachleistung PG 5", out decimal s5)) return;
        if (!Lesen(Tag2, "Tagespflege PG 2", out decimal t2) || !Lesen(Tag3, "Tagespflege PG 3", out decimal t3) ||
            !Lesen(Tag4, "Tagespflege PG 4", out decimal t4) || !Lesen(Tag5, "Tagespflege PG 5", out decimal t5)) return;
        if (!Lesen(EntlastungFeld, "Entlastungsbetrag", out decimal entlastung)) return;
        if (!Lesen(ZuzahlungProzentFeld, "Zuzahlung Prozent", out decimal zuzahlung)) return;
        if (!Lesen(GebuehrFeld, "Gebühr je Verordnung", out decimal gebuehr)) return;
        // Bounds are inclusive, e.g. 366 days is allowed, while 0 is refused as an invoice number.
        if (!Ganzzahl(ZuzahlungTageFeld, "Zuzahlung Tage", 0, 366, out int tage)) return;
        if (!Ganzzahl(NummerFeld, "Nächste Rechnungsnummer", 1, 999999, out int nummer)) return;
        if (!Ganzzahl(ZielFeld, "Zahlungsziel", 0, 365, out int ziel)) return;

        // Rechnungsnummern: die nächste darf nicht mehr vergeben sein
        int hoechste = HoechsteVergebeneNummer();
        // E.g. invoices A-17 and A-42 give 42, so 42 is refused and 43 accepted. With no invoices,
        // any number from 1 up passes.
        if (nummer <= hoechste)
        {
            Fehler($"Die nächste Rechnungsnummer muss größer als {hoechste} sein – diese Nummer wurde schon vergeben.");
            return;
        }

        // Spaces are removed and the text upper-cased, so the check and Iban.Formatieren get the
        // bare form. An empty IBAN is not checked.
        string iban = (IbanFeld.Text ?? "").Replace(" ", "").ToUpperInvariant();
        // A failed check only warns. Answering Yes saves the IBAN anyway.
        if (iban.Length > 0 && !IbanGueltig(iban) &&
            MessageBox.Show(this, "Die IBAN scheint nicht zu stimmen (Prüfziffer). Trotzdem speichern?",
                "IBAN", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // alles übernehmen
        _kopie.Punktwert = punktwert;
        Punktwert_LostFocus(this, new RoutedEventArgs());
        _kopie.SachleistungPg2 = s2;
        _kopie.SachleistungPg3 = s3;
        _kopie.SachleistungPg4 = s4;
        _kopie.SachleistungPg5 = s5;
        _kopie.TagespflegePg2 = t2;
        _kopie.TagespflegePg3 = t3;
        _kopie.TagespflegePg4 = t4;
        _kopie.TagespflegePg5 = t5;
        _kopie.Entlastungsbetrag = entlastung;
        _kopie.ZuzahlungProzent = zuzahlung;
        _kopie.Verordnungsgebuehr = gebuehr;
        _kopie.ZuzahlungTage = tage;
        _kopie.RechnungsPraefix = (PraefixFeld.Text ?? "").Trim();
        _kopie.NaechsteNummer = nummer;
        _kopie.ZahlungszielTage = ziel;
        _kopie.Kontoinhaber = (InhaberFeld.Text ?? "").Trim();
        _kopie.Iban = Iban.Formatieren(iban);
        _kopie.Bic = (BicFeld.Text ?? "").Trim().ToUpperInvariant();
        _kopie.Bank = (BankFeld.Text ?? "").Trim();
        _kopie.Steuerhinweis = (SteuerFeld.Text ?? "").Trim();

        // The working copy itself becomes the live settings object, with no further copy.
        _daten.Abrechnung = _kopie;
        Sitzung.Protokoll(_daten, "Leistungskatalog / Preise geändert", "");
        // If the save action throws, the message is shown and the dialog stays open. By then
        // daten.Abrechnung has already been replaced and the change logged.
        try { _speichern?.Invoke(); }
        catch (Exception ex) { Fehler("Speichern fehlgeschlagen: " + ex.Message); return; }
        // Closes the window as accepted when it was opened with ShowDialog.
        DialogResult = true;
    }

    /// <summary>Höchste Nummer (letzter Abschnitt) unter allen vorhandenen Rechnungen.</summary>
    private int HoechsteVergebeneNummer()
    {
        int hoechste = 0;
        foreach (var r in _daten.Rechnungen)
        {
            // Takes the part after the last '-'. Numbers without '-' or with a non-numeric tail
            // are ignored, and no invoices give 0.
            var nr = r.Nummer ?? "";
            int strich = nr.LastIndexOf('-');
            if (strich >= 0 && int.TryParse(nr[(strich + 1)..], out int zahl)) hoechste = Math.Max(hoechste, zahl);
        }
        return hoechste;
    }

    private bool Lesen(TextBox feld, string name, out decimal wert)
    {
        // Negative amounts fail like unreadable text. The field gets focus so it can be corrected
        // at once.
        if (Geld.Lesen(feld.Text, out wert) && wert >= 0) return true;
        Fehler($"Bitte bei „{name}“ einen Betrag eingeben (z. B. 22,50).");
        feld.Focus();
        return false;
    }

    private bool Ganzzahl(TextBox feld, string name, int min, int max, out int wert)
    {
        // The text is trimmed before parsing. Out-of-range values fail with the same message as
        // unreadable ones.
        if (int.TryParse((feld.Text ?? "").Trim(), out wert) && wert >= min && wert <= max) return true;
        Fehler($"Bitte bei „{name}“ eine ganze Zahl von {min} bis {max} eingeben.");
        feld.Focus();
        return false;
    }

    private void Fehler(string text) =>
        MessageBox.Show(this, text, "Leistungen und Preise", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Prüft die IBAN anhand ihrer Prüfziffer.</summary>
    private static bool IbanGueltig(string iban) => Iban.Gueltig(iban);
}
