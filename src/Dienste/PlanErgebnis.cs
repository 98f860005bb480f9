// Zusammenfassung der automatischen Dienstplanung für eine Rückmeldung an den Nutzer.

using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

// ---------------------------------------------------------------------------- Ergebnis

/// <summary>Zusammenfassung der automatischen Dienstplanung für eine Rückmeldung an den Nutzer.</summary>
public class PlanErgebnis
{
    public DateTime Monat { get; set; }
    public int NeueDienste { get; set; }
    public int Personen { get; set; }
    public List<DienstLuecke> Luecken { get; set; } = new(); // Schichten, die nicht voll wurden
    public List<string> Ueberstunden { get; set; } = new();  // Personen, die dafür in den Plusbereich gehen
    public int Ausgleiche { get; set; }                // Touren getauscht oder Dienste verschoben
    public int Zusatzdienste { get; set; }             // Zusatzdienste bei überzähligem Personal
    public int GeleertGefuellt { get; set; }           // frei gelassene Tage wieder besetzt
    /// <summary>
    /// Get-only, so callers fill it with Add instead of assigning a new list.
    /// </summary>
    public List<string> GeleertFrei { get; } = new();  // Tage, die mangels passender Dienste leer bleiben
    public List<string> UnterSoll { get; set; } = new();  // Personen, die deutlich unter Soll bleiben
    public string RegelText { get; set; } = "";        // zusätzliche Hinweise zu den Regeln
    public TimeSpan Dauer { get; set; }

    /// <summary>
    /// Builds one text with lines joined by "\n": a headline, the gap status, then only the
    /// sections whose count or list is non-empty, and always a blank line and the closing note.
    /// </summary>
    public string Zusammenfassung()
    {
        var zeilen = new List<string>
        {
            $"{Monat:MMMM yyyy}: {NeueDienste} Dienste für {Personen} Mitarbeiter automatisch geplant."
        };
        // When Luecken is empty, only the all-filled line appears and the gap loop below adds
        // nothing.
        zeilen.Add(Luecken.Count == 0
            ? "Alle Schichten sind nach Bedarf besetzt."
            : $"{Luecken.Count} Schicht(en) nicht voll besetzt – niemand mehr frei, der die Regeln einhält:");
        // At most 12 gaps are listed: with 15 gaps the text shows 12 lines plus "… und 3 weitere".
        foreach (var luecke in Luecken.Take(12))
            zeilen.Add("   • " + luecke.Text);
        if (Luecken.Count > 12)
            zeilen.Add($"   • … und {Luecken.Count - 12} weitere");
        if (Ueberstunden.Count > 0)
            zeilen.Add("Mit Überstunden, um Lücken zu schließen: " + string.Join(", ", Ueberstunden.Distinct()));
        if (UnterSoll.Count > 0)
            zeilen.Add("Deutlich unter Soll (nicht genug Bedarf oder viele Abwesenheiten): " + string.Join(", ", UnterSoll));
        if (!string.IsNullOrEmpty(RegelText))
            zeilen.Add(RegelText);
        if (Ausgleiche > 0)
            zeilen.Add($"Stunden ausgeglichen: {Ausgleiche}-mal Touren getauscht oder Dienste verschoben (Regeln bleiben eingehalten).");
        if (Zusatzdienste > 0)
            zeilen.Add($"Mehr Personal als Touren: {Zusatzdienste} Zusatzdienste (z. B. ZA Zusatzaufgabe, Doku) verteilt, damit niemand ins Minus rutscht.");
        if (GeleertGefuellt > 0)
            zeilen.Add($"Geleerte Felder: {GeleertGefuellt} haben wieder einen Dienst bekommen.");
        if (GeleertFrei.Count > 0)
        {
            zeilen.Add("Geleerte Felder ohne passenden Dienst (bleiben frei):");
            // Capped at 8 lines, with the rest summed up in one line, the same way as the gaps.
            foreach (var m in GeleertFrei.Take(8)) zeilen.Add("   • " + m);
            if (GeleertFrei.Count > 8) zeilen.Add($"   • … und {GeleertFrei.Count - 8} weitere");
        }
        zeilen.Add("");
        zeilen.Add("Von Hand eingetragene Dienste, Wünsche und Abwesenheiten wurden nicht verändert.");
        return string.Join("\n", zeilen);
    }
}

/// <summary>Ein Vorschlag für den Ersatz (Springer), z. B. im Krankheitsfall.</summary>
public class ErsatzVorschlag
{
    /// <summary>
    /// With Person null, Name becomes empty and Zeile1 reads " ()".
    /// </summary>
    public Mitarbeiter? Person { get; set; }

    /// <summary>
    /// Moeglich decides first; MitHinweis only changes colour and symbol when Moeglich is true.
    /// </summary>
    public bool Moeglich { get; set; }
    public bool MitHinweis { get; set; }   // möglich, aber mit Hinweis

    /// <summary>Abstand zu den Soll-Stunden (positiv = Plus).</summary>
    public double Differenz { get; set; }

    public string Name => Person?.Name ?? "";
    /// <summary>Name – Qualifikation, für die Liste in der Auswahl.</summary>
    public string Zeile1 => Name + " (" + Person?.QualiKurz + ")";
    public string Text { get; set; } = "";
    // Farben je Möglichkeit: grün = geht, orange = mit Hinweis, grau = geht nicht.
    public Brush Farbe => Moeglich ? (MitHinweis ? HinweisFarben.Orange : HinweisFarben.Gruen) : HinweisFarben.Grau;
    public string Symbol => Moeglich ? (MitHinweis ? "!" : "✓") : "✗";
}

/// <summary>Bedarf je Wochentag für eine Schicht.</summary>
public class BedarfVorschlag
{
    public string Schicht { get; set; } = "";
    /// <summary>
    /// Each array is fixed at seven slots, one per weekday, and is get-only, so only its elements
    /// are changed.
    /// </summary>
    public int[] Gesamt { get; } = new int[7];
    public int[] Fachkraft { get; } = new int[7];
    public int[] Minuten { get; } = new int[7];
    public int[] Einsaetze { get; } = new int[7];
}
