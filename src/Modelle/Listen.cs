/*
 * Supplies the fixed choices for selection fields. The Kostentraeger constants also serve as
 * defaults elsewhere, such as Besuchszeit.Kostentraeger. Filter repeats Versorgungsarten with
 * "Alle" in front, and KostentraegerAusloeser repeats Kostentraeger with an empty first entry for
 * no trigger.
 */
namespace PflegeApp.Modelle;

public static class Listen
{
    public const string KostentraegerPflegekasse = "Pflegekasse (SGB XI)";
    public const string KostentraegerHkp = "Krankenkasse (HKP, SGB V)";
    public const string KostentraegerPrivat = "Selbstzahler / privat";
    public const string KostentraegerEntlastung = "Entlastungsbetrag (§ 45b SGB XI)";

    /// <summary>
    /// Versorgungsformen.
    /// </summary>
    public static readonly string[] Versorgungsarten = { "Ambulant", "Stationär", "Tagespflege", "24-Stunden-Pflege" };
    public static readonly string[] Filter = { "Alle", "Ambulant", "Stationär", "Tagespflege", "24-Stunden-Pflege" };

    public static readonly string[] Geschlechter = { "weiblich", "männlich", "divers", "keine Angabe" };
    public static readonly string[] Qualifikationen = { "Pflegefachkraft", "Pflegehilfskraft", "Betreuungskraft", "Hauswirtschaft" };
    public static readonly string[] Anforderungen = { "Pflegekraft", "Pflegefachkraft", "beliebig" };
    public static readonly string[] Kostentraeger =
    {
        KostentraegerPflegekasse, KostentraegerHkp, KostentraegerEntlastung, KostentraegerPrivat,
    };
    /// <summary>Mit „nichts" – für die optionale Auslöser-Auswahl bei Vorschriften.</summary>
    public static readonly string[] KostentraegerAusloeser = { "", KostentraegerPflegekasse, KostentraegerHkp, KostentraegerEntlastung, KostentraegerPrivat };
    /// <summary>
    /// Both are taken over from Abrechnungsarten.Alle and Rollen.Alle, so their entries are defined
    /// there.
    /// </summary>
    public static readonly string[] Abrechnungsarten = Modelle.Abrechnungsarten.Alle;
    public static readonly string[] Rollen = Modelle.Rollen.Alle;
    public static readonly string[] Wundstatus = { "offen", "abgeheilt" };
    public static readonly string[] Wundarten =
    {
        "Dekubitus", "Ulcus cruris", "Diabetisches Fußsyndrom", "OP-Wunde", "Hautriss", "Sonstige"
    };
    /// <summary>
    /// Order matters: Abwesenheit uses index 0 as the default reason, so a new absence starts as
    /// "Krankenhaus".
    /// </summary>
    public static readonly string[] AbwesenheitsGruende =
    {
        "Krankenhaus", "Kurzzeitpflege", "Reha", "Urlaub / verreist", "Bei Angehörigen", "Arzttermin", "Sonstiges"
    };
}
