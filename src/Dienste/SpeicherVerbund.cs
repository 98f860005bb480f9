/*
 * Holds the whole state of an in-memory sync server in one SpeicherVerbund object, which several
 * SpeicherVerbundServer instances can share so that each acts as one PC. Every operation takes the
 * lock on Sperre before touching the dictionaries, and records, locks and invitations are keyed as
 * "art/sid" or by id. Zaehler is one counter for all records: each accepted write takes the next
 * number as its version, which lets Abgleich hand out changes in order after a given version. Most
 * operations first check through Angemeldet that the instance's PC id is registered and active;
 * Beitreten and AlsPc set that id.
 */
namespace PflegeApp.Dienste;

/// <summary>
/// Der Abgleich ohne Netz: der gemeinsame Speicher, den mehrere <see cref="SpeicherVerbundServer"/>
/// auf demselben Rechner teilen.
/// </summary>
public class SpeicherVerbund
{
    /// <summary>
    /// Reads the count under the same lock as all writers.
    /// </summary>
    public int AnzahlSaetze { get { lock (Sperre) return Saetze.Count; } }
    /// <summary>
    /// Guards every collection and Zaehler below; SpeicherVerbundServer touches them only inside a
    /// lock on this object.
    /// </summary>
    internal readonly object Sperre = new();
    /// <summary>
    /// Current state of each record, keyed by "art/sid", including deleted ones.
    /// </summary>
    internal readonly Dictionary<string, VerbundSatzRoh> Saetze = new();
    // pc_id → (token, name, wer, aktiv, zuletzt gesehen)
    internal readonly Dictionary<string, (string token, string name, string wer, bool aktiv, DateTime? zuletzt)> Pcs = new();
    /// <summary>
    /// Locks keyed by "art/sid": holding PC id, display text and expiry time.
    /// </summary>
    internal readonly Dictionary<string, (string inhaber, string wer, DateTime bis)> Sperren = new();
    /// <summary>
    /// Invitation id to invitation data; an entry is removed once it is used.
    /// </summary>
    internal readonly Dictionary<string, string> Einladungen = new();
    /// <summary>
    /// Last version handed out; it starts at 0, so the first write gets version 1.
    /// </summary>
    internal long Zaehler;
}

/// <summary>
/// Der Server im Speicher: dieselben Anfragen und Rückgaben wie der Server in der Cloud, mit
/// Versionsprüfung beim Schreiben, Sperren und Einladungen.
/// </summary>
public class SpeicherVerbundServer : IVerbundServer
{
    private readonly SpeicherVerbund _s;
    /// <summary>
    /// The PC this instance speaks for; empty until it is set by the constructor, AlsPc or
    /// Beitreten.
    /// </summary>
    private string _pc;

    public SpeicherVerbundServer(SpeicherVerbund speicher, string pcId = "")
    {
        _s = speicher;
        _pc = pcId ?? "";
    }

    // Ohne Anmeldung als aktiver PC kein Wort.
    private void Angemeldet()
    {
        // Empty, unknown and blocked PC ids all fail the same way, with status 401.
        lock (_s.Sperre)
            if (string.IsNullOrEmpty(_pc) || !_s.Pcs.TryGetValue(_pc, out var pc) || !pc.aktiv)
                throw new HandyFehler("Dieser PC ist nicht (mehr) angemeldet.", 401);
    }

    /// <summary>
    /// First 20 hex characters of a new GUID.
    /// </summary>
    private static string NeueId() => Guid.NewGuid().ToString("N")[..20];

    public Task<(string pcId, string token)> PcRegistrieren(string nameBlob)
    {
        lock (_s.Sperre)
        {
            var id = NeueId();
            // Two GUIDs without dashes make a 64-character token.
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            // The new PC starts active and seen now, but this instance keeps its current PC id
            // until AlsPc switches to it.
            _s.Pcs[id] = (token, nameBlob ?? "", "", true, DateTime.Now);
            return Task.FromResult((id, token));
        }
    }

    public void AlsPc(string pcId) => _pc = pcId;

