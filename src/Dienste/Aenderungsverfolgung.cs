/*
 * Keeps a remembered snapshot of the tracked record kinds as checksum, content and display name
 * per key, and on each Pruefen compares it with a fresh snapshot to write created, changed and
 * deleted entries into Datenbestand.Aenderungen. The first capture only sets the baseline. After
 * every comparison the snapshot is replaced, so each difference is written once. Large batches of
 * similar entries whose record key is not a GUID are reduced to one summary line, and the log is
 * trimmed to MaxEintraege from the oldest end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Hält den Stand der Stammdaten und schreibt jede Änderung (angelegt, geändert,
/// gelöscht) in Datenbestand.Aenderungen.
/// Vergleich über die Inhaltsprüfsumme je Satz.
/// </summary>
public sealed class Aenderungsverfolgung
{
    /// <summary>Obergrenze der Einträge; darüber werden die ältesten entfernt.</summary>
    public const int MaxEintraege = 30_000;

    // Arten, die nicht verfolgt werden.
    private static readonly HashSet<string> Ohne = new()
    { "Aenderungen", "Zugriffsprotokoll", "Druckprotokoll", "Handy", "Version",
      "Nachrichten", "Arbeitsplaetze", "Tresor" };

    /// <summary>
    /// Only kinds listed in VerbundSaetze.Arten and not in Ohne are captured, so changes to the
    /// excluded kinds never produce log entries.
    /// </summary>
    private static readonly HashSet<string> Arten = new(
        VerbundSaetze.Arten.Select(a => a.Name).Where(n => !Ohne.Contains(n)));

    /// <summary>Merkmal → (Prüfsumme, Inhalt, Name des Satzes) – zuletzt erfasster Stand.</summary>
    private Dictionary<string, (string Hash, string Json, string Name)>? _stand;

    /// <summary>Stand setzen, ohne etwas zu schreiben.</summary>
    public void Start(Datenbestand daten) => _stand = Erfassen(daten);

    /// <summary>Stand setzen, ohne etwas zu schreiben.</summary>
    public void Uebernehmen(Datenbestand daten) => _stand = Erfassen(daten);

    private static Dictionary<string, (string Hash, string Json, string Name)> Erfassen(Datenbestand daten)
        => VerbundSaetze.Erfassen(daten, null, Arten)
            .ToDictionary(p => p.Key, p => (p.Value.Hash, p.Value.Json, VerbundSaetze.Anzeigename(p.Value.Objekt)),
                StringComparer.Ordinal);

    /// <summary>
    /// Vergleicht den aktuellen Stand mit dem gemerkten und schreibt die Unterschiede
    /// in den Datenbestand; gespeichert wird vom Aufrufer.
    ///
    /// Rückgabe: Anzahl der geschriebenen Einträge (nach der Zusammenfassung).
    /// </summary>
    public int Pruefen(Datenbestand daten, string benutzer, string pc)
    {
        // A null data set writes nothing and leaves the remembered snapshot unchanged.
        if (daten == null) return 0;
        var jetzt = Erfassen(daten);
        // Without a prior Start or Uebernehmen, the first call only records the baseline and
        // returns 0.
        if (_stand == null) { _stand = jetzt; return 0; }

        var rohe = new List<AenderungEintrag>();
        foreach (var (merkmal, inhalt) in jetzt)
        {
            (string art, string sid) = VerbundSaetze.Trennen(merkmal);
            if (_stand.TryGetValue(merkmal, out var vorher))
            {
                if (vorher.Hash != inhalt.Hash)
                {
                    var felder = VerbundSaetze.GeaenderteFelder(vorher.Json, inhalt.Json);
                    // At most eight field names are listed, so ten changed fields give the first
                    // eight followed by " …"; an empty field list gives plain "geändert".
                    var was = felder.Count == 0
                        ? "geändert"
                        : "geändert: " + string.Join(", ", felder.Take(8)) + (felder.Count > 8 ? " …" : "");
                    rohe.Add(Eintrag(art, sid, inhalt.Name, was, benutzer, pc));
                }
            }
            else
                rohe.Add(Eintrag(art, sid, inhalt.Name, "neu angelegt", benutzer, pc));
        }
        // Deleted records no longer exist, so their remembered name is used.
        foreach (var (merkmal, vorher) in _stand)
            if (!jetzt.ContainsKey(merkmal))
            {
                var (art, sid) = VerbundSaetze.Trennen(merkmal);
                rohe.Add(Eintrag(art, sid, vorher.Name, "gelöscht", benutzer, pc));
            }

        // The snapshot is replaced even when nothing changed.
        _stand = jetzt;
        if (rohe.Count == 0) return 0;

        // Mehr als drei gleichartige Einträge ohne Bezug werden zu einer Zeile zusammengefasst.
        var gesammelt = new List<AenderungEintrag>();
        // Entries whose key is not a GUID are grouped by area and action, while entries with a
        // BezugId share one group per area and are never summarised, because the check below
        // requires the first entry to have no BezugId.
        foreach (var gruppe in rohe.GroupBy(e => e.Bereich + "|" + (e.BezugId == null ? e.Was : "")))
        {
            var liste = gruppe.ToList();
            // Five such deletions in one area become the first entry, renamed "5 Einträge" and
            // keeping its action and time; a group of three or fewer stays as it is.
            if (liste.Count > 3 && liste[0].BezugId == null)
            {
                var erster = liste[0];
                erster.Name = $"{liste.Count} Einträge";
                gesammelt.Add(erster);
            }
            else
                gesammelt.AddRange(liste);
        }

        daten.Aenderungen ??= new List<AenderungEintrag>();
        daten.Aenderungen.AddRange(gesammelt);
        // New entries are appended at the end, so the oldest are removed from the front: 30,005
        // entries lose their first five.
        if (daten.Aenderungen.Count > MaxEintraege)
            daten.Aenderungen.RemoveRange(0, daten.Aenderungen.Count - MaxEintraege);
        return gesammelt.Count;
    }

    private static AenderungEintrag Eintrag(string art, string sid, string name, string was, string benutzer, string pc)
    {
        var e = new AenderungEintrag { Zeitpunkt = DateTime.Now };
        e.Benutzer = benutzer ?? "";
        e.Pc = pc ?? "";

        e.Bereich = VerbundSaetze.Bereich(art);
        e.Name = name ?? "";
        e.Was = was;
        // BezugId is set only when the record key parses as a GUID in the 32-digit "N" format;
        // otherwise it stays null and the entry can be summarised.
        e.BezugId = Guid.TryParseExact(sid, "N", out var guid) ? guid : null;
        return e;
    }
}
