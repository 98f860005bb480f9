/*
 * Holds one billing row for a patient: the patient, the services performed, problem texts and a
 * count set by the caller, from which read-only display values are derived. The status is "bereit"
 * only when there are no problems.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Eine Zeile der Abrechnungsmappe: Patient, Kasse, Menge, Probleme.</summary>
public class AbrechnungsZeile
{
    public Patient? Patient { get; set; }
    public List<Durchfuehrung> Leistungen { get; set; } = new();
    public List<string> Probleme { get; set; } = new();
    public int NichtQuittiert { get; set; }

    public string PatientName => Patient?.Anzeigename ?? "";
    /// <summary>
    /// A blank value, or a missing Patient, shows as a dash.
    /// </summary>
    public string Kasse => string.IsNullOrWhiteSpace(Patient?.Krankenkasse) ? "–" : Patient.Krankenkasse;
    public string Versichertennummer => string.IsNullOrWhiteSpace(Patient?.Versichertennummer) ? "–" : Patient.Versichertennummer;
    public int Anzahl => Leistungen.Count;
    public int OhneUnterschrift => Leistungen.Count(l => !l.HatUnterschrift);
    public int ProblemAnzahl => Probleme.Count;
    public string Status => Probleme.Count == 0 ? "bereit" : "bitte prüfen";
}