    public Task<VerbundAbruf> Abgleich(long seit, string werBlob,
        IList<(string art, string sid)> sperrenVerlaengern, int max)
    {
        Angemeldet();
        lock (_s.Sperre)
        {
            var pc = _s.Pcs[_pc];
            // Each sync refreshes the caller's display text and last-seen time, which decide
            // presence below.
            _s.Pcs[_pc] = (pc.token, pc.name, werBlob ?? "", pc.aktiv, DateTime.Now);
            foreach (var s in sperrenVerlaengern ?? new List<(string art, string sid)>())
            {
                var schl = s.art + "/" + s.sid;
                // Only locks held by this PC are extended, to 180 seconds from now; others' locks
                // and missing ones are ignored.
                if (_s.Sperren.TryGetValue(schl, out var sp) && sp.inhaber == _pc)
                    _s.Sperren[schl] = (sp.inhaber, sp.wer, DateTime.Now.AddSeconds(180));
            }
            // Bis starts at seit, so an empty round leaves the cursor where it was.
            var ab = new VerbundAbruf { Bis = seit, Hoechste = _s.Zaehler };
            // Example: with seit 5, versions 6, 7 and 9, and max 2, records 6 and 7 are returned,
            // Bis becomes 7, and Mehr is true because 9 is still newer.
            foreach (var s in _s.Saetze.Values.Where(x => x.Version > seit).OrderBy(x => x.Version).Take(max))
            {
                ab.Saetze.Add(new VerbundSatzRoh
                {
                    Art = s.Art, Sid = s.Sid, Version = s.Version,
                    Daten = s.Daten, Geloescht = s.Geloescht, Geaendert = s.Geaendert,
                });
                ab.Bis = s.Version;
            }
            ab.Mehr = _s.Saetze.Values.Count(x => x.Version > ab.Bis) > 0;
            // A PC counts as present when it is active and was seen within the last 90 seconds.
            foreach (var p in _s.Pcs.Where(p => p.Value.aktiv && p.Value.zuletzt >= DateTime.Now.AddSeconds(-90)))
                ab.Anwesend.Add(new VerbundAnwesendRoh
                {
                    PcId = p.Key, Name = p.Value.name, Wer = p.Value.wer,
                    Zuletzt = p.Value.zuletzt, Ich = p.Key == _pc,
                });
            // Expired locks stay in the dictionary but are no longer reported.
            foreach (var s in _s.Sperren.Where(p => p.Value.bis >= DateTime.Now))
            {
                var (art, sid) = VerbundSaetze.Trennen(s.Key);
                ab.Sperren.Add(new VerbundSperreRoh
                {
                    Art = art, Sid = sid, PcId = s.Value.inhaber, Wer = s.Value.wer,
                    Bis = s.Value.bis, Ich = s.Value.inhaber == _pc,
                });
            }
            return Task.FromResult(ab);
        }
    }

    public Task<List<VerbundErgebnis>> Schreiben(IList<VerbundAusgang> saetze)
    {
        Angemeldet();
        lock (_s.Sperre)
        {
            var ergebnisse = new List<VerbundErgebnis>();
            foreach (var s in saetze)
            {
                var schl = s.Art + "/" + s.Sid;
                _s.Saetze.TryGetValue(schl, out var vorhanden);
                var hoechste = vorhanden?.Version ?? 0;
                // Basis must equal the stored version, or 0 for a record that does not exist.
                // Example: stored version 4, basis 3 gives a conflict that carries version 4 and
                // the stored data; a missing record is reported as deleted.
                if (hoechste != s.Basis)
                {
                    ergebnisse.Add(new VerbundErgebnis
                    {
                        Art = s.Art, Sid = s.Sid, Ok = false, Konflikt = true,
                        Version = hoechste, Daten = vorhanden?.Daten ?? "",
                        Geloescht = vorhanden == null || vorhanden.Geloescht,
                    });
                    // A conflict skips only this record; the rest of the batch is still written.
                    continue;
                }
                // Versions come from the shared counter, so they rise across all records, not per
                // record.
                var nummer = ++_s.Zaehler;
                _s.Saetze[schl] = new VerbundSatzRoh
                {
                    Art = s.Art, Sid = s.Sid, Version = nummer,
                    Daten = s.Geloescht ? "" : s.Daten, Geloescht = s.Geloescht, Geaendert = DateTime.Now,
                };
                ergebnisse.Add(new VerbundErgebnis { Art = s.Art, Sid = s.Sid, Ok = true, Version = nummer });
            }
            return Task.FromResult(ergebnisse);
        }
    }

