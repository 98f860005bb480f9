/*
 * Merges two versions of one sync record three ways against the version both started from. The
 * texts are compact JSON as DatenSpeicher writes them. Objects are merged per property, lists of
 * objects with an "Id" per element, other lists by value; everything else is compared by its raw
 * JSON text and written back unchanged. What only the other side changed is taken, what only this
 * side changed stays, and where both changed the same value differently this side's value stays and
 * the JSON path is reported as a conflict. Without a base nothing counts as a conflict: differing
 * values keep this side's, and what only the other side has is added. The merge never throws; on
 * unreadable JSON it returns this side's text with one conflict.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace PflegeApp.Dienste;

/// <summary>Dreiwege-Zusammenführung zweier gleichzeitig geänderter Fassungen eines Satzes:
/// was der andere geändert hat, gewinnt; was nur hier dazugekommen ist, überlebt; was beide
/// verschieden geändert haben, bleibt das Hiesige und wird als Konflikt gemeldet.</summary>
public static class JsonZusammenfuehren
{
    /// <summary>Das zusammengeführte JSON und die Pfade („/Feld/Unterfeld“), an denen beide verschieden geändert haben.</summary>
    public sealed class Ergebnis
    {
        public string Json { get; init; } = "";
        public List<string> Konflikte { get; init; } = new();
    }

    /// <summary>Führt <paramref name="eigene"/> und <paramref name="fremde"/> gegen <paramref name="basis"/> zusammen
    /// (<paramref name="basis"/> null = es gibt keinen gemeinsamen Stand).</summary>
    public static Ergebnis Zusammenfuehren(string? basis, string eigene, string fremde)
    {
        var konflikte = new List<string>();
        try
        {
            using var b = basis == null ? null : JsonDocument.Parse(basis);
            using var e = JsonDocument.Parse(eigene);
            using var f = JsonDocument.Parse(fremde);
            using var aus = new MemoryStream();
            // Same escaping as DatenSpeicher.Optionen, so unchanged parts keep their exact text.
            using (var w = new Utf8JsonWriter(aus, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
                Wert(w, b?.RootElement, e.RootElement, f.RootElement, "", konflikte);
            return new Ergebnis { Json = System.Text.Encoding.UTF8.GetString(aus.ToArray()), Konflikte = konflikte };
        }
        catch (Exception)
        {
            // The caller runs outside any try; a throw here would fail every later round.
            return new Ergebnis { Json = eigene ?? "", Konflikte = new List<string> { "" } };
        }
    }

    /// <summary>Einen Wert zusammenführen und schreiben; <paramref name="b"/> null = im Stand nicht vorhanden.</summary>
    private static void Wert(Utf8JsonWriter w, JsonElement? b, JsonElement e, JsonElement f, string pfad, List<string> konflikte)
    {
        var re = e.GetRawText();
        var rf = f.GetRawText();
        var rb = b?.GetRawText();
        if (re == rf || rb == rf) { w.WriteRawValue(re, true); return; }
        if (rb == re) { w.WriteRawValue(rf, true); return; }
        // Both changed (or there is no base): containers of the same kind are merged inside,
        // anything else keeps this side's value.
        var basis = b != null && b.Value.ValueKind == e.ValueKind ? b : null;
        if (e.ValueKind == JsonValueKind.Object && f.ValueKind == JsonValueKind.Object)
            Objekt(w, basis, e, f, pfad, konflikte);
        else if (e.ValueKind == JsonValueKind.Array && f.ValueKind == JsonValueKind.Array)
            Liste(w, basis, e, f, pfad, konflikte);
        else
        {
            if (b != null) konflikte.Add(pfad);
            w.WriteRawValue(re, true);
        }
    }

    private static void Objekt(Utf8JsonWriter w, JsonElement? b, JsonElement e, JsonElement f, string pfad, List<string> konflikte)
    {
        static List<(string, JsonElement)> Felder(JsonElement o) => o.EnumerateObject().Select(p => (p.Name, p.Value)).ToList();
        w.WriteStartObject();
        Eintraege(w, b == null ? null : Felder(b.Value), Felder(e), Felder(f), (name, _) => pfad + "/" + name, true, konflikte);
        w.WriteEndObject();
    }

    private static void Liste(Utf8JsonWriter w, JsonElement? b, JsonElement e, JsonElement f, string pfad, List<string> konflikte)
    {
        var be = b?.EnumerateArray().ToList() ?? new List<JsonElement>();
        var ee = e.EnumerateArray().ToList();
        var fe = f.EnumerateArray().ToList();
        var bId = NachId(be); var eId = NachId(ee); var fId = NachId(fe);
        w.WriteStartArray();
        if (bId != null && eId != null && fId != null)
            // Elements with an Id: matched by Id and merged element by element, by the same rules
            // as the properties of an object.
            Eintraege(w, bId, eId, fId, (_, el) => pfad + "/" + IdText(el), false, konflikte);
        else
        {
            // By value: own order without what the other side removed, then the other's new items.
            var bRoh = new HashSet<string>(be.Select(x => x.GetRawText()), StringComparer.Ordinal);
            var eRoh = new HashSet<string>(ee.Select(x => x.GetRawText()), StringComparer.Ordinal);
            var fRoh = new HashSet<string>(fe.Select(x => x.GetRawText()), StringComparer.Ordinal);
            foreach (var r in ee.Select(x => x.GetRawText()))
                if (!bRoh.Contains(r) || fRoh.Contains(r)) w.WriteRawValue(r, true);
            foreach (var r in fe.Select(x => x.GetRawText()))
                if (!bRoh.Contains(r) && !eRoh.Contains(r)) w.WriteRawValue(r, true);
        }
        w.WriteEndArray();
    }

    /// <summary>
    /// Einträge mit Schlüssel (Eigenschaften eines Objekts oder Listenelemente mit Id) zusammenführen;
    /// <paramref name="b"/> null = es gibt keinen gemeinsamen Stand. Mit <paramref name="namen"/> wird
    /// vor jeden Wert sein Schlüssel als Eigenschaftsname geschrieben.
    /// </summary>
    private static void Eintraege(Utf8JsonWriter w, List<(string Schluessel, JsonElement Wert)>? b,
        List<(string Schluessel, JsonElement Wert)> e, List<(string Schluessel, JsonElement Wert)> f,
        Func<string, JsonElement, string> teilpfad, bool namen, List<string> konflikte)
    {
        // Later duplicates win, as TryGetProperty does for an object.
        static Dictionary<string, JsonElement> Nach(List<(string Schluessel, JsonElement Wert)> liste)
        {
            var d = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var (k, v) in liste) d[k] = v;
            return d;
        }
        var bMap = b == null ? new Dictionary<string, JsonElement>() : Nach(b);
        var eMap = Nach(e);
        var fMap = Nach(f);
        void Schreiben(string schluessel, string roh)
        {
            if (namen) w.WritePropertyName(schluessel);
            w.WriteRawValue(roh, true);
        }
        // Own entries first, in own order.
        foreach (var (k, el) in e)
        {
            JsonElement? bel = bMap.TryGetValue(k, out var bw) ? bw : null;
            var teil = teilpfad(k, el);
            if (fMap.TryGetValue(k, out var fel))
            {
                if (namen) w.WritePropertyName(k);
                Wert(w, bel, el, fel, teil, konflikte);
                continue;
            }
            // Missing on the other side: deleted there. Unchanged here it goes; changed here it
            // stays as a conflict. Without a base entry it was added here and stays.
            if (bel != null && bel.Value.GetRawText() == el.GetRawText()) continue;
            if (bel != null) konflikte.Add(teil);
            Schreiben(k, el.GetRawText());
        }
        // Then what only the other side has: added there, or deleted here.
        foreach (var (k, el) in f)
        {
            if (eMap.ContainsKey(k)) continue;
            if (bMap.TryGetValue(k, out var bel))
            {
                // Deleted here: stays deleted; if the other side changed it meanwhile, a conflict.
                if (bel.GetRawText() != el.GetRawText()) konflikte.Add(teilpfad(k, el));
                continue;
            }
            Schreiben(k, el.GetRawText());
        }
    }

    /// <summary>Die Elemente mit dem Rohtext ihrer Id, in Listenreihenfolge; null, wenn nicht jedes
    /// Element ein Objekt mit eigener Id ist.</summary>
    private static List<(string Id, JsonElement El)>? NachId(List<JsonElement> liste)
    {
        var erg = new List<(string Id, JsonElement El)>();
        var gesehen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var el in liste)
        {
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty("Id", out var id)) return null;
            if (!gesehen.Add(id.GetRawText())) return null;
            erg.Add((id.GetRawText(), el));
        }
        return erg;
    }

    private static string IdText(JsonElement el)
    {
        var id = el.GetProperty("Id");
        return id.ValueKind == JsonValueKind.String ? id.GetString() ?? "" : id.GetRawText();
    }
}
