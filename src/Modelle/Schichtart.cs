/*
 * Describes one shift type and turns its text times into minute blocks, from which hours, time
 * text, night flag, day part and start and end instants are all derived. The time, pause and type
 * setters call Neu so bound views re-read the derived values, and the Farbe setter refreshes
 * Pinsel the same way. Only the settable values are serialized. The JsonIgnore properties are
 * either computed or, like TourTeile and Nebenteil, filled in at runtime, and Kopie copies only
 * the stored values.
 */
namespace PflegeApp.Modelle;

using PflegeApp;
using System.Text.Json.Serialization;
using System.Windows.Media;

/// <summary>
/// Eine Schichtart mit Name (steht im Plan), Kürzel (steht in der Zelle) und
/// Taste für die schnelle Eingabe.
/// </summary>
public class Schichtart : Beobachtbar
{
    /// <summary>
    /// Kopie copies Id, so an original and its copy share the same identity.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public bool Standard { get; set; }

    private string _name = "";
    public string Name { get => _name; set => Setze(ref _name, (value ?? "").Trim(), nameof(Name)); }

    private string _kuerzel = "";
    public string Kuerzel { get => _kuerzel; set => Setze(ref _kuerzel, (value ?? "").Trim(), nameof(Kuerzel)); }

    private string _taste = "";
    public string Taste
    {
        get => _taste;
        // Keeps only the first non-blank character in upper case: " f " becomes "F" and "abc"
        // becomes "A". Blank or null clears the key.
        set => Setze(ref _taste, string.IsNullOrWhiteSpace(value) ? "" : value.Trim().Substring(0, 1).ToUpperInvariant(), nameof(Taste));
    }

    private string _typ = "Dienst";
    /// <summary>"Dienst" oder "Sonstiges" (frei, krank, Urlaub …).</summary>
    public string Typ
    {
        get => _typ;
        set
        {
            // A null type falls back to "Dienst", and any other text, not just "Sonstiges", makes
            // IstDienst false.
            if (Setze(ref _typ, value ?? "Dienst", nameof(Typ))) Neu();
        }
    }

    private string _beginn = "", _ende = "";
    /// <summary>Ein Dienst kann geteilt sein: vormittags und nachmittags zwei
    /// Stücke. Gibt es das zweite Stück, steht es hier; der Name bleibt einer.</summary>
    private string _beginn2 = "", _ende2 = "";

    public string Beginn { get => _beginn; set { if (Setze(ref _beginn, (value ?? "").Trim(), nameof(Beginn))) Neu(); } }
    public string Ende { get => _ende; set { if (Setze(ref _ende, (value ?? "").Trim(), nameof(Ende))) Neu(); } }
    public string Beginn2 { get => _beginn2; set { if (Setze(ref _beginn2, (value ?? "").Trim(), nameof(Beginn2))) Neu(); } }
    public string Ende2 { get => _ende2; set { if (Setze(ref _ende2, (value ?? "").Trim(), nameof(Ende2))) Neu(); } }

    private int _pause;
    /// <summary>
    /// Negative pauses are stored as 0.
    /// </summary>
    public int PauseMinuten { get => _pause; set { if (Setze(ref _pause, Math.Max(0, value), nameof(PauseMinuten))) Neu(); } }

    private string _farbe = "#FFFFFF";
    public string Farbe { get => _farbe; set { if (Setze(ref _farbe, value ?? "#FFFFFF", nameof(Farbe))) Melde(nameof(Schichtart.Pinsel)); } }

    private bool _planen;
    public bool Planen { get => _planen; set => Setze(ref _planen, value, nameof(Planen)); }

    /// <summary>Bei einer Schichtart, die kein Dienst ist: zählt als Tages-Soll.</summary>
    private bool _zaehltStunden;
    public bool ZaehltStunden { get => _zaehltStunden; set => Setze(ref _zaehltStunden, value, nameof(ZaehltStunden)); }

    private bool _auffuellen;
    public bool Auffuellen { get => _auffuellen; set => Setze(ref _auffuellen, value, nameof(Auffuellen)); }

    /// <summary>
    /// Raises change notices for the values derived from times, pause and type; callers invoke it
    /// only when Setze returns true.
    /// </summary>
    private void Neu()
    {
        Melde(nameof(Stunden));
        Melde(nameof(StundenText));
        Melde(nameof(ZeitText));
        Melde(nameof(IstDienst));
    }

