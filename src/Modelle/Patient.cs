/*
 * Patient holds one patient's master record and reports changes through Beobachtbar so bound views
 * refresh. Every setter goes through Setze, and only when Setze reports a real change are the
 * dependent computed properties announced with Melde. Strings are normalised from null to "", and
 * Pflegegrad and SachleistungProzent are clamped before storing. Display texts are derived on each
 * read and kept out of JSON, as are the open-at marker and the hint count. NameGeaendert,
 * AdresseGeaendert and VersorgungGeaendert keep each group's list of notifications in one place.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>Ein Patient im Zuständigkeitsbereich des Pflegedienstes.</summary>
public class Patient : Beobachtbar
{
    /// <summary>
    /// Plain auto-property; a change here raises no notification.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Every backing string starts non-null and every string setter maps null to "", so the string
    /// properties never return null.
    /// </summary>
    private string _vorname = "";
    private string _nachname = "";
    private DateTime? _geburtsdatum;
    private string _geschlecht = "keine Angabe";
    private string _strasse = "";
    private string _plz = "";
    private string _ort = "";
    private string _telefon = "";
    private string _zugang = "";
    private string _versorgungsart = "Ambulant";
    /// <summary>
    /// 0 means no grade: PflegegradText then reads "kein Pflegegrad" and Kurzinfo leaves the grade
    /// out.
    /// </summary>
    private int _pflegegrad;
    private string _krankenkasse = "";
    private string _versichertennummer = "";
    /// <summary>
    /// Defaults to the day the object is created; a saved value read back replaces it.
    /// </summary>
    private DateTime _aufnahmedatum = DateTime.Today;
    private string _hausarztName = "";
    private string _hausarztTelefon = "";
    private string _allergien = "";
    private string _besonderheiten = "";
    private bool _aktiv = true;
    private int _sachleistungProzent = 100;
    private bool _entlastungsbetragNutzen = true;
    private bool _zuzahlungBefreit;
    private string _rechnungAn = "";

    /// <summary>
    /// The collection properties are plain auto-properties: swapping a whole collection raises no
    /// notification, only changes inside an ObservableCollection can be observed.
    /// </summary>
    public ObservableCollection<Kontakt> Kontakte { get; set; } = [];
    public ObservableCollection<Diagnose> Diagnosen { get; set; } = [];
    public ObservableCollection<Medikament> Medikamente { get; set; } = [];
    public ObservableCollection<Verordnung> Verordnungen { get; set; } = [];
    public ObservableCollection<Besuchszeit> Besuchszeiten { get; set; } = [];
    public ObservableCollection<Abwesenheit> Abwesenheiten { get; set; } = [];
    public ObservableCollection<Bericht> Berichte { get; set; } = [];
    public ObservableCollection<Vitalwert> Vitalwerte { get; set; } = [];
    public ObservableCollection<Wunde> Wunden { get; set; } = [];

    /// <summary>
    /// Die Pflegeplanung dieses Patienten.
    /// </summary>
    public Pflegeplanung Pflegeplanung { get; set; } = new();

    /// <summary>
    /// Wo diese Akte gerade geöffnet ist – leer, wenn nirgends sonst;
    /// gespeichert wird das Feld nicht mit.
    /// </summary>
    [JsonIgnore]
    public string GeoeffnetBei { get => _geoeffnetBei; set => Setze(ref _geoeffnetBei, value ?? ""); }
    /// <summary>
    /// JsonIgnore keeps this marker out of the saved file; after loading it starts as "".
    /// </summary>
    private string _geoeffnetBei = "";

    public string Vorname
    {
        get => _vorname;
        // Changing either name part refreshes Anzeigename and VollerName, and only when the value
        // actually differs.
        set { if (Setze(ref _vorname, value ?? "")) NameGeaendert(); }
    }

    public string Nachname
    {
        get => _nachname;
        set { if (Setze(ref _nachname, value ?? "")) NameGeaendert(); }
    }

    /// <summary>Geboren am – aus ihm berechnet sich das Alter (nichts pflegen, was sonst veraltet).</summary>
    public DateTime? Geburtsdatum
    {
        get => _geburtsdatum;
        // Alter, GeburtsdatumText and Kopfzeile all read the birth date, and Kopfzeile reads it
        // through GeburtsdatumText, so all three are announced.
        set { if (Setze(ref _geburtsdatum, value)) { Melde(nameof(Alter)); Melde(nameof(GeburtsdatumText)); Melde(nameof(Kopfzeile)); } }
    }

    public string Geschlecht { get => _geschlecht; set => Setze(ref _geschlecht, value ?? ""); }
    public string Telefon { get => _telefon; set => Setze(ref _telefon, value ?? ""); }

    /// <summary>
    /// All three address parts announce AdresseEinzeilig and Kurzinfo, because Kurzinfo shows Ort.
    /// </summary>
    public string Strasse { get => _strasse; set { if (Setze(ref _strasse, value ?? "")) AdresseGeaendert(); } }
    public string Plz { get => _plz; set { if (Setze(ref _plz, value ?? "")) AdresseGeaendert(); } }
    public string Ort { get => _ort; set { if (Setze(ref _ort, value ?? "")) AdresseGeaendert(); } }
    public string Zugang { get => _zugang; set => Setze(ref _zugang, value ?? ""); }

    public string Versorgungsart
    {
        get => _versorgungsart;
        // Versorgungsart appears in both Kurzinfo and Kopfzeile, which VersorgungGeaendert
        // announces.
        set { if (Setze(ref _versorgungsart, value ?? "")) VersorgungGeaendert(); }
    }

    /// <summary>
    /// The value is clamped before Setze compares it: 7 becomes 5 and −1 becomes 0. Setting 7 while
    /// already at 5 therefore raises nothing.
    /// </summary>
    public int Pflegegrad { get => _pflegegrad; set { if (Setze(ref _pflegegrad, Math.Max(0, Math.Min(5, value)))) VersorgungGeaendert(); } }
    public string Krankenkasse
    {
        get => _krankenkasse;
        // Krankenkasse is part of Kopfzeile, hence the group notification.
        set { if (Setze(ref _krankenkasse, value ?? "")) VersorgungGeaendert(); }
    }
    public string Versichertennummer { get => _versichertennummer; set => Setze(ref _versichertennummer, value ?? ""); }
    public DateTime Aufnahmedatum { get => _aufnahmedatum; set => Setze(ref _aufnahmedatum, value); }
    public bool Aktiv { get => _aktiv; set => Setze(ref _aktiv, value); }

    public string HausarztName { get => _hausarztName; set => Setze(ref _hausarztName, value ?? ""); }
    public string HausarztTelefon { get => _hausarztTelefon; set => Setze(ref _hausarztTelefon, value ?? ""); }
    /// <summary>
    /// HatAllergien depends only on this text, so it is the one property announced.
    /// </summary>
    public string Allergien { get => _allergien; set { if (Setze(ref _allergien, value ?? "")) Melde(nameof(HatAllergien)); } }
    public string Besonderheiten { get => _besonderheiten; set => Setze(ref _besonderheiten, value ?? ""); }

    /// <summary>
    /// Anteil der Sachleistung in Prozent (0–100).
    /// </summary>
    public int SachleistungProzent
    {
        get => _sachleistungProzent;
        // Clamped to 0–100 the same way: 120 is stored as 100.
        set => Setze(ref _sachleistungProzent, Math.Max(0, Math.Min(100, value)));
    }

    /// <summary>Nutzt die Person den Entlastungsbetrag (§ 45b SGB XI)?</summary>
    public bool EntlastungsbetragNutzen
    {
        get => _entlastungsbetragNutzen;
        set => Setze(ref _entlastungsbetragNutzen, value);
    }

    /// <summary>
    /// Ist die Person von der Zuzahlung befreit?
    /// </summary>
    public bool ZuzahlungBefreit
    {
        get => _zuzahlungBefreit;
        set => Setze(ref _zuzahlungBefreit, value);
    }

    /// <summary>Abweichende Rechnungsempfänger:in (z. B. Kostenträger oder Angehörige), falls nicht die Adresse des Patienten.</summary>
    public string RechnungAn { get => _rechnungAn; set => Setze(ref _rechnungAn, value ?? ""); }

    /// <summary>
    /// "(ohne Namen)" appears only when both parts are blank; with just a Nachname "Müller" the
    /// result is "Müller, " with nothing after the comma.
    /// </summary>
    [JsonIgnore]
    public string Anzeigename => string.IsNullOrWhiteSpace(Nachname) && string.IsNullOrWhiteSpace(Vorname)
        ? "(ohne Namen)" : $"{Nachname}, {Vorname}";

    /// <summary>
    /// Trim removes the space left when either part is empty.
    /// </summary>
    [JsonIgnore]
    public string VollerName => $"{Vorname} {Nachname}".Trim();

    /// <summary>Alter in Jahren aus dem Geburtsdatum (null, wenn kein Geburtsdatum).</summary>
    [JsonIgnore]
    public int? Alter
    {
        get
        {
            if (!Geburtsdatum.HasValue)
            {
                return null;
            }
            // The age starts as the difference in calendar years and drops by one if this year's
            // birthday is still ahead.
            var heute = DateTime.Today;
            var geburt = Geburtsdatum.Value.Date;
            var alter = heute.Year - geburt.Year;
            // Example: born on 10 September, today 9 September 25 years later. Moving today back
            // 25 years gives 9 September of the birth year, the birth date lies after it, so the
            // result is 24.
            if (geburt > heute.AddYears(-alter))
            {
                alter--;
            }
            return alter;
        }
    }

    /// <summary>
    /// When there is no date, Kopfzeile still begins with "geb. unbekannt", because the "geb. "
    /// prefix keeps that part from being blank.
    /// </summary>
    [JsonIgnore]
    public string GeburtsdatumText => Geburtsdatum.HasValue
        ? $"{Geburtsdatum.Value:dd.MM.yyyy} ({Alter} Jahre)"
        : "unbekannt";

    [JsonIgnore]
    public string PflegegradText => Pflegegrad > 0 ? $"Pflegegrad {Pflegegrad}" : "kein Pflegegrad";

    /// <summary>Eine Adresszeile: Strasse, Plz Ort.</summary>
    [JsonIgnore]
    public string AdresseEinzeilig => Verbinde(", ", Strasse, $"{Plz} {Ort}".Trim());

    /// <summary>Kurzinfo für Listen und Übersichten.</summary>
    [JsonIgnore]
    public string Kurzinfo => Verbinde(" · ", Ort,
        Pflegegrad > 0 ? $"PG {Pflegegrad}" : null,
        Versorgungsart);

    /// <summary>Kopfzeile für die Patientenakte.</summary>
    [JsonIgnore]
    public string Kopfzeile => Verbinde(" · ","geb. " + GeburtsdatumText, PflegegradText, Versorgungsart, Krankenkasse);

    /// <summary>
    /// Allergien im medizinischen Sinn – Einträge, die mit „keine" beginnen
    /// (etwa „keine bekannt"), zählen nicht.
    /// </summary>
    [JsonIgnore]
    public bool HatAllergien => !string.IsNullOrWhiteSpace(Allergien)
        && !Allergien.Trim().StartsWith("keine", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Wie viele Hinweise zu diesem Patienten vorliegen – nur für die Anzeige.
    /// </summary>
    [JsonIgnore]
    public int HinweisAnzahl { get => _hinweisAnzahl; set => Setze(ref _hinweisAnzahl, value); }
    /// <summary>
    /// Saved nowhere, but changes still notify the view.
    /// </summary>
    private int _hinweisAnzahl;

    /// <summary>
    /// Both names derive from Vorname and Nachname, so either setter calls this.
    /// </summary>
    private void NameGeaendert()
    {
        Melde(nameof(Anzeigename));
        Melde(nameof(VollerName));
    }

    /// <summary>
    /// Called by Strasse, Plz and Ort after a real change.
    /// </summary>
    private void AdresseGeaendert()
    {
        Melde(nameof(AdresseEinzeilig));
        Melde(nameof(Kurzinfo));
    }

    /// <summary>
    /// Called by Versorgungsart, Pflegegrad and Krankenkasse after a real change.
    /// </summary>
    private void VersorgungGeaendert()
    {
        Melde(nameof(PflegegradText));
        Melde(nameof(Kurzinfo));
        Melde(nameof(Kopfzeile));
    }

    /// <summary>
    /// Null and blank parts are dropped and the rest trimmed before joining, so no separator is
    /// doubled or left dangling. Example: Ort "", Pflegegrad 0 and Versorgungsart "Ambulant" make a
    /// Kurzinfo of just "Ambulant".
    /// </summary>
    private static string Verbinde(string trenner, params string?[] teile) =>
        string.Join(trenner, teile.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!.Trim()));
}
