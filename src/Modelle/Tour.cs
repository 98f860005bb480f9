/*
 * Describes one tour of the care service: code, label, times, weekdays, staff wishes and colour.
 * Like Schichtart every setter raises PropertyChanged, and every value that is derived from the
 * stored ones (colour, day part, time and day text, brush) carries JsonIgnore. Kopie copies the
 * stored values including the Id. The static palette hands out distinct colours to tours that
 * have none chosen.
 */
namespace PflegeApp.Modelle;

using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Media;

/// <summary>Eine Tour: Kürzel, Zeiten, Wochentage, Stammkraft und Farbe.</summary>
public class Tour : Beobachtbar
{
    public Guid Id { get; set; } = Guid.NewGuid();

    private string _kuerzel = "", _bezeichnung = "", _beginn = "", _ende = "", _anforderung = "", _mit = "", _farbeWahl = "";
    public string Kuerzel { get => _kuerzel; set => Setze(ref _kuerzel, (value ?? "").Trim(), nameof(Kuerzel)); }
    public string Bezeichnung { get => _bezeichnung; set => Setze(ref _bezeichnung, (value ?? "").Trim(), nameof(Bezeichnung)); }
    public string Beginn { get => _beginn; set { if (Setze(ref _beginn, (value ?? "").Trim(), nameof(Beginn))) Neu(); } }
    public string Ende { get => _ende; set { if (Setze(ref _ende, (value ?? "").Trim(), nameof(Ende))) Neu(); } }

    private int _pause;
    public int PauseMinuten { get => _pause; set => Setze(ref _pause, Math.Max(0, value), nameof(PauseMinuten)); }

    private bool _mo = true, _di = true, _mi = true, _do = true, _fr = true, _sa = true, _so = true, _aktiv = true;
    public bool Mo { get => _mo; set { if (Setze(ref _mo, value, nameof(Mo))) Melde(nameof(TageText)); } }
    public bool Di { get => _di; set { if (Setze(ref _di, value, nameof(Di))) Melde(nameof(TageText)); } }
    public bool Mi { get => _mi; set { if (Setze(ref _mi, value, nameof(Mi))) Melde(nameof(TageText)); } }
    public bool Do { get => _do; set { if (Setze(ref _do, value, nameof(Do))) Melde(nameof(TageText)); } }
    public bool Fr { get => _fr; set { if (Setze(ref _fr, value, nameof(Fr))) Melde(nameof(TageText)); } }
    public bool Sa { get => _sa; set { if (Setze(ref _sa, value, nameof(Sa))) Melde(nameof(TageText)); } }
    public bool So { get => _so; set { if (Setze(ref _so, value, nameof(So))) Melde(nameof(TageText)); } }
    public bool Aktiv { get => _aktiv; set => Setze(ref _aktiv, value, nameof(Aktiv)); }

    /// <summary>"" = aus den Einsätzen; sonst "Pflegefachkraft", "Pflegekraft" oder "beliebig".</summary>
    public string Anforderung { get => _anforderung; set => Setze(ref _anforderung, value ?? "", nameof(Anforderung)); }

    private Guid _stamm;
    /// <summary>Guid.Empty = keine Stammkraft.</summary>
    public Guid StammMitarbeiterId { get => _stamm; set => Setze(ref _stamm, value, nameof(StammMitarbeiterId)); }

    private List<Guid> _partner = new();
    public List<Guid> Partner { get => _partner; set => Setze(ref _partner, value ?? new(), nameof(Partner)); }

    /// <summary>Kürzel der Partnertour: beide Touren fährt eine Person als Teildienst.</summary>
    public string Mit { get => _mit; set => Setze(ref _mit, (value ?? "").Trim(), nameof(Mit)); }

    /// <summary>Gewählte Farbe als Hex-Wert; "" = Farbe nach Lage. Nur Hex-Werte werden behalten.</summary>
    public string FarbeWahl
    {
        get => _farbeWahl;
        set
        {
            var hex = (value ?? "").Trim();
            if (!Regex.IsMatch(hex, "^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")) hex = "";
            if (Setze(ref _farbeWahl, hex, nameof(FarbeWahl))) { Melde(nameof(Farbe)); Melde(nameof(Pinsel)); }
        }
    }

    private void Neu()
    {
        Melde(nameof(Lage));
        Melde(nameof(ZeitText));
        Melde(nameof(Farbe));
        Melde(nameof(Pinsel));
    }

