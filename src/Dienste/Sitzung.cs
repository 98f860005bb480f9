/*
 * Holds the signed-in user, their key and its file as static state for the whole program. It
 * derives from them the name and role that the permission checks use, and appends entries to the
 * access log in Datenbestand.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Wer mit der PflegeApp gerade arbeitet – und in welcher Rolle.
/// </summary>
public static class Sitzung
{
    private const int MaxProtokoll = 20000;

    public static Benutzer? Angemeldet { get; set; }
    public static byte[]? Schluessel { get; set; }

    /// <summary>Die Datei, auf die sich der Schlüssel bezieht.</summary>
    public static Tresordatei? Datei { get; set; }

    /// <summary>Notfallzugang ohne Konto; gilt als Leitung.</summary>
    public static bool Notfallzugang { get; set; }

    /// <summary>Wird bei jeder Aktion im Zugriffsprotokoll mitgeschrieben.</summary>
    public static string Name => Notfallzugang ? "Notfallzugang" : Angemeldet?.Anzeigename ?? Environment.UserName;
    public static string Rolle => Notfallzugang ? "Leitung" : Angemeldet?.Rolle ?? "Leitung";

    public static bool IstLeitung => Rolle == "Leitung";

    /// <summary>
    /// Roles are compared exactly and case-sensitively; every role other than Verwaltung, including
    /// an unknown one, sees health data.
    /// </summary>
    public static bool SiehtGesundheitsdaten => Rolle != "Verwaltung";
    public static bool DarfMedizinBearbeiten => Rolle == "Leitung" || Rolle == "Pflegefachkraft";
    public static bool DarfAbrechnung => Rolle == "Leitung" || Rolle == "Verwaltung";

    public static void Protokoll(Datenbestand daten, string aktion, string patient = "")
    {
        // Nothing is logged without data or a log list.
        if (daten?.Zugriffsprotokoll == null) return;
        daten.Zugriffsprotokoll.Add(new ZugriffEintrag
        {
            Zeitpunkt = DateTime.Now,
            Benutzer = Name,
            Aktion = aktion ?? "",
            Patient = patient ?? ""
        });
        // Das Protokoll soll die Datei nicht sprengen – die ältesten Einträge fallen hinten raus.
        var ueber = daten.Zugriffsprotokoll.Count - MaxProtokoll;
        // With 20,001 entries the excess is 1, so index 0, the oldest, is removed and the list
        // stays at 20,000.
        if (ueber > 0) daten.Zugriffsprotokoll.RemoveRange(0, ueber);
    }
}
