/*
 * Computes public holidays per German state and year: the nine nationwide days plus state-specific
 * ones, several of them offset from Easter Sunday, cached per year and state and used to decide
 * working days. Every lookup goes through Liste, which normalises the state name and fills the
 * cache on first use. A blank name means nationwide, and a name found in none of the state lists
 * also gets only the nine common days.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PflegeApp.Dienste;

/// <summary>
/// Gesetzliche Feiertage je Bundesland.
///
/// Die Liste wird nicht von Hand gepflegt. Die festen Feiertage und die
/// beweglichen Ostertage werden je Jahr und Land berechnet. Das Ergebnis
/// wird zwischengespeichert.
/// </summary>
public static class Feiertage
{
    /// <summary>
    /// Default for blank state names; it appears in no state list, so it yields only the nine
    /// common holidays.
    /// </summary>
    public const string Bundesweit = "bundesweit";

    /// <summary>16 Bundesländer + „bundesweit" für die Stammdaten.</summary>
    public static readonly string[] Bundeslaender =
        { Bundesweit, "Baden-Württemberg", "Bayern", "Berlin", "Brandenburg", "Bremen", "Hamburg",
          "Hessen", "Mecklenburg-Vorpommern", "Niedersachsen", "Nordrhein-Westfalen", "Rheinland-Pfalz",
          "Saarland", "Sachsen", "Sachsen-Anhalt", "Schleswig-Holstein", "Thüringen" };

    /// <summary>
    /// Keyed by year and trimmed state name; callers receive the cached dictionary itself, not a
    /// copy.
    /// </summary>
    private static readonly Dictionary<(int Jahr, string Land), Dictionary<DateTime, string>> Speicher = new();

    /// <summary>Ist dieser Tag im gewählten Bundesland ein gesetzlicher Feiertag?</summary>
    public static bool Ist(DateTime tag, string bundesland) => Name(tag, bundesland) != null;

    /// <summary>Name des Feiertags oder null, wenn kein Feiertag.</summary>
    public static string Name(DateTime tag, string bundesland)
        => Liste(tag.Year, bundesland).TryGetValue(tag.Date, out var name) ? name : null;

    /// <summary>Montag–Freitag minus gesetzliche Feiertage des Bundeslandes.</summary>
    public static bool IstArbeitstag(DateTime tag, string bundesland)
        => tag.DayOfWeek != DayOfWeek.Saturday && tag.DayOfWeek != DayOfWeek.Sunday && !Ist(tag, bundesland);

    /// <summary>Arbeitstage zwischen zwei Daten (inklusiv) im Bundesland – Grundlage für Urlaub.</summary>
    public static int Arbeitstage(DateTime von, DateTime bis, string bundesland)
    {
        // Both ends count; when von lies after bis the loop never runs and 0 is returned.
        int tage = 0;
        for (var tag = von.Date; tag <= bis.Date; tag = tag.AddDays(1))
            if (IstArbeitstag(tag, bundesland)) tage++;
        return tage;
    }

    /// <summary>Alle Feiertage eines Jahres mit ihren Namen, je Bundesland aufgelöst.</summary>
    public static Dictionary<DateTime, string> Liste(int jahr, string bundesland)
    {
        // State names are matched exactly and case-sensitively against the lists in Berechnen.
        var land = string.IsNullOrWhiteSpace(bundesland) ? Bundesweit : bundesland.Trim();
        // The lock covers both lookup and computation, so each year and state is computed once
        // even with parallel callers.
        lock (Speicher)
        {
            if (Speicher.TryGetValue((jahr, land), out var fertig)) return fertig;
            var berechnet = Berechnen(jahr, land);
            Speicher[(jahr, land)] = berechnet;
            return berechnet;
        }
    }

    private static Dictionary<DateTime, string> Berechnen(int jahr, string land)
    {
        // Every movable holiday below is an offset from this date.
        var ostersonntag = Ostersonntag(jahr);

        // Bundesweit: die neun Feiertage, die in jedem Bundesland gelten.
        var tage = new Dictionary<DateTime, string>
        {
            [new DateTime(jahr, 1, 1)]   = "Neujahr",
            [ostersonntag.AddDays(-2)]   = "Karfreitag",
            [ostersonntag.AddDays(+1)]   = "Ostermontag",
            [new DateTime(jahr, 5, 1)]   = "Tag der Arbeit",
            [ostersonntag.AddDays(+39)]  = "Christi Himmelfahrt",
            [ostersonntag.AddDays(+50)]  = "Pfingstmontag",
            [new DateTime(jahr, 10, 3)]  = "Tag der Deutschen Einheit",
            [new DateTime(jahr, 12, 25)] = "1. Weihnachtstag",
            [new DateTime(jahr, 12, 26)] = "2. Weihnachtstag",
        };

        // Adds or overwrites the entry only when the normalised state is among the given names.
        void dazu(string name, DateTime tag, params string[] laender)
        {
            if (laender.Contains(land)) tage[tag.Date] = name;
        }

        dazu("Heilige Drei Könige", new DateTime(jahr, 1, 6),
             "Baden-Württemberg", "Bayern", "Sachsen-Anhalt");

        // Internationaler Frauentag: Berlin seit 2019, Mecklenburg-Vorpommern seit 2023.
        if (jahr >= 2019)
            dazu("Internationaler Frauentag", new DateTime(jahr, 3, 8), "Berlin");
        // The year guards leave these days out of earlier years.
        if (jahr >= 2023)
            dazu("Internationaler Frauentag", new DateTime(jahr, 3, 8), "Mecklenburg-Vorpommern");

        // Kirchliche Feiertage haengen am Ostersonntag.
        dazu("Ostersonntag", ostersonntag, "Brandenburg", "Hessen");
        // Whit Sunday is 49 days and Corpus Christi 60 days after Easter Sunday.
        dazu("Pfingstsonntag", ostersonntag.AddDays(+49), "Brandenburg", "Hessen");
        dazu("Fronleichnam", ostersonntag.AddDays(+60),
             "Baden-Württemberg", "Bayern", "Hessen", "Nordrhein-Westfalen", "Rheinland-Pfalz", "Saarland");

        dazu("Mariä Himmelfahrt", new DateTime(jahr, 8, 15), "Saarland");
        if (jahr >= 2019)
            dazu("Weltkindertag", new DateTime(jahr, 9, 20), "Thüringen");
        dazu("Reformationstag", new DateTime(jahr, 10, 31),
             "Brandenburg", "Bremen", "Hamburg", "Mecklenburg-Vorpommern", "Niedersachsen",
             "Sachsen", "Sachsen-Anhalt", "Schleswig-Holstein", "Thüringen");
        dazu("Allerheiligen", new DateTime(jahr, 11, 1),
             "Baden-Württemberg", "Bayern", "Nordrhein-Westfalen", "Rheinland-Pfalz", "Saarland");

        // Buß- und Bettag: Mittwoch vor dem 23. November.
        var butag = new DateTime(jahr, 11, 22);
        while (butag.DayOfWeek != DayOfWeek.Wednesday) butag = butag.AddDays(-1);
        // Starting at 22 November and stepping back to a Wednesday gives a date between 16 and 22
        // November; if the 22nd is a Saturday, the result is the 19th.
        dazu("Buß- und Bettag", butag, "Sachsen");

        return tage;
    }

    /// <summary>
    /// Ostersonntag im gregorianischen Kalender.
    /// </summary>
    public static DateTime Ostersonntag(int jahr)
    {
        // a is the year's place in the 19-year cycle, b the century and c the year within the
        // century.
        int a = jahr % 19;
        int b = jahr / 100;
        int c = jahr % 100;

        int d = b / 4;
        int e = b % 4;
        int f = (b + 8) / 25;
        int g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4;
        int k = c % 4;
        int l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;

        // Month and day come from one sum; e.g. h=4, l=5, m=0 give 123, so the month is 123 / 31 =
        // 3 and the day 123 % 31 + 1 = 31.
        int monat = (h + l - 7 * m + 114) / 31;
        int tag = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(jahr, monat, tag);
    }
}
