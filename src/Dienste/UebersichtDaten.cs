/*
 * Plain data holders for the start page. UebersichtDaten gathers figures, deadlines, absences,
 * open items and the backup status, and the smaller classes describe single rows. The few derived
 * properties compute their text or counts from the stored values on each read, so they always
 * match them.
 */
using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Eine Zahl mit Beschriftung, zum Anklicken.</summary>
public class Kennzahl
{
    public string Titel { get; set; } = "";
    public string Wert { get; set; } = "";
    public string Text { get; set; } = "";
    public string Symbol { get; set; } = "";
    public UebersichtZiel Ziel { get; set; }
    public Brush Farbe { get; set; } = HinweisFarben.Blau;
}

/// <summary>Eine Frist, die bald ausläuft.</summary>
public class FristEintrag
{
    public DateTime Datum { get; set; }
    public string DatumText { get; set; } = "";
    public Patient? Patient { get; set; }
    public string PatientName => Patient?.Anzeigename ?? "";
    public string Titel { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// -1 is the default when no area is set.
    /// </summary>
    public int Bereich { get; set; } = -1;
    public Brush Farbe { get; set; } = HinweisFarben.Blau;
}

/// <summary>Jemand, der gerade nicht da ist.</summary>
public class AbwesendEintrag
{
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";
    public Patient? Patient { get; set; }
}

/// <summary>Ein Bereich, der noch unerledigt ist.</summary>
public class OffenerPunkt
{
    public string Titel { get; set; } = "";
    public int Bereich { get; set; }
    public bool Gesundheit { get; set; }
    public List<Patient> Patienten { get; set; } = new();
    /// <summary>
    /// Count and names are read from Patienten on each access, so they always match the list.
    /// </summary>
    public int Anzahl => Patienten.Count;
    public string Namen => string.Join(", ", Patienten.Select(p => p.Anzeigename));
}
/// <summary>
/// Alles, was die Startseite zeigt – in Zahlen, noch ohne Optik.
/// </summary>
public class UebersichtDaten
{
    public string Gruss { get; set; } = "";
    public DateTime Stand { get; set; }

    public List<Kennzahl> Kennzahlen { get; set; } = new();

    public List<Hinweis> Wichtigste { get; set; } = new();
    public int WeitereHinweise { get; set; }

    public List<FristEintrag> Fristen { get; set; } = new();
    public int WeitereFristen { get; set; }

    public List<AbwesendEintrag> MitarbeiterAbwesend { get; set; } = new();
    public List<DienstLuecke> DienstplanLuecken { get; set; } = new();

    public List<AbwesendEintrag> PatientenAbwesend { get; set; } = new();
    public List<OffenerPunkt> OffenePunkte { get; set; } = new();

    public List<UnterwegsZeile> Unterwegs { get; set; } = new();

    public int AktenGesamt { get; set; }
    public int AktenVollstaendig { get; set; }
    /// <summary>
    /// With no active patients, the text says so and the share is 0, which avoids a division by
    /// zero. Three complete files out of four give "3 von 4 Akten vollständig" and a share of 75.
    /// </summary>
    public string AktenText => AktenGesamt == 0 ? "Noch keine aktiven Patienten." : $"{AktenVollstaendig} von {AktenGesamt} Akten vollständig";
    public double AktenAnteil => AktenGesamt == 0 ? 0 : 100.0 * AktenVollstaendig / AktenGesamt;

    public string SicherungText { get; set; } = "";
    public bool SicherungWarnung { get; set; }
}
