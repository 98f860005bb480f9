/*
 * Turns a free-text billing field into catalogue positions and derives minutes, required
 * qualification, payer and price from them. Codes are split by Nummern, normalised by Schluessel
 * and matched against active entries by Finden, and every other lookup builds on that pair.
 * Missing minutes and qualifications fall back to the RichtMinuten and OhneFachkraft tables.
 * Beispiel builds the default catalogue. LeerAuffuellen and StandardNachruesten merge it into
 * stored settings through BeispielErgaenzen, then fill gaps with StandardwerteSetzen, and
 * StandardStand on the settings records which default version has been applied.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

// Der eigene Leistungskatalog: zerlegt das Abrechnungsfeld in Nummern, findet
// die passenden Katalogpositionen und liefert Preis, Minuten, Qualifikation
// und Kostenträger. Dazu kommt ein Standardkatalog mit Richtwerten, der in
// leere oder unveränderte Standard-Kataloge übernommen wird.
public static class Leistungskatalog
{
    // Bumpen, sobald der Standard-Katalog nachzuziehen ist.
    public const int StandardVersion = 2;

    // Mehrere Codes je Abrechnungsfeld: Trennzeichen + ; , / oder |.
    private static readonly char[] Trenner = new[] { '+', ';', ',', '/', '|' };

    // Heuristische Richtwerte für das Tourenmodul (Minuten je Leistung). Eine
    // Position aus dem Katalog mit Minuten > 0 bleibt maßgeblich.
    private static readonly Dictionary<string, int> RichtMinuten = new()
    {
        ["LK1"] = 20, ["LK2"] = 35, ["LK3"] = 10, ["LK4"] = 10, ["LK5"] = 15, ["LK7"] = 20,
        ["LK11"] = 60, ["LK12"] = 30, ["LK15"] = 60, ["BB"] = 30, ["LK6"] = 10, ["LK8"] = 25,
        ["LK9"] = 10, ["LK10"] = 60, ["LK13"] = 30,
        ["HKP1"] = 5, ["HKP2"] = 5, ["HKP3"] = 10, ["HKP4"] = 15, ["HKP5"] = 5, ["HKP6"] = 5,
        ["HKP7"] = 15, ["HKP8"] = 5, ["HKP9"] = 15, ["HKP10"] = 25, ["HKP11"] = 15, ["HKP12"] = 10,
        ["ENT"] = 60, ["PRIV"] = 60, ["TPF"] = 20,
    };

    // Positionen, für die keine Pflegekraft-Qualifikation nötig ist.
    private static readonly HashSet<string> OhneFachkraft = new() { "LK8", "LK9", "LK10", "LK11", "LK12", "LK13", "TPF" };

    /// <summary>
    /// Splits on the separator characters first, then collapses runs of spaces and tabs inside each
    /// part, so "LK 1 + LK  2;;HKP 4" gives ["LK 1", "LK 2", "HKP 4"]. Spaces are not separators,
    /// so a code with an inner space stays one entry; parts that held only whitespace are dropped,
    /// and null text gives an empty list.
    /// </summary>
    public static List<string> Nummern(string? text) =>
        (text ?? "").Split(Trenner, StringSplitOptions.RemoveEmptyEntries)
            .Select(teil => string.Join(" ", teil.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
            .Where(teil => teil.Length > 0).ToList();

    // Normalisierter Schlüssel zum Vergleich: LK 1, LK1 und lk1 sind dieselbe Position.
    public static string Schluessel(string? nummer) =>
        new string((nummer ?? "").Where(zeichen => !char.IsWhiteSpace(zeichen)).ToArray()).ToUpperInvariant();

    // Nur aktive Positionen gelten.
    public static KatalogLeistung? Finden(AbrechnungsEinstellungen einstellungen, string? nummer)
    {
        // Both sides go through Schluessel, so " lk 1" finds an entry stored as "LK 1"; the
        // RichtMinuten and OhneFachkraft keys are written in this normalised form for the same
        // reason.
        var gesucht = Schluessel(nummer);
        // Without this check a blank number would match entries whose code is blank.
        if (gesucht.Length == 0) return null;
        // Inactive entries are skipped; if several active entries share a key, the first in
        // catalogue order wins.
        return einstellungen.Katalog.FirstOrDefault(l => l.Aktiv && Schluessel(l.Kuerzel) == gesucht);
    }

    // Manuell wählbare Positionen für die Plan-Auswahl (aktiv, nicht automatisch).
    public static List<KatalogLeistung> Auswahl(AbrechnungsEinstellungen einstellungen) =>
        einstellungen.Katalog.Where(l => l.Aktiv && !l.Automatisch && !string.IsNullOrWhiteSpace(l.Kuerzel)).ToList();

    // Hauptkostenträger: der erste Kostenträger aus der Liste der Kostenträger,
    // der unter den Leistungen vorkommt; sonst der bisherige, zuletzt die Pflegekasse.
    public static string Hauptkostentraeger(IEnumerable<KatalogLeistung?> leistungen, string? bisher)
    {
        // Numbers that Finden could not resolve arrive as null and are ignored.
        var vorhanden = leistungen.Where(l => l != null).Select(l => l!.Kostentraeger).ToList();
        // The order of Listen.Kostentraeger sets the priority, not the order of the codes in the
        // billing field.
        foreach (var traeger in Listen.Kostentraeger)
            if (vorhanden.Contains(traeger)) return traeger;
        return string.IsNullOrWhiteSpace(bisher) ? "Pflegekasse (SGB XI)" : bisher;
    }

    // Hauptkostenträger eines Abrechnungsfelds mit Katalog.
    public static string KostentraegerFuer(AbrechnungsEinstellungen? einstellungen, string? abrechnung, string? bisher) =>
        einstellungen is null
            ? bisher!
            : Hauptkostentraeger(Nummern(abrechnung).Select(nummer => Finden(einstellungen, nummer)), bisher);

    // Minuten einer Position: der Katalog-Wert gilt immer, sonst der Richtwert,
    // zuletzt 10 Minuten.
    public static int MinutenVon(KatalogLeistung? leistung)
    {
        if (leistung is null) return 0;
        if (leistung.Minuten > 0) return leistung.Minuten;
        // Example: an entry "LK 2" with Minuten 0 looks up "LK2" and gets 35; a code missing from
        // RichtMinuten, such as "TP", falls back to 10.
        return RichtMinuten.TryGetValue(Schluessel(leistung.Kuerzel), out var min) ? min : 10;
    }

    // Qualifikation der Position: freies Katalogfeld gewinnt, sonst die
    // Kassenzuordnung, zuletzt die Richtwertliste.
    public static string QualifikationVon(KatalogLeistung? leistung)
    {
        if (leistung is null) return "beliebig";
        // A filled catalogue field is returned as is, even if it is none of the values used below.
        if (!string.IsNullOrWhiteSpace(leistung.Qualifikation)) return leistung.Qualifikation;
        // Every position billed to this payer gets "Pflegefachkraft", whatever its code.
        if (leistung.Kostentraeger == "Krankenkasse (HKP, SGB V)") return "Pflegefachkraft";
        var kuerzel = Schluessel(leistung.Kuerzel);
        // Example: "LK 8", "ENT" or "TPV" give "beliebig", while "LK 1" or "TP" give
        // "Pflegekraft".
        return OhneFachkraft.Contains(kuerzel) || leistung.Kostentraeger == "Entlastungsbetrag (§ 45b SGB XI)" || leistung.Kostentraeger == "Selbstzahler / privat"
            ? "beliebig" : "Pflegekraft";
    }

    // Vorschlag für Minuten (Summe über alle Kuerzel) und höchste Qualifikation
    // im Abrechnungsfeld; automatische Positionen zählen nicht mit.
    public static (int Minuten, string Qualifikation) Vorschlag(AbrechnungsEinstellungen? einstellungen, string? abrechnung)
    {
        var minuten = 0;
        var qualifikation = "beliebig";
        // Without settings there is no catalogue to resolve codes against, so the result is 0
        // minutes and "beliebig".
        if (einstellungen is null) return (0, qualifikation);
        foreach (var nummer in Nummern(abrechnung))
        {
            var gefunden = Finden(einstellungen, nummer);
            // Unknown codes and automatic positions are skipped; a code listed twice counts twice.
            if (gefunden is null || gefunden.Automatisch) continue;
            minuten += MinutenVon(gefunden);
            var quali = QualifikationVon(gefunden);
            // Keeps the qualification with the higher Tourenverwaltung.Rang, and on a tie the
            // earlier one stays. Example with the default catalogue: "LK 1 + HKP 4" sums 20 + 15 =
            // 35 minutes and compares "Pflegekraft" with "Pflegefachkraft".
            if (Tourenverwaltung.Rang(quali) > Tourenverwaltung.Rang(qualifikation)) qualifikation = quali;
        }
        return (minuten, qualifikation);
    }

    /// <summary>
    /// Art "Punkte" multiplies Wert by punktwert, "pro Stunde (€)" prorates Wert by the minutes,
    /// and any other Art returns Wert unchanged; minutes matter only in the hourly case. Example:
    /// 34.00 per hour for 50 minutes is 34.00 * 50 / 60 = 28.333..., rounded to 28.33.
    /// </summary>
    public static decimal Preis(KatalogLeistung leistung, decimal punktwert, int minuten)
    {
        // The result is rounded to cents, with halves going away from zero, so 0.125 becomes 0.13.
        return Math.Round(leistung.Art switch
        {
            "Punkte" => leistung.Wert * punktwert,
            "pro Stunde (€)" => leistung.Wert * minuten / 60,
            _ => leistung.Wert,
        }, 2, MidpointRounding.AwayFromZero);
    }

    // Standardkatalog mit den praxisüblichen Codes. Die Werte sind Richtwerte
    // und müssen je Kasse mit deren Vergütungsvereinbarung in Einklang stehen.
    // Reihenfolge wie LK 1, 2, 3 ...
    public static List<KatalogLeistung> Beispiel()
    {
        // Codes are written with spaces as users see them, while comparisons go through
        // Schluessel; entries marked automatisch are left out of Auswahl and Vorschlag.
        var liste = new List<KatalogLeistung>
        {
            Neu("LK 1", "Kleine Körperpflege", "Pflegekasse (SGB XI)", "Pauschale (€)", 19.80m),
            Neu("LK 2", "Große Körperpflege", "Pflegekasse (SGB XI)", "Pauschale (€)", 32.40m),
            Neu("LK 3", "Lagern / Betten", "Pflegekasse (SGB XI)", "Pauschale (€)", 7.60m),
            Neu("LK 4", "Mobilisation", "Pflegekasse (SGB XI)", "Pauschale (€)", 9.80m),
            Neu("LK 5", "Hilfe bei Ausscheidungen", "Pflegekasse (SGB XI)", "Punkte", 180m),
            Neu("LK 6", "Hilfe beim Aufstehen / Zubettgehen", "Pflegekasse (SGB XI)", "Pauschale (€)", 8.90m),
            Neu("LK 7", "Hilfe bei der Nahrungsaufnahme", "Pflegekasse (SGB XI)", "Pauschale (€)", 17.20m),
            Neu("LK 8", "Warme Mahlzeit zubereiten", "Pflegekasse (SGB XI)", "Pauschale (€)", 14.50m),
            Neu("LK 9", "Kleine Mahlzeit zubereiten", "Pflegekasse (SGB XI)", "Pauschale (€)", 6.90m),
            Neu("LK 10", "Begleitung außer Haus (Arzt, Behörde)", "Pflegekasse (SGB XI)", "pro Stunde (€)", 36.00m),
            Neu("LK 11", "Hauswirtschaftliche Versorgung", "Pflegekasse (SGB XI)", "pro Stunde (€)", 36.00m),
            Neu("LK 12", "Einkaufen / Besorgungen", "Pflegekasse (SGB XI)", "Pauschale (€)", 9.20m),
            Neu("LK 13", "Wäsche waschen und pflegen", "Pflegekasse (SGB XI)", "Pauschale (€)", 14.00m),
            Neu("LK 15", "Erstbesuch", "Pflegekasse (SGB XI)", "Pauschale (€)", 48.00m),
            Neu("HBP", "Hausbesuchspauschale", "Pflegekasse (SGB XI)", "Pauschale (€)", 4.10m, automatisch: true),
            Neu("BB", "Beratungsbesuch § 37 Abs. 3 SGB XI", "Pflegekasse (SGB XI)", "Pauschale (€)", 25.00m, ohneHoechstbetrag: true),
            // Tagespflege
            Neu("TP", "Tagespflege – Pflegesatz je Tag", "Pflegekasse (SGB XI)", "Pauschale (€)", 68.50m),
            Neu("TPF", "Tagespflege – Fahrdienst je Fahrt", "Pflegekasse (SGB XI)", "Pauschale (€)", 11.40m),
            Neu("TPV", "Tagespflege – Unterkunft und Verpflegung je Tag", "Selbstzahler / privat", "Pauschale (€)", 16.80m),
            Neu("HKP 1", "Medikamentengabe", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 7.40m),
            Neu("HKP 2", "Blutzuckermessung", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 4.90m),
            Neu("HKP 3", "Kompressionsstrümpfe an- oder ausziehen", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 6.80m),
            Neu("HKP 4", "Verbandwechsel", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 12.90m),
            Neu("HKP 5", "Injektion", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 7.20m),
            Neu("HKP 6", "Blutdruckmessung", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 4.20m),
            Neu("HKP 7", "Medikamente richten (Wochendosette)", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 9.80m),
            Neu("HKP 8", "Augentropfen / Augensalbe", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 5.10m),
            Neu("HKP 9", "Kompressionsverband anlegen oder abnehmen", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 10.20m),
            Neu("HKP 10", "Wundversorgung chronische Wunde", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 21.40m),
            Neu("HKP 11", "Katheter- oder Stomaversorgung", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 10.60m),
            Neu("HKP 12", "Inhalation", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 6.20m),
            Neu("HKP W", "Wegepauschale häusliche Krankenpflege", "Krankenkasse (HKP, SGB V)", "Pauschale (€)", 3.40m, automatisch: true),
            Neu("ENT", "Betreuung / Entlastung im Alltag", "Entlastungsbetrag (§ 45b SGB XI)", "pro Stunde (€)", 34.00m),
            Neu("INV", "Investitionskosten je Einsatz", "Selbstzahler / privat", "Pauschale (€)", 1.90m, automatisch: true, automatischBei: "Pflegekasse (SGB XI)"),
            Neu("PRIV", "Privatleistung (z. B. Begleitung)", "Selbstzahler / privat", "pro Stunde (€)", 39.00m),
        };
        // Each call builds fresh objects, so callers can add them to a stored catalogue without
        // sharing instances.
        StandardwerteSetzen(liste);
        return liste;
    }

    // Ergänzt fehlende Minuten und Qualifikationen aus den Richtwerten.
    // Automatische Positionen bleiben unberührt, TP und TPV bekommen keine Minuten.
    public static void StandardwerteSetzen(IEnumerable<KatalogLeistung> leistungen)
    {
        foreach (var leistung in leistungen)
        {
            // Automatic positions are left exactly as they are.
            if (leistung is null || leistung.Automatisch) continue;
            // TP and TPV are excluded because MinutenVon would give them the 10-minute fallback; a
            // positive value is never overwritten.
            if (leistung.Minuten <= 0 && Schluessel(leistung.Kuerzel) != "TP" && Schluessel(leistung.Kuerzel) != "TPV")
                leistung.Minuten = MinutenVon(leistung);
            if (string.IsNullOrWhiteSpace(leistung.Qualifikation))
                leistung.Qualifikation = QualifikationVon(leistung);
        }
    }

    // Füllt einen Katalog ohne wählbare Positionen mit dem Standardkatalog auf.
    public static int LeerAuffuellen(AbrechnungsEinstellungen? einstellungen)
    {
        if (einstellungen is null) return 0;
        // Settings may arrive without a catalogue; an empty collection lets the steps below add to
        // it.
        einstellungen.Katalog ??= new ObservableCollection<KatalogLeistung>();
        // Only active, manual entries with a code count, so a catalogue of only inactive or
        // automatic entries is still filled, and those entries block default codes with the same
        // key.
        if (Auswahl(einstellungen).Count > 0) return 0; // bereits ein eigener Katalog
        var hinzu = BeispielErgaenzen(einstellungen);
        StandardwerteSetzen(einstellungen.Katalog);
        // Records the current default as applied, so StandardNachruesten returns early.
        einstellungen.StandardStand = StandardVersion;
        return hinzu;
    }

    // Einmalige Nachrüstung (bumpt StandardVersion): bestehende Standard-Kataloge
    // bekommen die neuen Codes dazu, vorhandene Positionen bleiben unangetastet.
    public static int StandardNachruesten(AbrechnungsEinstellungen? einstellungen)
    {
        if (einstellungen?.Katalog is null || einstellungen.StandardStand >= StandardVersion) return 0;
        // The version is recorded before the checks below, so a catalogue judged non-standard is
        // not examined again for this version.
        einstellungen.StandardStand = StandardVersion;
        var standard = new HashSet<string>(Beispiel().Select(l => Schluessel(l.Kuerzel)));
        // A catalogue counts as a default one only if every entry's key appears in Beispiel; one
        // own code, a null entry or an empty catalogue leaves it unchanged.
        if (einstellungen.Katalog.Count == 0 || !einstellungen.Katalog.All(l => l != null && standard.Contains(Schluessel(l.Kuerzel))))
            return 0; // kein Standard-Katalog
        var hinzu = BeispielErgaenzen(einstellungen);
        StandardwerteSetzen(einstellungen.Katalog);
        return hinzu;
    }

    // Fügt nur die im Beispielkatalog vorhandenen Standardpositionen hinzu und
    // lässt vorhandene gleichnamige Codes unangetastet (auch wenn deren Inhalt
    // davon abweicht).
    public static int BeispielErgaenzen(AbrechnungsEinstellungen einstellungen)
    {
        var hinzugefuegt = 0;
        foreach (var neu in Beispiel())
        {
            var schluessel = Schluessel(neu.Kuerzel);
            // Matching is by key, so an existing "LK1" blocks the default "LK 1", and an inactive
            // entry blocks it too.
            if (!einstellungen.Katalog.Any(l => Schluessel(l.Kuerzel) == schluessel))
            {
                einstellungen.Katalog.Add(neu);
                hinzugefuegt++;
            }
        }
        // Returns the number of added entries, which is 0 when every default key already exists.
        return hinzugefuegt;
    }

    /// <summary>
    /// Minuten and Qualifikation are not set here; StandardwerteSetzen fills them in Beispiel.
    /// </summary>
    private static KatalogLeistung Neu(string kuerzel, string bezeichnung, string kostentraeger, string art, decimal wert,
        bool automatisch = false, string automatischBei = "", bool ohneHoechstbetrag = false) =>
        new() { Kuerzel = kuerzel, Bezeichnung = bezeichnung, Kostentraeger = kostentraeger, Art = art, Wert = wert, Automatisch = automatisch, AutomatischBei = automatischBei, OhneHoechstbetrag = ohneHoechstbetrag };
}
