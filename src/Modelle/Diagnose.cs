/*
 * Holds a resident's diagnosis as free text with its ICD code and onset, all as plain strings.
 */
namespace PflegeApp.Modelle;

/// <summary>Eine ärztliche Diagnose eines Bewohners.</summary>
public class Diagnose
{
    public string Bezeichnung { get; set; } = "";
    public string IcdCode { get; set; } = "";
    public string Seit { get; set; } = "";
}
