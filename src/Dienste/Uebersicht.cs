/*
 * Builds everything the start page shows in one pass over a Datenbestand at a given moment, and
 * returns it as a UebersichtDaten. Berechnen gathers hints from Pruefer, today's and tomorrow's
 * visits and shifts from Tourenplaner, rota gaps from Dienstplanpruefer and billing readiness from
 * Abrechnungspruefer, and turns each area into a Kennzahl tile whose Ziel tells the page which
 * view to open. The private helpers Fristen and AktenPruefen work on the same list of active
 * patients and add deadlines and missing file entries. The gesundheitsdaten flag is passed down so
 * that every part drops health content in the same way.
 */
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Die Startseite: was heute ansteht und was erledigt werden muss – ohne Durchklicken.
/// Gerechnet aus den vorhandenen Modulen. Was eine Kennzahl öffnet, hängt am Ergebnis:
/// so landet man immer dort, wo der Befund steht.
/// </summary>
public static class Uebersicht
{
    /// <summary>Wie weit nach vorn Fristen und Geburtstage auf die Startseite kommen.</summary>
    public const int FristTage = 14;

    /// <summary>
    /// Caps the Wichtigste list. Hints beyond the cap are only counted, in WeitereHinweise.
    /// </summary>
    private const int MaxHinweise = 8;
    /// <summary>
    /// Caps the deadline list in the same way, with the rest counted in WeitereFristen.
    /// </summary>
    private const int MaxFristen = 12;