    [JsonIgnore] public bool IstDienst => Typ == "Dienst";

    [JsonIgnore] public bool IstFrei => IstDienst == false && ZaehltStunden == false
        && (string.Equals(Name, "frei", StringComparison.OrdinalIgnoreCase)
            || string.Equals(Name, "Wunschfrei", StringComparison.OrdinalIgnoreCase));

    [JsonIgnore] public bool IstWunsch => string.Equals(Name, "Wunschfrei", StringComparison.OrdinalIgnoreCase);

    /// <summary>Die Blöcke der Schicht in Minuten ab Mitternacht.</summary>
    public List<(int Von, int Bis)> Bloecke()
    {
        var liste = new List<(int, int)>();
        // Non-service types have no blocks, which gives them 0 hours, an empty time text and
        // IstNacht false.
        if (!IstDienst) return liste;
        Hinzu(liste, Beginn, Ende);
        Hinzu(liste, Beginn2, Ende2);
        return liste;
    }

    private static void Hinzu(List<(int, int)> liste, string von, string bis)
    {
        // A piece is skipped unless both of its times can be read, so a half-filled second piece
        // adds nothing.
        if (Zeit.Lesen(von, out var a) && Zeit.Lesen(bis, out var b))
        {
            int vm = (int)a.TotalMinutes, bm = (int)b.TotalMinutes;
            // An end at or before the start runs into the next day: 22:00–06:00 gives (1320,
            // 1800), and equal times give a full 24 hours.
            if (bm <= vm) bm += 1440;
            liste.Add((vm, bm));
        }
    }

    /// <summary>Die Soll-Stunden des Tages: Schichtzeiten zusammen, die Pause ab. Eine geteilte
    /// Schicht zählt ihre zwei Stücke zusammen, die Pause geht trotzdem nur einmal ab.</summary>
    [JsonIgnore]
    public double Stunden
    {
        get
        {
            // For example, 06:00–14:30 with a 30-minute pause is 510 − 30 = 480 minutes, or 8 h. A
            // result below zero counts as 0.
            int minuten = Bloecke().Sum(b => b.Bis - b.Von) - PauseMinuten;
            return Math.Max(0, minuten) / 60.0;
        }
    }

    [JsonIgnore]
    public string StundenText => IstDienst ? Stunden.ToString("0.##") + " h" : (ZaehltStunden ? "Tages-Soll" : "–");

    [JsonIgnore]
    public string ZeitText
    {
        get
        {
            if (!IstDienst) return "";
            var blocke = Bloecke();
            if (blocke.Count == 0) return "(Zeit fehlt)";
            return string.Join(" + ", blocke.Select(b => Uhr(b.Von) + "–" + Uhr(b.Bis)));
        }
    }

    private static string Uhr(int minuten)
    {
        // Ends past midnight wrap back, so 1800 shows as "06:00".
        minuten %= 1440;
        return $"{minuten / 60:00}:{minuten % 60:00}";
    }

    /// <summary>Eine Nachtschicht beginnt ab 20 Uhr oder reicht über Mitternacht.</summary>
    [JsonIgnore]
    public bool IstNacht
    {
        get
        {
            var blocke = Bloecke();
            if (blocke.Count == 0) return false;
            // Looks at the first block read, not the earliest one. 22:00–06:00 starts at 1320 ≥
            // 1200 and is night, while 14:00–22:00 neither starts at 20:00 or later nor passes
            // 1440.
            int erster = blocke[0].Von;
            return erster >= 20 * 60 || (erster < 20 * 60 && blocke.Any(b => b.Bis > 1440));
        }
    }

    [JsonIgnore]
    public string Lage
    {
        get
        {
            if (!IstDienst) return "";
            if (IstNacht) return "Nacht";
            var blocke = Bloecke();
            if (blocke.Count == 0) return "Früh";
            int minuten = blocke.Min(b => b.Von);
            // An earliest start before 10:00 is early, before 14:00 is midday, and anything later
            // is late, so a 12:00 start gives "Mittag". A service with no readable times is
            // "Früh".
            return minuten < 10 * 60 ? "Früh" : minuten < 14 * 60 ? "Mittag" : "Spät";
        }
    }

    /// <summary>Der früheste Beginn.</summary>
    public DateTime DienstBeginn(DateTime tag)
    {
        var blocke = Bloecke();
        return tag.Date.AddMinutes(blocke.Count == 0 ? 0 : blocke.Min(b => b.Von));
    }

