/*
 * Imports a JSON roster from an older scheduling program into the Datenbestand, which the caller
 * checks first with IstAlteDatei. Einlesen reads all tours once into AlteTour records. It then
 * updates or creates staff by name, filling ergebnis.NachKennung so that later file ids resolve to
 * persons. Next it applies absences and wish-free days, updates or creates nursing tours by code,
 * and links split-duty tours. It then books fixed non-nursing shifts day by day, resets demand,
 * stores the old assignments and logs a summary. The order matters: tour partners, fixed shifts
 * and assignments resolve only ids that were mapped in the staff step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static class DienstplanImport
{
    // Tour aus der alten Dienstplan-Datei
    private sealed class AlteTour
    {
        /// <summary>
        /// Code, Schicht and Quali are trimmed and uppercased, so later comparisons with literal
        /// codes can be exact.
        /// </summary>
        public string Code = "";
        public string Name = "";
        public string Schicht = "";
        public double Stunden;
        public string Quali = "";
        /// <summary>
        /// Partner and Fest hold the file's employee ids, not Guids; they are resolved through
        /// NachKennung when tours are written.
        /// </summary>
        public List<string> Partner = new();
        public List<string> Fest = new();
        public bool NurWerktags;
        /// <summary>
        /// True unless the file has "active" set to the literal false, so a missing flag counts as
        /// active.
        /// </summary>
        public bool Aktiv;
        /// <summary>
        /// Filled only after construction, because it needs both Schicht and Stunden.
        /// </summary>
        public bool IstPflege;
    }

    // wirkt es wie eine Datei des einfachen Dienstplan-Programms?
    public static bool IstAlteDatei(string json)
    {
        // Returns true only for an object root holding array properties "employees" and "tours";
        // malformed JSON gives false instead of throwing.
        try { using var d = JsonDocument.Parse(json); var r = d.RootElement; return r.ValueKind == JsonValueKind.Object && r.TryGetProperty("employees", out var mi) && mi.ValueKind == JsonValueKind.Array && r.TryGetProperty("tours", out var to) && to.ValueKind == JsonValueKind.Array; }
        catch (JsonException) { return false; }
    }

    // übernimmt Personen, Touren und Wunschfrei der Datei; was das Programm nicht rechnet, bleibt Hinweis
    public static DienstplanImportErgebnis Einlesen(Datenbestand daten, string json)
    {
        // Unlike IstAlteDatei, this lets a JsonException from malformed input leave the method.
        using var doc = JsonDocument.Parse(json);
        var wurzel = doc.RootElement;
        var ergebnis = new DienstplanImportErgebnis();

        // The settings are created if missing before Regeln and Touren are read from them.
        daten.Dienstplanung ??= new DienstplanEinstellungen();
        daten.Dienstplanung.Ergaenzen();
        var plan = daten.Dienstplanung;
        var bundesland = plan.Regeln.Bundesland;

        // Monat, Tage, Soll-Anteil auf die aktuellen Regeln des Hauses umrechnen
        if (!DateTime.TryParseExact(Text(wurzel, "month"), "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var monat))
            monat = Dienstplaner.Monatsanfang(DateTime.Today);
        // The month is always a first day: "yyyy-MM" parses to day 1, and the fallback goes
        // through Monatsanfang.
        ergebnis.Monat = monat;
        // First day plus one month minus one day gives the last day, e.g. day 30 for a 30-day
        // month.
        var ende = monat.AddMonths(1).AddDays(-1);
        // Clamped to at least 1 because it divides the monthly hours when weekly hours are
        // computed.
        var arbeitstage = Math.Max(1, Feiertage.Arbeitstage(monat, ende, bundesland));
        // 160 monthly hours apply to staff without their own "hours", including when the file's
        // own value is missing or unreadable.
        var sollStunden = Zahl(wurzel, "defaultHours", 160);

        // Touren der alten Datei vorher einlesen, sie werden mehrfach genutzt
        var alteTouren = new List<AlteTour>();
        foreach (var t in Liste(wurzel, "tours"))
        {
            var satz = new AlteTour
            {
                Code = Text(t, "code").Trim().ToUpperInvariant(),
                Name = Text(t, "label"),
                Schicht = Text(t, "shift").Trim().ToUpperInvariant(),
                Stunden = Zahl(t, "hours"),
                Quali = Text(t, "qual").Trim().ToUpperInvariant(),
                Partner = Kennungen(t, "partners"),
                Fest = Kennungen(t, "fixed"),
                NurWerktags = Wahr(t, "weekdaysOnly"),
                Aktiv = !t.TryGetProperty("active", out var ac) || ac.ValueKind != JsonValueKind.False
            };
            // Tours without a code are dropped and can't be matched, split or given fixed shifts.
            if (satz.Code.Length == 0) continue;
            // A nursing tour is one with shift F, M, S or N and positive hours; all others are
            // candidates for fixed shifts.
            satz.IstPflege = Pflegeschichten.Contains(satz.Schicht) && satz.Stunden > 0;
            alteTouren.Add(satz);
        }
        // Ids fixed on an active nursing tour; such staff get automatic planning even when their
        // type isn't TOUR or SPRINGER.
        var festVergeben = new HashSet<string>(alteTouren.Where(t => t.IstPflege && t.Aktiv).SelectMany(t => t.Fest));
        // Active non-nursing tours with fixed staff become fixed shift types near the end.
        var festeDienste = alteTouren.Where(t => !t.IstPflege && t.Aktiv && t.Fest.Count > 0).ToList();

        // Personen: gleicher Name besteht fort, neue werden angelegt; die Kennung der Datei merkt sich der Plan
        foreach (var m in Liste(wurzel, "employees"))
        {
            // Text also returns the raw text of numbers, so numeric ids match string ids in tours
            // and absences.
            var kennung = Text(m, "id");
            var name = Text(m, "name").Trim();
            // Nameless entries get no NachKennung mapping, so tours, absences and assignments
            // naming their id are ignored.
            if (name.Length == 0) continue;
            var typ = Text(m, "type").Trim().ToUpperInvariant();
            var quali = Text(m, "qual").Trim().ToUpperInvariant();
            var stunden = Zahl(m, "hours", sollStunden);
            // The match is case-insensitive on the trimmed name, and the first hit wins; a second
            // file entry with the same name updates that same person.
            var person = daten.Mitarbeiter.FirstOrDefault(x => string.Equals(x.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
            if (person == null)
            {
                person = new Mitarbeiter { Name = name };
                daten.Mitarbeiter.Add(person);
                ergebnis.MitarbeiterNeu++;
            }
            else ergebnis.MitarbeiterAktualisiert++;
            // Everyone in the file is reactivated, even if previously inactive.
            person.Aktiv = true;
            person.Fehlzeiten ??= new ObservableCollection<Fehlzeit>();
            // FK and PH win over the REINIGUNG type; any other combination overwrites an existing
            // qualification with an empty string.
            person.Qualifikation = quali == "FK" ? "Pflegefachkraft" : quali == "PH" ? "Pflegehilfskraft" : typ == "REINIGUNG" ? "Hauswirtschaft" : "";
            person.Springer = typ == "SPRINGER";
            // Monthly hours become weekly hours via five days per working-day count, rounded to a
            // half hour: 150 hours over 21 days gives 35.71, doubled 71.43, rounded 71, so 35.5.
            person.Wochenstunden = Math.Round(stunden * 5.0 / arbeitstage * 2, MidpointRounding.AwayFromZero) / 2;
            var machtDienste = typ == "TOUR" || typ == "SPRINGER" || festVergeben.Contains(kennung);
            person.Dienste = machtDienste ? "Früh und Spät (keine Nacht)" : "nicht automatisch planen";
            if (!machtDienste) ergebnis.NichtAutomatisch.Add($"{name} ({TypText(typ)})");
            // A later entry with the same id replaces the earlier mapping.
            if (kennung.Length > 0) ergebnis.NachKennung[kennung] = person;

            // Vacation and sick days go in before wish-free days, so WunschSetzen skips days
            // already marked absent.
            foreach (var tag in Daten(m, "vacation")) FehlzeitSetzen(person, tag, "Urlaub", ergebnis);
            foreach (var tag in Daten(m, "sick")) FehlzeitSetzen(person, tag, "krank", ergebnis);
            foreach (var tag in Daten(m, "off")) WunschSetzen(daten, person, tag, ergebnis);
        }

        // einzelne Abwesenheiten des alten Planes (Kennung|Datum) übernehmen
        if (wurzel.TryGetProperty("absences", out var zeilen) && zeilen.ValueKind == JsonValueKind.Object)
            foreach (var eintrag in zeilen.EnumerateObject())
            {
                // Keys have the form id|date; parts after the second are ignored.
                var teile = eintrag.Name.Split('|');
                if (teile.Length < 2 || !ergebnis.NachKennung.TryGetValue(teile[0], out var person)) continue;
                if (!DateTime.TryParseExact(teile[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tag)) continue;
                // Non-string values become an empty code, which matches no case and is skipped.
                var code = (eintrag.Value.ValueKind == JsonValueKind.String ? eintrag.Value.GetString() : "")?.Trim().ToUpperInvariant() ?? "";
                switch (code)
                {
                    case "U": FehlzeitSetzen(person, tag, "Urlaub", ergebnis); break;
                    case "K": FehlzeitSetzen(person, tag, "krank", ergebnis); break;
                    case "W": case "F": case "WF": WunschSetzen(daten, person, tag, ergebnis); break;
                }
            }

        // Kürzel der Pflegetouren
        var pflegeCodes = new HashSet<string>(alteTouren.Where(t => t.IstPflege).Select(t => t.Code));

        // Touren übernehmen: gleiches Kürzel = gleiche Tour; ein Kürzel aus zwei Tourkürzeln gilt als Teildienst
        var zusammengefasst = new List<(string ersteCode, string zweiteCode, AlteTour alt)>();
        // Inactive nursing tours are processed too; only Aktiv on the tour reflects the flag.
        foreach (var a in alteTouren.Where(t => t.IstPflege))
        {
            string? erste = null;
            // Tests whether the code is two nursing codes joined: with F1 and M1 known, "F1M1"
            // fails at prefix "F" and splits at "F1" + "M1". The shortest fitting prefix wins.
            for (var i = 1; i < a.Code.Length; i++)
            {
                var vorn = a.Code.Substring(0, i);
                if (pflegeCodes.Contains(vorn) && pflegeCodes.Contains(a.Code.Substring(vorn.Length))) { erste = vorn; break; }
            }
            if (erste != null)
            {
                // A combined code creates no tour of its own; it is only linked to its parts after
                // this loop.
                zusammengefasst.Add((erste, a.Code.Substring(erste.Length), a));
                ergebnis.Hinweise.Add($"Tour {a.Code} = {erste} + {a.Code.Substring(erste.Length)} von einer Person – wird als Teildienst geplant, keine eigene Tour.");
                continue;
            }
            var tour = plan.Touren.FirstOrDefault(x => string.Equals(x.Kuerzel, a.Code, StringComparison.OrdinalIgnoreCase));
            if (tour == null)
            {
                // A code that already names or abbreviates a shift type is not turned into a tour.
                if (plan.Schichtarten.Any(s => string.Equals(s.Name, a.Code, StringComparison.OrdinalIgnoreCase) || string.Equals(s.Kuerzel, a.Code, StringComparison.OrdinalIgnoreCase)))
                { ergebnis.Hinweise.Add($"Tour {a.Code} übersprungen – das Kürzel ist schon eine Schichtart."); continue; }
                tour = new Tour { Kuerzel = a.Code };
                plan.Touren.Add(tour);
                ergebnis.TourenNeu++;
            }
            else ergebnis.TourenAktualisiert++;
            // Only the ASCII spellings of the two shift words are replaced; the rest of the label
            // is kept.
            tour.Bezeichnung = a.Name.Replace("Fruehtour", "Frühtour").Replace("Spaettour", "Spättour");
            var (beginn, tourEnde, pause) = Zeiten(a.Schicht, a.Stunden);
            tour.Beginn = beginn; tour.Ende = tourEnde; tour.PauseMinuten = pause; tour.Aktiv = a.Aktiv;
            // Every weekday is on, and Saturday and Sunday are on unless the tour is
            // weekdays-only.
            tour.Mo = tour.Di = tour.Mi = tour.Do = tour.Fr = true; tour.Sa = tour.So = !a.NurWerktags;
            // These codes are limited to one single day, overriding the weekday flags set just
            // before, weekend included.
            if (a.Code == "M3") Nur(tour, DayOfWeek.Monday);
            if (a.Code is "F4" or "M4") Nur(tour, DayOfWeek.Wednesday);
            if (a.Code == "M5") Nur(tour, DayOfWeek.Saturday);
            // True for ANY tours whose fixed staff all fail IstPflegekraft; ids that don't resolve
            // count as failing. Such tours get no requirement.
            var festeQuali = a.Quali == "ANY" && a.Fest.Count > 0 && a.Fest.All(k => !(ergebnis.NachKennung.TryGetValue(k, out var p) && p.IstPflegekraft));
            // FK requires Pflegefachkraft; PH, and ANY without the case above, require
            // Pflegekraft; any other qualification leaves the requirement empty.
            tour.Anforderung = a.Quali == "FK" ? "Pflegefachkraft" : a.Quali == "PH" ? "Pflegekraft" : a.Quali == "ANY" && !festeQuali ? "Pflegekraft" : "";
            // Partners are the union of partner and fixed ids; ids without a mapped person are
            // dropped.
            tour.Partner = a.Partner.Concat(a.Fest).Distinct().Select(k => ergebnis.NachKennung.TryGetValue(k, out var p) ? p.Id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
            // The first fixed id that resolves becomes the regular employee; with none,
            // FirstOrDefault yields Guid.Empty.
            tour.StammMitarbeiterId = a.Fest.Select(k => ergebnis.NachKennung.TryGetValue(k, out var p) ? p.Id : Guid.Empty).FirstOrDefault(id => id != Guid.Empty);
            // Cleared so that the split-duty steps below decide the link anew.
            tour.Mit = "";
        }

        // Teildienst-Touren gehören zur selben Person wie ihre Hauptteile
        foreach (var (ersteCode, zweiteCode, a) in zusammengefasst)
        {
            var haupt = plan.Touren.FirstOrDefault(x => string.Equals(x.Kuerzel, ersteCode, StringComparison.OrdinalIgnoreCase));
            var rest = plan.Touren.FirstOrDefault(x => string.Equals(x.Kuerzel, zweiteCode, StringComparison.OrdinalIgnoreCase));
            // Both parts must exist as tours; if a part was skipped as a shift-type name, the
            // combination is dropped.
            if (haupt == null || rest == null) continue;
            // The first combination naming a given first part sets its link; later ones leave it.
            if (string.IsNullOrEmpty(haupt.Mit)) haupt.Mit = rest.Kuerzel;
            var gemeinsam = a.Partner.Concat(a.Fest).Distinct().Select(k => ergebnis.NachKennung.TryGetValue(k, out var p) ? p.Id : Guid.Empty).Where(id => id != Guid.Empty).ToList();
            foreach (var tt in new[] { haupt, rest })
            {
                tt.Partner ??= new List<Guid>();
                // The combined tour's staff are added only to parts whose partner list is still
                // empty.
                if (tt.Partner.Count == 0) tt.Partner.AddRange(gemeinsam);
            }
        }

        // Pflegetouren, die der Dienstplan im selben Kürzel mit M weiterführt, bekommen die Verlängerung als Teildienst (Früh + Mittag)
        foreach (var frueh in plan.Touren.Where(t => t.Kuerzel.StartsWith("F") && t.Kuerzel.Length > 1 && t.Kuerzel.Substring(1).All(char.IsDigit)))
        {
            // An F tour whose code is F plus digits pairs with M and the same digits, e.g. F2 with
            // M2.
            var mittag = "M" + frueh.Kuerzel.Substring(1);
            // Applies only when the F code was a nursing tour in this file and the M tour is
            // active; this can replace a link set by the previous loop.
            if (alteTouren.Any(t => t.Code == frueh.Kuerzel && t.IstPflege) && plan.Touren.Any(t => t.Kuerzel == mittag && t.Aktiv))
            {
                frueh.Mit = mittag;
                ergebnis.Teildienste++;
            }
        }
        // Runs after all tours are created or updated, so colours and the plan's tour refresh see
        // the final list.
        Tour.FarbenVerteilen(plan.Touren);
        plan.TourenNeu();

        // nicht ausrechenbare Touren (BUERO, QM, REINIGUNG) bleiben als fest geplante Schichtarten, Zeiten nach Typ
        foreach (var t in festeDienste)
        {
            // Büro, QM and Reinigung get fixed names; other shifts use the label, or the code when
            // the label is blank.
            var name = t.Schicht == "BUERO" ? "Büro" : t.Schicht == "QM" ? "QM" : t.Schicht == "REINIGUNG" ? "Reinigung" : string.IsNullOrWhiteSpace(t.Name) ? t.Code : t.Name;
            var neu = plan.Schichtarten.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            if (neu == null)
            {
                // A missing shift type is created with times by name (Reinigung 06:00–14:30,
                // others 08:00–16:30), a 30-minute break, and Planen false. Its abbreviation is
                // BÜ, RE or the first three letters.
                neu = new Schichtart { Name = name, Kuerzel = name == "Büro" ? "BÜ" : name == "Reinigung" ? "RE" : name.Length > 3 ? name.Substring(0, 3) : name, Typ = "Dienst", Beginn = name == "Reinigung" ? "06:00" : "08:00", Ende = name == "Reinigung" ? "14:30" : "16:30", PauseMinuten = 30, Farbe = name == "Büro" ? "#E0E7FF" : name == "QM" ? "#EDE0FF" : "#E6F4EA", Planen = false };
                plan.Schichtarten.Add(neu);
            }
            foreach (var kennung in t.Fest)
                if (ergebnis.NachKennung.TryGetValue(kennung, out var person))
                {
                    var index = new Planindex(daten);
                    // Books every working day in the month that isn't an absence or already
                    // filled, skipping weekends for weekdays-only tours. This runs after absences
                    // and wish-free days, so those days stay free.
                    for (var tag = monat; tag <= ende; tag = tag.AddDays(1))
                        if (Feiertage.IstArbeitstag(tag, bundesland) && !person.IstAbwesend(tag) && index.Eintrag(person.Id, tag) == null && !(t.NurWerktags && Dienstplaner.IstWochenende(tag)))
                        { index.Setzen(person.Id, tag, neu.Name, false); ergebnis.FesteDienste++; }
                }
        }

        // Bedarf zurücksetzen
        foreach (var b in plan.Bedarf) b.Alle(0, 0);

        // Zuordnungen der alten Datei merken
        foreach (var z in Zuordnungen(wurzel))
        {
            // Assignments for unmapped employee ids are skipped.
            if (!ergebnis.NachKennung.TryGetValue(Text(z, "employeeId"), out var person)) continue;
            // The day is read as a number and cut to an integer; only 1 to 31 is kept.
            var tagZahl = (int)Zahl(z, "day");
            if (tagZahl < 1 || tagZahl > 31) continue;
            // Stored on the result only; nothing is written into the plan here.
            ergebnis.AlterPlan.Add((person, tagZahl, Text(z, "code").ToUpperInvariant(), Zahl(z, "hours")));
        }

        // The result's summary text goes into the session log.
        Sitzung.Protokoll(daten, $"Dienstplan-Datei übernommen: {ergebnis.Text}", "");
        return ergebnis;
    }

    /// <summary>
    /// Shift letters that count as nursing work.
    /// </summary>
    private static readonly string[] Pflegeschichten = { "F", "M", "S", "N" };

    // Zeiten einer Tour: Beginn nach Schicht; Spätdienste enden spätestens um 23:00, der Beginn rückt dafür vor
    private static (string Beginn, string Ende, int Pause) Zeiten(string schicht, double stunden)
    {
        // M starts 11:15, S 16:00, N 21:00; F and any other shift start 06:30.
        var beginn = schicht == "M" ? new TimeSpan(11, 15, 0) : schicht == "S" ? new TimeSpan(16, 0, 0) : schicht == "N" ? new TimeSpan(21, 0, 0) : new TimeSpan(6, 30, 0);
        // Over 9 hours the break is 45 minutes, over 6 hours 30, otherwise none.
        var pause = stunden > 9 ? 45 : stunden > 6 ? 30 : 0;
        // Hours are rounded to 5 minutes and the break is added: an 8-hour S tour ends at 16:00 +
        // 480 + 30 minutes = 24:30.
        var ende = beginn + TimeSpan.FromMinutes(Math.Round(stunden * 60 / 5) * 5 + pause);
        // A late shift past 23:00 is moved earlier by the overrun: the 24:30 example becomes 14:30
        // to 23:00.
        if (schicht == "S" && ende > new TimeSpan(23, 0, 0)) { beginn -= ende - new TimeSpan(23, 0, 0); ende = new TimeSpan(23, 0, 0); }
        // The end wraps past midnight: an 8-hour N tour ending at 21:00 + 510 minutes is shown as
        // 05:30.
        return (Zeit.Text(beginn), Zeit.Text(TimeSpan.FromMinutes(ende.TotalMinutes % 1440)), pause);
    }

    private static void Nur(Tour tour, DayOfWeek tag)
    {
        // Exactly one weekday flag is left on.
        tour.Mo = tag == DayOfWeek.Monday; tour.Di = tag == DayOfWeek.Tuesday; tour.Mi = tag == DayOfWeek.Wednesday;
        tour.Do = tag == DayOfWeek.Thursday; tour.Fr = tag == DayOfWeek.Friday; tour.Sa = tag == DayOfWeek.Saturday; tour.So = tag == DayOfWeek.Sunday;
    }

    // Urlaub/krank ergänzt Fehlzeiten; ein bestehender neuer Eintrag bleibt stehen
    private static void FehlzeitSetzen(Mitarbeiter person, DateTime tag, string grund, DienstplanImportErgebnis ergebnis)
    {
        // A day already covered by any absence, whatever its reason, is left unchanged and not
        // counted.
        if (person.Fehlzeiten.Any(f => f.Gilt(tag))) return;
        // angrenzende Fehlzeiten gleichen Grundes werden verlängert oder zusammengelegt
        var gestern = person.Fehlzeiten.FirstOrDefault(f => f.Grund == grund && f.Bis.Date == tag.AddDays(-1));
        var morgen = person.Fehlzeiten.FirstOrDefault(f => f.Grund == grund && f.Von.Date == tag.AddDays(1));
        // A day between two entries of the same reason joins them: vacation ending day 4 and
        // vacation from day 6 become one entry once day 5 is added.
        if (gestern != null && morgen != null) { gestern.Bis = morgen.Bis; person.Fehlzeiten.Remove(morgen); }
        else if (gestern != null) gestern.Bis = tag;
        else if (morgen != null) morgen.Von = tag;
        else person.Fehlzeiten.Add(new Fehlzeit { Von = tag, Bis = tag, Grund = grund });
        // Counted only when an entry was added, extended or merged.
        if (grund == "Urlaub") ergebnis.Urlaubstage++; else ergebnis.Krankentage++;
    }

    // Wunschfrei kommt als Eintrag in den Plan; eine schon eingetragene feste Schicht bleibt
    private static void WunschSetzen(Datenbestand daten, Mitarbeiter person, DateTime tag, DienstplanImportErgebnis ergebnis)
    {
        // Absent days get no wish-free entry and aren't counted.
        if (person.IstAbwesend(tag)) return;
        var index = new Planindex(daten);
        var vorhanden = index.Eintrag(person.Id, tag);
        // A manual entry, such as a fixed shift, is kept; an automatic one is overwritten.
        if (vorhanden != null && !vorhanden.Automatisch) return;
        index.Setzen(person.Id, tag, "Wunschfrei", false);
        ergebnis.Wunschfrei++;
    }

    /// <summary>
    /// Readable label for the list of staff not planned automatically; unknown types are
    /// lowercased, and an empty type becomes "ohne Typ".
    /// </summary>
    private static string TypText(string typ) => typ switch
    {
        "BUERO" => "Büro",
        "QM" => "Qualitätsmanagement",
        "REINIGUNG" => "Reinigung",
        _ when typ.Length > 0 => typ.ToLowerInvariant(),
        _ => "ohne Typ"
    };

    // ---------- Lesehilfen ----------

    private static IEnumerable<JsonElement> Liste(JsonElement element, string name)
        => element.TryGetProperty(name, out var liste) && liste.ValueKind == JsonValueKind.Array ? liste.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Accepts either an array of assignments or an object whose object-valued properties are
    /// assignments; anything else yields nothing.
    /// </summary>
    private static IEnumerable<JsonElement> Zuordnungen(JsonElement element)
    {
        if (!element.TryGetProperty("assignments", out var v)) yield break;
        if (v.ValueKind == JsonValueKind.Array) foreach (var z in v.EnumerateArray()) yield return z;
        else if (v.ValueKind == JsonValueKind.Object) foreach (var z in v.EnumerateObject().Select(p => p.Value).Where(z => z.ValueKind == JsonValueKind.Object)) yield return z;
    }

    /// <summary>
    /// Strings, and numbers as raw text, are returned; missing or other kinds give an empty string.
    /// </summary>
    private static string Text(JsonElement element, string name)
        => element.TryGetProperty(name, out var v) ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "" : "";

    /// <summary>
    /// Accepts JSON numbers and strings parsed with invariant culture; a missing, unparsable or
    /// other-kind value gives the default.
    /// </summary>
    private static double Zahl(JsonElement element, string name, double standard = 0)
    {
        if (!element.TryGetProperty(name, out var v)) return standard;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)) return d;
        return v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : standard;
    }

    /// <summary>
    /// Only the literal true counts; strings such as "true" do not.
    /// </summary>
    private static bool Wahr(JsonElement element, string name) => element.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Non-string and empty entries are dropped.
    /// </summary>
    private static List<string> Kennungen(JsonElement element, string name)
        => Liste(element, name).Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();

    /// <summary>
    /// Only exact yyyy-MM-dd strings are returned; other entries are skipped silently.
    /// </summary>
    private static IEnumerable<DateTime> Daten(JsonElement element, string name)
    {
        foreach (var z in Liste(element, name))
            if (z.ValueKind == JsonValueKind.String && DateTime.TryParseExact(z.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tag))
                yield return tag.Date;
    }
}
