/*
 * Row and summary types that the employee home page binds to: messages, tasks or deadlines, and
 * today's tours, plus an ArbeitsplatzDaten container that groups them with their counters. The
 * rows hold preformatted strings set once through init. Colours and short texts are worked out
 * from those strings on every read, and an important message is coloured red even when it is
 * unread. Nothing here fills in the values.
 */
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Eine Nachricht für die Startseite.</summary>
public sealed class NachrichtZeile
{
    public Nachricht Nachricht { get; init; }
    public string Kopf { get; init; } = "";
    public string Zeit { get; init; } = "";
    public string Text { get; init; } = "";
    public string Patient { get; init; } = "";
    public string Gelesen { get; init; } = "";

    public bool Ungelesen { get; init; }
    public bool VonMir { get; init; }

    /// <summary>Rot = wichtig, Orange = ungelesen, sonst Grau.</summary>
    public System.Windows.Media.Brush Farbe =>
        Nachricht?.Wichtig == true ? HinweisFarben.Rot
        : Ungelesen ? HinweisFarben.Orange
        : HinweisFarben.Grau;

    /// <summary>
    /// Only non-empty parts are joined with " · ". With no patient only Gelesen remains, and with
    /// both empty the result is empty.
    /// </summary>
    public string Zusatz => string.Join(" · ", new[]
    {
        Patient.Length > 0 ? "Patient: " + Patient : "",
        Gelesen
    }.Where(s => s.Length > 0));
}

/// <summary>Eine Aufgabe oder Frist für die Startseite.</summary>
public sealed class AufgabeZeile
{
    public Termin Termin { get; init; }
    public string Faellig { get; init; } = "";
    /// <summary>Ein Termin, eine Aufgabe oder eine Frist.</summary>
    public string ArtText => Termin == null ? ""
                          : !Termin.IstAufgabe ? Termin.Kategorie
                          : !Termin.Automatisch ? "Aufgabe" : "Frist";
    public string Was { get; init; } = "";
    public string Patient { get; init; } = "";
    public string Zustaendig { get; init; } = "";
    public string Status { get; init; } = "";
    /// <summary>
    /// Blue is the colour a row gets if its creator sets none.
    /// </summary>
    public System.Windows.Media.Brush Farbe { get; init; } = HinweisFarben.Blau;

    /// <summary>
    /// The patient is shown without a label, and the responsible person gets the "zuständig:"
    /// prefix.
    /// </summary>
    public string Unterzeile => string.Join(" · ", new[]
    {
        Patient,
        Zustaendig.Length > 0 ? "zuständig: " + Zustaendig : ""
    }.Where(s => s.Length > 0));
}

/// <summary>Eine Tour von heute für die Startseite.</summary>
public sealed class TourHeuteZeile
{
    public string Tour { get; init; } = "";
    public string Fahrer { get; init; } = "";
    public System.Windows.Media.Brush Farbe { get; init; } = HinweisFarben.Gruen;
}

/// <summary>Alles, was die Startseite zeigt.</summary>
public sealed class ArbeitsplatzDaten
{
    public bool MitBenutzer { get; set; }

    public string Startseite { get; set; } = "";

    public List<AufgabeZeile> MeineAufgaben { get; set; } = new();
    public int MeineOffen { get; set; }
    public int MeineUeberfaellig { get; set; }
    public int OhneZustaendig { get; set; }
    public int AlleOffen { get; set; }

    public List<NachrichtZeile> Nachrichten { get; set; } = new();
    public int Ungelesen { get; set; }

    public List<Ereignis> HeuteWichtig { get; set; } = new();

    public string Online { get; set; } = "";

    public List<TourHeuteZeile> TourenHeute { get; set; } = new();
    public int TourenOffen { get; set; }

    /// <summary>
    /// With 0 of my own and 2 unassigned this gives "Nichts für dich – 2 Aufgabe(n) ohne
    /// Zuständigen". With 3 open, 1 overdue and none unassigned it gives "3 offen, 1 überfällig".
    /// </summary>
    public string AufgabenText => MeineOffen == 0
        ? (OhneZustaendig > 0 ? $"Nichts für dich – {OhneZustaendig} Aufgabe(n) ohne Zuständigen" : "Keine offenen Aufgaben für dich.")
        : $"{MeineOffen} offen" + (MeineUeberfaellig > 0 ? $", {MeineUeberfaellig} überfällig" : "")
            + (OhneZustaendig > 0 ? $" · {OhneZustaendig} ohne Zuständigen" : "");

    /// <summary>
    /// One gives "1 neue Nachricht" and four give "4 neue Nachrichten", so the plural ending is
    /// added only above one.
    /// </summary>
    public string NachrichtenText => Ungelesen == 0
        ? "Keine neuen Nachrichten."
        : $"{Ungelesen} neue Nachricht{(Ungelesen == 1 ? "" : "en")}";
}
