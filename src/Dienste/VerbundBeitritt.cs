/*
 * Holds what a joining device is given. The text fields start empty, while Schluessel has no
 * initial value.
 */
namespace PflegeApp.Dienste;

/// <summary>Was ein neues Gerät zum Beitritt in den Verbund braucht.</summary>
public sealed class VerbundBeitritt
{
    public byte[] Schluessel { get; init; }
    public string Server { get; init; } = "";
    public string PcId { get; init; } = "";
    public string Token { get; init; } = "";
    public string Einrichtung { get; init; } = "";
    public string Von { get; init; } = "";
}
