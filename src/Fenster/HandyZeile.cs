/*
 * Turns a staff member and their optional phone access into display text for one list row. Status
 * and StatusFarbe test the access flags in the same order, so for example a blocked access reads
 * as blocked even when it is logged in.
 */
using System.Windows.Media;



using PflegeApp.Modelle;



namespace PflegeApp.Fenster;



/// <summary>Eine Zeile im Fenster</summary>

public class HandyZeile

{

    public required Mitarbeiter Person { get; set; }

    public HandyZugang? Zugang { get; set; }



    public string Name => Person.Aktiv ? Person.Name : Person.Name + " (inaktiv)";

    public string Qualifikation => Person.Qualifikation ?? "";



    public string Status => Zugang switch

    {

        null => "– kein Zugang –",

        { Gesperrt: true } => "gesperrt",

        { AufServer: false } => "fehlt auf dem Server – neuen Code erstellen",

        { Angemeldet: true } z => (z.AngemeldetSeit is { } s ? $"✓ angemeldet seit {s:dd.MM.yyyy}" : "✓ angemeldet")

                                  + (z.PasswortGesetzt ? " · eigenes Passwort" : ""),

        { PasswortGesetzt: true } => "abgemeldet – meldet sich mit Benutzername und Passwort an",

        _ => $"Code vom {Zugang!.Erstellt:dd.MM.yyyy} – noch nicht angemeldet"

    };



    /// <summary>
    /// Grey without access, red when blocked or missing on the server, orange when not logged in,
    /// dark green otherwise.
    /// </summary>
    public Brush StatusFarbe => Zugang switch

    {

        null => HinweisFarben.Grau,

        { Gesperrt: true } or { AufServer: false } => HinweisFarben.Rot,

        { Angemeldet: false } => HinweisFarben.Orange,

        _ => HinweisFarben.Dunkelgruen

    };



    public string Benutzer => Zugang?.Benutzer ?? "";

    public string Geraet => Zugang?.Geraet ?? "";

    public string Zuletzt => Zugang?.Zuletzt is { } z ? z.ToString("dd.MM. HH:mm") : "";

    public string Gesendet => Zugang?.PaketGesendet is { } p ? p.ToString("dd.MM. HH:mm") : "";

}