    /// <summary>Das späteste Ende.</summary>
    public DateTime DienstEnde(DateTime tag)
    {
        var blocke = Bloecke();
        // Ends past 1440 land on the next date, so 22:00–06:00 on one day ends at 06:00 the day
        // after. Without blocks, both this method and DienstBeginn return midnight of the given
        // day.
        return tag.Date.AddMinutes(blocke.Count == 0 ? 0 : blocke.Max(b => b.Bis));
    }

    /// <summary>Ob die Zeit von Beginn bis Ende in einen der Blöcke passt.</summary>
    public bool Passt(TimeSpan beginn, TimeSpan ende)
    {
        if (!IstDienst) return false;
        int von = (int)beginn.TotalMinutes, bis = (int)ende.TotalMinutes;
        // A span ending before it starts is taken to run past midnight.
        if (bis < von) bis += 1440;

        foreach (var (a, b) in Bloecke())
        {
            if (von >= a && bis <= b) return true;
            // Retries the span one day later so early-morning times fit blocks that cross
            // midnight: 02:00–05:00 becomes 1560–1740 and fits inside (1320, 1800).
            if (von + 1440 >= a && bis + 1440 <= b) return true;
        }
        return false;
    }

    /// <summary>Die Farbe als Pinsel, weiß wenn sie sich nicht lesen lässt.</summary>
    [JsonIgnore]
    public Brush Pinsel => PinselAus(Farbe);

    public static Brush PinselAus(string farbe)
    {
        try
        {
            var pinsel = new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(farbe) ? "#FFFFFF" : farbe));
            // A frozen WPF brush is immutable and may be shared across threads. Colour text that
            // cannot be read falls back to the white brush.
            pinsel.Freeze();
            return pinsel;
        }
        catch { return Brushes.White; }
    }

    /// <summary>Name mit Kürzel, für Auswahllisten.</summary>
    [JsonIgnore]
    public string Anzeige => IstTour
        ? (TourTeile.Count <= 1 ? Kuerzel + " – Tour " + ZeitText : Kuerzel + " – Teildienst " + ZeitText)
        : (string.IsNullOrEmpty(Kuerzel) ? Name : Kuerzel + " – " + Name);

    /// <summary>Die Teile der Tour; die ersten zwei stehen oben und unten in der Zelle.</summary>
    [JsonIgnore] public List<string> TourTeile { get; set; }
    /// <summary>
    /// A null or empty part list means the shift type is not a tour.
    /// </summary>
    [JsonIgnore] public bool IstTour => TourTeile is { Count: > 0 };

    /// <summary>Das Kürzel eines Nebenteils; die Zelle zeigt es unten mit „+" davor.</summary>
    [JsonIgnore] public string Nebenteil { get; set; }

    /// <summary>Was in welcher Zeile der Zelle steht.</summary>
    [JsonIgnore] public (string Oben, string Unten) Zeilen
        => IstTour && TourTeile.Count >= 2
            ? (TourTeile[0], TourTeile[1])
            : IstTour && !string.IsNullOrWhiteSpace(Nebenteil) ? (TourTeile[0], "+" + Nebenteil)
            : (string.IsNullOrWhiteSpace(Kuerzel) ? Name : Kuerzel, "");

    /// <summary>Oben, und steht etwas unten, mit Plus dahinter: „315+51".</summary>
    [JsonIgnore] public string KurzText
    {
        get
        {
            // Zeilen shows the first two tour parts, or the first part above "+Nebenteil". A
            // one-part tour without Nebenteil, and every non-tour, shows Kuerzel (or Name if
            // Kuerzel is blank) with an empty lower line.
            var (oben, unten) = Zeilen;
            // A leading "+" in the lower line is dropped first, so ("315", "+51") and ("315",
            // "51") both give "315+51".
            return string.IsNullOrEmpty(unten) ? oben : oben + "+" + unten.TrimStart('+');
        }
    }

    /// <summary>Eine Kopie der gespeicherten Angaben.</summary>
    public Schichtart Kopie() => new()
    {
        Id = Id, Standard = Standard, Name = Name, Kuerzel = Kuerzel, Taste = Taste,
        Typ = Typ, Beginn = Beginn, Ende = Ende, PauseMinuten = PauseMinuten,
        Beginn2 = Beginn2, Ende2 = Ende2, Farbe = Farbe, Planen = Planen, ZaehltStunden = ZaehltStunden,
        Auffuellen = Auffuellen
    };
}
