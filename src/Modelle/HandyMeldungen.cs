/*
 * Holds fixed string values: the kinds of phone messages and the three invoice recipients. The
 * message kinds are plain strings compared for equality. For example, the day-off logic filters on
 * Wunschfrei and also writes it into each message it creates. A message stored with a different
 * spelling therefore no longer matches its kind. The comment on each kind shows whether the phone
 * or the office creates it.
 */
namespace PflegeApp.Modelle;

/// <summary>Art einer Meldung. Als Zeichenkette damit die Datei lesbar bleibt.</summary>
public static class HandyArten
{
    public const string Quittung = "quittung";      // Handy: hab ich gesehen
    public const string Krank = "krank";            // Handy: bin heute krank
    public const string Notiz = "notiz";            // Büro: stehende Anweisung
    public const string Fahrt = "fahrt";            // Büro: eigene Tour (Einkauf, Amt)
    public const string Ausfall = "ausfall";        // Büro: Einsatz fällt aus
    public const string Pflegebericht = "bericht";  // Handy: Bemerkung nach Abhaken
    public const string Vitalwerte = "vital";       // Handy: Messwerte nach Abhaken
    public const string Gabe = "medi";              // Handy: Gabe nach Abhaken
    public const string Wunschfrei = "wunschfrei";  // Handy: Tag wunschfrei – wird geprüft und eingetragen
    public const string Status = "status";
}

/// <summary>Empfänger einer Rechnung.</summary>
public static class Rechnungsempfaenger
{
    public const string Pflegekasse = "Pflegekasse";
    public const string Krankenkasse = "Krankenkasse";
    public const string Patient = "Patient / Selbstzahler";
}