    /// <param name="gesundheitsdaten">
    /// Ob diese Anmeldung die Gesundheitsangaben sehen darf. Ohne Recht fallen Hinweise aus den
    /// Gesundheitsreitern weg (außer sie betreffen den Tourenplan), ebenso Evaluationsfristen
    /// und die gesundheitsbezogenen offenen Punkte in den Akten.
    /// </param>
    public static UebersichtDaten Berechnen(Datenbestand daten, DateTime jetzt,
        bool gesundheitsdaten = true, bool abrechnung = true, string name = "")
    {
        // All day comparisons use the date alone. The full time is kept for Stand, the greeting
        // and the Unterwegs list.
        var heute = jetzt.Date;
        var ergebnis = new UebersichtDaten { Stand = jetzt, Gruss = Gruss(jetzt, name) };
        // Only active patients feed the tiles, interruptions, deadlines and file checks.
        var aktive = daten.Patienten.Where(p => p.Aktiv).ToList();
        var hinweise = Pruefer.PruefeAlle(daten, heute);
        // The filter runs before counting, so the hint tile and the hint list only count what this
        // login may see.
        if (!gesundheitsdaten)
            hinweise = hinweise.Where(h => h.Tourenplan
                || !Pruefer.GesundheitsReiter.Contains(h.Bereich)).ToList();

        var dringend = hinweise.Count(h => h.Stufe == Dringlichkeit.Dringend);
        var wichtig = hinweise.Count(h => h.Stufe == Dringlichkeit.Wichtig);
        // Info is the remainder, so any level other than Dringend and Wichtig counts here. For
        // example, 10 hints with 2 urgent and 3 important give 5 Info.
        var info = hinweise.Count - dringend - wichtig;

        // The hints keep the order Pruefer returns and exclude Info. With 11 such hints, 8 are
        // shown and WeitereHinweise is 3.
        var ohneInfo = hinweise.Where(h => h.Stufe != Dringlichkeit.Info).ToList();
        ergebnis.Wichtigste = ohneInfo.Take(MaxHinweise).ToList();
        ergebnis.WeitereHinweise = Math.Max(0, ohneInfo.Count - MaxHinweise);

        // ---------------- Was heute ansteht ----------------
        // Ausgefallene Einsätze zählen nicht.
        var heutigeEinsaetze = Tourenplaner.Plane(daten, heute).Where(e => e.Status != EinsatzStatus.FaelltAus).ToList();
        // Unterwegs gets the list without cancelled visits and the exact time, not just the date.
        ergebnis.Unterwegs = UnterwegsListe.Berechnen(daten, heutigeEinsaetze, jetzt);
        var erledigt = heutigeEinsaetze.Count(e => e.IstErledigt);
        // A visit counts as lacking staff only while its status is Offen and it is not done. As
        // soon as one exists, the tile turns red and shows this count instead of the remaining
        // visits.
        var ohneMitarbeiter = heutigeEinsaetze.Count(e => e.Status == EinsatzStatus.Offen && !e.IstErledigt);
        ergebnis.Kennzahlen.Add(new Kennzahl
        {
            Titel = "Einsätze heute",
            Symbol = "\uE707",
            Wert = heutigeEinsaetze.Count.ToString(),
            Text = ohneMitarbeiter > 0
                ? $"{erledigt} erledigt · {ohneMitarbeiter} ohne Mitarbeiter"
                : $"{erledigt} erledigt · {heutigeEinsaetze.Count - erledigt} noch offen",
            Farbe = ohneMitarbeiter > 0 ? HinweisFarben.Rot : HinweisFarben.Gruen,
            Ziel = UebersichtZiel.TourenplanHeute,
        });

        // Tomorrow's full plan is kept so that cancellations can be counted. For example, 12
        // planned visits with 2 FaelltAus give Wert 10 and durch 2. The cancellation count appears
        // in the text only when every visit has staff.
        var morgenAlle = Tourenplaner.Plane(daten, heute.AddDays(1));
        var morgen = morgenAlle.Where(e => e.Status != EinsatzStatus.FaelltAus).ToList();
        var morgenOffen = morgen.Count(e => e.Status == EinsatzStatus.Offen);
        var umgeplant = morgen.Count(e => e.Status == EinsatzStatus.Umgeplant || e.Status == EinsatzStatus.Verschoben);
        var durch = morgenAlle.Count - morgen.Count;
        ergebnis.Kennzahlen.Add(new Kennzahl
        {
            Titel = "Einsätze morgen",
            Symbol = "\uE787",
            Wert = morgen.Count.ToString(),
            Text = morgenOffen > 0 ? $"{morgenOffen} ohne Mitarbeiter · {umgeplant} umgeplant"
                 : $"alle zugeteilt · {umgeplant} umgeplant · {durch} fallen aus",
            Farbe = morgenOffen > 0 ? HinweisFarben.Rot : umgeplant > 0 ? HinweisFarben.Orange : HinweisFarben.Gruen,
            Ziel = UebersichtZiel.TourenplanMorgen,
        });

        // The colour follows the highest level present: red for any urgent hint, orange for
        // important ones only, otherwise green.
        ergebnis.Kennzahlen.Add(new Kennzahl
        {
            Titel = "Dringende Hinweise",
            Symbol = "\uE7BA",
            Wert = dringend.ToString(),
            Text = $"{wichtig} wichtig · {info} Info",
            Farbe = dringend > 0 ? HinweisFarben.Rot : wichtig > 0 ? HinweisFarben.Orange : HinweisFarben.Gruen,
            Ziel = UebersichtZiel.Hinweise,
        });

        // Aufgeschlüsselt: „8 in Versorgung" sagt nicht, welche Versorgungsart.
        var nachArt = Listen.Versorgungsarten
            .Select(art => (art, Anzahl: aktive.Count(p => p.Versorgungsart == art)))
            .Where(x => x.Anzahl > 0)
            .Select(x => $"{x.Anzahl} {Kurz(x.art)}");

        // nachArt is evaluated lazily inside string.Join and lists only care types from
        // Listen.Versorgungsarten that have patients. Patients with another type still count in
        // Wert but are missing from the text.
        ergebnis.Kennzahlen.Add(new Kennzahl
        {
            Titel = "Patienten in Versorgung",
            Symbol = "\uE716",
            Wert = aktive.Count.ToString(),
            Text = aktive.Count == 0 ? "noch keine" : string.Join(" · ", nachArt),
            Farbe = HinweisFarben.Blau,
            Ziel = UebersichtZiel.Patienten,
        });

        // ---------------- Besetzung ----------------
        var schichtenHeute = Tourenplaner.SchichtenAmTag(daten, heute);
        // Only active staff are considered. Sorting by name orders the absence list the same way.
        var mitarbeiter = daten.Mitarbeiter.Where(m => m.Aktiv).ToList();
        var imDienst = 0;
        var frei = 0;
        foreach (var m in mitarbeiter.OrderBy(m => m.Name))
        {
            // Eine Fehlzeit geht der Schicht vor. Eine freie Schicht zählt als frei,
            // eine andere Abwesenheitsschicht wird selbst zum Grund.
            var grund = m.IstAbwesend(heute) ? m.AbwesenheitsGrund(heute) : null;
            // A shift is looked up only when no recorded absence applies. If the shift counts as
            // absence, a free shift is tallied and skipped. Any other absence shift uses its own
            // value as the reason text.
            if (grund == null && schichtenHeute.TryGetValue(m.Id, out var dienst) && Schichten.IstAbwesend(daten, dienst))
            {
                if (Schichten.IstFrei(daten, dienst)) { frei++; continue; }
                grund = dienst;
            }
            // Without a reason, a person counts as on duty only if they have a shift today. Staff
            // without a shift count neither as on duty nor as free.
            if (grund == null)
            {
                if (schichtenHeute.ContainsKey(m.Id)) imDienst++;
                continue;
            }
            // The end date comes from the first absence record valid today. An absence that only
            // stems from the shift has none, so no end is shown.
            var bis = m.Fehlzeiten?.FirstOrDefault(f => f.Gilt(heute));
            // The end is shown only if it lies after today. For example, today is 18.03. and Bis
            // is 20.03., which gives " bis 20.03.".
            var bisText = bis is { Bis.Date: var tag } && tag > heute ? $" bis {tag:dd.MM.}" : "";
            ergebnis.MitarbeiterAbwesend.Add(new AbwesendEintrag
            {
                Name = m.Name,
                Text = (string.IsNullOrWhiteSpace(grund) ? "abwesend" : grund) + bisText,
            });
        }
        // Rota gaps cover seven days, from today through today plus six.
        var luecken = Dienstplanpruefer.Luecken(daten, heute, heute.AddDays(6));
        var mitSchichten = schichtenHeute.Count > 0;
        var abwesendText = ergebnis.MitarbeiterAbwesend.Count == 0
            ? "niemand krank oder im Urlaub"
            : string.Join(" · ", ergebnis.MitarbeiterAbwesend.Select(a => Vorname(a.Name) + ": " + a.Text));
        // Without gaps, "alles besetzt" is shown only when shifts exist today. With gaps, the
        // first entry of the returned list is named.
        var lueckenText = luecken.Count == 0 ? mitSchichten ? " · Dienstplan 7 Tage: alles besetzt" : ""
            : $" · Dienstplan: {luecken.Count} Lücke(n) in 7 Tagen, zuerst {luecken[0].Datum:ddd dd.MM.} {luecken[0].Schicht}";
        ergebnis.DienstplanLuecken = luecken;
        // When shifts exist, Wert counts staff on duty. Otherwise it is active staff minus absent
        // staff. Gaps outrank absences: red comes before orange.
        ergebnis.Kennzahlen.Add(new Kennzahl
        {
            Titel = mitSchichten ? "Mitarbeiter heute im Dienst" : "Mitarbeiter heute da",
            Symbol = "\uE77B",
            Wert = mitSchichten ? $"{imDienst} im Dienst" : $"{mitarbeiter.Count - ergebnis.MitarbeiterAbwesend.Count} von {mitarbeiter.Count}",
            Text = (mitSchichten ? $"{frei} frei · " : "") + abwesendText + lueckenText,
            Farbe = luecken.Count > 0 ? HinweisFarben.Rot
                  : ergebnis.MitarbeiterAbwesend.Count > 0 ? HinweisFarben.Orange : HinweisFarben.Gruen,
            Ziel = UebersichtZiel.Dienstplan,
        });

        // ---------------- Abrechnung ----------------
        if (abrechnung)
        {
            // Bis zum 10. gilt noch der Vormonat: der laufende Monat ist noch nicht gefahren.
            var startMonat = new DateTime(heute.Year, heute.Month, 1);
            // Example: on 7 May the check covers April, and from 11 May it covers May.
            if (heute.Day <= 10)
                startMonat = startMonat.AddMonths(-1);
            var abrechnungPruefung = Abrechnungspruefer.Pruefe(daten, startMonat);
            // A patient is ready when their entry has no problems. With no entries the tile reads
            // "0 von 0", "alle bereit" and turns green.
            var bereit = abrechnungPruefung.Count(z => z.ProblemAnzahl == 0);
            var offeneRechnungen = daten.Rechnungen.Where(r => r.IstOffen).ToList();
            // Open invoices are counted across all invoices, not just the checked month.
            var offeneText = offeneRechnungen.Count == 0 ? ""
                : $" · {offeneRechnungen.Count} Rechnung(en) offen ({Geld.Text(offeneRechnungen.Sum(r => r.Betrag))})";
            ergebnis.Kennzahlen.Add(new Kennzahl
            {
                Titel = $"Abrechnung {startMonat:MMMM}",
                Symbol = "\uE8C7",
                Wert = $"{bereit} von {abrechnungPruefung.Count}",
                Text = (abrechnungPruefung.Count == bereit ? "alle bereit" : $"{abrechnungPruefung.Count - bereit} Patient(en) bitte prüfen") + offeneText,
                Farbe = abrechnungPruefung.Count == bereit ? HinweisFarben.Gruen : HinweisFarben.Orange,
                Ziel = UebersichtZiel.Abrechnung,
            });
        }

        // ---------------- Versorgungs-Unterbrechungen ----------------
        // Wer heute nicht versorgt wird, steht mit Grund und Dauer auf der Startseite.
        foreach (var p in aktive.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname))
        {
            // Only the first absence valid today is used, so each patient appears at most once.
            var ab = p.Abwesenheiten?.FirstOrDefault(a => a.GiltAmTag(heute));
            if (ab == null) continue;
            // An absence with times shows today's hours. A multi-day absence ending after today
            // shows its end date, and anything else shows "heute".
            var bis = ab.ZeitVon.HasValue && ab.ZeitBis.HasValue ? $"heute {Zeit.Text(ab.ZeitVon.Value)}–{Zeit.Text(ab.ZeitBis.Value)} Uhr"
                    : ab.Bis.Date > heute ? $"bis {ab.Bis:dd.MM.}" : "heute";
            ergebnis.PatientenAbwesend.Add(new AbwesendEintrag
            {
                Name = p.Anzeigename,
                Text = ab.Grund + " – " + bis,
                Patient = p,
            });
        }

