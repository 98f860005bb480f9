/*
 * Holds one entry of a medication plan with four dose slots; Dosierung joins them, so "1", "", " ½
 * " and blank give "1-0-½-0", or "bei Bedarf" when Bedarf is set.
 */
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

public class Medikament
{
    public string Name { get; set; } = "";
    public string Staerke { get; set; } = "";
    public string Morgens { get; set; } = "";
    public string Mittags { get; set; } = "";
    public string Abends { get; set; } = "";
    public string Nachts { get; set; } = "";
    public string Hinweis { get; set; } = "";
    public bool Bedarf { get; set; }

    [JsonIgnore]
    public string Dosierung =>
        Bedarf
            ? "bei Bedarf"
            : $"{Null(Morgens)}-{Null(Mittags)}-{Null(Abends)}-{Null(Nachts)}";

    private static string Null(string wert) =>
        string.IsNullOrWhiteSpace(wert) ? "0" : wert.Trim();
}
