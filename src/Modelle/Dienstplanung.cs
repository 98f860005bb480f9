/*
 * Holds a facility's roster setup (shift kinds, staffing rows, planning rules and rounds) and
 * resolves a shift code into a Schichtart. Art looks at the explicit kinds by name first.
 * Otherwise it derives a kind from the rounds: either a single round, or two parts joined by a
 * separator or written together, which Kombination merges into a continuous or a split duty.
 * Derived kinds are cached in _tourArten, and any change to the round list or to a round clears
 * that cache through TourenNeu. Ergaenzen upgrades settings from older files step by step via
 * Regeln.Stand, and Schichten resolves codes against a data set's settings with the built-in
 * defaults as fallback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>Welche Schichten es gibt und wieviel jeweils gebraucht wird.</summary>
public class DienstplanEinstellungen
{
    /// <summary>Alle Schichtarten – Dienste, frei, Urlaub, krank …</summary>
    public ObservableCollection<Schichtart> Schichtarten { get; set; } = Standardarten();

    /// <summary>Der Bedarf je Schicht und Qualifikation an den Wochentagen.</summary>
    public ObservableCollection<BedarfZeile> Bedarf { get; set; } = new ObservableCollection<BedarfZeile>();

    /// <summary>Die Regeln, nach denen geplant wird.</summary>
    public DienstplanRegeln Regeln { get; set; } = new DienstplanRegeln();

    /// <summary>Die Touren eines Pflegedienstes, aus denen die Dienste entstehen.
    /// Leer, wenn die Einrichtung keine Touren führt – dann stehen die Dienste für sich.</summary>
    private ObservableCollection<Tour> _touren;
    /// <summary>
    /// Setting the list replaces null with an empty one and hooks CollectionChanged plus
    /// PropertyChanged of every round in it. Any later edit therefore clears the cached derived
    /// kinds.
    /// </summary>
    public ObservableCollection<Tour> Touren
    {
        get => _touren;
        set
        {
            _touren = value ?? new ObservableCollection<Tour>();
            _touren.CollectionChanged += (s, e) =>
            {
                // Rounds added later are hooked too, so edits to them also reset the cache; every
                // collection change, removals included, resets it as well.
                if (e.NewItems != null)
                    foreach (object x in e.NewItems)
                        ((Tour)x).PropertyChanged += (ss, aa) => TourenNeu();
                TourenNeu();
            };
            foreach (Tour t in _touren) t.PropertyChanged += (s, e) => TourenNeu();
            TourenNeu();
        }
    }

    /// <summary>
    /// Matches the trimmed name against the explicit kinds' Name only, ignoring case, not their
    /// code or key. Only when nothing matches is a kind derived from the rounds, so an explicit
    /// kind always shadows a round with the same code. Blank names give null.
    /// </summary>
    public Schichtart Art(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string n = name.Trim();
        foreach (Schichtart a in Schichtarten)
            if (string.Equals(a.Name, n, StringComparison.OrdinalIgnoreCase)) return a;
        // Nicht ausdrücklich angelegt – vielleicht ist es ein Zusammendienst?
        return TourArt(n);
    }

    /// <summary>
    /// Going through the setter means _touren is never null and the cache reset is wired up from
    /// the start.
    /// </summary>
    public DienstplanEinstellungen() { Touren = new ObservableCollection<Tour>(); }

    /// <summary>Nach jeder Änderung an den Touren die Zusammendienste neu ableiten.</summary>
    public void TourenNeu() => _tourArten = null;

    /// <summary>
    /// Compares the trimmed code with each round's code, ignoring case, and returns the first match
    /// whether the round is active or not.
    /// </summary>
    public Tour FindeTour(string kuerzel)
    {
        if (string.IsNullOrWhiteSpace(kuerzel)) return null;
        return Touren.FirstOrDefault(t => string.Equals(t.Kuerzel, kuerzel.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Die Touren, aus denen eine Schicht besteht – bei Zusammendiensten die
    /// beteiligten Touren, sonst die eine Tour selbst.</summary>
    public List<string> TourenVon(string schicht) => Art(schicht)?.TourTeile ?? new List<string>();

    /// <summary>Ob eine Tour an einem Tag fährt; an Feiertagen gilt der Sonntag.</summary>
    public bool FaehrtAm(Tour tour, DateTime tag, bool feiertag)
    {
        // A missing or inactive round never runs; on a holiday only the Sunday flag counts,
        // whatever weekday it falls on.
        if (tour == null || !tour.Aktiv) return false;
        return feiertag ? tour.So : tour.FaehrtAm(tag.DayOfWeek);
    }

    /// <summary>Wie oben; ob der Tag ein Feiertag ist, sagt das Bundesland der Regeln.</summary>
    public bool FaehrtAm(Tour tour, DateTime tag)
        => FaehrtAm(tour, tag, PflegeApp.Dienste.Feiertage.Ist(tag, Regeln?.Bundesland));

    /// <summary>Die aktiven Touren als Dienste. Frühe vor Mittleren vor Späten,
    /// kürzere Kürzel vor längeren.</summary>
    public List<Schichtart> TourDienste()
    {
        // Each active round with a code is resolved through Art, so an explicit kind of the same
        // name takes its place. Order is by Lage (Früh 0, Mittag 1, Spät 2, anything else 3), then
        // by code length, so H2 precedes H10, then by code text.
        return Touren.Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel))
            .OrderBy(t => LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length)
            .ThenBy(t => t.Kuerzel, StringComparer.OrdinalIgnoreCase)
            .Select(t => Art(t.Kuerzel)).Where(a => a != null).ToList();
    }

    /// <summary>Was im Plan erscheinen kann: Schichtarten und Touren.</summary>
    public List<Schichtart> AlleDienste() => Dienste.Concat(TourDienste()).ToList();

    public static int LageReihenfolge(string lage) => lage switch
    {
        "Früh" => 0, "Mittag" => 1, "Spät" => 2, _ => 3
    };

    /// <summary>Die aus den Touren abgeleiteten Schichtarten, je Code zwischengespeichert.</summary>
    private Dictionary<string, Schichtart> _tourArten;

    private Schichtart TourArt(string name)
    {
        // Without rounds nothing can be derived and the cache stays untouched.
        if (_touren == null || _touren.Count == 0) return null;
        if (_tourArten == null) _tourArten = new Dictionary<string, Schichtart>(StringComparer.OrdinalIgnoreCase);
        // The result is stored even when it is null, so an unknown code is not searched again
        // until TourenNeu clears the cache; keys ignore case, so F and f share one entry.
        if (_tourArten.TryGetValue(name, out Schichtart gemerkt)) return gemerkt;
        return _tourArten[name] = TourArtNeu(name);
    }

    private Schichtart TourArtNeu(string name)
    {
        // Eine einzelne Tour – wie ein eigener Dienst. Eine abgelegte Tour, deren Kürzel sich
        // aus zwei aktiven Touren zusammensetzen lässt, wird als Zusammendienst gelesen.
        Tour einzeln = FindeTour(name);
        // Example: with active rounds H and 1 and an inactive round H1, the code H1 is read as the
        // combined duty of H and 1 rather than as that inactive round.
        if (einzeln != null && !einzeln.Aktiv && Zerlegen(einzeln.Kuerzel, true).Item1 != null) einzeln = null;
        if (einzeln != null)
            return new Schichtart
            {
                Name = einzeln.Kuerzel, Kuerzel = einzeln.Kuerzel, Typ = "Dienst",
                Beginn = einzeln.Beginn, Ende = einzeln.Ende, PauseMinuten = einzeln.PauseMinuten,
                Farbe = einzeln.Farbe, TourTeile = new List<string> { einzeln.Kuerzel }
            };

        // Mit Trenner: zwei Teile, jeder eine Tour oder eine Schichtart.
        if (name.IndexOfAny(Trenner) >= 0)
        {
            // F/H1, F+H1 and F H1 all lead to the upper-cased name F/H1. Empty pieces from doubled
            // separators are dropped, and anything other than exactly two pieces yields no kind.
            string[] zwei = name.Split(Trenner, StringSplitOptions.RemoveEmptyEntries);
            if (zwei.Length == 2)
                return Kombination(string.Join("/", zwei).ToUpperInvariant(), Teil(zwei[0]), Teil(zwei[1]));
            return null;
        }
        // oder aneinandergeschrieben „FH1": zwei Touren ohne Zeichen dazwischen.
        for (int i = 1; i < name.Length; i++)
        {
            // Split points are tried from the shortest prefix on, and the first pair of two
            // different rounds wins, active or not; for FH1 with rounds F and H1 that is F plus H1
            // at the first split.
            Tour haupt = FindeTour(name.Substring(0, i));
            Tour zusatz = FindeTour(name.Substring(i));
            if (haupt != null && zusatz != null && haupt != zusatz)
                return Kombination(name.ToUpperInvariant(), TeilAus(haupt), TeilAus(zusatz));
        }
        return null;
    }

    /// <summary>Ein Teil des Codes: eine Tour oder eine sonst eingerichtete Schichtart.</summary>
    private (string, string, string, int, bool, string)? Teil(string text)
    {
        // A round found by code wins over an explicit kind of the same code; the tuple's flag
        // records which of the two it was, since Kombination needs at least one round.
        Tour t = FindeTour(text);
        if (t != null) return TeilAus(t);

        // ein Dienst ohne zweiten Abschnitt, gefunden über Kürzel, Taste oder Name
        Schichtart a = Schichtarten.FirstOrDefault(s => s.IstDienst && string.IsNullOrWhiteSpace(s.Beginn2)
            && (string.Equals(s.Kuerzel, text, StringComparison.OrdinalIgnoreCase)
             || string.Equals(s.Taste, text, StringComparison.OrdinalIgnoreCase)
             || string.Equals(s.Name, text, StringComparison.OrdinalIgnoreCase)));
        // Only duties without a second section qualify, as a kind that is already split cannot be
        // merged again; the code falls back to the name when the kind has none.
        return a == null ? null
            : ((string.IsNullOrWhiteSpace(a.Kuerzel) ? a.Name : a.Kuerzel), a.Beginn, a.Ende, a.PauseMinuten, false, a.Farbe);
    }

    /// <summary>
    /// Tuple order: code, start, end, break minutes, whether the part is a round, colour.
    /// </summary>
    private static (string, string, string, int, bool, string)? TeilAus(Tour x)
        => (x.Kuerzel, x.Beginn, x.Ende, x.PauseMinuten, true, x.Farbe);

    /// <summary>Zwei Touren, die nacheinander das Kürzel ergeben – sonst (null, null).
    /// Die früher beginnende steht vorn.</summary>
    public (Tour, Tour) Zerlegen(string kuerzel, bool nurAktive)
    {
        // Walks split points from the left and skips pairs where both halves are the same round
        // or, when nurAktive is set, where either round is inactive.
        if (string.IsNullOrWhiteSpace(kuerzel) || _touren == null) return (null, null);
        string text = kuerzel.Trim();
        for (int i = 1; i < text.Length; i++)
        {
            Tour a = FindeTour(text.Substring(0, i));
            Tour b = FindeTour(text.Substring(i));
            if (a == null || b == null || a == b) continue;
            if (string.Equals(a.Kuerzel, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.Kuerzel, text, StringComparison.OrdinalIgnoreCase)) continue;
            if (nurAktive && (!a.Aktiv || !b.Aktiv)) continue;
            // Both starts readable puts the pair in start order: for BA with B at 14:00 and A at
            // 06:00 the result is (A, B). If either start cannot be read, text order is kept.
            return Zeit.Lesen(a.Beginn, out TimeSpan ab) && Zeit.Lesen(b.Beginn, out TimeSpan bb) && bb < ab
                ? (b, a) : (a, b);
        }
        return (null, null);
    }

    /// <summary>Der Dienst aus zwei Touren – geschrieben als „AB" oder „A/B" –, sofern er
    /// beide Touren enthält; sonst null.</summary>
    public Schichtart Teildienst(Tour erste, Tour zweite)
    {
        // Tries the written-together code first, then the slash form. Each is accepted only if the
        // resolved kind reports IstTour and lists both rounds' codes, so an explicit kind that
        // merely shares the name is not taken.
        if (erste == null || zweite == null || erste == zweite) return null;
        Schichtart eng = Art(erste.Kuerzel + zweite.Kuerzel);
        if (Deckt(eng, erste, zweite)) return eng;
        Schichtart mit = Art(erste.Kuerzel + "/" + zweite.Kuerzel);
        return Deckt(mit, erste, zweite) ? mit : null;
    }

    private static bool Deckt(Schichtart art, Tour erste, Tour zweite)
        => art != null && art.IstTour
            && art.TourTeile.Contains(erste.Kuerzel, StringComparer.OrdinalIgnoreCase)
            && art.TourTeile.Contains(zweite.Kuerzel, StringComparer.OrdinalIgnoreCase);

    /// <summary>Der Basiscode, wenn er noch frei ist – sonst mit angehängter Zahl.</summary>
    public string FreiesKuerzel(string basis)
    {
        // A code counts as taken if any explicit kind uses it as code or name, or any round uses
        // it as code, all ignoring case.
        bool Vergeben(string k) => Schichtarten.Any(s => string.Equals(s.Kuerzel, k, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(s.Name, k, StringComparison.OrdinalIgnoreCase))
                                 || (_touren?.Any(t => string.Equals(t.Kuerzel, k, StringComparison.OrdinalIgnoreCase)) ?? false);
        if (!Vergeben(basis)) return basis;
        // Suffixes run from 2 to 99, so with ZA and ZA2 taken the result is ZA3; after that a
        // random three-character suffix from a new Guid is appended.
        for (int i = 2; i < 100; i++) if (!Vergeben(basis + i)) return basis + i;
        return basis + Guid.NewGuid().ToString("N").Substring(0, 3).ToUpperInvariant();
    }

    /// <summary>Zwei Teile zu einem Dienst; mindestens einer muss eine Tour sein. Überschneiden
    /// sie sich, entsteht ein durchgehender Dienst, sonst ein geteilter.</summary>
    private static Schichtart Kombination(string name, (string, string, string, int, bool, string)? erster,
                                          (string, string, string, int, bool, string)? zweiter)
    {
        // Both parts are needed, at least one of them must be a round, and their codes must
        // differ.
        if (erster == null || zweiter == null) return null;
        var (k1, b1, e1, p1, istTour1, farbe1) = erster.Value;
        var (k2, b2, e2, p2, istTour2, farbe2) = zweiter.Value;
        if (!istTour1 && !istTour2) return null;
        if (string.Equals(k1, k2, StringComparison.OrdinalIgnoreCase)) return null;
        // Every time must be readable by Zeit.Lesen with end after start, so a part running past
        // midnight such as 22:00–06:00 gives no kind.
        if (!Zeit.Lesen(b1, out TimeSpan s1) || !Zeit.Lesen(e1, out TimeSpan d1)
         || !Zeit.Lesen(b2, out TimeSpan s2) || !Zeit.Lesen(e2, out TimeSpan d2)
         || d1 <= s1 || d2 <= s2) return null;
        // The parts are swapped as a whole so the earlier start comes first; that start becomes
        // the kind's Beginn and fixes the order of TourTeile.
        if (s2 < s1)
        {
            (k1, k2) = (k2, k1);
            (b1, b2) = (b2, b1);
            (e1, e2) = (e2, e1);
            (p1, p2) = (p2, p1);
            (istTour1, istTour2) = (istTour2, istTour1);
            (farbe1, farbe2) = (farbe2, farbe1);
            (s1, s2) = (s2, s1);
            (d1, d2) = (d2, d1);
        }
        // Since && binds tighter, this rejects equal starts, or a second part lying wholly inside
        // the first. Example: 06:00–14:00 with 08:00–10:00 is rejected, while 06:00–10:00 with
        // 09:00–13:00 passes.
        if (s2 <= s1 || d2 <= d1 && s2 < d1) return null;

        // The colour is the first part's if that is a round, else the second's; TourTeile keeps
        // only round codes, and a non-round part's code goes to Nebenteil.
        Schichtart art = new()
        {
            Name = name, Kuerzel = name, Typ = "Dienst", Beginn = b1,
            Farbe = istTour1 ? farbe1 : farbe2,
            TourTeile = new[] { (k1, istTour1), (k2, istTour2) }.Where(t => t.Item2).Select(t => t.Item1).ToList(),
            Nebenteil = !istTour1 ? k1 : !istTour2 ? k2 : null
        };

        // Überschneiden sich die Teile, läuft der Dienst durch bis zum späteren Ende.
        if (s2 < d1)
        {
            // Example: 06:00–10:00 with 30 minutes and 09:00–13:00 with 15 give 06:00–13:00 with
            // the larger break, 30.
            art.Ende = Zeit.Text(d2 > d1 ? d2 : d1);
            art.PauseMinuten = Math.Max(p1, p2);
        }
        else
        {
            // Lücke – der Dienst wird geteilt, die Pausen beider Teile zählen.
            art.Ende = e1;
            art.Beginn2 = b2;
            art.Ende2 = e2;
            art.PauseMinuten = p1 + p2;
        }
        return art;
    }

    /// <summary>Ob aus einem angefangenen Kürzel noch ein Dienst werden kann – eine Tour,
    /// zwei Touren oder ein Teil mit Trenner und einer Tour dahinter.</summary>
    public bool KannNochWerden(string anfang)
    {
        // An empty start can still become anything. The split keeps empty pieces, so more than one
        // separator, even a doubled one, rules the text out.
        if (string.IsNullOrEmpty(anfang)) return true;
        string[] teile = anfang.Split(Trenner);
        if (teile.Length > 2) return false;

        // Mit Trenner: vorn eine Tour oder Schichtart, dahinter eine Tour.
        return teile.Length == 2
            ? Teil(teile[0]) != null && (teile[1].Length == 0 || TourFolge(teile[1], 1))
            : TourFolge(anfang, 2);
    }

    /// <summary>Ob ein Text der Anfang einer Folge von höchstens so vielen aktiven Touren ist.</summary>
    private bool TourFolge(string rest, int touren)
    {
        // An empty remainder means the text ended exactly on a round's code, which still counts.
        // Example with active rounds F and H1: FH passes because F is consumed and H begins H1.
        // FHX fails, and so does FH1F, since at most two rounds may follow each other.
        if (rest.Length == 0) return true;
        foreach (Tour t in Touren.Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel)))
        {
            if (t.Kuerzel.StartsWith(rest, StringComparison.OrdinalIgnoreCase)) return true;
            if (touren > 1 && rest.StartsWith(t.Kuerzel, StringComparison.OrdinalIgnoreCase)
                && TourFolge(rest.Substring(t.Kuerzel.Length), touren - 1)) return true;
        }
        return false;
    }

    /// <summary>
    /// Slash, plus and space are all read as separators; derived names always use the slash.
    /// </summary>
    private static readonly char[] Trenner = { '/', '+', ' ' };

    /// <summary>Nur die Dienste, die eigens angelegt sind.</summary>
    [JsonIgnore] public IEnumerable<Schichtart> Dienste => Schichtarten.Where(s => s.IstDienst);

    /// <summary>Die zu planenden Dienste mit Stunden – Nachtdienste zuerst, dann nach Beginn.</summary>
    public List<Schichtart> PlanDienste()
        => Schichtarten.Where(s => s.IstDienst && s.Planen && s.Stunden > 0)
            .OrderBy(s => !s.IstNacht ? 1 : 0).ThenBy(s => s.DienstBeginn(DateTime.Today)).ToList();

    /// <summary>Wieviel für eine Schicht an dem Tag gebraucht wird.</summary>
    public int BedarfAm(DateTime tag, string schicht, bool fachkraft, bool feiertag)
    {
        // The first row for this shift name and qualification counts, ignoring case; without a row
        // the need is 0.
        BedarfZeile z = Bedarf.FirstOrDefault(b => b.Fachkraft == fachkraft
            && string.Equals(b.Schicht, schicht, StringComparison.OrdinalIgnoreCase));
        if (z == null) return 0;
        // Example: a Monday (DayOfWeek 1) gives (1+6)%7 = 0, and a Sunday (0) gives 6.
        int feld = feiertag ? 6 : ((int)tag.DayOfWeek + 6) % 7;   // Mo..So, Feiertag als Sonntag
        return z.Wert(feld);
    }

    /// <summary>Die Schicht, die für den Grund eines Antrags geschrieben wird.</summary>
    public Schichtart AusFehlzeit(string grund)
    {
        // Keywords are checked in this order on the lower-cased reason, so Urlaub wegen Krankheit
        // maps to Urlaub; a null reason is read as empty and gives abwesend.
        string g = (grund ?? "").ToLowerInvariant();
        string name = g.Contains("urlaub") ? "Urlaub"
            : g.Contains("krank") ? "krank"
            : (g.Contains("fortbild") || g.Contains("schulung") || g.Contains("seminar")) ? "Fortbildung"
            : "abwesend";
        // If the mapped kind is not found by that name, abwesend is used; if that is missing as
        // well, the result is null.
        return Art(name) ?? Art("abwesend");
    }

    /// <summary>Die Einrichtung nachtragen, die erst eine spätere Fassung kennt —
    /// behutsam beim Öffnen einer älteren Datei, ohne das, was der Benutzer schon
    /// eingerichtet hat, anzurühren.</summary>
    public void Ergaenzen()
    {
        // Ein Zusatzdienst — nur, wo es ihn noch nicht gibt.
        void Zusatz(string name, string kuerzel, string beginn, string ende, int pause, string farbe)
        {
            // Skips when a kind with the same name or code exists. Otherwise the code is cleared
            // against names and round codes, for example ZA2 when a round already uses ZA, and the
            // kind is marked Auffuellen but not Planen.
            if (Schichtarten.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(s.Kuerzel, kuerzel, StringComparison.OrdinalIgnoreCase))) return;
            Schichtarten.Add(new Schichtart
            {
                Name = name, Kuerzel = FreiesKuerzel(kuerzel), Typ = "Dienst", Beginn = beginn, Ende = ende,
                PauseMinuten = pause, Farbe = farbe, Planen = false, Auffuellen = true
            });
        }

        // Missing parts from an older file are filled in first so the steps below can rely on
        // them; the round list goes through the setter so its cache reset is wired.
        if (Schichtarten is null) Schichtarten = new ObservableCollection<Schichtart>();
        if (Bedarf is null) Bedarf = new ObservableCollection<BedarfZeile>();
        if (Regeln is null) Regeln = new DienstplanRegeln();
        if (_touren is null) Touren = new ObservableCollection<Tour>();
        foreach (Tour t in Touren) if (t.Id == Guid.Empty) t.Id = Guid.NewGuid();
        // The cache is cleared before the lookups below so they see the current rounds.
        TourenNeu();
        if (string.IsNullOrWhiteSpace(Regeln.Bundesland)) Regeln.Bundesland = "bundesweit";
        // Stand records how far the rules were upgraded; each block runs once and raises it, so
        // reopening the file changes nothing more.
        if (Regeln.Stand < 2)
        {
            // Ältere Regeln auf die neueren Vorgaben heben.
            if (Regeln.MaxTageAmStueck == 6) Regeln.MaxTageAmStueck = 7;
            // Values below 1 count as unset and get 2 and 4.
            if (Regeln.MindestFreiAmStueck < 1) Regeln.MindestFreiAmStueck = 2;
            if (Regeln.MaxFreiAmStueck < 1) Regeln.MaxFreiAmStueck = 4;
            Regeln.Stand = 2;
        }
        if (Regeln.Stand < 3)
        {
            // Zusatzaufgaben am Vormittag und Mittag.
            Zusatz("Zusatzaufgabe", "ZA", "08:15", "10:00", 0, "#FFE98A");
            Zusatz("Zusatzaufgabe Mittag", "ZAM", "11:00", "13:45", 0, "#FFE98A");
            // Dokumentationszeiten.
            Zusatz("Doku Früh", "DF", "06:15", "10:00", 0, "#FFF6C2");
            Zusatz("Doku Mittag", "DM", "11:00", "13:30", 0, "#FFF6C2");

            // Ganzer Dienst 07:00–14:30 mit 30 Minuten Pause; sichtbar, aber nicht geplant.
            Zusatz("Zusatzaufgabe ganzer Dienst", "ZAG", "07:00", "14:30", 30, "#FFD95A");

            Regeln.Stand = 3;
        }

        // Built-in kinds are matched by name through Art; missing ones are appended, and an
        // existing one is only flagged Standard.
        foreach (Schichtart a in Standardarten())
        {
            Schichtart vorhanden = Art(a.Name);
            if (vorhanden == null) Schichtarten.Add(a);
            // Eine vorhandene Standardart bleibt, wie der Benutzer sie eingerichtet hat.
            else vorhanden.Standard = true;
        }
        foreach (Schichtart s in Schichtarten)
        {
            // Every kind gets an Id, and a blank Typ is read as a duty.
            if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
            if (string.IsNullOrWhiteSpace(s.Typ)) s.Typ = "Dienst";
        }

        // Jeder zu planende Dienst braucht eine Bedarfszeile je Qualifikation.
        foreach (Schichtart art in Schichtarten.Where(s => s.IstDienst && s.Planen))
            foreach (bool fachkraft in new[] { false, true })
                if (!Bedarf.Any(b => b.Fachkraft == fachkraft
                    && string.Equals(b.Schicht, art.Name, StringComparison.OrdinalIgnoreCase)))
                    Bedarf.Add(new BedarfZeile { Schicht = art.Name, Fachkraft = fachkraft });

        // Der Bedarf folgt der Reihenfolge der Schichtarten.
        var ordentlich = Bedarf.OrderBy(b => Reihenfolge(b.Schicht)).ThenBy(b => b.Fachkraft ? 1 : 0).ToList();
        // The collection is emptied and refilled in place, so the same instance stays in use;
        // OrderBy keeps the relative order of rows with equal rank.
        Bedarf.Clear();
        foreach (var b in ordentlich) Bedarf.Add(b);
    }

    private int Reihenfolge(string schicht)
    {
        Schichtart a = Art(schicht);
        // A name that resolves to nothing ranks 999 and sorts last; a derived round kind is not in
        // Schichtarten, so IndexOf gives -1 and its rows sort first.
        return a != null ? Schichtarten.IndexOf(a) : 999;
    }

    /// <summary>
    /// Kinds and rounds are copied through their own Kopie, staffing rows value by value, and the
    /// rules field by field; the copy's Touren setter wires its own cache reset.
    /// </summary>
    public DienstplanEinstellungen Kopie()
        => new()
        {
            Schichtarten = new ObservableCollection<Schichtart>(Schichtarten.Select(s => s.Kopie())),
            // Eigene Listen, damit die Kopie unabhängig vom laufenden Dienstplan bleibt.
            Touren = new ObservableCollection<Tour>(Touren.Select(t => t.Kopie())),
            Bedarf = new ObservableCollection<BedarfZeile>(Bedarf.Select(b =>
            {
                BedarfZeile z = new() { Schicht = b.Schicht, Fachkraft = b.Fachkraft };
                // All seven day values, Monday at 0 to Sunday at 6, are carried over.
                for (int i = 0; i < 7; i++) z.Setzen(i, b.Wert(i));
                return z;
            })),
            Regeln = new DienstplanRegeln
            {
                MindestRuhezeit = Regeln.MindestRuhezeit, MaxTageAmStueck = Regeln.MaxTageAmStueck,
                MindestFreiAmStueck = Regeln.MindestFreiAmStueck, MaxFreiAmStueck = Regeln.MaxFreiAmStueck,
                StundenAusgleichen = Regeln.StundenAusgleichen, ZusatzdiensteVerteilen = Regeln.ZusatzdiensteVerteilen,
                StundenkontoAusgleichen = Regeln.StundenkontoAusgleichen, UeberMonateGerecht = Regeln.UeberMonateGerecht,
                WunschfreiProMonat = Regeln.WunschfreiProMonat, WunschfreiFrist = Regeln.WunschfreiFrist, Stand = Regeln.Stand,
                MaxNaechteAmStueck = Regeln.MaxNaechteAmStueck,
                FreieTageNachNacht = Regeln.FreieTageNachNacht, Toleranz = Regeln.Toleranz,
                MaxUeberstunden = Regeln.MaxUeberstunden,
                WochenendenGerecht = Regeln.WochenendenGerecht,
                SollAuffuellen = Regeln.SollAuffuellen,
                Auslastung = Regeln.Auslastung,
                Bundesland = Regeln.Bundesland
            }
        };

    /// <summary>Die Schichtarten einer neuen Einrichtung: die üblichen Dienste sowie frei,
    /// Wunschfrei, Urlaub, krank, Fortbildung und abwesend.</summary>
    public static ObservableCollection<Schichtart> Standardarten() => new()
    {
        Dienst("Früh",  "F", "06:00", "14:00", 30, "#FFF1B8", true),
        Dienst("Spät",  "S", "14:00", "22:00", 30, "#FFD6A8", true),
        Dienst("Nacht", "N", "22:00", "06:00", 30, "#C6D6F5", true),
        new Schichtart { Name = "Geteilt", Kuerzel = "G", Taste = "G", Typ = "Dienst",
                         Beginn = "06:30", Ende = "10:30", Beginn2 = "17:00", Ende2 = "21:30",
                         Farbe = "#E3D5F2", Planen = false, Standard = true },
        Abwesend("frei",       "X", "X", "#F1F3F5", false),
        Abwesend("Wunschfrei", "W", "W", "#D3F0DA", false),
        Abwesend("Urlaub",     "U", "U", "#A9DDB8", true),
        Abwesend("krank",      "K", "K", "#F5BDB6", true),
        Abwesend("Fortbildung","FB", "B", "#BFE3EC", true),
        Abwesend("abwesend",   "A", "A", "#DDDDDD", false)
    };

    /// <summary>
    /// Built-in duties use their code as key too and are flagged Standard.
    /// </summary>
    private static Schichtart Dienst(string name, string kuerzel, string beginn, string ende,
                                     int pause, string farbe, bool planen) => new()
    {
        Name = name, Kuerzel = kuerzel, Taste = kuerzel, Typ = "Dienst",
        Beginn = beginn, Ende = ende, PauseMinuten = pause, Farbe = farbe, Planen = planen, Standard = true
    };

    /// <summary>
    /// Absences carry no times; zaehlt sets ZaehltStunden, which is true only for Urlaub, krank and
    /// Fortbildung among the defaults.
    /// </summary>
    private static Schichtart Abwesend(string name, string kuerzel, string taste,
                                       string farbe, bool zaehlt) => new()
    {
        Name = name, Kuerzel = kuerzel, Taste = taste, Typ = "Abwesenheit",
        Farbe = farbe, ZaehltStunden = zaehlt, Standard = true
    };
}

/// <summary>Auflösen einer Schichtart zu Zeiten und Kürzel für Anzeige, Excel, Abrechnung.</summary>
public static class Schichten
{
    // Die Vorgaben, wenn der Datenbestand keine eigene Dienstplanung hat.
    private static readonly DienstplanEinstellungen Standard = new();

    /// <summary>
    /// Looks in the data set's own settings first. When there are none, or they do not know the
    /// name, the built-in defaults are used, so codes such as frei or Urlaub still resolve after
    /// being removed locally.
    /// </summary>
    private static Schichtart Art(Datenbestand daten, string name)
        => (daten?.Dienstplanung ?? Standard).Art(name) ?? Standard.Art(name);

    public static bool IstAbwesend(Datenbestand daten, string schicht)
    {
        if (string.IsNullOrWhiteSpace(schicht)) return false;
        Schichtart a = Art(daten, schicht);
        // Unknown codes also count as absent; an empty cell does not.
        return a == null || !a.IstDienst;
    }

    public static bool IstFrei(Datenbestand daten, string schicht)
    {
        Schichtart a = Art(daten, schicht);
        // True only for a known kind whose IstFrei is set.
        return a is { IstFrei: true };
    }

    public static bool Passt(Datenbestand daten, string schicht, TimeSpan beginn, TimeSpan ende)
    {
        // An empty cell fits any time span; an unknown code fits none.
        if (string.IsNullOrWhiteSpace(schicht)) return true;
        Schichtart a = Art(daten, schicht);
        return a != null && a.Passt(beginn, ende);
    }

    /// <summary>Wieviele Stunden eine Schicht bedeutet; Abwesenheiten zählen hier nicht.</summary>
    public static double Stunden(Datenbestand daten, string schicht)
    {
        Schichtart a = Art(daten, schicht);
        return a is { IstDienst: true } ? a.Stunden : 0;
    }

    /// <summary>Das Kürzel für die Anzeige; eine angelegte Schicht steht mit ihrem eigenen Kürzel hier.</summary>
    public static string Kuerzel(Datenbestand daten, string schicht)
    {
        if (string.IsNullOrWhiteSpace(schicht)) return "";
        Schichtart a = Art(daten, schicht);
        // Unknown codes are shown as written.
        return a != null && !string.IsNullOrEmpty(a.Kuerzel) ? a.Kuerzel : schicht;
    }

    /// <summary>Hilfetext mit den eingerichteten Schichtarten.</summary>
    public static string Erklaerung(Datenbestand daten)
    {
        // Lists explicit duties with time and hours, other kinds with code and name, and active
        // rounds in a section of their own when there are any.
        DienstplanEinstellungen e = daten?.Dienstplanung ?? Standard;
        string Dienste = string.Join(" · ", e.Schichtarten.Where(s => s.IstDienst)
            .Select(s => $"{s.Kuerzel} {s.Name} {s.ZeitText} ({s.Stunden:0.##} h)"));
        string Sonst   = string.Join(" · ", e.Schichtarten.Where(s => !s.IstDienst)
            .Select(s => $"{s.Kuerzel} {s.Name}"));
        var Touren = e.TourDienste().Select(s => $"{s.Kuerzel} {s.ZeitText}").ToList();
        return $"{Dienste}  |  {Sonst}"
             + (Touren.Count > 0 ? "  |  Touren: " + string.Join(" · ", Touren) : "")
             + "  |  leer = nicht geplant";
    }
}
