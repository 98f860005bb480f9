/*
 * Keeps a local data set in step with a sync server. Each round pulls encrypted records in
 * portions and decrypts them into a waiting set keyed by kind and id. It then applies the records
 * this PC may handle, comparing each against a per-key base (version, JSON, hash) and merging
 * three ways where both sides changed. Finally it uploads everything whose hash differs from its
 * base and records the versions the server returns. The base map and the cursor Stand live in a
 * VerbundZustand that is written encrypted and gzipped to disk: at most every 30 seconds during
 * rounds, and at once on stop or rename. Every payload is wrapped in a JSON envelope, gzipped and
 * sealed with AES-GCM whose associated data binds it to its kind and id; this covers records,
 * presence, PC names and invitations. Invitations derive a server-side id and a key from a
 * 20-character one-time code, so the joining PC needs only the server and the code.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Mehrplatz-Abgleich: verschlüsselte Sätze mit dem Verbund-Server austauschen, dazu Anwesenheit,
///          Sperren und Einladungen für weitere PCs.</summary>
public sealed class Verbund
{
    /// <summary>Satz-Format-Bezeichner (<see cref="Auspacken"/>/<see cref="Einpacken"/>, AAD-Bytes).</summary>
    public const string Satzformat = "pa-satz";
    /// <summary>Voller 16-Byte-GCM-Tag, 12-Byte-Nonce.</summary>
    private const int TagLaenge = 16, NonceLaenge = 12;
    internal const string CodeZeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Datenbestand _daten;
    private readonly Tresordatei _tresor;
    /// <summary>
    /// Data key for record, presence, name and state encryption; keys received through an
    /// invitation must be 32 bytes, which Beitreten checks.
    /// </summary>
    private readonly byte[] _schluessel;
    private readonly IVerbundServer _server;
    private readonly VerbundZustand _zustand;
    /// <summary>
    /// Persists the local data set after foreign changes were applied; if it throws, the failure
    /// becomes a hint rather than an error.
    /// </summary>
    private readonly Action _speichern;
    private readonly Func<string> _wer, _rolle;
    /// <summary>
    /// Null disables all state writes in ZustandSpeichern; Starten passes the shared ZustandDatei
    /// path.
    /// </summary>
    private readonly string? _zustandDatei;

    /// <summary>
    /// The running instance; set by Starten and TestAktivSetzen, cleared by Anhalten.
    /// </summary>
    public static Verbund? Aktiv { get; private set; }

    /// <summary>
    /// Re-entry guard for Abgleichen: set at the start of a round and reset in its finally block.
    /// </summary>
    public bool Laeuft { get; private set; }

    /// <summary>Letzter Fehler des Abgleichs (für die Statuszeile; leer = kein Problem)</summary>
    public string? Fehler { get; private set; }

    /// <summary>letzte erfolgreiche Runde (für die Statusanzeige)</summary>
    public DateTime? LetzterErfolg { get; private set; }

    /// <summary>Der Server hat den PC gesperrt (401) – es wird nichts mehr versucht, bis neu angemeldet wird.
    ///          Die lokalen Daten bleiben unberührt.</summary>
    public bool Gesperrt { get; private set; }

    public VerbundZustand Zustand => _zustand;

    /// <summary>Anzahl geholter, noch nicht übernommener Sätze.</summary>
    public int Wartend => _wartend.Count;

    /// <summary>Wird unmittelbar vor Fremd-Änderungen aufgerufen (mit den betroffenen Satz-Schlüsseln).</summary>
    public Action<ICollection<string>>? VorFremdenAenderungen { get; set; }

    /// <summary>Wird nach übernommenen Fremd-Änderungen aufgerufen.</summary>
    public Action? NachFremdenAenderungen { get; set; }

    /// <summary>geholte, noch nicht übernommene Sätze (je Schlüssel die höchste Fassung)</summary>
    private readonly Dictionary<string, VerbundSatzRoh> _wartend = new(StringComparer.Ordinal);
    /// <summary>welche Sperren dieser PC gerade hält (der Abgleich meldet sie mit, <see cref="SperrenFreigeben"/> löst sie)</summary>
    private readonly List<(string Art, string Sid)> _eigeneSperren = [];
    /// <summary>lokales Speichern nach Fremd-Änderungen schlug fehl und wird in der nächsten Runde wiederholt</summary>
    private bool _speichernNachholen;

    /// <summary>Stand des letzten Plattenschreibens der Zustandsdatei (für die Begrenzung)</summary>
    private DateTime _zustandGespeichert = DateTime.MinValue;
    /// <summary>
    /// Serialises disk writes of the state file, so an immediate save waits for a background write
    /// still in progress.
    /// </summary>
    private readonly object _schreibSperre = new();

    /// <summary>Anwesende PCs laut letztem Abgleich – leer bevor der erste Abgleich zurückkommt</summary>
    public List<VerbundPerson> Anwesende { get; private set; } = [];

    /// <summary>derzeit laufende Sperren – fremde wie eigene</summary>
    public List<VerbundSperreRoh> Sperren { get; private set; } = [];

    /// <summary>Prüfer für Abgleich-Sätze: gehört der Name zu einem Bereich, den <b>dieser</b> PC pflegt?
    ///          Alles andere wird liegengelassen. Standard: alles.</summary>
    public Func<string, bool> DarfAnwenden { get; set; } = _ => true;

    /// <summary>Liefert Ansicht und Patient, die im Wer-Satz mitgeschickt werden.</summary>
    public Func<(string Ansicht, Guid? Patient)> Ort { get; set; } = () => ("", null);

    public Verbund(Datenbestand daten, Tresordatei tresor, byte[] schluessel, IVerbundServer server,
                   VerbundZustand zustand, Action speichern, Func<string> wer, Func<string> rolle, string? zustandDatei)
    {
        _daten = daten ?? throw new ArgumentNullException(nameof(daten));
        _tresor = tresor;
        _schluessel = schluessel ?? throw new ArgumentNullException(nameof(schluessel));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _zustand = zustand ?? throw new ArgumentNullException(nameof(zustand));
        // A loaded state may lack the base map; every later lookup and assignment assumes it
        // exists.
        _zustand.Basis ??= new Dictionary<string, VerbundBasis>();
        _speichern = speichern;
        // Missing name or role providers fall back to empty strings instead of failing later.
        _wer = wer ?? (() => "");
        _rolle = rolle ?? (() => "");
        _zustandDatei = zustandDatei;
    }

    /// <summary>
    /// verbund.pflege in the shared data folder; the default path for ZustandLaden and
    /// ZustandLoeschen.
    /// </summary>
    public static string ZustandDatei => Path.Combine(DatenSpeicher.Ordner, "verbund.pflege");

    /// <summary>Ist der Mehrplatz-Verbund laut gespeichertem Zustand eingeschaltet?</summary>
    public static bool IstEingeschaltet(byte[]? schluessel) =>
        schluessel != null && ZustandLaden(schluessel)?.Aktiv == true;

    /// <summary>Starten mit Datei und Schlüssel der angemeldeten Sitzung; ein laufender Verbund wird vorher angehalten.</summary>
    public static Verbund Starten(Datenbestand daten, VerbundZustand zustand, Action speichern)
    {
        Anhalten();
        // Uses the signed-in session's file and key; the server client is built from the address
        // and token stored in the state.
        Aktiv = new Verbund(daten, Sitzung.Datei!, Sitzung.Schluessel!, new HttpVerbundServer(zustand.Server, zustand.Token), zustand,
            speichern, () => Sitzung.Name, () => Sitzung.Rolle, ZustandDatei);
        return Aktiv;
    }

    /// <summary>Setzt einen Verbund als aktiv (für Tests).</summary>
    public static void TestAktivSetzen(Verbund? verbund) => Aktiv = verbund;

    /// <summary>Stopp: den Zustand sichern (auch ohne Netz – beim nächsten Mal geht alles dort weiter, wo es aufgehört hat).</summary>
    public static void Anhalten()
    {
        // Aktiv is cleared before the final save, so callers already see no active sync while the
        // immediate write runs.
        var av = Aktiv;
        Aktiv = null;
        av?.ZustandSpeichern(true);
    }

    /// <summary>Eine Runde: holen, anwenden, hochladen.
    ///          Wirft, wenn das Netz nicht geht – der Aufrufer entscheidet über die Statuszeile.
    ///          <paramref name="hochladen"/> false = nur holen und anwenden.
    ///          Liefert null, wenn schon ein Lauf läuft oder der PC gesperrt ist.</summary>
    public async Task<VerbundRunde?> Abgleichen(bool hochladen = true)
    {
        // Returns null without contacting the server while a round runs, or after a 401 marked
        // this PC as locked.
        if (Laeuft || Gesperrt) return null;
        Laeuft = true;
        var runde = new VerbundRunde();
        try
        {
            // The presence blob is built once and sent with every portion of this round.
            var wer = WerBlob();
            // At most 40 portions of up to 500 records each, i.e. 20,000 records per round;
            // anything beyond is left for the next round.
            for (int portion = 0; portion < 40; portion++)
            {
                // A copy of the held locks is sent, so SperreHolen can change the list while the
                // request is pending.
                var abruf = await _server.Abgleich(_zustand.Stand, wer, _eigeneSperren.ToList(), 500);
                AnwesenheitUebernehmen(abruf);
                var neu = abruf.Saetze;
                if (neu.Count > 0)
                    await Task.Run(() => { foreach (var s in neu) Entschluesseln(s); });
                foreach (var s in neu)
                {
                    var e = VerbundSaetze.Verbinden(s.Art, s.Sid);
                    // Only the highest version per key is kept: a waiting version 7 is not
                    // replaced by an incoming 5, but a 9 replaces it.
                    if (!_wartend.TryGetValue(e, out var bisher) || bisher.Version < s.Version) _wartend[e] = s;
                }
                runde.Geholt += neu.Count;
                // The cursor only moves forward, and marks the state dirty so ZustandSpeichern
                // will write it.
                if (abruf.Bis > _zustand.Stand) { _zustand.Stand = abruf.Bis; _zustandGeaendert = true; }
                if (!abruf.Mehr) break;
                if (portion == 39) runde.NochEinmal = true;    // zu viel – das Weitere in der nächsten Runde
            }
            // Applying comes before uploading, so merged results are sent with the new base and
            // still-waiting keys are skipped by Hochladen.
            Anwenden(runde);
            if (hochladen) await Hochladen(runde);
            _zustand.LetzterAbgleich = DateTime.Now; LetzterErfolg = DateTime.Now; Fehler = null;
            runde.Wartend = _wartend.Count;
            // Throttled save; it writes nothing if the round changed no state.
            ZustandSpeichern(false);
            return runde;
        }
        catch (HandyFehler h) when (h.Status == 401)
        {
            // abgemeldet oder gesperrt: hier aufhören, statt immer wieder dagegenzulaufen
            Gesperrt = true;
            Fehler = "Dieser PC ist für den Mehrplatz nicht mehr angemeldet (gesperrt?). Die Daten bleiben auf diesem PC. Neu verbinden: Einstellungen → Mehrplatz.";
            // Rethrown with the user-facing text; later rounds on this instance return null,
            // because Gesperrt is only set here and never reset.
            throw new HandyFehler(Fehler, 401, h);
        }
        catch (Exception ex) { Fehler = ex.Message; throw; }
        finally { Laeuft = false; }
    }

    /// <summary>Wartende Sätze übernehmen; schon übernommene und unlesbare fallen weg, Sätze fremder Bereiche
    ///          bleiben liegen. Gleichzeitig geänderte werden zusammengeführt.</summary>
    private void Anwenden(VerbundRunde runde)
    {
        if (_wartend.Count == 0) return;
        var prueft = new List<VerbundSatzRoh>();
        // Ascending version order; since _wartend holds one record per key, this only orders
        // records of different keys.
        foreach (var s in _wartend.Values.OrderBy(x => x.Version).ToList())
        {
            var e = VerbundSaetze.Verbinden(s.Art, s.Sid);
            // Already covered by the base (applied or uploaded earlier): dropped without touching
            // local data.
            if (_zustand.Basis.TryGetValue(e, out var b) && b.Version >= s.Version) { _wartend.Remove(e); continue; }
            // unlesbar: alter Schlüssel/Fremdgerät – nicht ewig warten und Speicher schlucken
            if (s.Unlesbar) { _wartend.Remove(e); runde.Fehler++; if (runde.Hinweise.Count < 5) runde.Hinweise.Add($"{VerbundSaetze.Bereich(s.Art)} konnte nicht entschlüsselt werden (anderer Schlüssel?)."); continue; }
            // Bereich, den dieser PC nicht pflegt: liegen lassen
            if (!DarfAnwenden(e)) continue;
            prueft.Add(s);
        }
        if (prueft.Count == 0) return;
        // Listeners receive every key about to change before any local record is read or modified.
        VorFremdenAenderungen?.Invoke(prueft.Select(s => VerbundSaetze.Verbinden(s.Art, s.Sid)).ToList());
        var nachArt = new HashSet<string>(prueft.Select(s => s.Art));
        // Collects current local records only for the kinds in this batch, keyed the same way as
        // the waiting records.
        var lokal = VerbundSaetze.Erfassen(_daten, _tresor, nachArt);
        bool geaendert = false;
        var vorher = new List<(string Schl, VerbundBasis? Basis, VerbundSatzRoh Satz)>();
        foreach (var s in prueft)
        {
            var schl = VerbundSaetze.Verbinden(s.Art, s.Sid);
            _zustand.Basis.TryGetValue(schl, out var basis);
            lokal.TryGetValue(schl, out var loc);
            // A remote deletion and a record without decrypted text both take the deletion path
            // below.
            var neu = s.Geloescht ? null : s.Klartext;
            // Hat sich die lokale Fassung seit der zuletzt abgeglichenen geändert? Wenn nicht, wird die
            // eintreffende ohne Zusammenführen übernommen.
            bool lokalGeaendert = loc == null ? basis != null && !basis.Geloescht
                                   : basis == null ? s.Sid != "_"
                                   : basis.Geloescht || basis.Hash != loc.Hash;
            // How lokalGeaendert is decided: with no local record, it counts as changed only if
            // the base holds a live record, i.e. it was deleted here. A local record without a
            // base counts as changed unless its id is "_". Otherwise a deleted base or a differing
            // hash means changed. Example: base hash h1 and local hash h2 leads to a merge.
            string? ergebnis = null; bool entfernen = false;
            if (neu == null)
            {
                // Löschung: nur übernehmen, wenn hier nichts geändert wurde
                if (loc != null && !lokalGeaendert) entfernen = true;
            }
            else if (loc == null || !lokalGeaendert)
            {
                ergebnis = neu;                      // hier unverändert oder neu → übernehmen
            }
            else
            {
                // gleichzeitig geändert – zusammenführen: was der andere anders hat, gewinnt; was nur hier
                // dazugekommen ist, überlebt; was beide anders haben, bleibt das Hiesige
                var zu = JsonZusammenfuehren.Zusammenfuehren(basis?.Json, loc.Json, neu!);
                // Merge takes the base JSON (null without a base), the local JSON and the incoming
                // JSON; its Json becomes the value written locally.
                ergebnis = zu.Json;
                if (zu.Konflikte.Count > 0)
                {
                    runde.Konflikte += zu.Konflikte.Count;
                    // Each conflict is counted, but one log entry per record summarises them.
                    KonfliktProtokollieren(s, loc, zu.Konflikte);
                }
            }
            bool angewendet = false;
            // A deletion counts as applied without checking the return value of
            // VerbundSaetze.Anwenden.
            if (entfernen) { VerbundSaetze.Anwenden(_daten, _tresor, lokal, s.Art, s.Sid, null); angewendet = true; }
            else if (ergebnis != null && (loc == null || ergebnis != loc.Json))
            {
                // Written only when the outcome differs from the stored JSON. Parse and type
                // errors become counted hints (at most five), and the record still leaves the
                // waiting set below.
                try { angewendet = VerbundSaetze.Anwenden(_daten, _tresor, lokal, s.Art, s.Sid, ergebnis); }
                catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
                { runde.Fehler++; if (runde.Hinweise.Count < 5) runde.Hinweise.Add($"{VerbundSaetze.Bereich(s.Art)}: konnte nicht übernommen werden ({ex.Message})."); }
            }
            // die Basis rückt in jedem Fall nach, sonst bliebe der Satz dauerhaft wartend
            vorher.Add((schl, basis, s));
            _zustand.Basis[schl] = s.Geloescht ? new VerbundBasis { Version = s.Version, Geloescht = true, Hash = "" } : new VerbundBasis { Version = s.Version, Json = neu, Hash = VerbundSaetze.Pruefsumme(neu) };
            // A refused remote deletion still marks the base as deleted, and a merge stores the
            // incoming text as base. In both cases Hochladen then sees a difference and uploads
            // the local result.
            _wartend.Remove(schl);
            _zustandGeaendert = true;
            if (angewendet)
            {
                geaendert = true;
                runde.Angewendet++; runde.GeaenderteArten.Add(s.Art);
                if (!string.IsNullOrWhiteSpace(s.Von)) runde.Von.Add(s.Von);
                // Patient ids that parse as a Guid in format N (32 digits, no hyphens) are
                // reported as changed patients.
                if (s.Art == "Patienten" && Guid.TryParseExact(s.Sid, "N", out var pid))
                    runde.GeaendertePatienten.Add(pid);
            }
        }
        if (geaendert || _speichernNachholen)
        {
            // abgeleitete Angaben am Bestand nachziehen
            DatenSpeicher.Vervollstaendigen(_daten);
            // Listeners run after the derived values are rebuilt and before the save, mirroring
            // the earlier VorFremdenAenderungen call.
            NachFremdenAenderungen?.Invoke();
            // A failed local save is reported as a hint; the bases of this batch are reset and its
            // records wait again, so the save is retried in the next round.
            try { _speichern?.Invoke(); _speichernNachholen = false; }
            catch (Exception ex)
            {
                runde.Hinweise.Add($"Lokal speichern fehlgeschlagen: {ex.Message}");
                foreach (var (k, alt, satz) in vorher) { if (alt == null) _zustand.Basis.Remove(k); else _zustand.Basis[k] = alt; _wartend[k] = satz; }
                _speichernNachholen = true;
            }
        }
    }

    private void KonfliktProtokollieren(VerbundSatzRoh s, VerbundSaetze.Satz lokal, List<string> konflikte)
    {
        // Without a change log on the data set, conflicts go unlogged.
        if (_daten.Aenderungen == null) return;
        // Keeps the first segment of each conflict path: "/Adresse/Ort" and "/Adresse/Plz" both
        // become "Adresse"; at most six distinct names.
        var pfadNamen = konflikte.Select(k => k.Trim('/').Split('/')[0]).Distinct().Take(6);
        _daten.Aenderungen.Add(new AenderungEintrag
        {
            Benutzer = _wer(), Pc = _zustand.PcName,
            Bereich = VerbundSaetze.Bereich(s.Art),
            Name = VerbundSaetze.Anzeigename(lokal?.Objekt),
            Was = $"gleichzeitig mit {(string.IsNullOrWhiteSpace(s.Von) ? "einem anderen PC" : s.Von)} geändert – eigene Fassung behalten bei: {string.Join(", ", pfadNamen)}",
            BezugId = Guid.TryParseExact(s.Sid, "N", out var g) ? g : null
        });
    }

    /// <summary>Nur Listen-Sätze werden als Löschung hochgeladen – keine Einzelsätze (<c>_</c>) und nicht der Tresor.</summary>
    private static bool IstLoeschbar(string schluessel)
    {
        // Splits the combined key back into kind and id.
        var (art, sid) = VerbundSaetze.Trennen(schluessel);
        if (sid == "_" || art == "Tresor") return false;
        // Unknown kinds (ArtVon returns null) are never uploaded as deletions.
        return VerbundSaetze.ArtVon(art)?.IstListe == true;
    }

    private async Task Hochladen(VerbundRunde runde)
    {
        // Local hashes are compared with the base; a missing base, a deleted base or a different
        // hash triggers an upload.
        var verteilt = VerbundSaetze.Erfassen(_daten, _tresor, null);     // alle Bereiche
        // was anders aussieht als beim letzten Mal (und nicht noch auf das Übernehmen wartet)
        var liste = new List<(string Schl, VerbundSaetze.Satz? Satz, long Basis)>();
        foreach (var kv in verteilt)
        {
            // Keys with an unapplied remote version are held back until that version is applied
            // and merged.
            if (_wartend.ContainsKey(kv.Key)) continue;
            _zustand.Basis.TryGetValue(kv.Key, out var basis);
            if (basis == null || basis.Geloescht || basis.Hash != kv.Value.Hash)
                liste.Add((kv.Key, kv.Value, basis?.Version ?? 0));
        }
        // Live base entries with no local record left are uploaded as deletions, provided
        // IstLoeschbar allows it.
        foreach (var (schl, basis) in _zustand.Basis)
            if (!basis.Geloescht && !verteilt.ContainsKey(schl) && !_wartend.ContainsKey(schl) && IstLoeschbar(schl)) liste.Add((schl, null, basis.Version));
        if (liste.Count == 0) return;
        var von = _wer();
        var schluessel = _schluessel;
        // Sätze im Hintergrund verpacken, dann portionsweise an den Server schreiben
        var ausgang = await Task.Run(() => liste.Select(e =>
        {
            // Each entry carries the base version it was built on; deletions carry an empty Daten
            // string.
            var (art, sid) = VerbundSaetze.Trennen(e.Schl);
            return new VerbundAusgang { Art = art, Sid = sid, Basis = e.Basis, Geloescht = e.Satz == null,
                Daten = e.Satz == null ? "" : Einpacken(schluessel, art, sid, e.Satz.Json, von) };
        }).ToList());
        // was tatsaechlich abgeschickt wurde, damit die Basis nur fuer die wirklich angenommenen Saetze nachgezogen wird
        var gesendet = new Dictionary<string, VerbundSaetze.Satz?>(StringComparer.Ordinal);
        // Keys are unique, because deletions are only added for keys missing from verteilt.
        foreach (var e in liste) gesendet[e.Schl] = e.Satz;
        int i = 0;
        while (i < ausgang.Count)
        {
            var teil = new List<VerbundAusgang>(); long groesse = 0;
            // A batch holds at most 150 records and stays below 2,000,000 characters of Daten, but
            // always takes at least one record, so an oversized record goes alone. Example:
            // 900,000-character records go two per batch, since a third would reach 2,700,000.
            while (i < ausgang.Count && teil.Count < 150 && (teil.Count == 0 || groesse + ausgang[i].Daten.Length < 2_000_000L))
            { teil.Add(ausgang[i]); groesse += ausgang[i].Daten.Length; i++; }
            // Answers are matched to sent records by kind and id, not by position.
            foreach (var r in await _server.Schreiben(teil))
            {
                var schl = VerbundSaetze.Verbinden(r.Art, r.Sid);
                gesendet.TryGetValue(schl, out var gesendeterSatz);
                if (r.Ok)
                {
                    // The base takes the server's new version and exactly the JSON that was sent,
                    // so an unchanged record is not uploaded again.
                    _zustand.Basis[schl] = gesendeterSatz != null ? new VerbundBasis { Version = r.Version, Json = gesendeterSatz.Json, Hash = gesendeterSatz.Hash } : new VerbundBasis { Version = r.Version, Geloescht = true, Hash = "" };
                    _zustandGeaendert = true; runde.Hochgeladen++;
                }
                else if (r.Konflikt)
                {
                    // A conflict with version 0 drops the base entry; the next round sends the
                    // record again with base 0.
                    if (r.Version == 0) { _zustand.Basis.Remove(schl); _zustandGeaendert = true; }
                    else // anderes Gerät schrieb dazwischen: dessen Fassung als Wartende merken und den Lauf wiederholen lassen
                    {
                        var serverFassung = new VerbundSatzRoh { Art = r.Art, Sid = r.Sid, Version = r.Version, Daten = r.Daten, Geloescht = r.Geloescht };
                        // The server's copy is decrypted and queued like a fetched record,
                        // replacing any waiting one regardless of version; the next round merges
                        // it with the local change.
                        Entschluesseln(serverFassung); _wartend[schl] = serverFassung;
                    }
                    runde.NochEinmal = true;
                }
                else { runde.Fehler++; if (runde.Hinweise.Count < 5) runde.Hinweise.Add($"{VerbundSaetze.Bereich(r.Art)}: {r.Fehler}"); }
            }
        }
    }

    private string WerBlob()
    {
        string ansicht = ""; Guid? pat = null;
        try { if (Ort != null) { var o = Ort(); ansicht = o.Ansicht; pat = o.Patient; } } catch { /* nie den Lauf wegen der Begleitanzeige scheitern lassen */ }
        // The PC name comes from the local state, not from the server's PC list.
        var wer = new WerAngabe { Name = _wer(), Rolle = _rolle(), Pc = _zustand.PcName ?? "", Ansicht = ansicht ?? "", PatientId = pat };
        // Sealed with kind "wer" and id "_"; WerLesen opens it with the same pair, and any other
        // pair fails the tag check.
        return Einpacken(_schluessel, "wer", "_", JsonSerializer.Serialize(wer, DatenSpeicher.Optionen), "");
    }
    private class WerAngabe { public string Name { get; set; } = ""; public string Rolle { get; set; } = ""; public string Pc { get; set; } = ""; public string Ansicht { get; set; } = ""; public Guid? PatientId { get; set; } }

    private WerAngabe? WerLesen(string? blob)
    {
        if (string.IsNullOrWhiteSpace(blob)) return null;
        // Any failure, whether bad base64, a wrong key or bad JSON, yields null and callers fall
        // back to a generic text.
        try { return JsonSerializer.Deserialize<WerAngabe>(Auspacken(_schluessel, "wer", "_", blob).Daten, DatenSpeicher.Optionen); }
        catch { return null; }
    }

    /// <summary>Liest einen verschlüsselten PC-Namen; leer, wenn er fehlt oder nicht lesbar ist.</summary>
    public string NameLesen(string? blob)
    {
        if (string.IsNullOrWhiteSpace(blob)) return "";
        // Kind "pcname" must match NameBlob; any failure yields an empty name.
        try { return Auspacken(_schluessel, "pcname", "_", blob).Daten ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Counterpart of NameLesen; a null name is sealed as empty text.
    /// </summary>
    public static string NameBlob(byte[] schluessel, string? name) => Einpacken(schluessel, "pcname", "_", name ?? "", "");

    private void AnwesenheitUebernehmen(VerbundAbruf abruf)
    {
        var neu = new List<VerbundPerson>();
        foreach (var p in abruf.Anwesend)
        {
            // Prefers the PC name inside the presence blob and falls back to the separately stored
            // encrypted name.
            var wer = WerLesen(p.Wer);
            neu.Add(new VerbundPerson
            {
                PcId = p.PcId,
                Pc = !string.IsNullOrWhiteSpace(wer?.Pc) ? wer!.Pc : NameLesen(p.Name),
                Name = wer?.Name ?? "", Rolle = wer?.Rolle ?? "", Ansicht = wer?.Ansicht ?? "",
                PatientId = wer?.PatientId, Zuletzt = p.Zuletzt, Ich = p.Ich
            });
        }
        // Both lists are replaced rather than updated, so code holding the previous list keeps it
        // unchanged.
        Anwesende = neu;
        Sperren = abruf.Sperren;
    }

    /// <summary>wer die fremde Sperre hält – „Name (PC)", nur der Name oder „einem anderen PC"</summary>
    public string SperreVon(VerbundSperreRoh? sperre)
    {
        if (sperre?.Wer == null) return "einem anderen PC";
        var wer = WerLesen(sperre.Wer);
        if (wer == null) return "einem anderen PC";
        // Name X on PC Y gives "X (Y)"; without a PC, only the name.
        return string.IsNullOrWhiteSpace(wer.Pc) ? wer.Name : $"{wer.Name} ({wer.Pc})";
    }

    /// <summary>Satz sperren. Liefert, ob dieser PC die Sperre hält, sonst wer sie hält.</summary>
    public async Task<(bool Gesperrt, string Wer)> SperreHolen(string art, string sid)
    {
        // A lock already held here is reported as held without asking the server.
        if (_eigeneSperren.Contains((art, sid))) return (true, "");
        // The request carries this PC's presence blob, which a refused caller later reads back
        // through v.Wer.
        var v = await _server.Sperren(art, sid, WerBlob(), 180);
        if (v.Gesperrt) { _eigeneSperren.Add((art, sid)); return (true, ""); }
        var wer = WerLesen(v.Wer);
        return (false, wer == null ? "einem anderen PC" : (string.IsNullOrWhiteSpace(wer.Pc) ? wer.Name : $"{wer.Name} ({wer.Pc})"));
    }

    public bool HatSperre(string art, string sid) => _eigeneSperren.Contains((art, sid));

    public async Task SperrenFreigeben()
    {
        // Iterates a copy; failures of single releases are ignored and the list is emptied either
        // way.
        foreach (var (art, sid) in _eigeneSperren.ToList())
        {
            try { await _server.Entsperren(art, sid); } catch { }
        }
        _eigeneSperren.Clear();
    }

    /// <summary>PCs des Verbunds samt entschlüsseltem Namen.</summary>
    public async Task<List<(VerbundPcRoh Pc, string Name)>> PcsLesen()
        => (await _server.Pcs()).Select(p => (p, NameLesen(p.Name))).ToList();
    /// <summary>Gerät am Server sperren</summary>
    public Task PcSperren(string pcId) => _server.PcSperren(pcId);
    public async Task PcUmbenennen(string name)
    {
        // A null name becomes empty. The trimmed name is stored and marked dirty before the server
        // call, so it is kept even if that call throws.
        _zustand.PcName = (name ?? "").Trim(); _zustandGeaendert = true;
        await _server.PcName(NameBlob(_schluessel, _zustand.PcName));
        ZustandSpeichern(true);
    }

    /// <summary>Einladung auslegen: Code erzeugen, Päckchen (Schlüssel + Adresse) mit dem Code verschlüsselt
    ///          beim Server hinterlegen; die Kennung dort ist aus dem Code abgeleitet.</summary>
    public async Task<(string Code, DateTime Bis)> Einladen(string? einrichtung, int minuten = 60)
    {
        // Five groups of four separated by hyphens, e.g. "ABCD-EFGH-JKLM-NPQR-STUV"; the normal
        // form drops the hyphens.
        var code = NeuerCode();
        var normal = CodeNormal(code);
        // The package carries the data key as base64, together with the server address, facility
        // and sender name.
        var paket = new EinladungsPaket
        {
            Schluessel = Convert.ToBase64String(_schluessel),
            Server = _zustand.Server,
            Einrichtung = einrichtung ?? "",
            Von = _wer()
        };
        // Key derivation with 210,000 PBKDF2 iterations runs off the UI thread; the package is
        // sealed with kind "einladung".
        var blob = Einpacken(await Task.Run(() => EinladungSchluessel(normal)), "einladung", "_", JsonSerializer.Serialize(paket, DatenSpeicher.Optionen), "");
        // Only the id derived from the code is sent to the server, never the code itself.
        await _server.Einladen(EinladungId(normal), blob, minuten);
        // The expiry returned is computed locally from the same minutes value.
        return (code, DateTime.Now.AddMinutes(minuten));
    }

    public Task EinladungZurueck() => _server.EinladungZurueck();

    /// <summary>Beitreten: Code → Päckchen holen → entschlüsseln. Liefert Schlüssel und Zugangsdaten für den Aufrufer.
    ///          <paramref name="adresse"/> leer = die im Päckchen hinterlegte.</summary>
    public static async Task<VerbundBeitritt> Beitreten(IVerbundServer server, string adresse, string code)
    {
        var normal = CodeNormal(code);
        // Anything other than 20 letters or digits after normalising is rejected before any server
        // call.
        if (normal.Length != 20) throw new HandyFehler("Der Code hat 20 Zeichen (5 Gruppen à 4). Bitte genau so abschreiben, wie er am anderen PC steht.", 0, null);
        // Fetches the sealed package, the new PC id and its token using only the derived id.
        var (daten, pcId, token) = await server.Beitreten(EinladungId(normal), "");
        var schl = await Task.Run(() => EinladungSchluessel(normal));
        EinladungsPaket? paket;
        // A wrong code gives a different key and the tag check fails; that, bad JSON and bad
        // base64 all become one user message.
        try { paket = JsonSerializer.Deserialize<EinladungsPaket>(Auspacken(schl, "einladung", "_", daten).Daten, DatenSpeicher.Optionen); }
        catch (Exception ex) when (ex is CryptographicException or JsonException or FormatException)
        { throw new HandyFehler("Das Päckchen passt nicht zum Code. Bitte am anderen PC einen neuen Code erzeugen.", 0, ex); }
        // A missing key becomes an empty array and then fails the 32-byte check below.
        var schluessel = Convert.FromBase64String(paket?.Schluessel ?? "");
        if (schluessel.Length != 32) throw new HandyFehler("Das Päckchen ist unvollständig. Bitte einen neuen Code erzeugen.", 0, null);
        // A non-empty address overrides the one stored in the package.
        return new VerbundBeitritt { Schluessel = schluessel, Server = string.IsNullOrWhiteSpace(adresse) ? paket!.Server : adresse.Trim(), PcId = pcId,
            Token = token, Einrichtung = paket!.Einrichtung ?? "", Von = paket.Von ?? "" };
    }

    // --- Codes und Päckchen ---------------------------------------------------

    public static string NeuerCode()
    {
        var s = new StringBuilder();
        for (int i = 0; i < 20; i++)
        {
            // A hyphen before positions 4, 8, 12 and 16 gives 24 characters in total.
            if (i > 0 && i % 4 == 0) s.Append('-');
            s.Append(CodeZeichen[RandomNumberGenerator.GetInt32(CodeZeichen.Length)]);
        }
        return s.ToString();
    }

    /// <summary>
    /// Uppercases and keeps only A–Z and 0–9, so hyphens, spaces and lowercase input normalise to
    /// the same 20 characters.
    /// </summary>
    public static string CodeNormal(string? code) =>
        new string((code ?? "").ToUpperInvariant().Where(c => (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9')).ToArray());

    /// <summary>
    /// Lowercase hex of SHA-256 over a fixed label plus the normal code, cut to the first 40 of its
    /// 64 characters.
    /// </summary>
    private static string EinladungId(string normal) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("PflegeApp-Einladung-Id|" + normal))).ToLowerInvariant()[..40];

    /// <summary>
    /// PBKDF2-SHA256 over the normal code with a fixed salt, 210,000 iterations and a 32-byte
    /// result; inviting and joining PCs must use identical parameters.
    /// </summary>
    private static byte[] EinladungSchluessel(string normal) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(normal), Encoding.UTF8.GetBytes("PflegeApp-Einladung-v1"), 210_000, HashAlgorithmName.SHA256, 32);

    // --- Sätze verschlüsseln ----------------------------------------------------

    private static byte[] Zusatz(string art, string sid) => Encoding.UTF8.GetBytes(Satzformat + "|" + art + "|" + sid);

    /// <summary>Hülle (von, am, Daten) packen, komprimieren und mit AES-GCM verschlüsseln.
    ///          <paramref name="von"/> leer lassen für Wer-, Namens- und Einladungssätze.</summary>
    public static string Einpacken(byte[] schluessel, string art, string sid, string json, string von)
    {
        // The envelope with sender and local timestamp is serialised and gzipped before
        // encryption; the ciphertext has the same length as the compressed bytes.
        var zubereitet = Packen(JsonSerializer.SerializeToUtf8Bytes(new Huelle { Von = von ?? "", Am = DateTime.Now, Daten = json }, DatenSpeicher.Optionen));
        var nonce = RandomNumberGenerator.GetBytes(NonceLaenge);
        var tag = new byte[TagLaenge];
        var code = new byte[zubereitet.Length];
        // Zusatz adds format, kind and id as associated data, so a blob opened under another kind
        // or id fails the tag check.
        using var gcm = new AesGcm(schluessel, TagLaenge);
        gcm.Encrypt(nonce, zubereitet, code, tag, Zusatz(art, sid));
        // Layout: version byte 1, 12-byte nonce, 16-byte tag, then the ciphertext; e.g. 100
        // compressed bytes give 129 bytes before base64.
        var paket = new byte[1 + NonceLaenge + TagLaenge + code.Length];
        paket[0] = 1;
        Buffer.BlockCopy(nonce, 0, paket, 1, NonceLaenge);
        Buffer.BlockCopy(tag, 0, paket, 1 + NonceLaenge, TagLaenge);
        Buffer.BlockCopy(code, 0, paket, 1 + NonceLaenge + TagLaenge, code.Length);
        return Convert.ToBase64String(paket);
    }

    public static Huelle Auspacken(byte[] schluessel, string art, string sid, string base64)
    {
        // Null input is treated as empty and then rejected by the length check.
        var paket = Convert.FromBase64String(base64 ?? "");
        // Anything shorter than 29 bytes, or with a version byte other than 1, is rejected before
        // decryption.
        if (paket.Length < 1 + NonceLaenge + TagLaenge || paket[0] != 1)
            throw new CryptographicException("Unbekanntes Format.");
        var nonce = new byte[NonceLaenge];
        var tag = new byte[TagLaenge];
        var code = new byte[paket.Length - 1 - NonceLaenge - TagLaenge];
        Buffer.BlockCopy(paket, 1, nonce, 0, NonceLaenge);
        Buffer.BlockCopy(paket, 1 + NonceLaenge, tag, 0, TagLaenge);
        Buffer.BlockCopy(paket, 1 + NonceLaenge + TagLaenge, code, 0, code.Length);
        var zubereitet = new byte[code.Length];
        using var gcm = new AesGcm(schluessel, TagLaenge);
        // Throws a CryptographicException when the tag does not verify: wrong key, altered bytes
        // or a different kind or id.
        gcm.Decrypt(nonce, code, tag, zubereitet, Zusatz(art, sid));
        return JsonSerializer.Deserialize<Huelle>(Entpacken(zubereitet), DatenSpeicher.Optionen)!;
    }

    private void Entschluesseln(VerbundSatzRoh s)
    {
        // Deleted or empty records keep Klartext null and are not marked unreadable.
        if (s.Geloescht || string.IsNullOrEmpty(s.Daten)) return;
        try
        {
            var huelle = Auspacken(_schluessel, s.Art, s.Sid, s.Daten);
            // Any exception marks the record unreadable; Anwenden later drops it and counts an
            // error.
            s.Klartext = huelle?.Daten; s.Von = huelle?.Von ?? ""; s.Unlesbar = s.Klartext == null;
        }
        catch { s.Unlesbar = true; }
    }

    private static byte[] Packen(byte[] daten)
    {
        using var aus = new MemoryStream();
        // leaveOpen keeps the memory stream usable; disposing the gzip stream first writes its
        // final block, which ToArray needs.
        using (var z = new GZipStream(aus, CompressionLevel.Fastest, true)) z.Write(daten, 0, daten.Length);
        return aus.ToArray();
    }

    private static byte[] Entpacken(byte[] daten)
    {
        using var ein = new MemoryStream(daten);
        using var z = new GZipStream(ein, CompressionMode.Decompress);
        using var aus = new MemoryStream();
        z.CopyTo(aus);
        return aus.ToArray();
    }

    // --- Zustandsdatei im gemeinsamen Ordner ----------------------------------

    public static VerbundZustand? ZustandLaden(byte[]? schluessel, string? datei = null)
    {
        datei ??= ZustandDatei;
        // A null key or a missing file yields null, and so does any read, decryption or parse
        // failure below.
        if (schluessel == null || !File.Exists(datei)) return null;
        try
        {
            var verpackt = JsonSerializer.Deserialize<Verpackt>(File.ReadAllBytes(datei), DatenSpeicher.Optionen);
            // Reverses ZustandSchreiben: JSON wrapper, Tresor decryption, gunzip, then the state
            // JSON.
            var z = JsonSerializer.Deserialize<VerbundZustand>(Entpacken(Tresor.Entschluesseln(schluessel, verpackt!)), DatenSpeicher.Optionen);
            if (z != null) z.Basis ??= new Dictionary<string, VerbundBasis>();
            return z;
        }
        catch { return null; }
    }

    public static void ZustandSchreiben(string datei, byte[] schluessel, VerbundZustand zustand)
    {
        // Creates the folder on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        var klar = JsonSerializer.SerializeToUtf8Bytes(zustand, DatenSpeicher.Optionen);
        var verpackt = JsonSerializer.SerializeToUtf8Bytes(Tresor.Verschluesseln(schluessel, Packen(klar)), DatenSpeicher.Optionen);
        var tmp = datei + ".tmp";
        // Written to a temporary file and then moved over the target, so the previous state stays
        // in place until the new one is complete.
        File.WriteAllBytes(tmp, verpackt);
        File.Move(tmp, datei, true);
    }

    public static void ZustandLoeschen(string? datei = null)
    {
        datei ??= ZustandDatei;
        // Stopping first runs the final immediate save; deleting afterwards keeps that save from
        // recreating the file.
        Anhalten();
        // A file that is in use or not writable is silently left in place.
        try { if (File.Exists(datei)) File.Delete(datei); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>Zustand auf die Platte – sofort (Stopp) oder begrenzt (höchstens alle 30 Sek., im Hintergrund).
    ///          Das volle Neuschreiben pro Lauf kostete bei großer Löschliste spürbar Zeit.</summary>
    public void ZustandSpeichern(bool sofort)
    {
        // Nothing to write without a path, or without changes since the last write.
        if (_zustandDatei == null || !_zustandGeaendert) return;
        // Throttled calls skip if under 30 seconds have passed or a background write is still
        // running: saved at second 0, a call at second 20 skips, one at second 31 writes.
        if (!sofort && ((DateTime.Now - _zustandGespeichert).TotalSeconds < 30 || _schreibtZustand)) return;
        // Kopie für den Hintergrund: der Abgleich kann währenddessen weiterlaufen
        var kopie = new VerbundZustand
        {
            Aktiv = _zustand.Aktiv, Server = _zustand.Server, PcId = _zustand.PcId, Token = _zustand.Token,
            PcName = _zustand.PcName, Stand = _zustand.Stand, Eingeschaltet = _zustand.Eingeschaltet,
            LetzterAbgleich = _zustand.LetzterAbgleich,
            Basis = new Dictionary<string, VerbundBasis>(_zustand.Basis)
        };
        // The dirty flag is cleared before writing and set again on failure; changes made during a
        // background write set it again themselves.
        _zustandGeaendert = false; _zustandGespeichert = DateTime.Now;
        // Immediate saves run on the caller's thread and wait for any background write holding the
        // lock.
        if (sofort) { try { lock (_schreibSperre) ZustandSchreiben(_zustandDatei, _schluessel, kopie); } catch (Exception) { _zustandGeaendert = true; } return; }
        _schreibtZustand = true;
        // Fire-and-forget; exceptions are swallowed after restoring the dirty flag, and
        // _schreibtZustand is always reset.
        _ = Task.Run(() => { try { lock (_schreibSperre) ZustandSchreiben(_zustandDatei, _schluessel, kopie); } catch (Exception) { _zustandGeaendert = true; } finally { _schreibtZustand = false; } });
    }

    /// <summary>
    /// _zustandGeaendert marks unsaved state; _schreibtZustand marks a background write in flight.
    /// </summary>
    private bool _zustandGeaendert, _schreibtZustand;

    /// <summary>Inhalt einer Einladung: Schlüssel, Server-Adresse, Einrichtung und Absender</summary>
    private class EinladungsPaket { public string Schluessel { get; set; } = ""; public string Server { get; set; } = ""; public string Einrichtung { get; set; } = ""; public string Von { get; set; } = ""; }

    /// <summary>Hülle eines Satzes vor dem Verschlüsseln</summary>
    public class Huelle { public string Von { get; set; } = ""; public DateTime Am { get; set; } public string? Daten { get; set; } }
}
