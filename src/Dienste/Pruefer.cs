/*
 * Builds the shared list of warnings from the whole data set. PruefeAlle runs the per-patient
 * checks for every active patient and stores each patient's count of non-Info warnings on that
 * patient. It then appends the tour, phone-message and logbook checks and sorts the combined
 * result. PruefePatient chains the record checks (absences, prescriptions, completeness, care
 * plan, wounds) and the trend checks of VerlaufsPruefer into one list; the private record checks
 * append to the list passed in. BetroffeneEinsaetze expands recurring visit times over a date
 * range and feeds the absence check. The warnings built here carry a severity, mostly a date, and
 * often a tab index the UI can jump to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    /// <summary>
    /// Prüft die Patientenakten auf Dinge, die ablaufen oder fehlen, und macht daraus
    /// eine gemeinsame Hinweisliste für die Übersicht und die Wochenliste.
    ///
    /// So schnell wie möglich und ohne Rätselraten: Jeder Hinweis sagt, worum es geht,
    /// wie dringend es ist und bringt auf Wunsch direkt zu der richtigen Stelle.
    /// </summary>
    public static class Pruefer
    {
        /// <summary>Nach dieser vielen Tagen gilt etwas als „bald fällig".</summary>
        public const int Vorschautage = 14;

        // Reiter, zu denen die Hinweise springen (müssen zur Reihenfolge in MainWindow.xaml passen).
        public const int ReiterStammdaten = 0;
        /// <summary>
        /// The indices run consecutively from 0. The checks store them in Hinweis.Bereich, and
        /// GesundheitsReiter at the end groups a subset of them.
        /// </summary>
        public const int ReiterKontakte = 1;
        public const int ReiterDiagnosen = 2;
        public const int ReiterMedikamente = 3;
        public const int ReiterVitalwerte = 4;
        public const int ReiterVerordnungen = 5;
        public const int ReiterBesuchszeiten = 6;
        public const int ReiterAbwesenheiten = 7;
        public const int ReiterBerichte = 8;
        public const int ReiterPflegeplanung = 9;
        public const int ReiterWunden = 10;

        /// <summary>Alle Hinweise über alle Patienten, mit den dringenden zuerst.</summary>
        public static List<Hinweis> PruefeAlle(Datenbestand daten, DateTime heute)
        {
            var liste = new List<Hinweis>();

            foreach (var patient in daten.Patienten)
            {
                // An inactive patient gets an empty list rather than being skipped, so its
                // HinweisAnzahl is reset to 0 instead of keeping an older count.
                var hinweise = patient.Aktiv
                    ? PruefePatient(patient, heute, daten.Grenzwerte)
                    : new List<Hinweis>();

                // Info entries do not count toward the marker. Example: three warnings, one of
                // them Info, give 2.
                patient.HinweisAnzahl = hinweise.Count(h => h.Stufe != Dringlichkeit.Info);
                liste.AddRange(hinweise);
            }

            // These checks belong to no single patient record, so they run once for the whole data
            // set, with the time of day stripped from today.
            liste.AddRange(PruefeTouren(daten, heute.Date));
            liste.AddRange(PruefeHandy(daten, heute.Date));
            liste.AddRange(PruefeFahrtenbuch(daten, heute.Date));

            // Sorts by the numeric order of Dringlichkeit, then by date. Undated warnings are
            // mapped to DateTime.MaxValue, so they come after the dated ones of the same severity;
            // the patient name breaks the remaining ties.
            return liste.OrderBy(h => h.Stufe).ThenBy(h => h.Datum ?? DateTime.MaxValue)
                        .ThenBy(h => h.PatientName).ToList();
        }

        /// <summary>
        /// Alle Hinweise zu einem einzelnen Patienten
        /// (z. B. in der Patientenliste, die Markierung am Namen).
        /// </summary>
        public static List<Hinweis> PruefePatient(Patient patient, DateTime heute,
                                                  System.Collections.Generic.IList<Grenzwert> grenzwerte = null)
        {
            // Truncating to the date makes every day difference in the checks a whole number,
            // whatever time of day the caller passes.
            heute = heute.Date;
            var liste = new List<Hinweis>();

            PruefeAbwesenheiten(patient, heute, liste);
            PruefeVerordnungen(patient, heute, liste);
            PruefeVollstaendigkeit(patient, heute, liste);
            PruefePflegeplanung(patient, heute, liste);
            PruefeWunden(patient, heute, liste);
            // Without thresholds from the caller, the default rules are used. PruefeAlle passes
            // daten.Grenzwerte, so a null there falls back here as well.
            liste.AddRange(VerlaufsPruefer.Pruefe(patient, heute, grenzwerte ?? Grenzwertregeln.Standard()));

            return liste;
        }

        /// <summary>
        /// Wer rechnerisch von einer Abwesenheit betroffen wäre – für die Rückfrage beim
        /// Eintragen und für den Hinweis in der Liste. Mit Uhrzeiten nur die Einsätze in dieser Zeitspanne.
        /// </summary>
        public static List<Einsatz> BetroffeneEinsaetze(Patient patient, DateTime von, DateTime bis,
                                                        TimeSpan? zeitVon = null, TimeSpan? zeitBis = null)
        {
            var liste = new List<Einsatz>();
            // A null patient or a reversed range yields an empty list instead of an exception.
            if (patient == null || bis.Date < von.Date) return liste;

            var ende = bis.Date;
            // Caps the loop at 367 days, from von through von+366. Example: from 1 March to three
            // years later, only the first 367 days are expanded.
            if ((ende - von.Date).TotalDays > 366) ende = von.Date.AddDays(366);

            // The time filter applies only when both times are given; a single time alone counts
            // as a whole-day absence.
            bool mitUhrzeit = zeitVon.HasValue && zeitBis.HasValue;
            // Visits are sorted by start time, and the outer loop walks day by day. The result is
            // therefore chronological, which PruefeAbwesenheiten relies on when it takes element 0
            // as the earliest.
            var zeiten = patient.Besuchszeiten.OrderBy(b => b.Startzeit).ToList();

            for (var tag = von.Date; tag <= ende; tag = tag.AddDays(1))
                foreach (var besuch in zeiten)
                    if (besuch.GiltAm(tag.DayOfWeek))
                    {
                        if (mitUhrzeit)
                        {
                            // Einsätze, die die Zeitspanne gar nicht berühren,
                            // sind nicht betroffen.
                            var start = besuch.Startzeit;
                            // The duration counts as at least one minute, so a visit with zero or
                            // negative length still occupies its start minute and can overlap.
                            var ende2 = start + TimeSpan.FromMinutes(Math.Max(1, besuch.DauerMinuten));
                            // Half-open overlap test. Example: a visit 8:00–8:30 against an
                            // absence 8:30–10:00 gives ende2 8:30 <= zeitVon 8:30, so it is
                            // skipped; a visit at 9:00 is affected.
                            if (start >= zeitBis.Value || ende2 <= zeitVon.Value)
                                continue;
                        }

                        // One Einsatz is produced per matching day and visit, so a weekly visit
                        // over two weeks appears twice.
                        liste.Add(new Einsatz { Datum = tag, Besuch = besuch });
                    }

            return liste;
        }

        // ------------------------------------------------------------------
        //  Prüfungen, die sich auf eine einzelne Akte berufen
        // ------------------------------------------------------------------
        private static void PruefeAbwesenheiten(Patient patient, DateTime heute, List<Hinweis> liste)
        {
            // Die Tourenplanung schaut 14 Tage voraus – die Hinweise stehen denselben Tagen zu.
            var letzterTag = heute.AddDays(13);

            // Keeps only absences that overlap the 14-day window from today through today+13,
            // ordered by their start.
            foreach (var a in patient.Abwesenheiten
                                     .Where(x => x.Bis.Date >= heute && x.Von.Date <= letzterTag)
                                     .OrderBy(x => x.Von))
            {
                // Clamps the absence to the window. Example: an absence from three days ago to 20
                // days ahead is checked for today through today+13 only.
                var vonDatum = a.Von.Date < heute ? heute : a.Von.Date;
                var bisDatum = a.Bis.Date > letzterTag ? letzterTag : a.Bis.Date;
                // The wording below treats an absence as partial-day as soon as ZeitBis is set.
                bool mitUhrzeit = a.ZeitBis.HasValue;

                // Computes the planned visits falling inside the clamped absence period, filtered
                // to the absence's hours when both times are given.
                var betroffen = BetroffeneEinsaetze(patient, vonDatum, bisDatum, a.ZeitVon, a.ZeitBis);

                if (betroffen.Count > 0)
                {
                    // Because BetroffeneEinsaetze returns its visits chronologically, this is the
                    // earliest affected visit.
                    var naechster = betroffen[0];
                    // With times, the visits are reported as moved to the absence's end time;
                    // otherwise they are reported as cancelled. Each case has separate singular
                    // and plural text.
                    string folge = mitUhrzeit
                        ? betroffen.Count == 1
                            ? $"1 Einsatz wird automatisch auf {Zeit.Text(a.ZeitBis.Value)} Uhr verschoben"
                            : $"{betroffen.Count} Einsätze werden automatisch auf {Zeit.Text(a.ZeitBis.Value)} Uhr verschoben"
                        : betroffen.Count == 1 ? "1 Einsatz fällt aus" : $"{betroffen.Count} Einsätze fallen aus";

                    // Urgent when the first affected visit is today or tomorrow, otherwise
                    // Wichtig. The warning is dated by that visit.
                    liste.Add(new Hinweis
                    {
                        Stufe = naechster.Datum <= heute.AddDays(1) ? Dringlichkeit.Dringend : Dringlichkeit.Wichtig,
                        Titel = $"Abwesend {a.Zeitraum} ({a.Grund})",
                        Text = $"{folge}, erster: {naechster.Beschreibung}. " +
                               (mitUhrzeit ? "Der Tourenplan erledigt das von selbst." : "Der Tourenplan streicht sie von selbst."),
                        Patient = patient,
                        Datum = naechster.Datum,
                        Bereich = ReiterAbwesenheiten
                    });
                }
                else
                {
                    // Even with no visit affected, the absence stays visible as Info, dated by the
                    // clamped start.
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Info,
                        Titel = $"Abwesend {a.Zeitraum} ({a.Grund})",
                        Text = "Keine geplanten Einsätze betroffen.",
                        Patient = patient,
                        Datum = vonDatum,
                        Bereich = ReiterAbwesenheiten
                    });
                }

                // Ganztägige Abwesenheit: ab dem Rückkehrtag plant der Tourenplan wieder alle Einsätze ein.
                var rueckkehr = a.Bis.Date.AddDays(1);
                // The return day is the day after Bis. It is reported only for whole-day absences
                // returning within the next seven days. Example: Bis today gives a return
                // tomorrow, which is reported.
                if (!mitUhrzeit && rueckkehr > heute && rueckkehr <= heute.AddDays(7))
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Info,
                        Titel = "Rückkehr am " + rueckkehr.ToString("ddd dd.MM."),
                        Text = "Ab diesem Tag plant der Tourenplan die Einsätze wieder ein. Nach Krankenhaus: Entlassbrief und neue Medikamente prüfen.",
                        Patient = patient,
                        Datum = rueckkehr,
                        Bereich = ReiterAbwesenheiten
                    });
            }
        }

        // ------------------------------------------------------------------
        //  Was vom Handy reingekommen ist
        // ------------------------------------------------------------------
        private static List<Hinweis> PruefeHandy(Datenbestand daten, DateTime heute)
        {
            var liste = new List<Hinweis>();
            // Without phone data or a message list, there are no warnings from this source.
            if (daten.Handy?.Meldungen == null) return liste;

            // Messages already marked done are ignored.
            foreach (var meldung in daten.Handy.Meldungen.Where(m => !m.Erledigt))
            {
                // Dispatches on the exact Art string. Any value other than the three listed,
                // including null, falls through to the generic note branch.
                if (meldung.Art == "krank")
                {
                    // A message without Von counts as today and therefore becomes urgent.
                    liste.Add(new Hinweis
                    {
                        Stufe = (meldung.Von ?? heute).Date <= heute.AddDays(1) ? Dringlichkeit.Dringend : Dringlichkeit.Wichtig,
                        Titel = "Krankmeldung vom Handy: " + meldung.Mitarbeiter,
                        Text = meldung.Inhalt + " – die Leitung trägt sie unter „Handys“ ein, dann im Dienstplan Ersatz suchen.",
                        Datum = meldung.Von,
                        Tourenplan = true
                    });
                }
                else if (meldung.Art == "ausfall")
                {
                    // A patient is linked only when PatientId is non-empty and matches an existing
                    // record; otherwise Patient stays null. The title falls back to the employee
                    // when no patient name was sent.
                    liste.Add(new Hinweis
                    {
                        Stufe = (meldung.Von ?? heute).Date <= heute.AddDays(1) ? Dringlichkeit.Dringend : Dringlichkeit.Wichtig,
                        Titel = "Einsatz ausgefallen (Handy): " +
                                (string.IsNullOrWhiteSpace(meldung.Patient) ? meldung.Mitarbeiter : meldung.Patient),
                        Text = meldung.Inhalt + " – gemeldet von " + meldung.Mitarbeiter +
                               ". Unter „Handys“ als Abwesenheit eintragen, wenn der Patient länger nicht da ist.",
                        Patient = daten.Patienten.FirstOrDefault(p => p.Id == meldung.PatientId && meldung.PatientId != Guid.Empty),
                        Datum = meldung.Von,
                        Tourenplan = true
                    });
                }
                else if (meldung.Art == "wunschfrei")
                {
                    // Only a withdrawn wish-off starting within seven days is Wichtig; new
                    // requests and later withdrawals stay Info.
                    liste.Add(new Hinweis
                    {
                        Stufe = meldung.Zurueck && (meldung.Von ?? heute).Date <= heute.AddDays(7) ? Dringlichkeit.Wichtig : Dringlichkeit.Info,
                        Titel = (meldung.Zurueck ? "Wunschfrei zurückgezogen: " : "Wunschfrei vom Handy: ") + meldung.Mitarbeiter,
                        Text = meldung.Inhalt + (meldung.Zurueck
                            ? " – der Tag ist im Dienstplan jetzt leer. Unter „Handys“ auf „Erledigt“, wenn geklärt."
                            : " – unter „Handys“ eintragen oder ablehnen."),
                        Datum = meldung.Von
                    });
                }
                else
                {
                    // A note is dated by its arrival day rather than by Von, and it jumps to the
                    // reports tab instead of the tour plan.
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Wichtig,
                        Titel = "Notiz vom Handy: " + meldung.Mitarbeiter,
                        Text = meldung.Inhalt + " – unter „Handys“ ansehen oder in den Pflegebericht übernehmen.",
                        Patient = daten.Patienten.FirstOrDefault(p => p.Id == meldung.PatientId && meldung.PatientId != Guid.Empty),
                        Datum = meldung.Eingang.Date,
                        Bereich = ReiterBerichte
                    });
                }
            }
            return liste;
        }

        /// <summary>
        /// Löcher im Kilometerstand: dann hat jemand eine Fahrt vergessen, und das
        /// Fahrtenbuch stimmt fürs Finanzamt nicht mehr.
        /// </summary>
        private static List<Hinweis> PruefeFahrtenbuch(Datenbestand daten, DateTime heute)
        {
            var liste = new List<Hinweis>();
            // If either collection is missing, no logbook checks run.
            if (daten.Fahrzeuge == null || daten.Fahrten == null) return liste;

            // Vehicles that are inactive or have no plate are skipped.
            foreach (var fahrzeug in daten.Fahrzeuge.Where(f => f.Aktiv && !string.IsNullOrWhiteSpace(f.Kennzeichen)))
            {
                // Für die Hinweisliste: der letzte Monat reicht – ältere Lücken flackern nur.
                var luecken = Fahrtenbuecher.Luecken(daten, fahrzeug, heute.AddDays(-31), heute);
                // A vehicle produces at most one gap warning. It sums the kilometres of all gaps,
                // quotes the first gap as an example and is dated by that gap's end.
                if (luecken.Count > 0)
                {
                    var erste = luecken[0];
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Wichtig,
                        Titel = $"Fahrtenbuch {fahrzeug.Kennzeichen}: {luecken.Count} Lücke(n) im Kilometerstand",
                        Text = $"Zusammen {Fahrtenbuecher.KmText(luecken.Sum(l => l.Km))} km nicht eingetragen, z. B. " +
                               $"{erste.Km} km zwischen {erste.Von.Datum:dd.MM.} ({erste.Von.Fahrer}) " +
                               $"und {erste.Bis.Datum:dd.MM.} ({erste.Bis.Fahrer}). " +
                               "Fürs Finanzamt muss das Fahrtenbuch lückenlos sein – bitte nachfragen und nachtragen (Fahrtenbuch, Strg+B).",
                        Datum = erste.Bis.Datum.Date
                    });
                }

                // Dienstfahrten ohne Ziel und beteiligte Personen verlangt das Finanzamt ebenfalls.
                int offeneFahrten = Fahrtenbuecher.ImZeitraum(daten, fahrzeug.Id, heute.AddDays(-7), heute, false)
                    .Count(f => f.Art == "Dienstfahrt" && string.IsNullOrWhiteSpace(f.Ziele));
                // Only trips of Art "Dienstfahrt" from the last seven days with empty Ziele are
                // counted. The warning has neither a date nor a tab, so it sorts after dated Info
                // entries.
                if (offeneFahrten > 0)
                {
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Info,
                        Titel = $"Fahrtenbuch {fahrzeug.Kennzeichen}: {offeneFahrten} Dienstfahrt(en) ohne Ziele",
                        Text = $"Das Finanzamt verlangt Reiseziel und besuchte Personen. Im Fahrtenbuch mit „Ändern … → Aus dem Tourenplan holen“ ergänzen " +
                               $"(geht nur {Fahrtenbuecher.AenderbarTage} Tage lang)."
                    });
                }
            }
            return liste;
        }

        /// <summary>
        /// Einsätze, die dem Tourenplan fehlen: noch ohne Mitarbeiter, oder von der
        /// Automatik verschoben/gekürzt, weil die Leute nicht reichen.
        /// Grund: Sonst merkt das Büro erst bei der Leistungsabrechnung, dass ein Einsatz nie stattgefunden hat.
        /// </summary>
        private static List<Hinweis> PruefeTouren(Datenbestand daten, DateTime heute)
        {
            var liste = new List<Hinweis>();
            // Without an active patient who has visit times there is nothing to plan, so no tour
            // warnings are produced.
            bool ambulanteAkten = daten.Patienten.Any(p => p.Aktiv && p.Besuchszeiten.Count > 0);
            if (!ambulanteAkten) return liste;

            // Keine Mitarbeiter: dann ist der Plan gar nicht aktiv, und pro Tag nur „kein Personal" zu melden wäre Lärm.
            bool keinPersonal = !daten.Mitarbeiter.Any(person => person.Aktiv);
            // With no active staff, this single warning replaces all per-day messages, and the
            // early return skips planning entirely.
            if (keinPersonal)
            {
                liste.Add(new Hinweis
                {
                    Stufe = Dringlichkeit.Wichtig,
                    Titel = "Noch keine Mitarbeiter angelegt",
                    Text = "Ohne Mitarbeiter kann der Tourenplan nichts verteilen. Oben „Tourenplan“ öffnen und „Mitarbeiter“ klicken.",
                    Tourenplan = true,
                    Datum = heute
                });
                return liste;
            }

            // Only today (tag 0) and tomorrow (tag 1) are checked.
            for (int tag = 0; tag < 2; tag++)
            {
                var datum = heute.AddDays(tag);
                string wann = tag == 0 ? "Heute" : "Morgen";
                // The plan is computed anew for each of the two days on every call.
                var einsaetze = Tourenplaner.Plane(daten, datum);

                var offene = einsaetze.Where(x => x.Status == EinsatzStatus.Offen).ToList();
                if (offene.Count > 0)
                {
                    // Up to three examples are listed as time and patient, followed by an ellipsis
                    // when there are more.
                    string beispiele = string.Join(", ", offene.Take(3).Select(x => x.Uhrzeit + " " + x.PatientName));
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Dringend,
                        Titel = $"{wann}: {Anzahl(offene.Count, "Einsatz", "Einsätze")} ohne Mitarbeiter",
                        Text = beispiele + (offene.Count > 3 ? " …" : "") + ". Im Tourenplan von Hand zuteilen.",
                        Tourenplan = true,
                        Datum = datum
                    });
                }

                // Die Automatik verschiebt Einsätze und kürzt zu knappe ab; das geht ohne Rückfrage.
                // Damit kein Einsatz stillschweigend entfällt, gehört es auf die Hinweisliste.
                // Was jemand von Hand zugeteilt hat, steht immer noch als „umgeplant" drin – mit „manuell" erkennbar.
                var umgeplant = einsaetze.Where(x => x.Status == EinsatzStatus.Umgeplant && !x.Manuell).ToList();
                // Hand-assigned visits are excluded through Manuell, so only the automatic changes
                // are reported.
                if (umgeplant.Count > 0)
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Info,
                        Titel = $"{wann}: {Anzahl(umgeplant.Count, "Einsatz", "Einsätze")} automatisch neu verteilt",
                        // Der erste reicht hier – das ist eine Sammelmeldung, keine Einzelmeldungen.
                        Text = $"{umgeplant[0].Uhrzeit} {umgeplant[0].PatientName}: {umgeplant[0].Grund}" +
                               (umgeplant.Count > 1 ? " …" : ""),
                        Tourenplan = true,
                        Datum = datum
                    });
            }

            return liste;
        }

        // ------------------------------------------------------------------
        //  Pflegeplanung & SIS, Wundzettel
        // ------------------------------------------------------------------
        private static void PruefePflegeplanung(Patient patient, DateTime heute, List<Hinweis> liste)
        {
            var plan = patient.Pflegeplanung;
            // A missing or empty plan yields one Info warning and returns, so the evaluation and
            // risk checks are skipped.
            if (plan == null || plan.IstLeer)
            {
                // Nur als Hinweis – als Pflicht wäre das für alte Akten Lärm.
                liste.Add(Info(patient, Dringlichkeit.Info, "Noch keine Pflegeplanung (SIS)",
                    "Strukturierte Informationssammlung, Risikomatrix und Maßnahmenplan anlegen.", ReiterPflegeplanung));
                return;
            }

            if (plan.NaechsteEvaluation.HasValue)
            {
                var faellig = plan.NaechsteEvaluation.Value.Date;
                // Whole days until the evaluation is due; negative means overdue.
                var tage = (faellig - heute).Days;
                // Overdue and due within 0–7 days are both Wichtig. Dates more than seven days
                // away produce nothing.
                if (tage < 0)
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig, "Evaluation der Pflegeplanung überfällig",
                        $"War fällig am {faellig:dd.MM.yyyy}.", faellig, ReiterPflegeplanung));
                else if (tage <= 7)
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig,
                        $"Evaluation der Pflegeplanung fällig am {faellig:dd.MM.yyyy}",
                        "Pflegeplanung prüfen und anpassen, danach „Evaluation erledigt“ klicken.", faellig, ReiterPflegeplanung));
            }
            else
            {
                // A plan with no evaluation date gets an Info reminder only.
                liste.Add(Info(patient, Dringlichkeit.Info, "Kein Evaluationsdatum für die Pflegeplanung",
                    "„Nächste Evaluation am“ eintragen.", ReiterPflegeplanung));
            }

            // Adds one Info warning for each risk flagged for further assessment.
            foreach (var risiko in plan.Risiken.Where(r => r.WeitereEinschaetzung))
                liste.Add(Info(patient, Dringlichkeit.Info, "Weitere Einschätzung nötig: " + risiko.Name,
                    "Laut Risikomatrix ist eine genauere Einschätzung (z. B. mit Assessment) nötig.", ReiterPflegeplanung));
        }

        private static void PruefeWunden(Patient patient, DateTime heute, List<Hinweis> liste)
        {
            // Every wound whose Status is not exactly "abgeheilt" is checked.
            foreach (var wunde in patient.Wunden.Where(w => w.Status != "abgeheilt"))
            {
                string titel = string.IsNullOrWhiteSpace(wunde.Lokalisation) ? "Wunde" : "Wunde " + wunde.Lokalisation;
                // Ascending order, so [^1] is the latest entry and [^2] the one before it.
                var eintraege = wunde.Eintraege.OrderBy(e => e.Datum).ToList();

                // A wound with no entries yet gets a Wichtig warning and skips the age and growth
                // checks.
                if (eintraege.Count == 0)
                {
                    liste.Add(Info(patient, Dringlichkeit.Wichtig, titel + ": noch keine Dokumentation",
                        "Erste Messung mit Foto eintragen.", ReiterWunden));
                    continue;
                }

                var letzter = eintraege[^1];
                // Days since the latest entry. Example: an entry ten days ago gives 10 and is
                // overdue; exactly seven days is not.
                int tage = (heute - letzter.Datum.Date).Days;
                if (tage > 7)
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig, titel + ": Wunddokumentation überfällig",
                        $"Letzte Dokumentation vor {tage} Tagen ({letzter.Datum:dd.MM.yyyy}).", letzter.Datum, ReiterWunden));

                var vorletzter = eintraege.Count > 1 ? eintraege[^2] : null;
                // Growth is reported only when both of the last two entries have an area and the
                // latest is strictly larger; an equal area gives nothing.
                if (vorletzter != null && letzter.Flaeche.HasValue && vorletzter.Flaeche.HasValue &&
                    letzter.Flaeche.Value > vorletzter.Flaeche.Value)
                {
                    liste.Add(Neu(patient, Dringlichkeit.Dringend, titel + " wird größer",
                        $"Fläche {vorletzter.Flaeche.Value:0.#} cm² → {letzter.Flaeche.Value:0.#} cm². Therapie prüfen, ärztliche Rücksprache.",
                        letzter.Datum, ReiterWunden));
                }
            }
        }

        /// <summary>
        /// Unlike Info below, Neu sets a date, so these warnings sort among the dated ones of their
        /// severity.
        /// </summary>
        private static Hinweis Neu(Patient patient, Dringlichkeit stufe, string titel, string text,
                                   DateTime? datum, int bereich)
            => new Hinweis { Stufe = stufe, Titel = titel, Text = text, Patient = patient, Datum = datum, Bereich = bereich };

        /// <summary>„2 Einsätze" / „1 Einsatz" – sieht beim Blick in die Hinweisliste ordentlich aus.</summary>
        private static string Anzahl(int anzahl, string einzahl, string mehrzahl)
            => anzahl == 1 ? $"1 {einzahl}" : $"{anzahl} {mehrzahl}";

        private static void PruefeVerordnungen(Patient patient, DateTime heute, List<Hinweis> liste)
        {
            foreach (var v in patient.Verordnungen)
            {
                // Falls back to Art when no service is named.
                string name = string.IsNullOrWhiteSpace(v.Leistung) ? v.Art : v.Leistung;
                // A prescription still counts as open on its last day; offen governs only the
                // approval check below.
                bool offen = v.Bis == null || v.Bis.Value.Date >= heute;

                if (v.Bis != null)
                {
                    // Example: Bis in 3 days gives Dringend "in 3 Tagen"; 10 days gives Wichtig;
                    // 15 days gives nothing, because Vorschautage is 14.
                    var tage = (v.Bis.Value.Date - heute).Days;
                    if (tage < 0)
                    {
                        liste.Add(new Hinweis
                        {
                            Stufe = Dringlichkeit.Dringend,
                            Titel = "Verordnung abgelaufen",
                            Text = $"{name} – abgelaufen am {v.Bis:dd.MM.yyyy}. Ohne gültige Verordnung zahlt die Krankenkasse nicht.",
                            Patient = patient,
                            Datum = v.Bis,
                            Bereich = ReiterVerordnungen
                        });
                    }
                    else if (tage <= Vorschautage)
                    {
                        // 0 and 1 get words, and every other value gets the day count.
                        string wann = tage switch { 0 => "heute", 1 => "morgen", _ => $"in {tage} Tagen" };
                        string arzt = string.IsNullOrWhiteSpace(v.Arzt) ? "beim Arzt" : "bei " + v.Arzt;
                        liste.Add(new Hinweis
                        {
                            Stufe = tage <= 3 ? Dringlichkeit.Dringend : Dringlichkeit.Wichtig,
                            Titel = "Verordnung läuft " + wann + " ab",
                            Text = $"{name} (bis {v.Bis:dd.MM.yyyy}). Folgeverordnung {arzt} anfordern.",
                            Patient = patient,
                            Datum = v.Bis,
                            Bereich = ReiterVerordnungen
                        });
                    }
                }
                else
                {
                    // A prescription without an end date gets an undated Wichtig warning.
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Wichtig,
                        Titel = "Verordnung ohne Enddatum",
                        Text = name + ": Bitte das Ende der Verordnung eintragen.",
                        Patient = patient,
                        Bereich = ReiterVerordnungen
                    });
                }

                // The missing approval is reported only for prescriptions still running, so
                // expired ones show just the expiry warning.
                if (!v.Genehmigt && offen)
                {
                    liste.Add(new Hinweis
                    {
                        Stufe = Dringlichkeit.Wichtig,
                        Titel = "Genehmigung der Krankenkasse fehlt",
                        Text = name + ": Verordnung bei der Kasse einreichen bzw. Genehmigung nachtragen.",
                        Patient = patient,
                        Bereich = ReiterVerordnungen
                    });
                }
            }
        }

        private static void PruefeVollstaendigkeit(Patient patient, DateTime heute, List<Hinweis> liste)
        {
            // A Wichtig warning unless at least one contact is ticked as emergency contact.
            if (!patient.Kontakte.Any(k => k.Notfallkontakt))
                liste.Add(Info(patient, Dringlichkeit.Wichtig, "Kein Notfallkontakt",
                    "Mindestens einen Kontakt als Notfallkontakt anhaken.", ReiterKontakte));

            // Empty or whitespace-only fields count as missing, here and in the checks below.
            if (string.IsNullOrWhiteSpace(patient.Allergien))
                liste.Add(Info(patient, Dringlichkeit.Info, "Allergien nicht erfasst",
                    "Auch „keine bekannt“ eintragen, damit es eindeutig ist.", ReiterDiagnosen));

            if (string.IsNullOrWhiteSpace(patient.HausarztName))
                liste.Add(Info(patient, Dringlichkeit.Info, "Hausarzt fehlt",
                    "Hausarzt mit Telefonnummer eintragen.", ReiterStammdaten));

            if (patient.Geburtsdatum == null)
                liste.Add(Info(patient, Dringlichkeit.Info, "Geburtsdatum fehlt",
                    "Wird für Abrechnung und Notfallblatt gebraucht.", ReiterStammdaten));

            if (string.IsNullOrWhiteSpace(patient.Versichertennummer))
                liste.Add(Info(patient, Dringlichkeit.Info, "Versichertennummer fehlt",
                    "Wird später für die Abrechnung mit der Kasse gebraucht.", ReiterStammdaten));

            // A Pflegegrad of 0 is treated as no care level entered.
            if (patient.Pflegegrad == 0)
                liste.Add(Info(patient, Dringlichkeit.Info, "Kein Pflegegrad eingetragen",
                    "Ohne Pflegegrad keine Leistungen der Pflegekasse. Evtl. Antrag stellen.", ReiterStammdaten));

            // Only the exact value "Ambulant" triggers this check.
            if (patient.Versorgungsart == "Ambulant" && patient.Besuchszeiten.Count == 0)
                liste.Add(Info(patient, Dringlichkeit.Info, "Keine Besuchszeiten",
                    "Feste Einsätze eintragen, damit Ausfälle erkannt werden.", ReiterBesuchszeiten));

            // Compares month and day only, so a birthday on 29 February matches only in leap
            // years.
            if (patient.Geburtsdatum is DateTime geb && geb.Month == heute.Month && geb.Day == heute.Day)
                liste.Add(Info(patient, Dringlichkeit.Info, $"Hat heute Geburtstag ({patient.Alter} Jahre)",
                    "Herzlichen Glückwunsch ausrichten!", ReiterStammdaten));
        }

        /// <summary>
        /// Builds a warning without a date, so it sorts after the dated warnings of the same
        /// severity.
        /// </summary>
        private static Hinweis Info(Patient patient, Dringlichkeit stufe, string titel, string text, int bereich)
            => new Hinweis { Stufe = stufe, Titel = titel, Text = text, Patient = patient, Bereich = bereich };

        /// <summary>Reiter, die auf Gesundheitsdaten zeigen (brauchen Berechtigung „Pflegedaten").</summary>
        public static readonly int[] GesundheitsReiter =
        {
            ReiterDiagnosen, ReiterMedikamente, ReiterVitalwerte, ReiterBerichte, ReiterPflegeplanung, ReiterWunden
        };
    }
}
