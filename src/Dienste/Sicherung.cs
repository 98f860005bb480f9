/*
 * Backs up the data file of DatenSpeicher to an external folder and restores it from there.
 * Sichern saves the current state and copies it under a time-stamped name. It then checks the copy
 * by SHA-256 and by DatenSpeicher's validity test, records the result in the Sicherung settings,
 * prunes old copies through Aufraeumen and saves again. Auflisten and Aufraeumen share the name
 * pattern Vorsilbe plus Endung, and because the name embeds the timestamp, ordinal sorting puts
 * the newest first. Wiederherstellen copies a checked backup into a temporary file beside the data
 * file, moves it over the data file and sets DatenSpeicher.Gesperrt, and Sichern refuses to run
 * while that flag is set.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Eine vorhandene Sicherungsdatei.</summary>
public class SicherungsDatei
{
    public string Pfad { get; set; } = "";
    public string Name => Path.GetFileName(Pfad);
    public DateTime Zeitpunkt { get; set; }
    public long Groesse { get; set; }
    public string ZeitpunktText => Zeitpunkt.ToString("dddd, dd.MM.yyyy HH:mm") + " Uhr";
    /// <summary>
    /// Below 1 MiB the size shows in whole KB with a floor of 1, so 300 bytes shows 1 KB; from 1
    /// MiB on it shows one decimal, so 1,572,864 bytes gives 1.5 MB with the current culture's
    /// separator.
    /// </summary>
    public string GroesseText => Groesse < 1024 * 1024 ? $"{Math.Max(1, Groesse / 1024)} KB" : $"{Groesse / 1024.0 / 1024:0.0} MB";
}

/// <summary>
/// Datensicherung einer ganzen Einrichtung auf einem externen Ziel – USB-Stick, externe Festplatte,
/// Netzlaufwerk oder Nas-Ordner.
///
/// Warum das die wichtigste eingebaute Funktion ist: diese Datendatei enthält ALLE Daten einer Einrichtung.
/// Geht der Computer kaputt oder wird gestohlen, ist ohne Sicherung nichts mehr da.
/// </summary>
public static class Sicherungsdienst
{
    public const string Vorsilbe = "PflegeApp_Sicherung_";
    public const string Endung = ".pflege";
    private const int MindestensAufbewahren = 3;

    /// <summary>Ist gerade eine automatische Sicherung fällig?</summary>
    public static bool AutomatischFaellig(SicherungsEinstellungen einstellungen)
    {
        if (einstellungen == null || !einstellungen.BeimBeenden) return false;
        if (string.IsNullOrWhiteSpace(einstellungen.Ordner)) return false;
        // A backup is due only when backup on exit is switched on, a folder is set and none has
        // happened yet today; one made late yesterday counts as due after midnight.
        return einstellungen.Letzte == null || einstellungen.Letzte.Value.Date < DateTime.Today;
    }

    /// <summary>
    /// Erstellt eine Sicherung und prüft sie anschließend nach. Wirft bei jedem Fehler verständlichen Text.
    /// Rückgabe: Pfad zur neuen Datei.
    /// </summary>
    public static string Sichern(Datenbestand daten, string? ordner = null)
    {
        if (DatenSpeicher.Gesperrt)
            throw new InvalidOperationException("Nach einer Wiederherstellung bitte zuerst das Programm neu starten.");

        // An explicit folder overrides the configured one, and after success it becomes the
        // configured folder.
        var ziel = string.IsNullOrWhiteSpace(ordner) ? daten.Sicherung.Ordner : ordner!;
        if (string.IsNullOrWhiteSpace(ziel))
            throw new InvalidOperationException("Es ist noch kein Sicherungsordner eingestellt.");
        if (!Directory.Exists(ziel))
            throw new DirectoryNotFoundException($"Der Sicherungsordner „{ziel}“ ist nicht erreichbar. Ist der USB-Stick eingesteckt bzw. das Netzlaufwerk verbunden?");
        if (ImDatenordner(ziel))
            throw new InvalidOperationException("Der Sicherungsordner darf nicht der Datenordner des Programms sein.");

        try
        {
            // Erst das Aktuelle auf die Platte, dann kopieren – sonst sichert man alten Stand.
            DatenSpeicher.Speichern(daten);

            // The timestamp goes down to seconds, so a second backup in the same second hits an
            // existing name; because overwrite is off, File.Copy then throws and the error is
            // recorded below.
            var name = Vorsilbe + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + Endung;
            var datei = Path.Combine(ziel, name);
            File.Copy(DatenSpeicher.Datei, datei, overwrite: false);

            // Nachprüfung: ist der Inhalt wirklich dieselbe gültige Datenbank?
            if (!GleicherInhalt(DatenSpeicher.Datei, datei))
            {
                // A copy that fails either check is deleted, so Auflisten and Aufraeumen never
                // count it as a backup.
                Loeschen(datei);
                throw new IOException("Die Kopie stimmt nicht mit dem Original überein. Ist der Datenträger voll oder defekt?");
            }
            if (!DatenSpeicher.IstGueltigeDatei(datei, out var pruefGrund, out _))
            {
                Loeschen(datei);
                throw new IOException("Die Sicherung ist nicht lesbar: " + pruefGrund);
            }

            // Settings and the log entry are updated before the final save, so the stored data
            // itself records this backup; Aufraeumen runs after the new file exists, so that file
            // is among those kept.
            daten.Sicherung.Ordner = ziel;
            daten.Sicherung.Letzte = DateTime.Now;
            daten.Sicherung.LetzteDatei = datei;
            daten.Sicherung.LetzterFehler = "";
            Aufraeumen(ziel, daten.Sicherung.Aufbewahren);
            Sitzung.Protokoll(daten, "Datensicherung erstellt", "");
            DatenSpeicher.Speichern(daten);
            return datei;
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // InvalidOperationException passes through without being recorded; every other failure
            // is stamped into LetzterFehler, saved if possible, and rethrown so the caller still
            // sees it.
            daten.Sicherung.LetzterFehler = $"{DateTime.Now:dd.MM.yyyy HH:mm}: {ex.Message}";
            try { DatenSpeicher.Speichern(daten); } catch { }
            throw;
        }
    }

    /// <summary>Liste der Sicherungen im Ordner, neueste zuerst.</summary>
    public static List<SicherungsDatei> Auflisten(string ordner)
    {
        var ergebnis = new List<SicherungsDatei>();
        if (string.IsNullOrWhiteSpace(ordner) || !Directory.Exists(ordner)) return ergebnis;
        try
        {
            // Only files matching Vorsilbe*Endung are listed, so other files, including the
            // daten_vor_wiederherstellung copies, never show up here or get pruned.
            foreach (var pfad in Directory.GetFiles(ordner, Vorsilbe + "*" + Endung))
            {
                var fi = new FileInfo(pfad);
                // Zeitpunkt and Groesse come from the file system, while the order below comes
                // from the name.
                ergebnis.Add(new SicherungsDatei { Pfad = pfad, Zeitpunkt = fi.LastWriteTime, Groesse = fi.Length });
            }
        }
        catch (Exception) { /* ruhig weiter – die Liste ist nur ein Komfort */ }
        // Das Datum steht schon im Namen (sortierbar) – so sortieren wir sekundengenau,
        // auch wenn mehrere Sicherungen in derselben Minute entstanden sind.
        return ergebnis.OrderByDescending(s => s.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Stellt eine Sicherung wieder her, indem sie die Datendatei ersetzt.
    /// Die aktuelle Datei wird vorher nebendran gesichert.
    /// Wirft bei Fehlern verständlichen Text; danach muss das Programm neu gestartet werden.
    /// </summary>
    public static void Wiederherstellen(string sicherung, bool imLaufendenProgramm)
    {
        // The backup is checked before anything in the data folder is touched, so an invalid file
        // changes nothing.
        if (!DatenSpeicher.IstGueltigeDatei(sicherung, out var grund, out _))
            throw new InvalidDataException("Diese Datei ist keine gültige PflegeApp-Sicherung: " + grund);

        Directory.CreateDirectory(DatenSpeicher.Ordner);

        // vorher nebendran sichern
        if (File.Exists(DatenSpeicher.Datei))
        {
            // The current data file is copied aside under its own timestamp; these copies stay in
            // the data folder and Aufraeumen never removes them.
            var nebendran = Path.Combine(DatenSpeicher.Ordner, $"daten_vor_wiederherstellung_{DateTime.Now:yyyy-MM-dd_HHmmss}{Endung}");
            File.Copy(DatenSpeicher.Datei, nebendran, overwrite: true);
        }

        // The real data file is replaced only after a temporary copy has matched the backup's
        // hash, so a broken copy never overwrites it.
        var vorlaeufig = DatenSpeicher.Datei + ".tmp";
        File.Copy(sicherung, vorlaeufig, overwrite: true);
        if (!GleicherInhalt(sicherung, vorlaeufig))
        {
            Loeschen(vorlaeufig);
            throw new IOException("Die Sicherung konnte nicht fehlerfrei kopiert werden.");
        }

        // Gesperrt is set before the move, so from then on Sichern refuses to run; a restore with
        // imLaufendenProgramm false leaves the flag unset.
        if (imLaufendenProgramm) DatenSpeicher.Gesperrt = true; // erst nach Neustart wieder speichern
        File.Move(vorlaeufig, DatenSpeicher.Datei, overwrite: true);

        // gespeicherten Verbund-Zustand zurücksetzen
        Verbund.ZustandLoeschen(null);
    }

    /// <summary>Alte Sicherungen löschen, damit der Datenträger nicht volläuft. Die neuesten
    /// (mindestens drei) bleiben erhalten.</summary>
    public static int Aufraeumen(string ordner, int behalten)
    {
        // Values below three are raised to three; with five backups and behalten 2, the three
        // newest stay and two are deleted, and files that cannot be deleted are not counted.
        var behalten_ = Math.Max(MindestensAufbewahren, behalten);
        var vorhanden = Auflisten(ordner);
        var zuLoeschen = vorhanden.Skip(behalten_).ToList();
        var geloescht = 0;
        foreach (var alt in zuLoeschen)
            if (Loeschen(alt.Pfad)) geloescht++;
        return geloescht;
    }

    /// <summary>Text für den Datensicherungs-Bildschirm, warnt per Rückgabe 'Warnung' wenn überfällig.</summary>
    public static string Zustand(SicherungsEinstellungen s, out bool warnung)
    {
        warnung = true;
        if (s == null || string.IsNullOrWhiteSpace(s.Ordner))
            return "Noch keine Datensicherung eingerichtet. Geht der PC kaputt, sind alle Daten verloren.";
        if (!string.IsNullOrWhiteSpace(s.LetzterFehler))
            return "Letzte Datensicherung fehlgeschlagen – " + s.LetzterFehler;
        if (s.Letzte == null)
            return "Es wurde noch nie gesichert.";

        // The difference counts calendar days only: 0 gives heute, 1 gives gestern, more than 7
        // gives the count with the full date, and anything else, including 2 to 7 days or a
        // negative gap from a future timestamp, shows day and month.
        var wie = (DateTime.Today - s.Letzte.Value.Date).Days switch
        {
            0 => "heute",
            1 => "gestern",
            var tage when tage > 7 => $"vor {tage} Tagen ({s.Letzte.Value:dd.MM.yyyy})",
            _ => $"am {s.Letzte.Value:dd.MM.}"
        };
        // Only gaps over 7 days keep warnung true here; a missing folder, a recorded error or no
        // backup at all also return early with warnung true.
        if ((DateTime.Today - s.Letzte.Value.Date).Days > 7) return $"Letzte Datensicherung {wie}.";
        warnung = false;
        return $"Letzte Datensicherung {wie} um {s.Letzte.Value:HH:mm} Uhr · {s.Ordner}";
    }

    /// <summary>Ist der gewählte Ordner der Ordner, in dem die Datendatei liegt? (Als Quelle falsch, als Ziel ein Schaden.)</summary>
    private static bool ImDatenordner(string ordner)
    {
        try
        {
            // Both paths are made absolute and stripped of trailing separators, then compared
            // without regard to case; only the exact folder matches, so a subfolder passes, and a
            // path that cannot be resolved counts as no match.
            var voll = Path.GetFullPath(ordner).TrimEnd('\\', '/');
            var ziel = Path.GetFullPath(DatenSpeicher.Ordner).TrimEnd('\\', '/');
            return voll.Equals(ziel, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>SHA-256 beider Dateien vergleichen, weil Größe allein nichts garantiert.</summary>
    private static bool GleicherInhalt(string a, string b)
    {
        using var sha = SHA256.Create();
        byte[] ha;
        using (var fs = File.OpenRead(a)) ha = sha.ComputeHash(fs);
        byte[] hb;
        using (var fs = File.OpenRead(b)) hb = sha.ComputeHash(fs);
        // Each file is hashed as a stream, so large files are never loaded whole into memory.
        return ha.AsSpan().SequenceEqual(hb);
    }

    /// <summary>Löscht und antwortet nie mit einem Fehler hoch – die Datensicherung soll keinen Absturz provozieren.</summary>
    private static bool Loeschen(string pfad)
    {
        // Also returns true when the file does not exist.
        try { if (File.Exists(pfad)) File.Delete(pfad); return true; }
        catch (Exception) { return false; }
    }
}