    public Task<VerbundSperrErgebnis> Sperren(string art, string sid, string werBlob, int sekunden)
    {
        Angemeldet();
        lock (_s.Sperre)
        {
            var schl = art + "/" + sid;
            // Refused only while another PC holds an unexpired lock; an expired lock or the
            // caller's own lock is overwritten with the new expiry.
            if (_s.Sperren.TryGetValue(schl, out var sp) && sp.bis >= DateTime.Now && sp.inhaber != _pc)
                return Task.FromResult(new VerbundSperrErgebnis { Gesperrt = false, PcId = sp.inhaber, Wer = sp.wer });
            _s.Sperren[schl] = (_pc, werBlob ?? "", DateTime.Now.AddSeconds(sekunden));
            return Task.FromResult(new VerbundSperrErgebnis { Gesperrt = true });
        }
    }

    public Task Entsperren(string art, string sid)
    {
        Angemeldet();
        lock (_s.Sperre)
        {
            var schl = art + "/" + sid;
            // Only the holder can remove a lock; otherwise the call does nothing.
            if (_s.Sperren.TryGetValue(schl, out var sp) && sp.inhaber == _pc)
                _s.Sperren.Remove(schl);
        }
        return Task.CompletedTask;
    }

    public Task Einladen(string id, string daten, int minuten)
    {
        Angemeldet();
        lock (_s.Sperre) _s.Einladungen[id] = daten;
        return Task.CompletedTask;
    }

    public Task EinladungZurueck()
    {
        lock (_s.Sperre) _s.Einladungen.Clear();
        return Task.CompletedTask;
    }

    public Task<(string daten, string pcId, string token)> Beitreten(string id, string nameBlob)
    {
        lock (_s.Sperre)
        {
            // A null id is looked up as empty, and an unknown id fails with status 404.
            if (!_s.Einladungen.TryGetValue(id ?? "", out var daten))
                throw new HandyFehler("Der Code ist falsch oder abgelaufen. Bitte am anderen PC einen neuen Code erzeugen.", 404);
            // Each invitation can be used only once.
            _s.Einladungen.Remove(id);
            var pc = NeueId();
            var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            _s.Pcs[pc] = (token, nameBlob ?? "", "", true, DateTime.Now);
            // Joining switches this instance to the new PC, so later calls pass Angemeldet.
            _pc = pc;
            return Task.FromResult((daten, pc, token));
        }
    }

    public Task<List<VerbundPcRoh>> Pcs()
    {
        Angemeldet();
        // Lists every PC, blocked ones included, unlike the presence list in Abgleich.
        lock (_s.Sperre)
            return Task.FromResult(_s.Pcs.Select(p => new VerbundPcRoh
            {
                PcId = p.Key, Name = p.Value.name, Wer = p.Value.wer,
                Aktiv = p.Value.aktiv, Zuletzt = p.Value.zuletzt, Ich = p.Key == _pc,
            }).ToList());
    }

    public Task PcName(string nameBlob)
    {
        Angemeldet();
        lock (_s.Sperre)
        {
            var pc = _s.Pcs[_pc];
            _s.Pcs[_pc] = (pc.token, nameBlob ?? "", pc.wer, pc.aktiv, pc.zuletzt);
        }
        return Task.CompletedTask;
    }

    public Task PcSperren(string pcId)
    {
        Angemeldet();
        lock (_s.Sperre)
        {
            // Blocking keeps the entry but marks it inactive, so that PC's next checked call fails
            // in Angemeldet; unknown ids are ignored.
            if (_s.Pcs.TryGetValue(pcId, out var pc))
                _s.Pcs[pcId] = (pc.token, pc.name, pc.wer, false, pc.zuletzt);
        }
        return Task.CompletedTask;
    }
}
