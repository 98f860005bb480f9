/*
 * Holds the wound documentation of a patient: each wound with its place, kind, origin date and
 * status, and its measurements over time with size, wound bed, exudate, dressing and an optional
 * photo as base64 JPEG. The area is computed from length and width and is never saved.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>Eine Wunde mit ihrem Verlauf.</summary>
public class Wunde
{
    public string Lokalisation { get; set; } = "";
    public string Art { get; set; } = "";
    public DateTime? Entstanden { get; set; }
    /// <summary>„offen" oder „abgeheilt" (Listen.Wundstatus).</summary>
    public string Status { get; set; } = "offen";
    public ObservableCollection<WundEintrag> Eintraege { get; set; } = new();
}

/// <summary>Eine Messung im Wundverlauf.</summary>
public class WundEintrag
{
    public DateTime Datum { get; set; } = DateTime.Now;
    public double? LaengeCm { get; set; }
    public double? BreiteCm { get; set; }
    public double? TiefeCm { get; set; }
    public string Wundgrund { get; set; } = "";
    public string Exsudat { get; set; } = "";
    public string Verband { get; set; } = "";
    public string Bemerkung { get; set; } = "";
    /// <summary>Foto als Base64-JPEG; leer = kein Foto.</summary>
    public string Foto { get; set; } = "";

    /// <summary>Länge × Breite in cm²; fehlt eins, gibt es keine Fläche.</summary>
    [JsonIgnore]
    public double? Flaeche => LaengeCm.HasValue && BreiteCm.HasValue ? LaengeCm.Value * BreiteCm.Value : null;
}
