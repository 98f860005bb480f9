/*
 * Static helpers that match the roster with the route list: they read who drives a route on a day
 * from the plan entries, judge that staffing, rank replacements and write assignments back. Fahrer
 * finds drivers by splitting each active employee's shift for that day into route parts. Zelle and
 * Kandidaten build on it, and Kandidaten uses Kombination to turn an existing shift plus the route
 * into one combined shift. Zuteilen and Freigeben strip the route from drivers through
 * TourEntfernen and Rest, keeping whatever duty remains. Each public entry point builds its own
 * Planindex from daten instead of sharing one, and WocheFuellen chains Kandidaten and Zuteilen
 * over a week.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Die Besetzung der Touren – wer fährt welche Tour, wie sie besetzt ist,
/// und wie eine Lücke von allein geschlossen wird.
/// Der Dienstplan fragt „wen brauche ich an welchem Posten", die Tourenliste
/// „welche Tour braucht wen". Hier kommt beides zusammen.
/// </summary>
public static class TourBesetzung
{
    /// <summary>
    /// Welche Rolle hat der Mitarbeiter bei dieser Tour? Stamm, Partner
    /// oder Springer – sonst keine.
    /// </summary>
    public static BesetzungRolle RolleVon(Tour tour, Mitarbeiter m)
    {
        // A null tour or employee yields Keine instead of throwing. Stamm is checked before
        // Partner, so someone listed as both counts as Stamm. Springer applies to any tour,
        // without any link to it.
        if (tour == null || m == null) return BesetzungRolle.Keine;
        if (tour.StammMitarbeiterId == m.Id) return BesetzungRolle.Stamm;
        if (tour.Partner != null && tour.Partner.Contains(m.Id)) return BesetzungRolle.Partner;
        return m.Springer ? BesetzungRolle.Springer : BesetzungRolle.Keine;
    }

    /// <summary>
    /// Wer ist am Tag dieser Tour zugeteilt? Die Tage tragen ihren Dienst,
    /// nicht die Tour – also kommt die Besetzung aus den Zeilen.
    /// </summary>
    public static List<Mitarbeiter> Fahrer(Planindex index, Datenbestand daten,
        Tour tour, DateTime tag)
    {
        var ergebnis = new List<Mitarbeiter>();
        // Only active employees count, and one with no plan entry that day is skipped. The result
        // can hold several drivers, in the order of daten.Mitarbeiter.
        foreach (var m in daten.Mitarbeiter.Where(x => x.Aktiv))
        {
            var eintrag = index.Eintrag(m.Id, tag);
            if (eintrag == null) continue;
            // die Schicht heißt auch „VS TA": die Teile zählen, nicht der Text.
            if (index.Einstellungen.TourenVon(eintrag.Schicht)
                .Any(t => string.Equals(t, tour.Kuerzel, StringComparison.OrdinalIgnoreCase)))
                ergebnis.Add(m);
        }
        return ergebnis;
    }

    /// <summary>
    /// Eine Zelle: Tour, Tag, Fahrer, Bedarf – und was daraus zu tun ist.
    /// </summary>
    public static BesetzungZelle Zelle(Planindex index, Datenbestand daten,
        Tour tour, DateTime tag)
    {
        // The holiday flag for the index's Bundesland is passed in, so FaehrtAm can decide whether
        // the route runs on a holiday.
        var faehrt = index.Einstellungen.FaehrtAm(tour, tag, Feiertage.Ist(tag, index.Bundesland));
        var zelle = new BesetzungZelle
        {
            Tour = tour,
            Tag = tag.Date,
            Faehrt = faehrt,
        };
        zelle.Fahrer.AddRange(Fahrer(index, daten, tour, tag));
        zelle.Anforderung = Tourenverwaltung.Anforderung(daten, tour, tag);
        // The cell's shift comes from the first driver only; a missing entry gives an empty
        // string.
        if (zelle.Fahrer.Count > 0)
            zelle.Schicht = index.Eintrag(zelle.Fahrer[0].Id, tag)?.Schicht ?? "";

        // Absence is checked first, so an absent driver who also lacks the qualification only gets
        // the absence warning. Each unqualified driver adds the same qualification text again.
        foreach (var f in zelle.Fahrer)
        {
            if (f.IstAbwesend(tag))
                zelle.Warnungen.Add($"{f.Name} ist {f.AbwesenheitsGrund(tag)} – Ersatz nötig");
            else if (!f.Erfuellt(zelle.Anforderung))
                zelle.Warnungen.Add($"Tour braucht {zelle.Anforderung}");
        }
        if (zelle.Fahrer.Count > 1)
            zelle.Warnungen.Add("doppelt besetzt");
        // A day on which the route does not run only gets a warning when someone is still planned
        // on it.
        if (!zelle.Faehrt && zelle.Fahrer.Count > 0)
            zelle.Warnungen.Add("Tour fährt an dem Tag nicht");

        return zelle;
    }

    /// <summary>
    /// Wer für diese Tour in Frage kommt – mit der Rolle je Person und der
    /// Tour als Ziel: mögliche zuerst, Doppeldienste und Hinweise danach,
    /// dann nach Rolle (Stamm, Partner, Springer, sonstige).
    /// </summary>
    public static List<BesetzungKandidat> Kandidaten(Datenbestand daten, Tour tour, DateTime tag)
    {
        // No index is passed in, so a fresh one is built from daten. A route without a matching
        // shift type gives an empty list.
        var index = new Planindex(daten);
        var art = index.Einstellungen.Art(tour.Kuerzel);
        var ergebnis = new List<BesetzungKandidat>();
        if (art == null) return ergebnis;

        var anforderung = Tourenverwaltung.Anforderung(daten, tour, tag);
        // The Ersatz results are the base. Their flags are copied, and NeueSchicht defaults to the
        // route code.
        foreach (var e in Dienstplaner.Ersatz(daten, tag, art))
        {
            var k = new BesetzungKandidat
            {
                Person = e.Person,
                Rolle = RolleVon(tour, e.Person),
                Moeglich = e.Moeglich,
                MitHinweis = e.MitHinweis,
                Text = e.Text,
                NeueSchicht = tour.Kuerzel,
            };

            // den Dienst, den einer am Tag schon hat
            var heute = index.Art(e.Person, tag);

            // schon anderweitig eingeteilt, aber anwesend
            if (!e.Moeglich && heute != null
                && heute.IstDienst && !e.Person.IstAbwesend(tag))
            {
                // This branch is only reached when Ersatz ruled the person out but they are
                // present with a duty shift. A missing qualification ends the checks here, and the
                // person stays not possible.
                if (!e.Person.Erfuellt(anforderung))
                {
                    k.Text = $"hat {heute.Name} · Tour braucht {anforderung}";
                }
                else if (!heute.IstTour && heute.Lage == tour.Lage
                         && string.IsNullOrWhiteSpace(heute.Beginn2))
                {
                    // Dienst ohne Tour in derselben Lage: er fährt die Tour darin mit.
                    k.Moeglich = true;
                    k.MitHinweis = false;
                    // This flag puts the person ahead within the same role. It also lets
                    // WocheFuellen pick them without any role at the route. NeueSchicht stays the
                    // route code, so assigning them replaces today's duty with the route.
                    k.ImDienstOhneTour = true;
                    k.Text = $"hat {heute.Name}dienst ohne Tour → fährt dann {tour.Kuerzel}";
                }
                else
                {
                    // Kombination returns only a name. The combination counts only if that name is
                    // a known shift type, and null or an unknown name is reported as a timing
                    // clash.
                    var teil = Kombination(index.Einstellungen, heute, tour);
                    var ganz = teil == null ? null : index.Einstellungen.Art(teil);
                    // The 10-hour limit is strict: a combination of exactly 10.0 hours is
                    // accepted.
                    if (ganz == null)
                    {
                        k.Text = $"hat schon {heute.Name} ({heute.ZeitText}) – passt zeitlich nicht dazu";
                    }
                    else if (ganz.Stunden > 10.0)
                    {
                        k.Text = $"hat schon {heute.Name} – zusammen {ganz.Stunden:0.#} Std. " +
                                 "(mehr als 10 Std. am Tag)";
                    }
                    else
                    {
                        // A double shift is possible but carries a hint, so it sorts after plain
                        // options and WocheFuellen never picks it. NeueSchicht becomes the
                        // combined name that Zuteilen writes.
                        k.Moeglich = true;
                        k.MitHinweis = true;
                        k.Doppeldienst = true;
                        k.NeueSchicht = teil;
                        k.Text = $"hat schon {heute.Name} → Doppeldienst {ganz.ZeitText} "
                                 + $"({ganz.Stunden:0.#} Std.)";
                    }
                }
            }

            ergebnis.Add(k);
        }

        // Whether a candidate has a hint is compared before the role. So a possible Springer
        // without a hint ranks above a possible Stamm with one. Roles sort in the numeric order of
        // BesetzungRolle, and names break ties.
        return ergebnis
            .OrderBy(k => k.Moeglich ? 0 : 1)
            .ThenBy(k => k.Doppeldienst ? 1 : 0)
            .ThenBy(k => k.MitHinweis ? 1 : 0)
            .ThenBy(k => (int)k.Rolle)
            .ThenBy(k => k.ImDienstOhneTour ? 0 : 1)
            .ThenBy(k => k.Person.Name)
            .ToList();
    }

    /// <summary>
    /// Die Kurzform, wenn einer am Tag den Dienst `heute` und dazu die Tour
    /// fährt: `heute`-Kürzel kommt zuerst, wenn er nicht später beginnt
    /// als die Tour. Ist `heute` selbst eine Tour, heißt die Kombination wie
    /// der Teildienst aus beiden, die frühere zuerst.
    /// </summary>
    public static string Kombination(DienstplanEinstellungen einstellungen,
        Schichtart heute, Tour tour)
    {
        // Null inputs give null, which Kandidaten treats as no usable combination.
        if (heute == null || tour == null) return null;

        if (heute.IstTour)
        {
            // zwei Touren heißt: die frühere zuerst, die spätere danach
            if (heute.TourTeile.Count != 1 || !string.IsNullOrWhiteSpace(heute.Beginn2))
                return null;
            // Only a shift made of exactly one route and without a second start gets this far. If
            // that route is not found, there is no combination.
            var vorher = einstellungen.FindeTour(heute.TourTeile[0]);
            if (vorher == null) return null;

            // If either start time cannot be read, the new route goes first. For example, earlier
            // route 06:00 and this route 11:00 give Teildienst(vorher, tour). Without a configured
            // Teildienst, the two codes are joined, e.g. "TA"+"TF" → "TATF".
            var vorherZuerst = Zeit.Lesen(vorher.Beginn, out var bVorher)
                && Zeit.Lesen(tour.Beginn, out var bJetzt) && bVorher <= bJetzt;
            return (vorherZuerst
                ? einstellungen.Teildienst(vorher, tour)
                : einstellungen.Teildienst(tour, vorher))?.Name
                ?? (vorherZuerst ? vorher.Kuerzel + tour.Kuerzel : tour.Kuerzel + vorher.Kuerzel);
        }

        // A split shift (second start) cannot take a route on top. A shift without a code uses its
        // name instead.
        if (!string.IsNullOrWhiteSpace(heute.Beginn2)) return null;
        var kuerzel = string.IsNullOrWhiteSpace(heute.Kuerzel) ? heute.Name : heute.Kuerzel;
        // With unreadable times the route comes first. For example, "VS" at 07:00 with route "TA"
        // at 13:00 gives "VS/TA".
        var frueher = Zeit.Lesen(heute.Beginn, out var b1)
            && Zeit.Lesen(tour.Beginn, out var b2) && b1 <= b2;
        return frueher ? $"{kuerzel}/{tour.Kuerzel}" : $"{tour.Kuerzel}/{kuerzel}";
    }

    /// <summary>
    /// Setzt den Kandidaten auf die Tour: in den Plan, andere Fahrer dieser
    /// Tour am Tag lösen sich von ihr.
    /// Fährt er am Tag schon einen Dienst, geht es nur zusammen: zwei
    /// Touren (Teildienste) oder Dienst + Tour (Doppeldienst). Die Schicht
    /// heißt dann wie die Kombination: „TA TF" bzw. „VS/TA".
    /// </summary>
    /// <param name="neueSchicht">
    /// Was danach im Plan stehen soll: die Kombination („VS/TA");
    /// leer heißt das Tourenkürzel.
    /// </param>
    public static string Zuteilen(Datenbestand daten, Tour tour, DateTime tag,
        Mitarbeiter person, string neueSchicht)
    {
        // Other drivers are found before the new entry is set. The chosen person is skipped by Id,
        // so their entry is simply overwritten with neueSchicht, which already holds their old
        // duty when combined.
        var index = new Planindex(daten);

        // Andere Fahrer dieser Tour am Tag lösen sich von ihr – sie behalten
        // nur den Rest ihres Dienstes („TA TF" → „TF", „VS/TA" → „VS") oder
        // werden frei.
        var andere = new List<string>();
        foreach (var alt in Fahrer(index, daten, tour, tag))
            if (alt.Id != person.Id) { TourEntfernen(index, alt, tag, tour.Kuerzel); andere.Add(alt.Name); }

        index.Setzen(person.Id, tag, string.IsNullOrWhiteSpace(neueSchicht)
            ? tour.Kuerzel : neueSchicht, false);

        // The weekday abbreviation in the text follows the current culture.
        var text = $"{tour.Kuerzel} am {tag:ddd dd.MM.}: {person.Name}";
        if (andere.Count > 0) text += " (statt " + string.Join(", ", andere) + ")";
        return text;
    }

    /// <summary>
    /// Tour am Tag freigeben: alle Fahrer lösen sich von ihr, was von ihrem
    /// Dienst übrig bleibt, bleibt stehen. Liefert die Zahl der Fahrer.
    /// </summary>
    public static int Freigeben(Datenbestand daten, Tour tour, DateTime tag)
    {
        var index = new Planindex(daten);
        var zahl = 0;
        // Fahrer builds the full list before the loop changes entries. The count includes drivers
        // whose entry gets deleted entirely.
        foreach (var m in Fahrer(index, daten, tour, tag))
        {
            TourEntfernen(index, m, tag, tour.Kuerzel);
            zahl++;
        }
        return zahl;
    }

    /// <summary>
    /// Entfernt die Tour aus dem Tagesdienst: bleibt ein Dienst übrig, steht
    /// er danach im Plan, sonst wird der Eintrag gelöscht.
    /// </summary>
    private static void TourEntfernen(Planindex index, Mitarbeiter m,
        DateTime tag, string kuerzel)
    {
        var eintrag = index.Eintrag(m.Id, tag);
        // Without a plan entry there is nothing to strip.
        if (eintrag == null) return;

        var rest = Rest(index.Einstellungen, eintrag.Schicht, kuerzel);
        // If nothing of the shift remains, the entry is deleted; otherwise the remaining duty
        // replaces it.
        if (string.IsNullOrWhiteSpace(rest)) index.Entfernen(m.Id, tag);
        else index.Setzen(m.Id, tag, rest, false);
    }

    /// <summary>
    /// Was von einer Schicht bleibt, wenn aus ihr eine Tour entfernt wird.
    /// Getrennte Teile („VS/TA", „TA TF"): der eine übrige Teil; sonst das
    /// Kürzel vorn oder hinten abgeschnitten („TATF"). Nur ein bekannter
    /// Dienst bleibt, sonst leer.
    /// </summary>
    public static string Rest(DienstplanEinstellungen einstellungen,
        string schicht, string kuerzel)
    {
        // A null shift counts as empty. A shift equal to the code leaves nothing.
        var text = (schicht ?? "").Trim();
        if (string.Equals(text, kuerzel, StringComparison.OrdinalIgnoreCase)) return "";
        string rest = null;

        // Example: "VS/TA" without "TA" leaves ["VS"], so the rest is "VS". If two or more parts
        // remain, the rest stays null and the result is empty.
        var teile = new[] { '/', '+', ' ' };
        if (text.IndexOfAny(teile) >= 0)
        {
            var restTeile = text.Split(teile, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => !string.Equals(t, kuerzel, StringComparison.OrdinalIgnoreCase)).ToList();
            if (restTeile.Count == 1) rest = restTeile[0];
        }
        else if (text.StartsWith(kuerzel, StringComparison.OrdinalIgnoreCase))
            rest = text.Substring(kuerzel.Length);
        else if (text.EndsWith(kuerzel, StringComparison.OrdinalIgnoreCase))
            rest = text.Substring(0, text.Length - kuerzel.Length);

        if (string.IsNullOrWhiteSpace(rest)) return "";
        // The rest is looked up as a shift type, then by code or key, and must be a duty. The
        // shift's name is returned when it has one, so the written text may differ from the rest.
        var art = einstellungen.Art(rest)
            ?? einstellungen.Schichtarten.FirstOrDefault(x =>
                 string.Equals(x.Kuerzel, rest, StringComparison.OrdinalIgnoreCase)
                 || string.Equals(x.Taste, rest, StringComparison.OrdinalIgnoreCase));
        if (art == null || !art.IstDienst) return "";
        return string.IsNullOrWhiteSpace(art.Name) ? rest : art.Name;
    }

    /// <summary>
    /// Die Woche durchspielen, Tour für Tour: wo eine Tour fährt und noch
    /// niemand darauf steht, wird der erste mögliche Kandidat ohne Hinweis
    /// und ohne Doppeldienst gesetzt – mit Rolle an der Tour oder im Dienst
    /// ohne Tour. Gibt es niemanden, bleibt die Lücke.
    /// </summary>
    public static List<string> WocheFuellen(Datenbestand daten, DateTime montag,
        IEnumerable<Tour> touren)
    {
        var ergebnis = new List<string>();
        // Inactive routes, null routes and routes without a code are dropped. Within one Lage, for
        // example, "TA" comes before "TAF", and equal lengths sort alphabetically.
        var liste = touren.Where(t => t != null && t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel))
            // nach Lage, dann kürzere Kürzel zuerst
            .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage))
            .ThenBy(t => t.Kuerzel.Length)
            .ThenBy(t => t.Kuerzel)
            .ToList();

        // Seven days, starting at the date part of montag.
        for (int tag = 0; tag < 7; tag++)
        {
            var datum = montag.Date.AddDays(tag);
            foreach (var tour in liste)
            {
                // Each route gets a fresh Planindex built from daten, just as Kandidaten and
                // Zuteilen do.
                var index = new Planindex(daten);
                var faehrt = index.Einstellungen.FaehrtAm(tour, datum,
                    Feiertage.Ist(datum, index.Bundesland));
                if (!faehrt) continue;
                // A route that already has anyone on it is skipped, even if that driver is absent.
                if (Fahrer(index, daten, tour, datum).Count > 0) continue;

                // Kandidaten is already sorted, so the first match is the best-ranked plain
                // option. A possible candidate with role Keine who is not already in a duty
                // without a route is passed over.
                var kandidat = Kandidaten(daten, tour, datum)
                    .FirstOrDefault(x => x.Moeglich && !x.MitHinweis && !x.Doppeldienst
                        && (x.Rolle != BesetzungRolle.Keine || x.ImDienstOhneTour));
                if (kandidat == null) continue;
                ergebnis.Add(Zuteilen(daten, tour, datum, kandidat.Person, kandidat.NeueSchicht));
            }
        }
        // Only assignments are reported; routes left open add no text.
        return ergebnis;
    }
}
