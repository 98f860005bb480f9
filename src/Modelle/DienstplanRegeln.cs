/*
 * Plain settings object for automatic rostering. Unlike the models, it raises no change notices,
 * so views bound to it are not told about edits. The initial values act as defaults, and
 * System.Text.Json keeps them for any property missing from stored data.
 */
namespace PflegeApp.Modelle;

/// <summary>
/// Die Regeln, nach denen der Dienstplan plant. Alles Einstellungssache.
/// </summary>
public class DienstplanRegeln
{
    public int Stand { get; set; }
    /// <summary>Pause zwischen zwei Diensten in Stunden. Das Arbeitszeitgesetz sagt 11.</summary>
    public double MindestRuhezeit { get; set; } = 11;
    public int MaxTageAmStueck { get; set; } = 7;
    /// <summary>
    /// Nothing here keeps MindestFreiAmStueck at or below MaxFreiAmStueck.
    /// </summary>
    public int MindestFreiAmStueck { get; set; } = 2;
    public int MaxFreiAmStueck { get; set; } = 4;
    public bool StundenAusgleichen { get; set; } = true;
    public bool ZusatzdiensteVerteilen { get; set; } = true;
    public bool StundenkontoAusgleichen { get; set; } = true;
    public bool UeberMonateGerecht { get; set; } = true;
    public int WunschfreiProMonat { get; set; } = 4;
    public int WunschfreiFrist { get; set; } = 15;

    public int MaxNaechteAmStueck { get; set; } = 4;
    /// <summary>Nach der letzten Nacht frei, damit der Körper wieder auf die richtige Seite kippt.</summary>
    public int FreieTageNachNacht { get; set; } = 2;
    public double Toleranz { get; set; } = 4;
    public double MaxUeberstunden { get; set; } = 16;
    /// <summary>An den Wochenenden sollen ungefähr alle gleich oft frei haben.</summary>
    public bool WochenendenGerecht { get; set; } = true;
    public bool SollAuffuellen { get; set; } = true;
    public int Auslastung { get; set; } = 85;
    public string Bundesland { get; set; } = "bundesweit";
}
