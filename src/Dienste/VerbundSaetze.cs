/*
 * Turns the Datenbestand and the shared part of the vault into keyed records, and plays server
 * records back into them. The list of kinds is built once by reflection over the public read-write
 * properties. Lists whose element type has a usable key yield one record per element; every other
 * property yields a single record. Erfassen produces a dictionary from "Art/Sid" to a Satz holding
 * JSON, hash and the live object, and Anwenden relies on those same object references to find the
 * element to replace or remove. The remaining helpers name protocol areas, pick display names and
 * list changed JSON fields.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Was der Abgleich vergleicht: jede Liste und jede Einstellung im <see cref="Datenbestand"/>
/// ist eine eigene Art, jedes Listenelement mit Kennung ein eigener Satz. Was nur auf diesem PC gilt
/// (die Sicherung), bleibt draußen; vom Tresor zählen nur Benutzer und Notfallzugang.</summary>
public static class VerbundSaetze
{
    /// <summary>Kennung für Arten, die nur aus einem einzigen Satz bestehen.</summary>
    public const string Einzeln = "_";
    /// <summary>Die Art für den abgeglichenen Teil des Tresors.</summary>
    public const string TresorArt = "Tresor";

    /// <summary>
    /// Filled on the first read of Arten and reused from then on.
    /// </summary>
    private static List<Art>? _arten;

    /// <summary>Alle Arten, einmal aus den Eigenschaften des <see cref="Datenbestand"/> gebaut.</summary>
    public static IReadOnlyList<Art> Arten => _arten ??= ArtenBauen();

    /// <summary>
    /// Key form of a record: kind Patienten with sid abc gives "Patienten/abc".
    /// </summary>
    public static string Verbinden(string art, string sid) => art + "/" + sid;

    public static (string Art, string Sid) Trennen(string schluessel)
    {
        // Only the first slash splits, so a sid may itself contain slashes. A key without a slash
        // is read as a single-record kind, so "Einrichtung" gives ("Einrichtung", "_").
        int pos = schluessel.IndexOf('/');
        if (pos >= 0) return (schluessel.Substring(0, pos), schluessel.Substring(pos + 1));
        return (schluessel, Einzeln);
    }

    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters long. Null hashes the
    /// same as an empty string.
    /// </summary>
    public static string Pruefsumme(string? text)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? ""))).ToLowerInvariant();

    /// <summary>
    /// Uses the same options that Anwenden deserializes with, so a record goes both ways under one
    /// set of settings.
    /// </summary>
    public static string Json(object? wert, Type typ) => JsonSerializer.Serialize(wert, typ, DatenSpeicher.Optionen);

    private static List<Art> ArtenBauen()
    {
        var arten = new List<Art>();
        foreach (var eigenschaft in typeof(Datenbestand).GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Skipped are properties that cannot be both read and set, the local-only names in
            // NurLokal, and anything marked JsonIgnore.
            if (!eigenschaft.CanRead || !eigenschaft.CanWrite || NurLokal.Contains(eigenschaft.Name)
                || eigenschaft.GetCustomAttribute<JsonIgnoreAttribute>() != null) continue;
            var element = ListenElement(eigenschaft.PropertyType);
            // Only lists whose elements are classes other than string can be split into single
            // records.
            if (element != null && element.IsClass && element != typeof(string))
            {
                var id = element.GetProperty("Id");
                Func<object, string, string>? kennung = null;
                // Keys are chosen in this order. A Guid Id becomes its 32-digit N form.
                // TourAenderung uses the date as yyyyMMdd plus the visit id, and DienstEintrag
                // uses the staff id plus the date. The two protocol lists use the first 40 hex
                // characters of the content hash, so identical protocol entries share one key.
                if (id != null && id.PropertyType == typeof(Guid))
                    kennung = (objekt, json) => ((Guid)id.GetValue(objekt)!).ToString("N");
                else if (element == typeof(TourAenderung))
                    kennung = (objekt, json) =>
                    {
                        var aenderung = (TourAenderung)objekt;
                        return aenderung.Datum.ToString("yyyyMMdd") + "_" + aenderung.BesuchId.ToString("N");
                    };
                else if (element == typeof(DienstEintrag))
                    kennung = (objekt, json) =>
                    {
                        var eintrag = (DienstEintrag)objekt;
                        return eintrag.MitarbeiterId.ToString("N") + "_" + eintrag.Datum.ToString("yyyyMMdd");
                    };
                else if (NachInhalt.Contains(eigenschaft.Name))
                    kennung = (objekt, json) => Pruefsumme(json).Substring(0, 40);

                if (kennung != null)
                {
                    arten.Add(new Art { Name = eigenschaft.Name, Eigenschaft = eigenschaft, ElementTyp = element, Kennung = kennung });
                    continue;
                }
            }
            // ohne Kennung geht die ganze Eigenschaft als ein einziger Satz
            arten.Add(new Art { Name = eigenschaft.Name, Eigenschaft = eigenschaft });
        }
        return arten;
    }

    /// <summary>
    /// Returns the T of an IList&lt;T&gt; found among the type's interfaces or the type itself,
    /// otherwise null. String is excluded up front.
    /// </summary>
    private static Type? ListenElement(Type typ)
    {
        if (typ == typeof(string)) return null;
        foreach (var schnittstelle in typ.GetInterfaces().Concat(new[] { typ }))
            if (schnittstelle.IsGenericType && schnittstelle.GetGenericTypeDefinition() == typeof(IList<>))
                return schnittstelle.GetGenericArguments()[0];
        return null;
    }

    public static Art? ArtVon(string name) => Arten.FirstOrDefault(a => a.Name == name);

    // ----------------------------------------------------------------- was erfasst wird
    public static Dictionary<string, Satz> Erfassen(Datenbestand daten, Tresordatei? tresor,
        ISet<string>? nurArten = null)
    {
        // Keys are compared ordinally. A later element with the same sid overwrites an earlier one
        // in this dictionary.
        var erg = new Dictionary<string, Satz>(StringComparer.Ordinal);
        foreach (var art in Arten)
        {
            // If nurArten is given, capture is limited to the named kinds, and this includes the
            // Tresor kind further down.
            if (nurArten != null && !nurArten.Contains(art.Name)) continue;
            var wert = art.Eigenschaft.GetValue(daten);
            if (art.IstListe)
            {
                if (wert is System.Collections.IEnumerable liste)
                    foreach (var objekt in liste)
                    {
                        // Null entries are skipped and produce no record.
                        if (objekt == null) continue;
                        var json = Json(objekt, art.ElementTyp!);
                        var sid = art.Kennung!(objekt, json);
                        erg[Verbinden(art.Name, sid)] = new Satz { Art = art.Name, Sid = sid, Json = json, Hash = Pruefsumme(json), Objekt = objekt };
                    }
            }
            else
            {
                var json = Json(wert, art.Eigenschaft.PropertyType);
                erg[Verbinden(art.Name, Einzeln)] = new Satz { Art = art.Name, Sid = Einzeln, Json = json, Hash = Pruefsumme(json), Objekt = wert };
            }
        }

        // The vault is captured only when one is passed in. A null Benutzer becomes an empty list,
        // so the JSON and hash match those of an empty list.
        if (tresor != null && (nurArten == null || nurArten.Contains(TresorArt)))
        {
            // nur, was auf allen Plätzen gleich sein muss: Benutzer und Notfallzugang.
            var teil = new TresorTeil
            {
                Benutzer = tresor.Benutzer ?? new List<Benutzer>(),
                NotfallSalz = tresor.NotfallSalz,
                NotfallHuelle = tresor.NotfallHuelle,
            };
            var json = Json(teil, typeof(TresorTeil));
            erg[Verbinden(TresorArt, Einzeln)] = new Satz { Art = TresorArt, Sid = Einzeln, Json = json, Hash = Pruefsumme(json), Objekt = teil };
        }
        return erg;
    }

    // ----------------------------------------------------------------- anwenden
    /// <summary>Spielt einen Satz vom Server in den lebenden Datenbestand ein; <paramref name="json"/>
    /// null heißt gelöscht. Liefert false nur, wenn die Art hier unbekannt ist.</summary>
    public static bool Anwenden(Datenbestand daten, Tresordatei? tresor,
        Dictionary<string, Satz> lokal, string art, string sid, string? json)
    {
        var schluessel = Verbinden(art, sid);
        // bisher is the record from the last capture or apply. Its Objekt is the instance
        // currently in the list and is used to find the position.
        lokal.TryGetValue(schluessel, out var bisher);

        if (art == TresorArt)
        {
            // A missing vault, or a deletion of the vault part, is ignored and still counts as
            // handled.
            if (tresor == null || json == null) return true;
            var teil = JsonSerializer.Deserialize<TresorTeil>(json, DatenSpeicher.Optionen);
            if (teil == null) return true;
            tresor.Benutzer = teil.Benutzer ?? new List<Benutzer>();
            tresor.NotfallSalz = teil.NotfallSalz;
            tresor.NotfallHuelle = teil.NotfallHuelle;
            lokal[schluessel] = new Satz { Art = art, Sid = sid, Json = json, Hash = Pruefsumme(json), Objekt = teil };
            return true;
        }

        var typ = ArtVon(art);
        // An unknown kind is the only case that returns false.
        if (typ == null) return false;

        if (!typ.IstListe)
        {
            // Single-record kinds are never deleted. Null JSON, or JSON that reads as null, leaves
            // the property unchanged; otherwise the whole property value is replaced.
            if (json == null) return true;
            var wert = JsonSerializer.Deserialize(json, typ.Eigenschaft.PropertyType, DatenSpeicher.Optionen);
            if (wert == null) return true;
            typ.Eigenschaft.SetValue(daten, wert);
            lokal[schluessel] = new Satz { Art = art, Sid = sid, Json = json, Hash = Pruefsumme(json), Objekt = wert };
            return true;
        }

        var liste = typ.Eigenschaft.GetValue(daten) as System.Collections.IList;
        if (liste == null)
        {
            // A missing list is first created through the property type's parameterless
            // constructor.
            liste = (System.Collections.IList)Activator.CreateInstance(typ.Eigenschaft.PropertyType)!;
            typ.Eigenschaft.SetValue(daten, liste);
        }
        // The position is found by reference, not by equality, so lokal must hold the very objects
        // that sit in the list, as Erfassen and earlier Anwenden calls store them. The result is
        // -1 when there is no earlier record or its object is no longer in the list.
        int pos = bisher?.Objekt == null ? -1 : IndexVon(liste, bisher.Objekt);
        if (json == null)
        {
            // A deletion removes the element if it is found, and always drops the local record.
            if (pos >= 0) liste.RemoveAt(pos);
            lokal.Remove(schluessel);
            return true;
        }

        var neu = JsonSerializer.Deserialize(json, typ.ElementTyp!, DatenSpeicher.Optionen);
        if (neu == null) return true;
        // Replacing in place keeps the list order. An element that is not found is appended at the
        // end.
        if (pos >= 0) liste[pos] = neu;
        else liste.Add(neu);
        lokal[schluessel] = new Satz { Art = art, Sid = sid, Json = json, Hash = Pruefsumme(json), Objekt = neu };
        return true;
    }

    private static int IndexVon(System.Collections.IList liste, object objekt)
    {
        for (int i = 0; i < liste.Count; i++)
            if (ReferenceEquals(liste[i], objekt)) return i;
        return -1;
    }

    // ----------------------------------------------------------------- Hilfsmittel
    /// <summary>Der Bereich, unter dem eine Art im Protokoll erscheint.</summary>
    public static string Bereich(string art) => Bereiche.TryGetValue(art, out var bereich) ? bereich : art;

    /// <summary>Ein lesbarer Name für einen Satz: das erste nicht leere der üblichen Namensfelder.</summary>
    public static string Anzeigename(object? objekt)
    {
        if (objekt == null) return "";
        // Fields are tried in this order, and only non-indexed string properties count. The first
        // non-blank value is returned trimmed; otherwise the result is an empty string.
        foreach (var feld in new[] { "Anzeigename", "Name", "Bezeichnung", "Nummer", "Kennzeichen" })
        {
            var eigenschaft = objekt.GetType().GetProperty(feld);
            if (eigenschaft != null && eigenschaft.PropertyType == typeof(string) && eigenschaft.GetIndexParameters().Length == 0)
            {
                var text = eigenschaft.GetValue(objekt) as string;
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }
        }
        return "";
    }

    /// <summary>Die Felder der obersten Ebene, die sich zwischen zwei Fassungen unterscheiden.</summary>
    public static List<string> GeaenderteFelder(string? altJson, string? neuJson)
    {
        var felder = new List<string>();
        try
        {
            // Null input parses as JSON null. If either side is not an object, or the JSON cannot
            // be parsed, the result is an empty list.
            using var alt = JsonDocument.Parse(altJson ?? "null");
            using var neu = JsonDocument.Parse(neuJson ?? "null");
            if (alt.RootElement.ValueKind != JsonValueKind.Object || neu.RootElement.ValueKind != JsonValueKind.Object)
                return felder;
            var vorher = new Dictionary<string, string>();
            foreach (var feld in alt.RootElement.EnumerateObject())
                vorher[feld.Name] = feld.Value.GetRawText();
            foreach (var feld in neu.RootElement.EnumerateObject())
            {
                // Compares the raw JSON text for each top-level name. For example, old
                // {"a":1,"b":2} and new {"a":1,"c":3} give [c, b]: c is new, and b, still left in
                // vorher after the loop, is added as removed.
                if (!vorher.TryGetValue(feld.Name, out var roh) || roh != feld.Value.GetRawText())
                    felder.Add(feld.Name);
                vorher.Remove(feld.Name);
            }
            felder.AddRange(vorher.Keys);
        }
        catch (JsonException) { }
        return felder;
    }

    /// <summary>
    /// Kinds kept out of the exchange because they apply only to this PC.
    /// </summary>
    private static readonly HashSet<string> NurLokal = new() { "Sicherung" };

    /// <summary>
    /// Lists without a natural id, whose elements are keyed by their content.
    /// </summary>
    private static readonly HashSet<string> NachInhalt = new() { "Zugriffsprotokoll", "Druckprotokoll" };

    /// <summary>
    /// Area names for the protocol. Kinds not listed here appear under their own name.
    /// </summary>
    private static readonly Dictionary<string, string> Bereiche = new()
    {
        ["Patienten"] = "Patient",
        ["Mitarbeiter"] = "Mitarbeiter",
        ["TourAenderungen"] = "Tourenplan (Tag)",
        ["Grenzwerte"] = "Grenzwerte",
        ["Durchfuehrungen"] = "Leistungsnachweis",
        ["Dienstplan"] = "Dienstplan",
        ["Dienstplanung"] = "Touren / Schichten",
        ["Abrechnung"] = "Leistungskatalog / Preise",
        ["Rechnungen"] = "Rechnung",
        ["Fahrzeuge"] = "Fahrzeug",
        ["Fahrten"] = "Fahrtenbuch",
        ["Einrichtung"] = "Pflegedienst",
        ["Handy"] = "Handy-Einstellungen",
        ["Termine"] = "Termin / Aufgabe",
        ["Fristen"] = "Automatische Fristen",
        ["Tresor"] = "Benutzer / Zugänge",
    };

    /// <summary>Eine Art: eine Eigenschaft des Datenbestands, bei Listen mit Elementtyp und Kennung.</summary>
    public sealed class Art
    {
        public string Name { get; init; } = "";
        public PropertyInfo Eigenschaft { get; init; } = null!;
        public Type? ElementTyp { get; init; }
        /// <summary>
        /// Receives the element and its JSON and returns the sid.
        /// </summary>
        public Func<object, string, string>? Kennung { get; init; }
        /// <summary>
        /// Whether a kind is split per element depends only on ElementTyp being set.
        /// </summary>
        public bool IstListe => ElementTyp != null;
    }

    /// <summary>Ein einzelner Satz mit seinem JSON und dessen Prüfsumme.</summary>
    public sealed class Satz
    {
        public string Art { get; init; } = "";
        public string Sid { get; init; } = "";
        public string Json { get; init; } = "";
        public string Hash { get; init; } = "";
        /// <summary>
        /// The live instance in the Datenbestand, which Anwenden matches by reference.
        /// </summary>
        public object? Objekt { get; init; }
        public string Schluessel => Verbinden(Art, Sid);
    }

    /// <summary>Der abgeglichene Teil des Tresors.</summary>
    public class TresorTeil
    {
        /// <summary>
        /// Only these three vault members are shared between PCs; everything else in the vault
        /// stays local.
        /// </summary>
        public byte[]? NotfallSalz { get; set; }
        public Verpackt? NotfallHuelle { get; set; }
        public List<Benutzer> Benutzer { get; set; } = new();
    }
}