    /// <summary>Dieselbe Rechnung wie bei einer Schichtart mit denselben Zeiten.</summary>
    private Schichtart AlsDienst() => new() { Typ = "Dienst", Beginn = Beginn, Ende = Ende };

    [JsonIgnore] public string Lage => AlsDienst().Lage;

    [JsonIgnore]
    public string LageFarbe => Lage switch
    {
        "Spät" => "#FFD6A8",
        "Nacht" => "#C6D6F5",
        "Mittag" => "#FFE4C4",
        _ => "#FFF1B8",
    };

    [JsonIgnore] public string Farbe => string.IsNullOrEmpty(FarbeWahl) ? LageFarbe : FarbeWahl;

    [JsonIgnore] public Brush Pinsel => Schichtart.PinselAus(Farbe);

    /// <summary>"06:30–12:30"</summary>
    [JsonIgnore] public string ZeitText => AlsDienst().ZeitText;

    [JsonIgnore]
    public string TageText => new Besuchszeit { Mo = Mo, Di = Di, Mi = Mi, Do = Do, Fr = Fr, Sa = Sa, So = So }.Tage;

    [JsonIgnore] public string Anzeige => string.IsNullOrEmpty(Bezeichnung) ? Kuerzel : Kuerzel + " – " + Bezeichnung;

    /// <summary>Nur der Wochentag; aktiv und Feiertage prüft DienstplanEinstellungen.FaehrtAm.</summary>
    public bool FaehrtAm(DayOfWeek tag) => tag switch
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

    /// <summary>Eine Kopie der gespeicherten Angaben, mit derselben Id.</summary>
    public Tour Kopie() => new()
    {
        Id = Id, Kuerzel = Kuerzel, Bezeichnung = Bezeichnung, Beginn = Beginn, Ende = Ende,
        PauseMinuten = PauseMinuten, Mo = Mo, Di = Di, Mi = Mi, Do = Do, Fr = Fr, Sa = Sa, So = So,
        Aktiv = Aktiv, Anforderung = Anforderung, StammMitarbeiterId = StammMitarbeiterId,
        Partner = new List<Guid>(Partner), Mit = Mit, FarbeWahl = FarbeWahl
    };

    /// <summary>Helle, gut unterscheidbare Farben für Touren.</summary>
    public static IReadOnlyList<(string Name, string Hex)> Farbtafel { get; } = new List<(string Name, string Hex)>
    {
        ("Gelb", "#FFF1B8"), ("Apricot", "#FFD6A8"), ("Hellblau", "#C6D6F5"), ("Mint", "#C8EBD5"),
        ("Rosa", "#F8C8D8"), ("Flieder", "#E3D5F2"), ("Türkis", "#BFE3EC"), ("Lindgrün", "#E1F0B8"),
        ("Lachs", "#F9C9B6"), ("Sand", "#EADCC0"), ("Himmelblau", "#B8E0F7"), ("Salbei", "#D2E3C8"),
        ("Pfirsich", "#FCDDB8"), ("Lavendel", "#D6D0F5"), ("Zitrone", "#F6F2A8"), ("Koralle", "#F7B9AE"),
        ("Aqua", "#B5EDE3"), ("Rosé", "#F2D4E0"), ("Grau", "#E0E3E7"), ("Oliv", "#DCDDB0"),
    };

    /// <summary>Die erste Farbe der Farbtafel, die keine Tour gewählt hat; sind alle vergeben, die seltenste.</summary>
    public static string FreieFarbe(IEnumerable<Tour> touren)
    {
        var benutzt = touren.Where(t => t.FarbeWahl != "")
            .GroupBy(t => t.FarbeWahl, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
        return Farbtafel.Select(f => f.Hex).OrderBy(h => benutzt.GetValueOrDefault(h)).First();
    }

    /// <summary>Gibt jeder Tour ohne gewählte Farbe eine freie; liefert, wie viele eine bekamen.</summary>
    public static int FarbenVerteilen(IEnumerable<Tour> touren)
    {
        var liste = touren.ToList();
        int anzahl = 0;
        foreach (var tour in liste.Where(t => t.FarbeWahl == ""))
        {
            tour.FarbeWahl = FreieFarbe(liste);
            anzahl++;
        }
        return anzahl;
    }
}