        // ---------------- Fristen ----------------
        var fristen = Fristen(aktive, heute, gesundheitsdaten);
        // The list is already sorted, so the nearest twelve deadlines are kept.
        ergebnis.Fristen = fristen.Take(MaxFristen).ToList();
        ergebnis.WeitereFristen = Math.Max(0, fristen.Count - MaxFristen);

        // ---------------- Offen in den Akten ----------------
        AktenPruefen(ergebnis, aktive, heute, gesundheitsdaten);

        // ---------------- Sicherung ----------------
        ergebnis.SicherungText = Sicherungsdienst.Zustand(daten.Sicherung, out var veraltet);
        // Zustand reports through its out parameter whether the backup is out of date, and this
        // flags the warning.
        ergebnis.SicherungWarnung = veraltet;

        return ergebnis;
    }

    /// <summary>Fristen aus dem, was schon dasteht: auslaufende Verordnungen, fällige
    /// Evaluationen, Abwesenheiten mit ihrem Ende, und Geburtstage.</summary>
    private static List<FristEintrag> Fristen(List<Patient> aktive, DateTime heute, bool gesundheitsdaten)
    {
        // The window runs FristTage ahead. For example, 1 March gives a limit of 15 March.
        var bis = heute.AddDays(FristTage);
        var fristen = new List<FristEintrag>();
        foreach (var p in aktive)
        {
            // Verordnungen je Leistung: auslaufende und seit bis zu 7 Tagen ausgelaufene.
            // Gibt es für dieselbe Leistung schon eine anschließende Verordnung, entfällt
            // die Meldung.
            foreach (var v in p.Verordnungen.Where(v => v.Bis.HasValue))
            {
                var datum = v.Bis.Value.Date;
                // Prescriptions that ended up to seven days ago stay listed, so an expiry just
                // missed is still shown.
                if (datum < heute.AddDays(-7) || datum > bis) continue;
                // A prescription counts as replaced when another one for the same service
                // (trimmed, case-insensitive) ends later or has no end, and starts no later than
                // the day after. For example, one ending 10.03. is replaced by one from 11.03.,
                // but not by one from 12.03.
                var ersetztVon = p.Verordnungen.Any(andere => !ReferenceEquals(andere, v)
                    && (!andere.Bis.HasValue || andere.Bis.Value.Date > datum)
                    && (!andere.Von.HasValue || andere.Von.Value.Date <= datum.AddDays(1))
                    && string.Equals((andere.Leistung ?? "").Trim(), (v.Leistung ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                if (ersetztVon) continue;
                var abgelaufen = datum < heute;
                fristen.Add(new FristEintrag
                {
                    Datum = datum,
                    Titel = abgelaufen ? "Verordnung abgelaufen" : "Verordnung endet",
                    Text = Leer(v.Leistung, v.Art) + (string.IsNullOrWhiteSpace(v.Arzt) ? "" : " · Folgeverordnung bei " + v.Arzt.Trim()),
                    Patient = p,
                    Bereich = Pruefer.ReiterVerordnungen,
                    Farbe = abgelaufen || datum <= heute.AddDays(3) ? HinweisFarben.Rot : HinweisFarben.Orange,
                });
            }

            var evaluation = p.Pflegeplanung?.NaechsteEvaluation;
            // Evaluations are listed only with health rights, from 60 days overdue up to the
            // window limit.
            if (gesundheitsdaten && evaluation.HasValue && evaluation.Value.Date <= bis && evaluation.Value.Date >= heute.AddDays(-60))
            {
                var ueberfaellig = evaluation.Value.Date < heute;
                fristen.Add(new FristEintrag
                {
                    Datum = evaluation.Value.Date,
                    Titel = ueberfaellig ? "Evaluation überfällig" : "Evaluation Pflegeplanung",
                    Text = "SIS und Maßnahmenplan prüfen",
                    Patient = p,
                    Bereich = Pruefer.ReiterPflegeplanung,
                    Farbe = ueberfaellig ? HinweisFarben.Rot : HinweisFarben.Orange,
                });
            }

            // Abwesenheiten: Beginn und Rückkehr.
            foreach (var a in p.Abwesenheiten)
            {
                // The start of an absence is listed only if it lies after today and within the
                // window.
                if (a.Von.Date > heute && a.Von.Date <= bis)
                    fristen.Add(new FristEintrag
                    {
                        Datum = a.Von.Date,
                        Titel = "Abwesend: " + Leer(a.Grund, "abwesend"),
                        Text = "bis " + a.Bis.ToString("dd.MM.") + " – Einsätze fallen automatisch aus",
                        Patient = p,
                        Bereich = Pruefer.ReiterAbwesenheiten,
                        Farbe = HinweisFarben.Blau,
                    });
                // Return is the day after Bis. Absences with times are left out because they are
                // not multi-day.
                var rueckkehr = a.Bis.Date.AddDays(1);
                // Eine Abwesenheit mit Uhrzeiten ist keine mehrtägige Abwesenheit:
                // ihre Rückkehr gehört nicht auf die Fristliste.
                if (a.ZeitVon == null && rueckkehr > heute && rueckkehr <= bis && a.Von.Date <= heute.AddDays(FristTage))
                {
                    // Nach dem Krankenhaus müssen Entlassbrief und Medikamente geprüft werden.
                    var zusatz = string.Equals(a.Grund, "Krankenhaus", StringComparison.OrdinalIgnoreCase)
                        ? " – Entlassbrief und Medikamente prüfen" : "";
                    fristen.Add(new FristEintrag
                    {
                        Datum = rueckkehr,
                        Titel = "Rückkehr (" + Leer(a.Grund, "abwesend") + ")",
                        Text = "Einsätze laufen wieder an" + zusatz,
                        Patient = p,
                        Bereich = Pruefer.ReiterAbwesenheiten,
                        Farbe = HinweisFarben.Blau,
                    });
                }
            }

            // The year loop covers a window that crosses New Year. From 25 Dec, for example, both
            // the current and the next year are checked. A birthday on 29 February gets no entry
            // in years that are not leap years.
            if (p.Geburtsdatum is { } geburtstag)
            {
                var tag = geburtstag.Date;
                for (var jahr = heute.Year; jahr <= bis.Year; jahr++)
                {
                    if (tag.Month == 2 && tag.Day == 29 && !DateTime.IsLeapYear(jahr)) continue;
                    var datum = new DateTime(jahr, tag.Month, tag.Day);
                    if (datum < heute || datum > bis) continue;
                    fristen.Add(new FristEintrag
                    {
                        Datum = datum,
                        Titel = "Geburtstag",
                        Text = $"wird {jahr - tag.Year} Jahre",
                        Patient = p,
                        Bereich = Pruefer.ReiterStammdaten,
                        Farbe = HinweisFarben.Gruen,
                    });
                }
            }
        }
        // DatumText is filled in only once every deadline has been collected.
        foreach (var f in fristen)
            f.DatumText = DatumText(f.Datum, heute);
        // Sorted by date, then by patient name, so the cap in Berechnen keeps the nearest dates.
        return fristen.OrderBy(f => f.Datum).ThenBy(f => f.PatientName).ToList();
    }

    /// <summary>
    /// Was in den Akten fehlt: wo fehlt was, und bei wie vielen Patienten.
    /// </summary>
    private static void AktenPruefen(UebersichtDaten ergebnis, List<Patient> aktive, DateTime heute, bool gesundheitsdaten)
    {
        // The order of this list must match the checks in fehlt, because both are paired by
        // index.
        var offen = new List<OffenerPunkt>
        {
            new() { Titel = "Versichertennummer fehlt", Bereich = Pruefer.ReiterStammdaten },
            new() { Titel = "Krankenkasse fehlt", Bereich = Pruefer.ReiterStammdaten },
            new() { Titel = "kein Notfallkontakt", Bereich = Pruefer.ReiterKontakte },
            new() { Titel = "Hausarzt fehlt", Bereich = Pruefer.ReiterStammdaten },
            new() { Titel = "Allergien nicht erfasst", Bereich = Pruefer.ReiterDiagnosen, Gesundheit = true },
            new() { Titel = "keine Pflegeplanung (SIS)", Bereich = Pruefer.ReiterPflegeplanung, Gesundheit = true },
            new() { Titel = "Evaluation überfällig", Bereich = Pruefer.ReiterPflegeplanung, Gesundheit = true },
        };
        var vollstaendig = 0;
        foreach (var p in aktive.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname))
        {
            // Each entry is true when that item is missing for the patient.
            var fehlt = new[]
            {
                string.IsNullOrWhiteSpace(p.Versichertennummer),
                string.IsNullOrWhiteSpace(p.Krankenkasse),
                !p.Kontakte.Any(k => k.Notfallkontakt),
                string.IsNullOrWhiteSpace(p.HausarztName),
                string.IsNullOrWhiteSpace(p.Allergien),
                p.Pflegeplanung == null || p.Pflegeplanung.IstLeer,
                p.Pflegeplanung is { IstLeer: false, NaechsteEvaluation: { } ev } && ev.Date < heute,
            };
            // Gesundheitsthemen zählen ohne Recht auf Gesundheitsdaten nicht mit.
            var nichtsFehlt = true;
            for (var i = 0; i < offen.Count; i++)
            {
                if (offen[i].Gesundheit && !gesundheitsdaten) continue;
                if (!fehlt[i]) continue;
                offen[i].Patienten.Add(p);
                nichtsFehlt = false;
            }
            if (nichtsFehlt) vollstaendig++;
        }
        ergebnis.AktenGesamt = aktive.Count;
        ergebnis.AktenVollstaendig = vollstaendig;
        // Only points with at least one patient are kept, ordered by Anzahl, highest first.
        ergebnis.OffenePunkte = offen.Where(x => x.Anzahl > 0).OrderByDescending(x => x.Anzahl).ToList();
    }

    private static string Gruss(DateTime jetzt, string name)
    {
        // Before 11 it is morning, from 11 to before 18 it is day, and from 18 on it is evening.
        var begruessung = jetzt.Hour < 11 ? "Guten Morgen" : jetzt.Hour < 18 ? "Guten Tag" : "Guten Abend";
        var vorname = Vorname(name);
        return string.IsNullOrWhiteSpace(vorname) ? begruessung : begruessung + ", " + vorname;
    }

    private static string Vorname(string name)
    {
        // The first name is the text before the first space. "Anna Berg" gives "Anna", and null
        // gives an empty string, which leaves the plain greeting. Trimming first makes sure a
        // leading space does not produce an empty result.
        var trimmed = (name ?? "").Trim();
        var leerzeichen = trimmed.IndexOf(' ');
        return leerzeichen > 0 ? trimmed[..leerzeichen] : trimmed;
    }

    /// <summary>
    /// Care types not listed here pass through unchanged.
    /// </summary>
    private static string Kurz(string versorgungsart) => versorgungsart switch
    {
        "Ambulant" => "ambulant",
        "Stationär" => "stationär",
        "Tagespflege" => "Tagespflege",
        "24-Stunden-Pflege" => "rund um die Uhr",
        _ => versorgungsart,
    };

    public static string DatumText(DateTime datum, DateTime heute)
    {
        // Only whole days count. Past dates read "seit", and two or more days ahead show weekday
        // and date.
        var tage = (datum.Date - heute.Date).Days;
        if (tage < 0) return "seit " + datum.ToString("dd.MM.");
        if (tage == 0) return "heute";
        if (tage == 1) return "morgen";
        return datum.ToString("ddd dd.MM.");
    }

    /// <summary>
    /// Returns the trimmed text, or the replacement when the text is null, empty or only
    /// whitespace.
    /// </summary>
    private static string Leer(string? text, string ersatz) => string.IsNullOrWhiteSpace(text) ? ersatz : text.Trim();
}
