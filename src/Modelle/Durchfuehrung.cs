/*
 * Records one performed visit with actual start and end times, signature or a reason for its
 * absence, and any service not delivered. It is linked by ids to the patient, the planned
 * Besuchszeit and the employee. HatUnterschrift is true for any non-empty signature text. Zeitraum
 * shows only Beginn while Ende is blank, for example "08:05", and "08:05–08:40" once the end time
 * is filled.
 */
using System;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>
/// Die Durchführung eines Besuchs mit Ist-Zeiten und Unterschrift.
/// </summary>
public class Durchfuehrung
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Datum { get; set; } = DateTime.Today;
    public Guid PatientId { get; set; }
    public Guid BesuchId { get; set; }
    public Guid MitarbeiterId { get; set; }
    public string Mitarbeiter { get; set; } = "";
    public string Leistung { get; set; } = "";
    public string Kostentraeger { get; set; } = "";
    public string Abrechnung { get; set; } = "";
    /// <summary>"HH:mm" – tatsächlicher Beginn.</summary>
    public string Beginn { get; set; } = "";
    /// <summary>"HH:mm" – tatsächliches Ende.</summary>
    public string Ende { get; set; } = "";
    public string Bemerkung { get; set; } = "";
    public string NichtErbracht { get; set; } = "";

    public string Zusaetzlich { get; set; } = "";

    public string Unterschrift { get; set; } = "";
    public string OhneUnterschriftGrund { get; set; } = "";
    public DateTime Erfasst { get; set; } = DateTime.Now;
    public string ErfasstVon { get; set; } = "";

    [JsonIgnore]
    public bool HatUnterschrift => !string.IsNullOrEmpty(Unterschrift);
    [JsonIgnore]
    public string Zeitraum => string.IsNullOrWhiteSpace(Ende) ? Beginn : $"{Beginn}–{Ende}";
}
