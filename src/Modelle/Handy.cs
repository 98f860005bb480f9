/*
 * Holds everything exchanged with the phone service app. HandyEinstellungen carries the server
 * access, the sync options and the lists of logins, incoming messages, processed entries and live
 * positions. HandyMeldung turns its kind string and dates into the texts shown at the desk.
 * Hinweis maps an urgency level to a label, a symbol and one of the shared frozen brushes in
 * HinweisFarben.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>Einstellungen für den Abgleich mit der Dienst-App am Handy.</summary>
public class HandyEinstellungen
{
    public const string StandardServer = "https://server.example/api.php";

    public string Server { get; set; } = StandardServer;
    public string BueroSchluessel { get; set; } = "";
    public int TageVoraus { get; set; } = 2;
    public bool Medikamente { get; set; } = true;
    public bool Akte { get; set; } = true;
    public bool Automatisch { get; set; } = true;
    public int Minuten { get; set; } = 10;
    public DateTime? LetzterAbgleich { get; set; }
    public string LetztesErgebnis { get; set; } = "";
    public bool LetzterFehler { get; set; }
    public List<HandyZugang> Zugaenge { get; set; } = new();
    public List<HandyMeldung> Meldungen { get; set; } = new();
    public List<string> Verarbeitet { get; set; } = new();
    public List<LiveStatus> Live { get; set; } = new();

    [JsonIgnore]
    public bool IstEingerichtet => !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(BueroSchluessel);
}

/// <summary>Login-Daten für einen Mitarbeiter, der die Dienst-App am Handy nutzt.</summary>
public class HandyZugang
{
    public Guid MitarbeiterId { get; set; }
    public string LoginId { get; set; } = "";
    public string Schluessel { get; set; } = "";
    public DateTime Erstellt { get; set; } = DateTime.Now;
    public string ErstelltVon { get; set; } = "";
    public string Benutzer { get; set; } = "";
    public string Geraet { get; set; } = "";
    public bool Gesperrt { get; set; }
    /// <summary>Liegt der Zugang auf dem Server?</summary>
    public bool AufServer { get; set; } = true;
    public bool PasswortGesetzt { get; set; }
    /// <summary>Inhalt des Pakets, das zuletzt gesendet wurde.</summary>
    public string PaketHash { get; set; } = "";
    public bool Angemeldet { get; set; }
    public DateTime? AngemeldetSeit { get; set; }
    public DateTime? Zuletzt { get; set; }
    public DateTime? PaketGesendet { get; set; }
}

/// <summary>Eine Live-Meldung vom Handy: wer ist gerade wo, wann wurde gemeldet.</summary>
public class LiveStatus
{
    public Guid MitarbeiterId { get; set; }
    public Guid PatientId { get; set; }
    public DateTime Zeit { get; set; }
    public string EinsatzId { get; set; } = "";
    public string Patient { get; set; } = "";
    public string Tour { get; set; } = "";
    public string Was { get; set; } = "";
}

/// <summary>Was am Handy gemeldet wurde – Krankmeldung, Ausfall, Quittung, Wunschfrei oder Notiz.</summary>
public class HandyMeldung
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Eingang { get; set; } = DateTime.Now;
    /// <summary>"krank", "quittung", "ausfall", "wunschfrei" oder "notiz".</summary>
    public string Art { get; set; } = "notiz";
    public string Mitarbeiter { get; set; } = "";
    public Guid MitarbeiterId { get; set; }
    /// <summary>Krankmeldung: erster Tag; Wunschfrei: der gewünschte freie Tag.</summary>
    public DateTime? Von { get; set; }
    /// <summary>Krankmeldung: frei gewählter Endtag.</summary>
    public DateTime? Bis { get; set; }
    public DateTime? Erfasst { get; set; }
    public string Patient { get; set; } = "";
    public Guid PatientId { get; set; }
    public string Text { get; set; } = "";
    public string Grund { get; set; } = "";
    public string Ergebnis { get; set; } = "";
    /// <summary>Wunschfrei wieder zurückgezogen.</summary>
    public bool Zurueck { get; set; }
    public bool Erledigt { get; set; }
    public string ErledigtVon { get; set; } = "";
    public DateTime? ErledigtAm { get; set; }

    /// <summary>
    /// Matching is exact and case-sensitive; "notiz" and every unknown kind both show as "Notiz".
    /// </summary>
    [JsonIgnore] public string ArtText => Art switch
    {
        "krank" => "Krankmeldung",
        "quittung" => "Quittung",
        "ausfall" => "Ausfall",
        "wunschfrei" => "Wunschfrei",
        _ => "Notiz",
    };
    [JsonIgnore] public string EingangText => Eingang.ToString("dd.MM. HH:mm");

    /// <summary>Was die Meldung inhaltlich sagt – Krankmeldung vom–bis, Wunschfrei am Tag, sonst der Text.</summary>
    [JsonIgnore] public string Inhalt
    {
        get
        {
            // The date always uses German format with the weekday, whatever the current culture,
            // and "?" stands in when Von is missing. Grund is shown only while the message is not
            // yet done, and Text is added in quotes.
            if (Art == "wunschfrei")
                return (Zurueck ? "Wunschfrei zurückgezogen: " : "Wunschfrei am ")
                       + (Von.HasValue ? Von.Value.ToString("ddd dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) : "?")
                       + (string.IsNullOrWhiteSpace(Grund) || Erledigt ? "" : " – " + Grund.Trim())
                       + (string.IsNullOrWhiteSpace(Text) ? "" : " – „" + Text.Trim() + "“");
            // A range is shown only when Bis exists and falls on another day; otherwise a single
            // date is shown. Without Von the result is "krank " followed only by the text, and
            // these dates use the current culture.
            if (Art == "krank")
                return "krank " + (Von.HasValue ? (Bis.HasValue && Bis.Value.Date != Von.Value.Date ? $"{Von:dd.MM.} bis {Bis:dd.MM.yyyy}" : $"{Von:dd.MM.yyyy}") : "")
                       + (string.IsNullOrWhiteSpace(Text) ? "" : " – " + Text.Trim());
            // All other kinds show "Patient: text", or the text alone when no patient name is set.
            return (string.IsNullOrWhiteSpace(Patient) ? "" : Patient + ": ") + (Text ?? "").Trim();
        }
    }
    /// <summary>
    /// Open messages always read "NEU"; closed ones show Ergebnis, or "erledigt" when it is blank.
    /// </summary>
    [JsonIgnore] public string StatusText => !Erledigt ? "NEU" : (!string.IsNullOrWhiteSpace(Ergebnis) ? Ergebnis : "erledigt");
}

/// <summary>Hinweis für den Arbeitsplatz.</summary>
public class Hinweis
{
    public Dringlichkeit Stufe { get; set; }
    public string Titel { get; set; } = "";
    public string Text { get; set; } = "";
    public Patient? Patient { get; set; }
    public DateTime? Datum { get; set; }
    public int Bereich { get; set; }
    /// <summary>Hinweis aus dem Tourenplan – gehört nicht zu einem Patienten.</summary>
    public bool Tourenplan { get; set; }

    public string StufeText => Stufe switch
    {
        Dringlichkeit.Dringend => "Dringend",
        Dringlichkeit.Wichtig => "Wichtig",
        _ => "Info",
    };
    /// <summary>
    /// Falls back to "Tourenplan" for plan notices and to an empty name for everything else without
    /// a patient.
    /// </summary>
    public string PatientName => Patient?.Anzeigename ?? (Tourenplan ? "Tourenplan" : "");
    /// <summary>
    /// Info uses one glyph, and Wichtig and Dringend share the other.
    /// </summary>
    public string Symbol => Stufe == Dringlichkeit.Info ? "\uE946" : "\uE7BA";
    public System.Windows.Media.Brush Farbe => Stufe switch
    {
        Dringlichkeit.Dringend => HinweisFarben.Rot,
        Dringlichkeit.Wichtig => HinweisFarben.Orange,
        _ => HinweisFarben.Blau,
    };
}

/// <summary>
/// Each brush is created once as a static field and frozen, which makes it unmodifiable, so every
/// Hinweis can share the same instance across threads.
/// </summary>
internal static class HinweisFarben
{
    private static System.Windows.Media.Brush Mache(byte r, byte g, byte b)
    {
        var pinsel = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        pinsel.Freeze();
        return pinsel;
    }

    public static readonly System.Windows.Media.Brush Rot = Mache(0xC0, 0x39, 0x2B);
    public static readonly System.Windows.Media.Brush Orange = Mache(0xD9, 0x82, 0x2B);
    public static readonly System.Windows.Media.Brush Blau = Mache(0x2F, 0x80, 0xED);
    public static readonly System.Windows.Media.Brush Gruen = Mache(0x2E, 0x9E, 0x6A);
    public static readonly System.Windows.Media.Brush Grau = Mache(0x7A, 0x86, 0x91);
    public static readonly System.Windows.Media.Brush Dunkelgruen = Mache(0x1B, 0x6B, 0x45);
}
