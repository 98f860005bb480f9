/*
 * Holds the smaller patient records: prescriptions, recurring visit times, absences, vital signs,
 * care reports and a dated planned visit. Besuchszeit and Abwesenheit read their clock strings
 * through Zeit.Lesen, fall back to whole-day or midnight behaviour when a string cannot be read,
 * and produce their display texts from that. An Einsatz pairs a date with a Besuchszeit, and
 * Abwesenheit.Ueberschneidet decides whether such a visit collides with an absence. Properties
 * marked JsonIgnore are computed on every read and never stored.
 */
using System;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>
/// Ärztliche Verordnung, z. B. Häusliche Krankenpflege (§ 37 SGB V).
/// </summary>
public class Verordnung
{
    public string Art { get; set; } = "HKP (§ 37 SGB V)";
    public string Leistung { get; set; } = "";
    public DateTime? Von { get; set; } = DateTime.Today;
    public DateTime? Bis { get; set; }
    public string Arzt { get; set; } = "";
    public bool Genehmigt { get; set; }
}

/// <summary>
/// Geplanter, wiederkehrender Einsatz mit Wochentagen.
/// </summary>
public class Besuchszeit
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Uhrzeit { get; set; } = "08:00";
    public string Leistung { get; set; } = "";
    public int DauerMinuten { get; set; } = 30;
    public Guid MitarbeiterId { get; set; } = Guid.Empty;
    /// <summary>"Pflegekraft" / "Pflegefachkraft" / "beliebig".</summary>
    public string Anforderung { get; set; } = "Pflegekraft";
    public string Kostentraeger { get; set; } = Listen.KostentraegerPflegekasse;
    public string Abrechnung { get; set; } = "";
    /// <summary>Tourenschlüssel.</summary>
    public string Tour { get; set; } = "";

    /// <summary>
    /// All seven flags start true, so a new visit time applies every day: GiltAm returns true for
    /// each weekday and Tage shows "täglich".
    /// </summary>
    public bool Mo { get; set; } = true;
    public bool Di { get; set; } = true;
    public bool Mi { get; set; } = true;
    public bool Do { get; set; } = true;
    public bool Fr { get; set; } = true;
    public bool Sa { get; set; } = true;
    public bool So { get; set; } = true;

    /// <summary>Der geplante Beginn als Zeitbetrag – nicht lesbar = 00:00.</summary>
    [JsonIgnore]
    public TimeSpan Startzeit => Zeit.Lesen(Uhrzeit, out var t) ? t : TimeSpan.Zero;

    /// <summary>
    /// The discard arm returns false for any DayOfWeek value outside the seven named days, such as
    /// a cast integer.
    /// </summary>
    public bool GiltAm(DayOfWeek tag) => tag switch
    {
        DayOfWeek.Monday => Mo,
        DayOfWeek.Tuesday => Di,
        DayOfWeek.Wednesday => Mi,
        DayOfWeek.Thursday => Do,
        DayOfWeek.Friday => Fr,
        DayOfWeek.Saturday => Sa,
        DayOfWeek.Sunday => So,
        _ => false,
    };

    /// <summary>Kurze Darstellung: „täglich", „Mo–Fr", „Mo, Mi, Fr", „keine Tage gewählt".</summary>
    [JsonIgnore]
    public string Tage
    {
        get
        {
            var t = new System.Collections.Generic.List<string>();
            if (Mo) t.Add("Mo");
            if (Di) t.Add("Di");
            if (Mi) t.Add("Mi");
            if (Do) t.Add("Do");
            if (Fr) t.Add("Fr");
            if (Sa) t.Add("Sa");
            if (So) t.Add("So");

            if (t.Count == 7) return "täglich";
            if (t.Count == 0) return "keine Tage gewählt";
            // Five days with neither Sa nor So can only be Monday to Friday; Mo, Di, Mi, Do, Sa
            // also counts five but falls through to the joined list.
            if (t.Count == 5 && !Sa && !So) return "Mo–Fr";
            return string.Join(", ", t);
        }
    }
}

/// <summary>Urlaub, Krankenhaus, Kurzzeitpflege, Reha – in diesem Zeitraum gibt es für diesen Patienten keinen Einsatz.</summary>
public class Abwesenheit
{
    public DateTime Von { get; set; } = DateTime.Today;
    public DateTime Bis { get; set; } = DateTime.Today;
    /// <summary>
    /// Optional: am selben Tag nicht der ganze Bereich, sondern nur ein Zeitraum gesperrt
    /// (z. B. Arzttermin von 09:00 bis 11:00). Beide leer = ganztägig.
    /// </summary>
    public string VonUhrzeit { get; set; } = "";
    public string BisUhrzeit { get; set; } = "";

