/*
 * Carries the counters of one sync round and what changed in it, filled in during the round and
 * read afterwards.
 */
namespace PflegeApp.Dienste;

/// <summary>Ergebnis einer Abgleich-Runde mit dem Verbund: Zähler und was sich dabei geändert hat.</summary>
public sealed class VerbundRunde
{
    public int Geholt { get; set; }
    public int Angewendet { get; set; }
    public int Hochgeladen { get; set; }
    public int Wartend { get; set; }
    public int Konflikte { get; set; }
    public int Fehler { get; set; }
    public bool NochEinmal { get; set; }

    /// <summary>
    /// Being sets, kinds, patients and Von entries appear once, however often they changed in the
    /// round.
    /// </summary>
    public HashSet<string> GeaenderteArten { get; } = new();
    public HashSet<Guid> GeaendertePatienten { get; } = new();
    public HashSet<string> Von { get; } = new();
    public List<string> Hinweise { get; } = new();
}
