/*
 * Keeps the vehicle logbook and the alert thresholds. Fahrzeug normalises each value before it is
 * passed to Setze from Beobachtbar. Fahrt stores one trip, is cancelled instead of deleted, and
 * derives its display texts from the stored fields. Grenzwertregeln defines the threshold keys and
 * their default values. It answers lookups by falling back from a stored list to the defaults, and
 * fills in keys missing from lists loaded from older files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>
/// Ein Fahrzeug des Dienstes.
/// </summary>
public class Fahrzeug : Beobachtbar
{
    public Guid Id { get; set; } = Guid.NewGuid();

    private string _kennzeichen = "";
    /// <summary>
    /// Null becomes empty and the text is trimmed and uppercased, so " ab 12 " is stored as "AB
    /// 12"; Tour below follows the same rule.
    /// </summary>
    public string Kennzeichen { get => _kennzeichen; set => Setze(ref _kennzeichen, (value ?? "").Trim().ToUpperInvariant()); }

    private string _bezeichnung = "";
    public string Bezeichnung { get => _bezeichnung; set => Setze(ref _bezeichnung, value ?? ""); }

    private string _tour = "";
    public string Tour { get => _tour; set => Setze(ref _tour, (value ?? "").Trim().ToUpperInvariant()); }

    private int _kmStand;
    /// <summary>
    /// Negative readings are clamped to 0 before they are stored.
    /// </summary>
    public int KmStand { get => _kmStand; set => Setze(ref _kmStand, Math.Max(0, value)); }

    private bool _aktiv = true;
    public bool Aktiv { get => _aktiv; set => Setze(ref _aktiv, value); }

    [JsonIgnore]
    public string Anzeige => string.IsNullOrWhiteSpace(Bezeichnung) ? Kennzeichen : $"{Kennzeichen} – {Bezeichnung}";
}

public static class Fahrtarten
{
    public const string Dienst = "Dienstfahrt";
    /// <summary>Fahrt zwischen Wohnung und Arbeit.</summary>
    public const string Arbeitsweg = "Wohnung–Arbeit";
    public const string Privat = "Privatfahrt";
    public static readonly string[] Alle = { Dienst, Arbeitsweg, Privat };
}

/// <summary>
/// Ein gefahrenes Fahrzeug eines Tages. Storniert wird statt gelöscht,
/// jede Änderung hängt ein Verlaufs-Eintrag an.
/// </summary>
public class Fahrt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Datum { get; set; } = DateTime.Today;
    public Guid FahrzeugId { get; set; }
    /// <summary>Mitarbeiter-Id des/der eingetragenen Fahrenden (leer, wenn nur der Name reicht).</summary>
    public Guid MitarbeiterId { get; set; }
    /// <summary>Anzeigename des/der Fahrenden.</summary>
    public string Fahrer { get; set; } = "";
    public string Art { get; set; } = Fahrtarten.Dienst;
    public string Tour { get; set; } = "";
    /// <summary>Uhrzeit oder leer.</summary>
    public string Beginn { get; set; } = "";
    public string Ende { get; set; } = "";
    public int KmStart { get; set; }
    public int KmEnde { get; set; }
    public string Zweck { get; set; } = "";
    /// <summary>Zielangaben – Freifeld, mehrzeilig, ohne getrennte Spalten.</summary>
    public string Ziele { get; set; } = "";
    /// <summary>
    /// A cancellation is recorded by these four fields together, and the trip stays in the log.
    /// </summary>
    public bool Storniert { get; set; }
    public DateTime? StorniertAm { get; set; }
    public string StorniertVon { get; set; } = "";
    public string StornoGrund { get; set; } = "";
    /// <summary>„PC" oder „Handy" – wo die Fahrt erfasst wurde.</summary>
    public string Quelle { get; set; } = "PC";
    public DateTime Erfasst { get; set; } = DateTime.Now;
    public string ErfasstVon { get; set; } = "";
    public List<string> Verlauf { get; set; } = new();

    /// <summary>
    /// A reversed reading gives 0 instead of a negative distance: KmStart 12500 and KmEnde 12480
    /// yield 0, not -20.
    /// </summary>
    [JsonIgnore] public int Km => Math.Max(0, KmEnde - KmStart);
    [JsonIgnore] public string DatumText => Datum.ToString("ddd dd.MM.");
    /// <summary>
    /// Empty when Beginn is empty; a start without an end gives "08:00–".
    /// </summary>
    [JsonIgnore] public string ZeitText => string.IsNullOrEmpty(Beginn) ? "" : Beginn + "–" + Ende;
    /// <summary>
    /// The tour is appended only when Zweck does not already contain it, using a case-sensitive
    /// check: Zweck "Tour A" with Tour "A" stays "Tour A", and "Besuche" with Tour "B" becomes
    /// "Besuche (B)".
    /// </summary>
    [JsonIgnore] public string ZweckText => (string.IsNullOrWhiteSpace(Tour) || Zweck.Contains(Tour)) ? Zweck : $"{Zweck} ({Tour})";
    /// <summary>
    /// Cancellation takes priority; otherwise any entry in Verlauf marks the trip as "geändert".
    /// </summary>
    [JsonIgnore] public string StatusText => Storniert
        ? "storniert" + (string.IsNullOrWhiteSpace(StornoGrund) ? "" : ": " + StornoGrund)
        : (Verlauf.Count > 0 ? "geändert" : "");
    /// <summary>
    /// Carriage returns are dropped and each line break becomes an arrow, so "Weg 1\r\nWeg 2" reads
    /// "Weg 1 → Weg 2".
    /// </summary>
    [JsonIgnore] public string ZieleEinzeilig => (Ziele ?? "").Replace("\r", "").Replace("\n", " → ");
}

/// <summary>Ein einzelner Grenzwert der Hintergrundprüfung – z. B. Blutdruck systolisch höchstens 180 mmHg.</summary>
public class Grenzwert
{
    /// <summary>Fester Schlüssel, z. B. „RRsysMax".</summary>
    public string Schluessel { get; set; } = "";
    /// <summary>Lesbare Bezeichnung, z. B. „Blutdruck systolisch höchstens".</summary>
    public string Bezeichnung { get; set; } = "";
    /// <summary>Der Eingabewert – z. B. 180.</summary>
    public double Wert { get; set; }
    /// <summary>Einheit für die Anzeige – z. B. mmHg.</summary>
    public string Einheit { get; set; } = "";

    /// <summary>
    /// Every field is a string or a double, so the copy can be edited without changing the
    /// original.
    /// </summary>
    public Grenzwert Kopie() => new()
    {
        Schluessel = Schluessel, Bezeichnung = Bezeichnung, Wert = Wert, Einheit = Einheit,
    };
}

/// <summary>
/// Die Schlüssel der Grenzwerte, die die Hintergrundprüfung unterscheidet, und ihre Vorgaben.
/// </summary>
public static class Grenzwertregeln
{
    public const string BlutdruckMax = "RRsysMax";
    public const string BlutdruckMin = "RRsysMin";
    public const string PulsMax = "PulsMax";
    public const string PulsMin = "PulsMin";
    public const string BlutzuckerMax = "BzMax";
    public const string BlutzuckerMin = "BzMin";
    public const string TemperaturMax = "TempMax";
    public const string TemperaturMin = "TempMin";
    public const string SchmerzMax = "SchmerzMax";
    public const string GewichtZunahmeKg = "GewichtPlusKg";
    public const string GewichtZunahmeTage = "GewichtPlusTage";
    public const string GewichtAbnahmeProzent = "GewichtMinusProzent";
    public const string GewichtAbnahmeTage = "GewichtMinusTage";
    public const string AbweichungProzent = "AbweichungProzent";
    /// <summary>Wie viele Tage ohne Pflegebericht gemeldet werden.</summary>
    public const string BerichtLueckeTage = "BerichtLueckeTage";

    /// <summary>Die vorgegebenen Grenzwerte.</summary>
    public static List<Grenzwert> Standard() => new()
    {
        Neu(BlutdruckMax, "Blutdruck systolisch höchstens", 180, "mmHg"),
        Neu(BlutdruckMin, "Blutdruck systolisch mindestens", 90, "mmHg"),
        Neu(PulsMax, "Puls höchstens", 120, "/min"),
        Neu(PulsMin, "Puls mindestens", 50, "/min"),
        Neu(BlutzuckerMax, "Blutzucker höchstens", 250, "mg/dl"),
        Neu(BlutzuckerMin, "Blutzucker mindestens", 70, "mg/dl"),
        Neu(TemperaturMax, "Temperatur höchstens", 38.5, "°C"),
        Neu(TemperaturMin, "Temperatur mindestens", 35.5, "°C"),
        Neu(SchmerzMax, "Schmerz höchstens (Skala 0–10)", 6, ""),
        Neu(GewichtZunahmeKg, "Gewichtszunahme melden ab", 2, "kg"),
        Neu(GewichtZunahmeTage, "… innerhalb von", 3, "Tagen"),
        Neu(GewichtAbnahmeProzent, "Gewichtsabnahme melden ab", 5, "%"),
        Neu(GewichtAbnahmeTage, "… innerhalb von", 30, "Tagen"),
        Neu(AbweichungProzent, "Abweichung vom eigenen Durchschnitt ab", 30, "%"),
        Neu(BerichtLueckeTage, "Kein Pflegebericht seit mehr als", 3, "Tagen"),
    };

    /// <summary>Wert zu einem Schlüssel – sonst der Standardwert, sonst 0.</summary>
    public static double Wert(IEnumerable<Grenzwert>? liste, string schluessel)
        => liste?.FirstOrDefault(g => g.Schluessel == schluessel)?.Wert
           ?? Standard().FirstOrDefault(g => g.Schluessel == schluessel)?.Wert
           ?? 0;

    /// <summary>Fehlende Schlüssel ergänzen – eine Datei von einer älteren Fassung bleibt gültig.</summary>
    public static void Ergaenzen(List<Grenzwert> liste)
    {
        // Only missing keys are appended, as fresh default entries; values already present are
        // kept, and the list must not be null.
        foreach (var standard in Standard())
            if (!liste.Any(g => g.Schluessel == standard.Schluessel))
                liste.Add(standard);
    }

    private static Grenzwert Neu(string schluessel, string bezeichnung, double wert, string einheit)
        => new() { Schluessel = schluessel, Bezeichnung = bezeichnung, Wert = wert, Einheit = einheit };
}
