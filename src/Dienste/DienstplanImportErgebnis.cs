/*
 * Collects the counts and lists from one monthly roster import into a single result object and
 * turns them into a one-line summary. Callers set the counters and append to the get-only
 * collections, and Text reads them again on every access.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Protokoll eines Planimports.</summary>
public class DienstplanImportErgebnis
{
    public DateTime Monat { get; set; }
    public int MitarbeiterNeu { get; set; }
    public int MitarbeiterAktualisiert { get; set; }
    public int TourenNeu { get; set; }
    public int TourenAktualisiert { get; set; }
    public int Teildienste { get; set; }
    public int Wunschfrei { get; set; }
    public int Urlaubstage { get; set; }
    public int Krankentage { get; set; }
    public int FesteDienste { get; set; }

    public List<string> Hinweise { get; } = [];
    public List<string> NichtAutomatisch { get; } = [];

    /// <summary>Kennung (z.B. "5799") → Mitarbeiter, für die App-Zuordnung.</summary>
    public Dictionary<string, Mitarbeiter> NachKennung { get; } = [];
    /// <summary>
    /// Each entry ties a staff member to a day number, a shift code and hours; the list starts empty
    /// and can be appended to but not replaced.
    /// </summary>
    public List<(Mitarbeiter Mitarbeiter, int Tag, string Schicht, double Stunden)> AlterPlan { get; } = [];

    /// <summary>
    /// Tours are shown as one combined count, so 3 new and 2 updated give "5 Touren". The
    /// fixed-duty segment appears only when FesteDienste is above zero. Hinweise and
    /// NichtAutomatisch are not part of this text.
    /// </summary>
    public string Text => $"{Monat:MMMM yyyy}: {MitarbeiterNeu} Mitarbeiter neu, {MitarbeiterAktualisiert} aktualisiert · "
                          + $"{TourenNeu + TourenAktualisiert} Touren ({Teildienste} Teildienste wie F1+M1) · {Wunschfrei} Wunschfrei, {Urlaubstage} Urlaubstage, {Krankentage} Krankentage"
                          + (FesteDienste > 0 ? $" · {FesteDienste} feste Büro-/QM-/Reinigungsdienste" : "");
}
