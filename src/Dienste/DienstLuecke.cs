// Eine Schicht-Anforderung, die im Plan nicht oder nicht voll gedeckt wurde.

namespace PflegeApp.Dienste;

/// <summary>Eine Schicht-Anforderung, die im Plan nicht oder nicht voll gedeckt wurde.</summary>
public class DienstLuecke
{
    public DateTime Datum { get; set; }
    public string Schicht { get; set; } = "";
    /// <summary>
    /// Bedarf counts all required carers, and BedarfFachkraft is the part of them that must be
    /// qualified staff.
    /// </summary>
    public int Bedarf { get; set; }           // wie viele Pflegekräfte nötig wären
    public int Besetzt { get; set; }          // wie viele gefunden wurden
    public int BedarfFachkraft { get; set; }  // Fachkraft-Anteil am Bedarf
    public int BesetztFachkraft { get; set; }
    /// <summary>
    /// When set, Text reports only that no one is assigned and ignores the counts.
    /// </summary>
    public bool IstTour { get; set; }         // Tour statt Schicht: niemand eingeteilt

    /// <summary>Fehlende Personen: der größere Rückstand aus Soll-Personen und Fachkraft-Anteil.</summary>
    public int Fehlen => Math.Max(Bedarf - Besetzt, BedarfFachkraft - BesetztFachkraft);

    /// <summary>
    /// The date prints as short weekday plus day and month in the current culture. Only real
    /// shortfalls are listed: Bedarf 3, Besetzt 2, BedarfFachkraft 1, BesetztFachkraft 1 gives "2
    /// von 3 Pflegekräften". When neither count is short, the line ends after the colon.
    /// </summary>
    public string Text
    {
        get
        {
            if (IstTour)
                return $"{Datum:ddd dd.MM.} Tour {Schicht}: niemand eingeteilt"
                    + (BedarfFachkraft > 0 ? " (braucht Fachkraft)" : "");
            var mangel = new List<string>();
            // Both checks are independent, so a gap can list carers and qualified staff together,
            // joined by a comma.
            if (Besetzt < Bedarf) mangel.Add($"{Besetzt} von {Bedarf} Pflegekräften");
            if (BesetztFachkraft < BedarfFachkraft) mangel.Add($"{BesetztFachkraft} von {BedarfFachkraft} Fachkräften");
            return $"{Datum:ddd dd.MM.} {Schicht}: " + string.Join(", ", mangel);
        }
    }
}
