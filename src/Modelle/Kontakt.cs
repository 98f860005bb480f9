/*
 * Holds one contact person of a resident with relationship and phone number, plus flags for
 * emergency notice and permission to receive information.
 */
namespace PflegeApp.Modelle;

public class Kontakt
{
    public string Name { get; set; } = "";
    public string Beziehung { get; set; } = "";
    public string Telefon { get; set; } = "";

    /// <summary>Ob diese Person im Notfall benachrichtigt wird.</summary>
    public bool Notfallkontakt { get; set; }

    /// <summary>Ob sie Auskunft über das Befinden des Bewohners erhalten darf.</summary>
    public bool DarfAuskunft { get; set; }
}