    /// <summary>
    /// Both re-run HatZeitfenster on every read and are null when the absence has no valid window,
    /// which means it covers whole days.
    /// </summary>
    [JsonIgnore] public TimeSpan? ZeitVon => HatZeitfenster(out var a, out _) ? a : null;
    [JsonIgnore] public TimeSpan? ZeitBis => HatZeitfenster(out _, out var b) ? b : null;

    /// <summary>
    /// Defaults to the first reason in the list, so the order of Listen.AbwesenheitsGruende decides
    /// it.
    /// </summary>
    public string Grund { get; set; } = Listen.AbwesenheitsGruende[0];
    public string Hinweis { get; set; } = "";

    [JsonIgnore]
    public string Zeitraum
    {
        get
        {
            // A single day shows "am" with the weekday, a range shows both dates; the clock window
            // is appended only when HatZeitfenster accepts it.
            var t = Von.Date == Bis.Date ? $"am {Von:ddd dd.MM.}" : $"vom {Von:dd.MM.} bis {Bis:dd.MM.}";
            if (HatZeitfenster(out var a, out var b))
                t += $" {Zeit.Text(a)}–{Zeit.Text(b)} Uhr";
            return t;
        }
    }

    /// <summary>
    /// Compares date parts only, with both ends inclusive; if Bis lies before Von, no day matches.
    /// </summary>
    public bool GiltAmTag(DateTime tag) => tag.Date >= Von.Date && tag.Date <= Bis.Date;

    /// <summary>
    /// Überschneidet sich ein Einsatz an diesem Tag mit der Abwesenheit? Ohne Zeitfenster
    /// immer, mit Zeitfenster nur bei echter Überlappung – ein Arzttermin nachmittags
    /// schließt keinen Vormittagsbesuch aus.
    /// </summary>
    public bool Ueberschneidet(DateTime tag, TimeSpan beginn, int dauerMinuten)
    {
        if (!GiltAmTag(tag)) return false;
        // With no valid window, every visit on a covered day is blocked; across several days the
        // clock fields are ignored because HatZeitfenster needs Von and Bis on one date.
        if (!HatZeitfenster(out var anfang, out var ende)) return true;

        // Zero or negative durations count as one minute. With a window of 09:00–11:00, a
        // 30-minute visit at 08:30 ends at 09:00 and does not overlap, while a 0-minute visit at
        // 10:59 ends at 11:00 and does.
        var besuchEnde = beginn + TimeSpan.FromMinutes(Math.Max(1, dauerMinuten));
        return beginn < ende && besuchEnde > anfang;
    }

    /// <summary>Gibt es ein zulässiges Zeitfenster? Nur bei gleichem Tag und bis nach dem Beginn.</summary>
    private bool HatZeitfenster(out TimeSpan von, out TimeSpan bis)
    {
        // The out values must be set before the && chain, which may stop early. A window needs a
        // single date, two readable times and an end strictly after the start, so "11:00" to
        // "09:00" counts as a whole day.
        von = TimeSpan.Zero;
        bis = TimeSpan.Zero;
        return Von.Date == Bis.Date
            && Zeit.Lesen(VonUhrzeit, out von)
            && Zeit.Lesen(BisUhrzeit, out bis)
            && bis > von;
    }
}

/// <summary>
/// Every measurement is nullable, so a record can hold only the values that were actually taken.
/// </summary>
public class Vitalwert
{
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public double? Gewicht { get; set; }
    public int? Systolisch { get; set; }
    public int? Diastolisch { get; set; }
    public int? Puls { get; set; }
    public int? Blutzucker { get; set; }
    public double? Temperatur { get; set; }
    public int? Schmerz { get; set; }
    public string Bemerkung { get; set; } = "";
}

/// <summary>Pflegebericht.</summary>
public class Bericht
{
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string Verfasser { get; set; } = "";
    public string Text { get; set; } = "";
}

public class Einsatz
{
    public DateTime Datum { get; set; }
    public Besuchszeit? Besuch { get; set; }
    /// <summary>
    /// If Besuch is null, time and service render as empty text around the date.
    /// </summary>
    public string Beschreibung => $"{Datum:ddd dd.MM.} {Besuch?.Uhrzeit} Uhr – {Besuch?.Leistung}";
}
