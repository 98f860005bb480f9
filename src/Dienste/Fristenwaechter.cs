/*
 * Scans each patient's prescriptions, half-yearly counselling duty and care-plan review date
 * against a given day, and turns every deadline inside its window into a flagged office task. Each
 * task carries a source key such as type:patient:service:date. Pruefen first walks the open tasks
 * that have such a key, splits the key back into its parts and ticks a task off once the patient
 * record shows the follow-up. Only after that does it create new tasks. Each key always hashes to
 * the same Guid, so repeated runs never add a second task for one deadline, and Ergebnis reports
 * how many tasks were added and ticked off.
 */
using System.Security.Cryptography;
using System.Text;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Der Fristenwächter erkennt fällige Rechts- und Behördenfristen und trägt sie als
/// Aufgabe in die Aufgabenliste der Tagesplanung ein.
///
/// Vorlauf und Zuständigkeiten kommen aus den Fristen-Regeln und sind dort einstellbar.
/// Die Aufgaben tragen als Besitzer „automatisch“ und haken sich selbst ab, sobald das
/// Fehlende eingetragen ist.
/// </summary>
public static class Fristenwaechter
{
    /// <summary>Besitzer der automatisch angelegten Aufgaben (ihr Feld <c>ErstelltVon</c>).</summary>
    public const string Von = "automatisch";

    /// <summary>Kennung der Quelle als stabile Guid: dieselbe Quelle ergibt in jedem Lauf
    /// dieselbe Kennung.</summary>
    public static Guid Kennung(string quelle)
    {
        // Hashes the source behind a fixed prefix with SHA-256 and keeps the first 16 of the 32
        // bytes, so equal sources give equal ids and Anlegen can recognise a task made in an
        // earlier run by its Id alone.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("PflegeApp-Frist:" + quelle));
        var b = new byte[16];
        Array.Copy(hash, b, 16);
        // In the Guid byte-array layout, byte 7 is the high byte of the third group: its top
        // nibble is set to 5 and the top two bits of byte 8 to binary 10, giving the version and
        // RFC 4122 variant bits.
        b[7] = (byte)((b[7] & 0x0F) | 0x50);
        b[8] = (byte)((b[8] & 0x3F) | 0x80);
        return new Guid(b);
    }

    /// <summary>Kurzform eines Schlüssels: Kleinbuchstaben und Ziffern, nicht leer.</summary>
    public static string Kurz(string text)
    {
        var sb = new StringBuilder();
        // Null becomes empty, and lowercasing uses the invariant culture, so the same text yields
        // the same key on every machine.
        foreach (var c in (text ?? "").ToLowerInvariant())
        {
            // Only letters and digits survive, so spaces and colons drop out and the key cannot
            // break the Split on ':' in Pruefen; "Kompressionsstrümpfe anziehen" becomes
            // "kompressionsstrümpfeanzi", cut at 24 characters.
            if (char.IsLetterOrDigit(c)) sb.Append(c);
            if (sb.Length >= 24) break;
        }
        // A blank or symbol-only service still gives a non-empty segment, so the source keeps all
        // four parts.
        return sb.Length == 0 ? "ohne" : sb.ToString();
    }

