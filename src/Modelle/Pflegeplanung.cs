/*
 * Holds care-planning data, appointments and tasks, and the records behind a day's tour plan.
 * Pflegeplanung keeps six free-text fields, read by number through Feld, a risk list preset with
 * five standard risks, and the agreed measures. IstLeer counts a plan as empty only when texts,
 * measures and risk answers are all blank. Termin is an appointment or a task depending on its Art
 * string and derives sort time, list text and overdue state from its stored fields. TourAenderung
 * records one manual change to a planned visit on a day, and TourEinsatz combines patient, visit,
 * staff, status, change and completion into display text, sort order and colour.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>
/// Die Pflegeplanung einer/s Patient/in: Eingangsfrage, die sechs Themenfelder,
/// die Risikoeinschätzungen, die vereinbarten Maßnahmen und die Evaluationstermine.
/// </summary>
public class Pflegeplanung
{
    public string ErstelltVon { get; set; } = "";
    public DateTime? Erstellt { get; set; }

    public string Eingangsfrage { get; set; } = "";

    /// <summary>
    /// Feld(n) returns Feld1 to Feld6 for n from 1 to 6 and "" for any other number, including 0.
    /// </summary>
    public string Feld1 { get; set; } = "";
    public string Feld2 { get; set; } = "";
    public string Feld3 { get; set; } = "";
    public string Feld4 { get; set; } = "";
    public string Feld5 { get; set; } = "";
    public string Feld6 { get; set; } = "";

    /// <summary>
    /// Every new plan gets its own five Risiko objects, because Standardrisiken builds a new
    /// collection on each call. When a saved plan is read back, System.Text.Json by default assigns
    /// the stored list in place of these defaults.
    /// </summary>
    public ObservableCollection<Risiko> Risiken { get; set; } = Standardrisiken();
    public ObservableCollection<Massnahme> Massnahmen { get; set; } = [];

    public DateTime? LetzteEvaluation { get; set; }
    public DateTime? NaechsteEvaluation { get; set; }

    /// <summary>
    /// A risk that only has a Begruendung, with neither Ja nor WeitereEinschaetzung set, still
    /// leaves the plan counted as empty. Null collections also count as empty.
    /// </summary>
    [JsonIgnore]
    public bool IstLeer => new[] { Eingangsfrage, Feld1, Feld2, Feld3, Feld4, Feld5, Feld6 }.All(string.IsNullOrWhiteSpace)
        && (Massnahmen is null || Massnahmen.Count == 0)
        && (Risiken is null || !Risiken.Any(r => r.Ja || r.WeitereEinschaetzung));

    /// <summary>Textfeld 1-6 nach Nummer.</summary>
    public string Feld(int nummer) => nummer switch
    {
        1 => Feld1,
        2 => Feld2,
        3 => Feld3,
        4 => Feld4,
        5 => Feld5,
        6 => Feld6,
        _ => "",
    };

    public static readonly string[] Themenfelder =
    [
        "1. Kognitive und kommunikative Fähigkeiten",
        "2. Mobilität und Beweglichkeit",
        "3. Krankheitsbezogene Anforderungen und Belastungen",
        "4. Selbstversorgung",
        "5. Leben in sozialen Beziehungen",
        "6. Haushaltsführung (ambulant) bzw. Wohnen/Häuslichkeit (stationär)",
    ];

    /// <summary>
    /// Returns new objects on every call, so editing one plan's risks never changes another's.
    /// </summary>
    public static ObservableCollection<Risiko> Standardrisiken() => new()
    {
        new Risiko { Name = "Dekubitus" },
        new Risiko { Name = "Sturz" },
        new Risiko { Name = "Inkontinenz" },
        new Risiko { Name = "Schmerz" },
        new Risiko { Name = "Ernährung" },
    };
}

/// <summary>Eine Zeile der Übersicht über die Risikoeinschätzungen.</summary>
public class Risiko
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Ja and WeitereEinschaetzung are the only risk fields that IstLeer looks at.
    /// </summary>
    public bool Ja { get; set; }
    public string Begruendung { get; set; } = "";
    public bool WeitereEinschaetzung { get; set; }
}

/// <summary>Eine vereinbarte Maßnahme im Pflegedienst.</summary>
public class Massnahme
{
    public string Tageszeit { get; set; } = "";
    public string Beschreibung { get; set; } = "";
    public string Haeufigkeit { get; set; } = "";
    public string Bemerkung { get; set; } = "";
}

/// <summary>
/// Was ein <see cref="Termin"/> ist – nur diese beiden Arten.
/// </summary>
public static class TerminArten
{
    /// <summary>
    /// IstAufgabe compares Art exactly with "Aufgabe"; any other text, including an unknown one, is
    /// shown as "Termin" in Bezeichnung.
    /// </summary>
    public const string Termin = "Termin";
    public const string Aufgabe = "Aufgabe";

    public static readonly string[] Alle = [Termin, Aufgabe];
}

/// <summary>
/// Die Kategorien, die das Programm von sich aus anbietet.
/// </summary>
public static class TerminKategorien
{
    /// <summary>
    /// The default Termin.Kategorie "Sonstiges" is one of these entries.
    /// </summary>
    public static readonly string[] Alle =
    [
        "Arzttermin", "Krankenhaus", "Pflegevisite", "Erstbesuch",
        "Beratungsbesuch", "Verordnung", "Angehörige", "Teamsitzung",
        "Fortbildung", "Schlüssel / Zugang", "Hilfsmittel", "Sonstiges",
    ];
}

/// <summary>
/// Ein eingetragener Termin oder eine Aufgabe.
/// </summary>
public class Termin
{
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Termin oder Aufgabe (siehe <see cref="TerminArten"/>).
    /// </summary>
    public string Art { get; set; } = TerminArten.Termin;

    /// <summary>
    /// Shown in Bezeichnung and Kurztext whenever Titel is blank.
    /// </summary>
    public string Kategorie { get; set; } = "Sonstiges";

    /// <summary>Eigener Titel; leer = die Kategorie wird angezeigt.</summary>
    public string Titel { get; set; } = "";

    /// <summary>Art und Bezeichnung, also Titel oder – falls leer – die Kategorie.</summary>
    [JsonIgnore]
    public string Bezeichnung => $"{(IstAufgabe ? "Aufgabe" : "Termin")}: {(string.IsNullOrWhiteSpace(Titel) ? Kategorie : Titel)}";

    public string Notiz { get; set; } = "";
    /// <summary>
    /// Ueberfaellig compares only the date part with today, so a task due today is not overdue,
    /// whatever the hour.
    /// </summary>
    public DateTime Datum { get; set; } = DateTime.Today;

    /// <summary>„09:30", oder leer.</summary>
    public string Uhrzeit { get; set; } = "";

    /// <summary>
    /// Woher ein Termin kommt, wenn er nicht von Hand angelegt wurde. Von Hand angelegte
    /// Termine sind leer.
    /// </summary>
    public string Quelle { get; set; } = "";

    /// <summary>War dieser Termin nicht von Hand angelegt?</summary>
    [JsonIgnore]
    public bool Automatisch => !string.IsNullOrWhiteSpace(Quelle);

    /// <summary>Text für den Tageskalender: „09:30 Titel".</summary>
    [JsonIgnore]
    public string Kurztext => $"{(string.IsNullOrWhiteSpace(Uhrzeit) ? "" : Uhrzeit + " ")}{(string.IsNullOrWhiteSpace(Titel) ? Kategorie : Titel)}";

    /// <summary>
    /// Die Uhrzeit als echte Zeit (null Uhr, wenn keine oder keine lesbare Uhrzeit
    /// eingetragen ist) – zum Sortieren.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Zeitpunkt => Zeit.Lesen(Uhrzeit, out var zeit) ? zeit : TimeSpan.Zero;
    public Guid? PatientId { get; set; }
    public Guid? MitarbeiterId { get; set; }

    public bool Wichtig { get; set; }

    /// <summary>
    /// ZustaendigId and the readable Zustaendig text are kept side by side.
    /// </summary>
    public Guid? ZustaendigId { get; set; }

    public string Tour { get; set; } = "";
    public string Zustaendig { get; set; } = "";
    /// <summary>
    /// Ueberfaellig reads only Erledigt; ErledigtAm and ErledigtVon record when and by whom.
    /// </summary>
    public bool Erledigt { get; set; }
    public DateTime? ErledigtAm { get; set; }
    public string ErledigtVon { get; set; } = "";
    public DateTime Erstellt { get; set; } = DateTime.Now;
    public string ErstelltVon { get; set; } = "";

    /// <summary>Ist das eine Aufgabe (und kein Termin)?</summary>
    [JsonIgnore]
    public bool IstAufgabe => Art == TerminArten.Aufgabe;

    /// <summary>Ist die Aufgabe von vor heute, ohne erledigt zu sein?</summary>
    [JsonIgnore]
    public bool Ueberfaellig => IstAufgabe && !Erledigt && Datum.Date < DateTime.Today;

    /// <summary>„fällig Do. 09.07.2026 09:30 Uhr" – für die Liste.</summary>
    [JsonIgnore]
    public string DatumText => (IstAufgabe ? "fällig " : "") + Datum.ToString("ddd dd.MM.yyyy")
        + (string.IsNullOrWhiteSpace(Uhrzeit) ? "" : " " + Uhrzeit + " Uhr");
}

/// <summary>
/// Eine von Hand vorgenommene Änderung an einem geplanten Besuch an einem Tag:
/// anderer Mitarbeiter, neue Uhrzeit oder gestrichen.
/// </summary>
public class TourAenderung
{
    /// <summary>
    /// Datum, PatientId and BesuchId together name which planned visit on which day this entry
    /// changes.
    /// </summary>
    public DateTime Datum { get; set; }
    public Guid PatientId { get; set; }
    public Guid BesuchId { get; set; }

    /// <summary>Der neu zugeteilte Mitarbeiter, oder Guid.Empty für keine Änderung.</summary>
    public Guid MitarbeiterId { get; set; }

    /// <summary>„09:30", oder leer für keine Änderung.</summary>
    public string NeueUhrzeit { get; set; } = "";
    /// <summary>
    /// IstLeer is true only when none of the three possible changes is set. Example: Guid.Empty, a
    /// NeueUhrzeit of "  " and Gestrichen false change nothing.
    /// </summary>
    public bool Gestrichen { get; set; }
    public DateTime Erstellt { get; set; } = DateTime.Now;
    public string Benutzer { get; set; } = "";

    /// <summary>Ändert dieser Eintrag gar nichts?</summary>
    [JsonIgnore]
    public bool IstLeer => MitarbeiterId == Guid.Empty && string.IsNullOrWhiteSpace(NeueUhrzeit) && !Gestrichen;
}

/// <summary>
/// Ein Einsatz im Tagesplan der Tourenplanung: ein Besuch bei einem Patienten
/// mit zugeteiltem Mitarbeiter, Status und ggf. Änderung und Erledigung.
/// </summary>
public class TourEinsatz
{
    public DateTime Datum { get; set; }
    public Patient? Patient { get; set; }
    public Besuchszeit? Besuch { get; set; }
    /// <summary>
    /// Beginn is a time of day, and Ende adds Dauer minutes to it: 08:30 plus 45 gives 09:15. Past
    /// midnight the TimeSpan simply grows beyond 24 hours.
    /// </summary>
    public TimeSpan Beginn { get; set; }

    /// <summary>Dauer in Minuten.</summary>
    public int Dauer { get; set; }

    /// <summary>Der Stamm-Mitarbeiter des Besuchs, falls einer.</summary>
    public Mitarbeiter? Stamm { get; set; }

    /// <summary>Wer den Einsatz tatsächlich übernimmt.</summary>
    public Mitarbeiter? Mitarbeiter { get; set; }
    /// <summary>
    /// Status drives TourSortierung, TourName, StatusText and StatusFarbe; a set Erledigung
    /// overrides it in the text and the colour.
    /// </summary>
    public EinsatzStatus Status { get; set; }
    public bool Manuell { get; set; }
    public TourAenderung? Aenderung { get; set; }
    public Durchfuehrung? Erledigung { get; set; }

    public string Schicht { get; set; } = "";
    public string TourKuerzel { get; set; } = "";
    public string TourText { get; set; } = "";
    public string Grund { get; set; } = "";
    public string Problem { get; set; } = "";

    /// <summary>Hängt einen Text an den Grund an.</summary>
    public void Notiz(string text)
    {
        // Blank text is ignored, so no empty separators pile up in Grund.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // The first note becomes Grund and later ones are appended with " · ": "A" then "B" gives
        // "A · B". The test is IsNullOrEmpty, so a Grund of only spaces gets appended to.
        Grund = string.IsNullOrEmpty(Grund) ? text : Grund + " · " + text;
    }

    public TimeSpan Ende => Beginn + TimeSpan.FromMinutes(Dauer);

    public string Uhrzeit => Zeit.Text(Beginn);

    public string PatientName => Patient?.Anzeigename ?? "";

    public string Adresse => Patient?.AdresseEinzeilig ?? "";

    /// <summary>
    /// Shows "–" when there is no patient or its access text is blank.
    /// </summary>
    public string Zugang => !string.IsNullOrWhiteSpace(Patient?.Zugang) ? Patient.Zugang : "–";

    /// <summary>
    /// A missing visit and a blank Leistung both show "(ohne Bezeichnung)".
    /// </summary>
    public string Leistung => !string.IsNullOrWhiteSpace(Besuch?.Leistung) ? Besuch.Leistung : "(ohne Bezeichnung)";

    public string Anforderung => Besuch?.Anforderung ?? "";

    public string StammName => Stamm?.Name ?? "keiner (automatisch)";

    public string MitarbeiterName => Mitarbeiter?.Name ?? "noch niemand";

    /// <summary>Offene zuerst, ausfallende zuletzt.</summary>
    public int TourSortierung => Status switch
    {
        EinsatzStatus.Offen => 0,
        EinsatzStatus.FaelltAus => 2,
        _ => 1,
    };

    public string TourName
    {
        get
        {
            // A cancelled visit is checked first, so it lands under "Fällt aus" even if someone is
            // assigned. Unassigned visits come next, then tours with or without TourText.
            if (Status == EinsatzStatus.FaelltAus)
            {
                return "Fällt aus";
            }
            if (Mitarbeiter is null)
            {
                return "Offen – noch niemand zugeteilt";
            }
            if (!string.IsNullOrEmpty(TourText))
            {
                return $"Tour {TourText} – {Mitarbeiter.Name} ({Mitarbeiter.Qualifikation})";
            }
            return $"Tour {Mitarbeiter.Name} ({Mitarbeiter.Qualifikation})";
        }
    }

    public bool IstErledigt => Erledigung is not null;

    public string Kostentraeger => Besuch?.Kostentraeger ?? "";

    public string StatusText
    {
        get
        {
            // Completion is checked before Status, so a completed visit reads "erledigt ✓"
            // whatever its status.
            if (Erledigung is not null)
            {
                return "erledigt ✓";
            }
            // Any status not listed, and the default value, reads "geplant".
            return Status switch
            {
                EinsatzStatus.Verschoben => "verschoben",
                EinsatzStatus.Umgeplant => "umgeplant",
                EinsatzStatus.Offen => "OFFEN",
                EinsatzStatus.FaelltAus => "fällt aus",
                _ => "geplant",
            };
        }
    }

    public System.Windows.Media.Brush StatusFarbe
    {
        get
        {
            // Same order as StatusText: completion wins over status and gives Dunkelgruen.
            if (Erledigung is not null)
            {
                return HinweisFarben.Dunkelgruen;
            }
            // Statuses not listed fall to Gruen, matching the "geplant" text.
            return Status switch
            {
                EinsatzStatus.Verschoben => HinweisFarben.Blau,
                EinsatzStatus.Umgeplant => HinweisFarben.Orange,
                EinsatzStatus.Offen => HinweisFarben.Rot,
                EinsatzStatus.FaelltAus => HinweisFarben.Grau,
                _ => HinweisFarben.Gruen,
            };
        }
    }
}
