/*
 * Holds the billing data objects that System.Text.Json saves and WPF binds to: catalogue entries,
 * billing settings with monthly caps by care level, invoices with line items and summary rows,
 * backup settings, user vault records and access log entries. Properties marked JsonIgnore are
 * computed from stored fields for display and are never written to file. KatalogLeistung reports
 * changes through Beobachtbar, so the derived PreisText refreshes when Art, Wert or the assigned
 * Punktwert changes. Geld and Iban are stateless helpers: Geld formats and parses amounts in
 * German notation, and Iban checks the mod-97 check digits and groups the code for printing.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

// ===========================================================================
// Leistungskatalog und Einstellungen der Abrechnung
// ===========================================================================

/// <summary>Art der Berechnung einer Leistung.</summary>
public static class Abrechnungsarten
{
    public const string Pauschale = "Pauschale (€)";
    /// <summary>Punktzahl, die mit dem Punktwert multipliziert wird.</summary>
    public const string Punkte = "Punkte";
    public const string ProStunde = "pro Stunde (€)";
    /// <summary>
    /// PreisText compares Art with these constants by exact string equality, so a stored Art must
    /// match one of them exactly; any other text is priced like a flat amount.
    /// </summary>
    public static readonly string[] Alle = { Pauschale, Punkte, ProStunde };
}

/// <summary>Eine Leistung, die abgerechnet werden kann.</summary>
public class KatalogLeistung : Beobachtbar
{
    /// <summary>Persistente Kennung, unabhängig von Bezeichnung und Tastenkürzel.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    private string _kuerzel = "";
    /// <summary>
    /// Null becomes empty and the value is trimmed, so setting " AB " when "AB" is stored counts as
    /// equal and raises no change.
    /// </summary>
    public string Kuerzel { get => _kuerzel; set => Setze(ref _kuerzel, (value ?? "").Trim()); }
    private string _bezeichnung = "";
    public string Bezeichnung { get => _bezeichnung; set => Setze(ref _bezeichnung, value ?? ""); }
    private string _kostentraeger = "Pflegekasse (SGB XI)";
    /// <summary>
    /// Null resets to the default cost bearer instead of leaving the field empty.
    /// </summary>
    public string Kostentraeger { get => _kostentraeger; set => Setze(ref _kostentraeger, value ?? "Pflegekasse (SGB XI)"); }
    private string _art = Abrechnungsarten.Pauschale;
    /// <summary>
    /// PreisText depends on Art, so a real change also notifies PreisText; Setze returns false for
    /// an equal value, so no extra event fires.
    /// </summary>
    public string Art { get => _art; set { if (Setze(ref _art, value ?? Abrechnungsarten.Pauschale)) Melde(nameof(PreisText)); } }
    private decimal _wert;
    /// <summary>
    /// Wert is a euro amount or a point count depending on Art, and PreisText is refreshed for the
    /// same reason as with Art.
    /// </summary>
    public decimal Wert { get => _wert; set { if (Setze(ref _wert, value)) Melde(nameof(PreisText)); } }
    private bool _automatisch;
    public bool Automatisch { get => _automatisch; set => Setze(ref _automatisch, value); }
    private string _automatischBei = "";
    public string AutomatischBei { get => _automatischBei; set => Setze(ref _automatischBei, value ?? ""); }
    private bool _ohneHoechstbetrag;
    /// <summary>Von der Monatsobergrenze ausgenommen.</summary>
    public bool OhneHoechstbetrag { get => _ohneHoechstbetrag; set => Setze(ref _ohneHoechstbetrag, value); }
    private bool _aktiv = true;
    public bool Aktiv { get => _aktiv; set => Setze(ref _aktiv, value); }
    /// <summary>
    /// The setter clamps every write, including values read from JSON, so 700 is stored as 600 and
    /// -5 as 0.
    /// </summary>
    private int _minuten;
    /// <summary>Richtwert für die Dauer einer Leistung in Minuten (0 bis 600).
    /// 0 = nicht zugeordnet.</summary>
    public int Minuten { get => _minuten; set => Setze(ref _minuten, Math.Max(0, Math.Min(600, value))); }
    private string _qualifikation = "";
    /// <summary>Für welche Fachkraftart die Minuten gezählt werden:
    /// "Pflegefachkraft", "Pflegehilfskraft" oder leer für alle.</summary>
    public string Qualifikation { get => _qualifikation; set => Setze(ref _qualifikation, value ?? ""); }
    /// <summary>Euro je Punkt für die Preisanzeige; wird nicht gespeichert.</summary>
    [JsonIgnore]
    public decimal Punktwert { get => _punktwert; set { if (Setze(ref _punktwert, value)) Melde(nameof(PreisText)); } }
    /// <summary>
    /// Because Punktwert is not saved, this field is 0 after loading until something assigns it,
    /// and point-based entries then show "Punktwert fehlt".
    /// </summary>
    private decimal _punktwert;
    /// <summary>Preis für die Anzeige.</summary>
    [JsonIgnore]
    public string PreisText
    {
        get
        {
            // Point price is Wert times the point value rounded to cents, for example 450 points ×
            // 0.06 = 27.00, shown as "27,00 €"; a point value of 0 or below shows no price.
            if (Art == Abrechnungsarten.Punkte)
                return _punktwert > 0 ? PflegeApp.Modelle.Geld.Text(Math.Round(Wert * _punktwert, 2)) : "Punktwert fehlt";
            // An hourly rate shows the rate itself with " / Std." appended; every other Art,
            // including unknown text, shows Wert as a flat amount.
            if (Art == Abrechnungsarten.ProStunde) return PflegeApp.Modelle.Geld.Text(Wert) + " / Std.";
            return PflegeApp.Modelle.Geld.Text(Wert);
        }
    }
}

/// <summary>Berechnungs- und Einstellungsdaten der Abrechnung.</summary>
public class AbrechnungsEinstellungen
{
    /// <summary>
    /// ObservableCollection lets bound lists see entries being added or removed.
    /// </summary>
    public ObservableCollection<KatalogLeistung> Katalog { get; set; } = new();
    public int StandardStand { get; set; }
    /// <summary>Euro je Punkt.</summary>
    public decimal Punktwert { get; set; } = 0.0600m;
    /// <summary>
    /// Monthly caps exist only for care levels 2 to 5 and are read through Hoechstbetrag.
    /// </summary>
    public decimal SachleistungPg2 { get; set; } = 796.00m;
    public decimal SachleistungPg3 { get; set; } = 1497.00m;
    public decimal SachleistungPg4 { get; set; } = 1859.00m;
    public decimal SachleistungPg5 { get; set; } = 2299.00m;
    public decimal TagespflegePg2 { get; set; } = 721.00m;
    public decimal TagespflegePg3 { get; set; } = 1357.00m;
    public decimal TagespflegePg4 { get; set; } = 1685.00m;
    public decimal TagespflegePg5 { get; set; } = 2085.00m;
    public decimal Entlastungsbetrag { get; set; } = 131.00m;
    /// <summary>Zuzahlung in Prozent.</summary>
    public decimal ZuzahlungProzent { get; set; } = 10m;
    /// <summary>Vom Versicherten zu tragende Gebühr je Verordnung.</summary>
    public decimal Verordnungsgebuehr { get; set; } = 10m;
    public int ZuzahlungTage { get; set; } = 28;

    /// <summary>Monatshöchstbetrag der Sachleistung bzw. Tagespflege nach Pflegegrad.</summary>
    public decimal Hoechstbetrag(int pflegegrad, bool tagespflege)
    {
        // Any care level outside 2 to 5, including 0, 1 and negative values, returns 0 rather than
        // failing.
        switch (pflegegrad)
        {
            case 2: return tagespflege ? TagespflegePg2 : SachleistungPg2;
            case 3: return tagespflege ? TagespflegePg3 : SachleistungPg3;
            case 4: return tagespflege ? TagespflegePg4 : SachleistungPg4;
            case 5: return tagespflege ? TagespflegePg5 : SachleistungPg5;
            default: return 0m;
        }
    }
    public string BetraegeStand { get; set; } = "01.01.2026";
    public string RechnungsPraefix { get; set; } = "RE-";
    public int NaechsteNummer { get; set; } = 1;
    /// <summary>Zahlungsfrist in Tagen nach Rechnungsdatum.</summary>
    public int ZahlungszielTage { get; set; } = 14;
    /// <summary>Bankverbindung des Pflegedienstes.</summary>
    public string Kontoinhaber { get; set; } = "";
    public string Iban { get; set; } = "";
    public string Bic { get; set; } = "";
    public string Bank { get; set; } = "";
    /// <summary>Umsatzsteuer-Hinweis; Leistungen nach § 4 Nr. 16 UStG sind steuerfrei.</summary>
    public string Steuerhinweis { get; set; } = "Pflegeleistungen sind nach § 4 Nr. 16 UStG von der Umsatzsteuer befreit.";
}

/// <summary>Eintrag auf der Rechnung.</summary>
public class RechnungsPosition
{
    public DateTime? Datum { get; set; }
    public string Kuerzel { get; set; } = "";
    public string Bezeichnung { get; set; } = "";
    public decimal Menge { get; set; } = 1;
    public string Einheit { get; set; } = "×";
    /// <summary>Einzelpreis je Einheit.</summary>
    public decimal Einzelpreis { get; set; }
    public decimal Betrag { get; set; }
    public string Kostentraeger { get; set; } = "";
    /// <summary>Von der Monatsobergrenze ausgenommen.</summary>
    public bool OhneHoechstbetrag { get; set; }

    /// <summary>
    /// Shows only day and month, for example "05.03.", and stays empty when the line has no date.
    /// </summary>
    [JsonIgnore]
    public string DatumText => Datum.HasValue ? Datum.Value.ToString("dd.MM.") : "";
    /// <summary>
    /// With the default unit "×" only the quantity is shown; otherwise the unit follows it. "0.##"
    /// drops trailing zeros, so 2.50 hours shows as 2.5 with the current culture's decimal sign.
    /// </summary>
    [JsonIgnore]
    public string MengeText => Einheit == "×" ? Menge.ToString("0.##") : $"{Menge:0.##} {Einheit}";
}

/// <summary>Eine Zeile der Rechnungssumme; Erklärungen ohne eigenen Betrag.</summary>
public class RechnungsSumme
{
    public string Text { get; set; } = "";
    public decimal Betrag { get; set; }
    public bool Fett { get; set; }
    /// <summary>
    /// Rows with this flag carry only explanatory text, so their Betrag is not meant as an amount.
    /// </summary>
    public bool Erklaerung { get; set; }
}

/// <summary>Eine verfasste Rechnung.</summary>
public class Rechnung
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Nummer { get; set; } = "";
    public DateTime Monat { get; set; }
    public DateTime Datum { get; set; } = DateTime.Today;

    public string PatientName { get; set; } = "";
    public string PatientGeburtsdatum { get; set; } = "";
    /// <summary>Versichertennummer bei der Pflegekasse.</summary>
    public string Versichertennummer { get; set; } = "";
    /// <summary>Pflegegrad, für die Abrechnung maßgeblich.</summary>
    public string Pflegegrad { get; set; } = "";
    public Guid PatientId { get; set; }

    /// <summary>Zahlungspflichtige Stelle: Pflegekasse, Kostenträger oder Patient.</summary>
    public string Empfaenger { get; set; } = "";
    public string EmpfaengerName { get; set; } = "";
    public string EmpfaengerAdresse { get; set; } = "";

    public List<RechnungsPosition> Positionen { get; set; } = new();
    /// <summary>
    /// These summary rows are kept apart from Betrag, which is the single figure IstOffen and
    /// Status check.
    /// </summary>
    public List<RechnungsSumme> Summen { get; set; } = new();
    /// <summary>Zu zahlender Betrag in Euro.</summary>
    public decimal Betrag { get; set; }

    /// <summary>
    /// Due date defaults to 14 days after the moment of construction; a loaded invoice gets its
    /// stored value instead.
    /// </summary>
    public DateTime Faellig { get; set; } = DateTime.Today.AddDays(14);
    public DateTime? BezahltAm { get; set; }
    public bool Storniert { get; set; }
    public DateTime? StorniertAm { get; set; }
    /// <summary>Begründung der Stornierung.</summary>
    public string StornoGrund { get; set; } = "";
    /// <summary>Wer die Rechnung erstellt hat.</summary>
    public string ErstelltVon { get; set; } = "";

    [JsonIgnore]
    public bool IstOffen => !Storniert && !BezahltAm.HasValue && Betrag > 0;
    [JsonIgnore]
    public string Status
    {
        get
        {
            // Checks run in a fixed order, so a cancelled invoice shows "storniert" even if paid.
            // An invoice becomes "überfällig" only from the day after Faellig: if it is due on the
            // 10th, it is still "offen" on the 10th.
            if (Storniert) return "storniert";
            if (BezahltAm.HasValue) return $"bezahlt {BezahltAm.Value:dd.MM.yyyy}";
            if (Betrag <= 0) return "nichts zu zahlen";
            return DateTime.Today > Faellig.Date ? "überfällig" : "offen";
        }
    }
    [JsonIgnore]
    public string MonatText => Monat.ToString("MMMM yyyy");
    [JsonIgnore]
    public string BetragText => Geld.Text(Betrag);
    [JsonIgnore]
    public string DatumText => Datum.ToString("dd.MM.yyyy");
}

/// <summary>Sicherungseinstellungen.</summary>
public class SicherungsEinstellungen
{
    public string Ordner { get; set; } = "";
    public bool BeimBeenden { get; set; } = true;
    public int Aufbewahren { get; set; } = 30;
    public DateTime? Letzte { get; set; }
    public string LetzteDatei { get; set; } = "";
    public string LetzterFehler { get; set; } = "";
}

// ===========================================================================
// Beträge
// ===========================================================================

/// <summary>Beträge im deutschen Zahlenformat.</summary>
public static class Geld
{
    /// <summary>
    /// A fixed culture keeps output and parsing in German notation whatever the Windows regional
    /// setting is. Text uses it: 1234.5 gives "1.234,50 €" and -3 gives "-3,00 €".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Deutsch = new("de-DE");

    /// <summary>"1.234,56 €"</summary>
    public static string Text(decimal betrag) => betrag.ToString("N2", Deutsch) + " €";

    /// <summary>
    /// Liest einen Betrag. Akzeptiert "7,5", "7.5", "7,50" und "1.234,56".
    /// Ein einzelner Punkt mit genau drei Stellen dahinter ist ein Tausendertrenner,
    /// kein Dezimaltrennzeichen.
    /// </summary>
    public static bool Lesen(string? text, out decimal wert)
    {
        wert = 0m;
        // The euro sign and all spaces are removed first, so "1.234,56 €" becomes "1.234,56"; null
        // or blank input returns false with wert 0.
        var bereinigt = (text ?? "").Replace("€", "").Replace(" ", "").Trim();
        if (bereinigt.Length == 0) return false;

        // Only text with no comma and exactly one dot is ambiguous; everything else goes straight
        // to German parsing.
        if (!bereinigt.Contains(",") && bereinigt.IndexOf('.') >= 0
            && bereinigt.IndexOf('.') == bereinigt.LastIndexOf('.'))
        {
            var teile = bereinigt.Split('.');
            // "7.5" has one digit after the dot and parses invariantly as 7.5, and "0.500" starts
            // with 0, so it parses as 0.5. "1.234" falls through to German parsing and becomes
            // 1234.
            if (teile[1].Length != 3 || teile[0] == "0" || teile[0] == "-0")
                return decimal.TryParse(bereinigt, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out wert);
        }
        // German rules treat the dot as a thousands separator and the comma as the decimal sign:
        // "7,5" gives 7.5 and "1.234.567" gives 1234567.
        return decimal.TryParse(bereinigt, System.Globalization.NumberStyles.Number, Deutsch, out wert);
    }
}

/// <summary>Uhrzeiten als Text „HH:mm".</summary>
public static class Zeit
{
    /// <summary>
    /// Liest eine Uhrzeit, wie sie getippt wurde: "07:30", "7:30", "7.30", "0730", "730", "7",
    /// auch mit " Uhr". Leer oder unlesbar gibt false und 00:00.
    /// </summary>
    public static bool Lesen(string? text, out TimeSpan zeit)
    {
        zeit = TimeSpan.Zero;
        var t = (text ?? "").Trim();
        if (t.EndsWith("Uhr", StringComparison.OrdinalIgnoreCase)) t = t[..^3].Trim();
        if (t.Length == 0) return false;
        string h, m;
        int trenner = t.IndexOfAny(new[] { ':', '.' });
        if (trenner >= 0) { h = t[..trenner]; m = t[(trenner + 1)..]; }
        else if (t.Length <= 2) { h = t; m = "0"; }
        else if (t.Length <= 4) { h = t[..^2]; m = t[^2..]; }
        else return false;
        if (h.Length == 0 || m.Length == 0 || !h.All(char.IsDigit) || !m.All(char.IsDigit)) return false;
        int stunde = int.Parse(h), minute = int.Parse(m);
        if (stunde > 23 || minute > 59) return false;
        zeit = new TimeSpan(stunde, minute, 0);
        return true;
    }

    /// <summary>"HH:mm"; ab 24 Stunden geht es wieder bei 00:00 los.</summary>
    public static string Text(TimeSpan zeit)
    {
        int minuten = (int)zeit.TotalMinutes % 1440;
        if (minuten < 0) minuten += 1440;
        return $"{minuten / 60:00}:{minuten % 60:00}";
    }
}

/// <summary>IBAN-Prüfung nach ISO 13616 (Prüfziffer).</summary>
public static class Iban
{
    public static bool Gueltig(string? iban)
    {
        // Spaces are removed and letters uppercased, so grouped or lower-case input is accepted.
        var code = (iban ?? "").Replace(" ", "").ToUpperInvariant();
        // Anything shorter than 15 or longer than 34 characters fails before the checksum is
        // computed.
        if (code.Length < 15 || code.Length > 34) return false;
        // The c > 'z' test rejects non-ASCII letters and digits that char.IsLetterOrDigit would
        // accept, such as 'Ä'.
        foreach (var c in code) { if (!char.IsLetterOrDigit(c) || c > 'z') return false; }

        // Die ersten vier Stellen ans Ende, Buchstaben in Zahlen und Rest modulo 97.
        var umgestellt = code[4..] + code[..4];
        int rest = 0;
        foreach (var c in umgestellt)
        {
            // Digits keep their value and letters map A=10 through Z=35.
            int wert = char.IsDigit(c) ? c - '0' : c - 'A' + 10;
            if (wert < 0 || wert > 35) return false;
            // The remainder is built digit by digit, so no big number is needed. A letter's value
            // has two digits and shifts the remainder by 100, a digit shifts it by 10. For "DE": D
            // gives 13, then (1300 + 14) % 97 = 53.
            rest = wert >= 10 ? (rest * 100 + wert) % 97 : (rest * 10 + wert) % 97;
        }
        // A check number is valid exactly when the remainder is 1.
        return rest == 1;
    }

    /// <summary>Vierergruppen für den Aufdruck.</summary>
    public static string Formatieren(string? iban)
    {
        // Only removes spaces, uppercases and groups the text, without validating it: "ABCDEFGHIJ"
        // gives "ABCD EFGH IJ", the last group may be shorter, and empty input gives "".
        var code = (iban ?? "").Replace(" ", "").ToUpperInvariant();
        var gruppen = new List<string>();
        for (int i = 0; i < code.Length; i += 4)
            gruppen.Add(code.Substring(i, Math.Min(4, code.Length - i)));
        return string.Join(" ", gruppen);
    }
}

// ===========================================================================
// Anmeldung und Berechtigungen
// ===========================================================================

/// <summary>Rollen der Benutzer.</summary>
public static class Rollen
{
    public const string Leitung = "Leitung";
    public const string Pflegefachkraft = "Pflegefachkraft";
    public const string Pflegehilfskraft = "Pflegehilfskraft";
    public const string Verwaltung = "Verwaltung";
    public static readonly string[] Alle = { Leitung, Pflegefachkraft, Pflegehilfskraft, Verwaltung };
}

/// <summary>Verschlüsselter Datensatz.</summary>
public class Verpackt
{
    /// <summary>
    /// These members start as null despite the non-nullable type and must be assigned before any
    /// use.
    /// </summary>
    public byte[] Nonce { get; set; } = null!;
    public byte[] Tag { get; set; } = null!;
    public byte[] Daten { get; set; } = null!;
}

/// <summary>Benutzerkonto; das Kennwort steht nie im Klartext in einer Datei.</summary>
public class Benutzer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Benutzername { get; set; } = "";
    public string Anzeigename { get; set; } = "";
    /// <summary>Leitung | Pflegefachkraft | Pflegehilfskraft | Verwaltung</summary>
    public string Rolle { get; set; } = Modelle.Rollen.Pflegefachkraft;
    /// <summary>Zufallssalz zum Ableiten des Kennwortschlüssels.</summary>
    public byte[] Salz { get; set; } = null!;
    /// <summary>Mit dem Kennwortschlüssel verschlüsselter Inhalt; so prüft man,
    /// ob das Kennwort stimmt, ohne es zu speichern.</summary>
    public Verpackt Huelle { get; set; } = null!;
    public bool Aktiv { get; set; } = true;

    /// <summary>
    /// Combines the display name and the role in parentheses for lists; it is not saved.
    /// </summary>
    [JsonIgnore]
    public string Anzeige => Anzeigename + " (" + Rolle + ")";
}

/// <summary>Inhalt der Tresordatei mit den Benutzern.</summary>
public class Tresordatei
{
    public int Version { get; set; } = 1;
    public List<Benutzer> Benutzer { get; set; } = new();
    /// <summary>Salz eines zweiten Schlüssels für den Notfallzugang.</summary>
    public byte[] NotfallSalz { get; set; } = null!;
    public Verpackt NotfallHuelle { get; set; } = null!;
    /// <summary>Der verschlüsselte Datenbestand.</summary>
    public Verpackt Inhalt { get; set; } = null!;
}

/// <summary>Wer hat wann auf welche Patientenakte zugegriffen.</summary>
public class ZugriffEintrag
{
    /// <summary>
    /// Timestamp is local time taken when the object is built; a loaded entry keeps its stored
    /// value.
    /// </summary>
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string Benutzer { get; set; } = "";
    public string Aktion { get; set; } = "";
    public string Patient { get; set; } = "";
}
