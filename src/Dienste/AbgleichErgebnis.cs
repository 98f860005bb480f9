/*
 * Collects the counts of one phone sync by entry type and turns them into totals and a short
 * summary joined by middle dots. NeuFuersBuero and Geaendert add up chosen counters. Text builds
 * the summary from every non-zero count plus the phone count, and EingangText reuses Text without
 * the phone part. Hinweise gathers free-text notes for the office.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;
#nullable disable

/// <summary>Zaehlt, was der Abgleich an Quittungen und Berichten eingefuehrt hat.</summary>
public class AbgleichErgebnis
{
    // Rohzaehler je Eintragsart.
    public int Quittungen { get; set; }
    public int Krankmeldungen { get; set; }
    public int Notizen { get; set; }
    public int Fahrten { get; set; }
    public int Ausfaelle { get; set; }
    public int Berichte { get; set; }
    public int Vitalwerte { get; set; }
    public int Gaben { get; set; }
    public int Wunschfrei { get; set; }
    public int WunschfreiBuero { get; set; }
    /// <summary>
    /// Status counts toward Geaendert but never appears in Text.
    /// </summary>
    public int Status { get; set; }
    /// <summary>
    /// Zurueckgestellt, Doppelt and PaketeGleich feed neither Geaendert nor Text.
    /// </summary>
    public int Zurueckgestellt { get; set; }
    public int Doppelt { get; set; }
    /// <summary>
    /// Unlesbar appears in Text but does not count as a change.
    /// </summary>
    public int Unlesbar { get; set; }
    public int PaketeGesendet { get; set; }
    public int PaketeGleich { get; set; }

    /// <summary>Neue Einträge fürs Büro (Hinweise und Ereignisse).</summary>
    public int NeuFuersBuero => Krankmeldungen + Notizen + Ausfaelle + WunschfreiBuero;

    /// <summary>Etwas am Datenbestand geändert (Handyaktualisierungen zählen nicht).</summary>
    public bool Geaendert => Quittungen > 0 || NeuFuersBuero > 0 || Fahrten > 0 || Berichte > 0 || Vitalwerte > 0 || Gaben > 0 || Wunschfrei > 0 || Status > 0;

    /// <summary>Nur die Eingangsteile ("… eingegangen · …"), ohne "… aktualisiert".</summary>
    public string EingangText => string.Join(" · ",
        Text.Split(" · ").Where(t => !t.EndsWith("aktualisiert", StringComparison.Ordinal)));

    /// <summary>Kurzfassung: Zahlen ungleich null mit Mittelpunkt getrennt, die Handyzahl immer.</summary>
    public string Text
    {
        get
        {
            var t = new List<string>();
            // A counter of 0 is skipped; 1 takes the singular wording and larger counts the
            // plural.
            if (Quittungen > 0) t.Add(Quittungen == 1 ? "1 Einsatz quittiert" : $"{Quittungen} Einsätze quittiert");
            if (Krankmeldungen > 0) t.Add(Krankmeldungen == 1 ? "1 Krankmeldung" : $"{Krankmeldungen} Krankmeldungen");
            if (Notizen > 0) t.Add(Notizen == 1 ? "1 Notiz" : $"{Notizen} Notizen");
            if (Fahrten > 0) t.Add(Fahrten == 1 ? "1 Fahrt ins Fahrtenbuch" : $"{Fahrten} Fahrten ins Fahrtenbuch");
            if (Ausfaelle > 0) t.Add(Ausfaelle == 1 ? "1 Einsatz ausgefallen" : $"{Ausfaelle} Einsätze ausgefallen");
            if (Berichte > 0) t.Add(Berichte == 1 ? "1 Pflegebericht" : $"{Berichte} Pflegeberichte");
            if (Vitalwerte > 0) t.Add(Vitalwerte == 1 ? "1× Vitalwerte" : $"{Vitalwerte}× Vitalwerte");
            if (Gaben > 0) t.Add(Gaben == 1 ? "1 Medikamentengabe" : $"{Gaben} Medikamentengaben");
            if (Wunschfrei > 0) t.Add(Wunschfrei == 1 ? "1× Wunschfrei eingetragen" : $"{Wunschfrei}× Wunschfrei eingetragen");
            if (WunschfreiBuero > 0) t.Add(WunschfreiBuero == 1 ? "1 Wunschfrei fürs Büro" : $"{WunschfreiBuero} Wunschfrei fürs Büro");
            // Unlesbar uses one wording for every count, with no singular form.
            if (Unlesbar > 0) t.Add($"{Unlesbar} nicht lesbar");
            // The phone count is always appended, even at 0 ("0 Handys aktualisiert"). EingangText
            // drops it by its ending, so with every counter at zero EingangText is empty.
            t.Add(PaketeGesendet == 1 ? "1 Handy aktualisiert" : $"{PaketeGesendet} Handys aktualisiert");
            return string.Join(" · ", t);
        }
    }

    /// <summary>Hinweise fürs Büro.</summary>
    public List<string> Hinweise { get; } = new();
}
