/*
 * Declares three urgency levels and five visit states, each numbered from zero.
 */
namespace PflegeApp.Modelle;

public enum Dringlichkeit
{
    Dringend = 0,
    Wichtig = 1,
    Info = 2,
}

public enum EinsatzStatus
{
    Geplant = 0,
    Verschoben = 1,
    Umgeplant = 2,
    Offen = 3,
    FaelltAus = 4,
}
