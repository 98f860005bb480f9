/*
 * Holds one staffing row, a count per weekday for one shift, covering either all carers or only
 * qualified staff. Every day setter clamps its value through Grenze. Wert, Setzen and Alle map a
 * day index from 0 to 6 onto the seven day properties, so grid code can work by index.
 */
namespace PflegeApp.Modelle;

using System.Text.Json.Serialization;

/// <summary>
/// Wie viele Pflegekräfte eine Schicht an jedem Wochentag braucht.
/// </summary>
public class BedarfZeile : Beobachtbar
{
    /// <summary>Die Schicht, für die der Bedarf gilt.</summary>
    public string Schicht { get; set; } = "";
    /// <summary>True: die Zeile zählt nur die Fachkräfte.</summary>
    public bool Fachkraft { get; set; }

    private int _mo, _di, _mi, _do, _fr, _sa, _so;
    public int Mo { get => _mo; set => Setze(ref _mo, Grenze(value), nameof(Mo)); }
    public int Di { get => _di; set => Setze(ref _di, Grenze(value), nameof(Di)); }
    public int Mi { get => _mi; set => Setze(ref _mi, Grenze(value), nameof(Mi)); }
    public int Do { get => _do; set => Setze(ref _do, Grenze(value), nameof(Do)); }
    public int Fr { get => _fr; set => Setze(ref _fr, Grenze(value), nameof(Fr)); }
    public int Sa { get => _sa; set => Setze(ref _sa, Grenze(value), nameof(Sa)); }
    public int So { get => _so; set => Setze(ref _so, Grenze(value), nameof(So)); }

    /// <summary>Die Beschriftung der Zeile.</summary>
    [JsonIgnore] public string Art => Fachkraft == false ? "Pflegekräfte gesamt" : "davon Fachkräfte";

    /// <summary>
    /// Clamps to the range 0–99: −3 becomes 0 and 150 becomes 99.
    /// </summary>
    private static int Grenze(int wert) => Math.Max(0, Math.Min(99, wert));

    /// <summary>Der Wert eines Tages im Raster, 0 Montag bis 6 Sonntag.</summary>
    public int Wert(int tag) => tag switch
    {
        0 => Mo, 1 => Di, 2 => Mi, 3 => Do, 4 => Fr, 5 => Sa, _ => So
    };

    public void Setzen(int tag, int wert)
    {
        // Any index outside 0–5, such as 7 or −1, writes Sunday, matching Wert, which reads Sunday
        // for those same indexes.
        switch (tag)
        {
            case 0: Mo = wert; break;
            case 1: Di = wert; break;
            case 2: Mi = wert; break;
            case 3: Do = wert; break;
            case 4: Fr = wert; break;
            case 5: Sa = wert; break;
            default: So = wert; break;
        }
    }

    /// <summary>Alle Tage gleich, für die Vorgabe in einem Rutsch.</summary>
    public void Alle(int werktag, int wochenende)
    {
        // Indexes 0–4 are Monday to Friday, and each value still passes through the clamping
        // setters.
        for (int t = 0; t < 5; t++) Setzen(t, werktag);
        Setzen(5, wochenende);
        Setzen(6, wochenende);
    }
}