    /// <summary>Gibt die Patienten-Akte eine Folgeverordnung für diese her: gleiche
    /// Leistung, noch offenes Ende, Beginn direkt nach dem Verordnungsende?</summary>
    public static bool HatFolgeverordnung(Patient? p, Verordnung? v)
    {
        // Without an end date there is nothing to follow, so the answer is false.
        if (p is null || v is null || !v.Bis.HasValue) return false;
        var bis = v.Bis.Value.Date;
        // Any other entry of the same trimmed service (case ignored) counts if it is open or ends
        // later, and starts no later than the day after this end. For an end on 31 March, a start
        // on 1 April qualifies; a start on 2 April leaves a gap and does not.
        return p.Verordnungen.Any(andere => andere is not null && !ReferenceEquals(andere, v)
            && (!andere.Bis.HasValue || andere.Bis.Value.Date > bis)
            && (!andere.Von.HasValue || andere.Von.Value.Date <= bis.AddDays(1))
            && string.Equals((andere.Leistung ?? "").Trim(), (v.Leistung ?? "").Trim(),
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ist eine Verordnung eine SGB-V-Behandlungspflege (HKP/Genehmigung bei der
    /// Krankenkasse)? Die SGB-XI-Pflegeleistungen brauchen keine Genehmigungsfrist.</summary>
    public static bool IstHkp(Verordnung? v)
    {
        var art = v?.Art ?? "";
        // True for any mention of HKP, or for SGB V text that does not also name SGB XI; a null
        // prescription or kind gives false.
        return art.IndexOf("HKP", StringComparison.OrdinalIgnoreCase) >= 0
            || (art.IndexOf("SGB V", StringComparison.OrdinalIgnoreCase) >= 0
                && art.IndexOf("SGB XI", StringComparison.OrdinalIgnoreCase) < 0);
    }

    /// <summary>Wer Pflegegeld bezieht (Pflegegrad 2 bis 5 ohne Sachleistung) hat
    /// Anspruch auf den Beratungsbesuch § 37.3: halbjährlich Pflicht.</summary>
    public static bool BrauchtBeratungsbesuch(Patient? p) =>
        p is not null && p.Aktiv && p.Pflegegrad >= 2 && p.SachleistungProzent == 0;

    /// <summary>Zeitraum des laufenden Kalenderhalbjahres: Von, Bis, Kennung, Beschriftung.</summary>
    public static (DateTime Von, DateTime Bis, string Kennung, string Text) Halbjahr(DateTime tag)
    {
        // Example: any day in August gives 1 July to 31 December, the key year-H2 and the label
        // "2. Halbjahr" plus the year; AddMonths(6) minus one day always lands on 30 June or 31
        // December.
        bool erstes = tag.Month <= 6;
        var von = new DateTime(tag.Year, erstes ? 1 : 7, 1);
        var bis = von.AddMonths(6).AddDays(-1);
        var kennung = $"{tag.Year}-H{(erstes ? 1 : 2)}";
        return (von, bis, kennung, $"{(erstes ? 1 : 2)}. Halbjahr {tag.Year}");
    }

    /// <summary>Gibt es im Fenster einen verbuchten Beratungsbesuch? <paramref name="ohneQuelle"/>
    /// schont die eigene Aufgabe (Frist und Eintrag tragen dieselbe Kennung).</summary>
    public static bool HatBeratungsbesuch(Datenbestand daten, Patient p, DateTime von, DateTime bis,
        string? ohneQuelle = null) => (daten.Termine ?? new()).Any(t => t is not null
            && t.PatientId == p.Id
            && string.Equals(t.Kategorie, "Beratungsbesuch", StringComparison.OrdinalIgnoreCase)
            && t.Datum.Date >= von && t.Datum.Date <= bis
            && (ohneQuelle is null || t.Quelle != ohneQuelle)
            && (!t.IstAufgabe || t.Erledigt));

    /// <summary>
    /// Prüft alle Fristen gegen den aktuellen Stand, hakt erledigte Aufgaben ab und legt
    /// fällige neu an.
    /// </summary>
    public static Ergebnis Pruefen(Datenbestand daten, DateTime jetzt)
    {
        var ergebnis = new Ergebnis();
        // Without a patient list nothing is checked and both counts stay zero.
        if (daten?.Patienten is null) return ergebnis;
        var heute = jetzt.Date;
        var regeln = daten.Fristen ?? new FristRegeln();
        // A missing task list is created and stored back on daten, so the tasks added below end up
        // in the data set.
        var termine = daten.Termine ??= new List<Termin>();

        // Quelle → schon bekannte Aufgabe.
        var vorhanden = new Dictionary<string, Termin>(StringComparer.Ordinal);
        // Skips a source that is already known or whose hash matches an existing Id. Each new task
        // is registered in vorhanden, so a second deadline with the same source in this run is
        // skipped too.
        void Anlegen(string quelle, string kategorie, string titel, DateTime faellig,
            Patient? patient, Guid? zustaendig, string notiz)
        {
            if (vorhanden.ContainsKey(quelle)) return;
            var nr = Kennung(quelle);
            // Ein Eintrag mit derselben Kennung ist schon da.
            if (daten.Termine!.Any(t => t is not null && t.Id == nr)) return;
            // If the responsible id yields no name, the task stays unassigned, with both id and
            // name empty.
            var name = zustaendig.HasValue ? Buero.NameVon(zustaendig) : "";
            vorhanden[quelle] = new Termin
            {
                Id = nr, Art = "Aufgabe", Kategorie = kategorie, Titel = titel, Notiz = notiz,
                Datum = faellig.Date, PatientId = patient?.Id,
                ZustaendigId = string.IsNullOrEmpty(name) ? null : zustaendig,
                Zustaendig = name, Wichtig = true,
                Erstellt = heute, ErstelltVon = Von, Quelle = quelle
            };
            daten.Termine.Add(vorhanden[quelle]);
            ergebnis.Neu++;
        }

        // Already-done tasks are left alone and not counted. The reason is appended on a new line
        // only if the note lacks it, so repeated ticking never repeats the text.
        void Abhaken(Termin? t, string grund)
        {
            if (t is null || t.Erledigt) return;
            t.Erledigt = true; t.ErledigtAm = heute; t.ErledigtVon = Von;
            if (!string.IsNullOrWhiteSpace(grund) && (t.Notiz ?? "").IndexOf(grund, StringComparison.Ordinal) < 0)
                t.Notiz = ((t.Notiz ?? "").Trim() + "\n" + grund).Trim();
            ergebnis.Erledigt++;
        }

        // Alle Einträge mit Quelle, auch erledigte: die erste Aufgabe je Quelle zählt.
        foreach (var x in termine.Where(t => t is not null && !string.IsNullOrWhiteSpace(t.Quelle)))
            vorhanden.TryAdd(x.Quelle!, x);
        // Patients are keyed by their Guid in "N" format (32 hex digits, no hyphens), the same
        // form written into sources, so no colon appears. Inactive patients are included, so their
        // open tasks can still be ticked off.
        var patienten = new Dictionary<string, Patient>(StringComparer.Ordinal);
        foreach (var p in daten.Patienten) if (p is not null) patienten.TryAdd(p.Id.ToString("N"), p);
        // Erst nachsehen, wo etwas erledigt ist.
        foreach (var t in termine.Where(t => t is not null && !t.Erledigt && !string.IsNullOrWhiteSpace(t.Quelle)).ToList())
        {
            // Parts are type, patient, then a service key or period, then a date. Sources with
            // fewer than three parts or an unknown patient are skipped and stay open. The loop
            // runs over a copy taken before any tick-off.
            var teile = t.Quelle!.Split(':');
            if (teile.Length < 3 || !patienten.TryGetValue(teile[1], out var p)) continue;
            switch (teile[0])
            {
                case "verordnung":
                    DateTime verordnungsEnde;
                    // The source date is the end the task was made for. Any entry with the same
                    // service key that is open or ends later ticks the task off, including the
                    // same entry after its end was moved.
                    if (teile.Length < 4 || !Datum(teile[3], out verordnungsEnde)) break;
                    if (p.Verordnungen.Any(v => v is not null && Kurz(v.Leistung) == teile[2]
                        && (!v.Bis.HasValue || v.Bis.Value.Date > verordnungsEnde)))
                        Abhaken(t, "Folgeverordnung ist eingetragen.");
                    break;
                case "genehmigung":
                    DateTime verordnungsBeginn;
                    // Here the source date is the prescription's start; only an entry of the same
                    // service with exactly that start and Genehmigt set counts.
                    if (teile.Length < 4 || !Datum(teile[3], out verordnungsBeginn)) break;
                    if (p.Verordnungen.Any(v => v is not null && Kurz(v.Leistung) == teile[2]
                        && v.Von.HasValue && v.Von.Value.Date == verordnungsBeginn && v.Genehmigt))
                        Abhaken(t, "Genehmigung ist eingetragen.");
                    break;
                case "beratung":
                    // An unreadable period key gives null and the task stays open. The task's own
                    // source is excluded because the task itself has category Beratungsbesuch and
                    // a date inside the half-year.
                    var hjBeratung = HalbjahrAus(teile[2]);
                    if (hjBeratung is not null
                        && HatBeratungsbesuch(daten, p, hjBeratung.Value.Von, hjBeratung.Value.Bis, t.Quelle))
                        Abhaken(t, "Beratungsbesuch ist eingetragen.");
                    break;
                case "evaluation":
                    if (!Datum(teile[2], out var evaluation)) break;
                    // Ticked off once the next review date lies past the one in the source; a
                    // cleared date leaves the task open.
                    if (p.Pflegeplanung?.NaechsteEvaluation is DateTime ne && ne.Date > evaluation)
                        Abhaken(t, "Neuer Evaluationstermin ist eingetragen.");
                    break;
            }
        }

        // Lead time is clamped to 3–60 days: a rule value of 0 becomes 3, and 90 becomes 60.
        int vorlauf = Math.Max(3, Math.Min(60, regeln.VorlaufTage));
        foreach (var p in daten.Patienten.Where(x => x is not null && x.Aktiv))
        {
            // Same "N" form as the lookup above, so the keys written here resolve there.
            var kurz = p.Id.ToString("N");

            foreach (var v in p.Verordnungen.Where(v => v is not null))
            {
                // This label is for titles only; the source key uses Kurz of the raw service.
                var leistung = !string.IsNullOrWhiteSpace(v.Leistung) ? v.Leistung.Trim()
                    : (v.Art ?? "Verordnung");

                // 1) Verordnungsende: Folgeverordnung anfordern.
                if (regeln.Verordnungen && v.Bis is DateTime bis0)
                {
                    var bis = bis0.Date;
                    // The window runs from 7 days past to the lead time ahead. With a 14-day lead
                    // and an end 10 days ahead, the task is due 5 days from today. Because the end
                    // date is part of the source, a later end raises a new task.
                    if (bis >= heute.AddDays(-7) && bis <= heute.AddDays(vorlauf) && !HatFolgeverordnung(p, v))
                    {
                        var arzt = string.IsNullOrWhiteSpace(v.Arzt)
                            ? "beim verordnenden Arzt" : "bei " + v.Arzt.Trim();
                        Anlegen($"verordnung:{kurz}:{Kurz(v.Leistung)}:{bis:yyyyMMdd}",
                            "Verordnung", "Folgeverordnung anfordern: " + leistung,
                            bis.AddDays(-5), p, regeln.VerordnungenZustaendig,
                            $"Die Verordnung gilt bis {bis:dd.MM.yyyy}. Folgeverordnung {arzt} anfordern " +
                            "und in der Akte eintragen – dann hakt sich die Aufgabe selbst ab.");
                    }
                }

                // 2) Genehmigung HKP: bei der Krankenkasse einreichen.
                if (regeln.Genehmigungen && IstHkp(v) && !v.Genehmigt && v.Von is DateTime von0)
                {
                    var von = von0.Date;
                    // An HKP prescription that has already ended gets no task; one without an end
                    // counts as still running.
                    bool gilt = v.Bis is not DateTime b0 || b0.Date >= heute;
                    // Starts from 10 days ago to 14 days ahead qualify. The task is due on the
                    // third working day after the start, so a Friday start gives the following
                    // Wednesday.
                    if (gilt && von >= heute.AddDays(-10) && von <= heute.AddDays(14))
                        Anlegen($"genehmigung:{kurz}:{Kurz(v.Leistung)}:{von:yyyyMMdd}",
                            "Verordnung", "Verordnung bei der Krankenkasse einreichen: " + leistung,
                            Arbeitstage(von, 3), p, regeln.GenehmigungenZustaendig,
                            "Die Verordnung muss der Krankenkasse spätestens am 3. Arbeitstag nach " +
                            "Ausstellung vorliegen. Sobald die Genehmigung da ist, in der Akte " +
                            "„Genehmigt“ abhaken – dann hakt sich die Aufgabe selbst ab.");
                }
            }

            // 3) Beratungsbesuch § 37.3: halbjährlich, Pflicht bei reinem Pflegegeld.
            if (regeln.Beratungsbesuche && BrauchtBeratungsbesuch(p))
            {
                var hj = Halbjahr(heute);
                // The task appears 42 days before the half-year ends and is due 14 days before the
                // end; for a first half ending 30 June, it appears on 19 May and is due 16 June.
                // The period key gives each half-year its own task.
                if (heute >= hj.Bis.AddDays(-42) && !HatBeratungsbesuch(daten, p, hj.Von, hj.Bis))
                {
                    var vierteljaehrlich = p.Pflegegrad >= 4
                        ? " (bei Pflegegrad 4 und 5 auf Wunsch auch vierteljährlich)" : "";
                    Anlegen("beratung:" + kurz + ":" + hj.Kennung, "Beratungsbesuch",
                        "Beratungsbesuch § 37.3 vereinbaren (" + hj.Text + ")", hj.Bis.AddDays(-14),
                        p, regeln.BeratungsbesucheZustaendig,
                        $"Bezieht nur Pflegegeld (Pflegegrad {p.Pflegegrad}): Beratungsbesuch einmal im " +
                        $"Halbjahr ist Pflicht{vierteljaehrlich}. " +
                        "Fehlt er, kann die Pflegekasse das Pflegegeld kürzen. Den Besuch als Termin " +
                        "„Beratungsbesuch“ eintragen – dann hakt sich die Aufgabe selbst ab.");
                }
            }

            // 4) Evaluation Pflegeplanung: zur "Nächste Evaluation am" erinnern.
            if (regeln.Evaluationen && p.Pflegeplanung?.NaechsteEvaluation is DateTime ne0
                && p.Pflegeplanung is { IstLeer: false })
            {
                var ne = ne0.Date;
                // Reminds from 7 days before the review date until 60 days after it, and the task
                // is due on the review date itself.
                if (ne <= heute.AddDays(7) && ne >= heute.AddDays(-60))
                    Anlegen($"evaluation:{kurz}:{ne:yyyyMMdd}", "Pflegevisite",
                        "Evaluation der Pflegeplanung", ne,
                        p, regeln.EvaluationenZustaendig,
                        "SIS und Maßnahmenplan prüfen und den nächsten Evaluationstermin eintragen – " +
                        "dann hakt sich die Aufgabe selbst ab.");
            }
        }
        // Tasks and tick-offs were written straight into daten; the result only reports how many.
        return ergebnis;
    }

    /// <summary>Nächster Arbeitstag in <paramref name="anzahl"/> Arbeitstagen nach
    /// <paramref name="tag"/>: Samstag und Sonntag werden übersprungen.</summary>
    public static DateTime Arbeitstage(DateTime tag, int anzahl)
    {
        // Counting starts the day after tag, so tag itself never counts, and an anzahl of 0 or
        // less returns tag's date. Only Saturday and Sunday are skipped.
        var d = tag.Date;
        int gezaehlt = 0;
        while (gezaehlt < anzahl)
        {
            d = d.AddDays(1);
            if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                gezaehlt++;
        }
        return d;
    }

    /// <summary>Liest ein Kennungsdatum (JJJJMMTT) als Datum; <c>false</c> bei einem Tippfehler.</summary>
    private static bool Datum(string text, out DateTime datum) =>
        DateTime.TryParseExact(text, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out datum);

    /// <summary>Von-/Bis-Fenster einer Halbjahres-Kennung JJJJ-H1 / JJJJ-H2; <c>null</c> bei einem Widerspruch.</summary>
    private static (DateTime Von, DateTime Bis)? HalbjahrAus(string kennung)
    {
        // Accepts exactly the seven-character form year-H1 or year-H2 that Halbjahr writes;
        // anything else gives null.
        if (kennung is null || kennung.Length != 7 || kennung[4] != '-' || kennung[5] != 'H')
            return null;
        // The year must parse and lie between 2000 and 2100.
        if (!int.TryParse(kennung.Substring(0, 4), out var jahr) || jahr is < 2000 or > 2100)
            return null;
        int hj = kennung[6] == '1' ? 1 : kennung[6] == '2' ? 2 : 0;
        if (hj == 0) return null;
        // Same window as Halbjahr: 1 January or 1 July up to the day before six months later.
        var von = new DateTime(jahr, hj == 1 ? 1 : 7, 1);
        return (von, von.AddMonths(6).AddDays(-1));
    }

    /// <summary>Zähler eines Fristenprüflaufs.</summary>
    public sealed class Ergebnis
    {
        public int Neu { get; set; }
        public int Erledigt { get; set; }
        /// <summary>
        /// True as soon as one task was added or ticked off.
        /// </summary>
        public bool Geaendert => Neu > 0 || Erledigt > 0;
    }
}
