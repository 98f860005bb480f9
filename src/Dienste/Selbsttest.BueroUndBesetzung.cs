/*
 * Checks the office logic and the tour staffing, and saves screenshots of the related windows
 * along the way. Each check runs inside a named Schritt and reports through Pruefe and Zeile.
 * BueroTesten first tests the deadline watcher on a separate, fresh data set, so its fixed dates
 * and counts are exact. It then adds temporary tasks, an appointment and a message to the shared
 * data and removes them again. BesetzungTesten picks one day next week on which F1 and M1 both
 * run. Its three steps release, assign and refill that day's tours and restore F1's fixed crew
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    public static partial class Selbsttest
    {
        /// <summary>Teil des Selbsttests: Fristen, Nachrichten und Startseite im Büro.</summary>
        private static void BueroTesten(Datenbestand daten)
        {
            // Works on its own new Datenbestand rather than the shared one, so the deadline counts
            // below start from zero and no real appointments interfere.
            Schritt("Büro: automatische Fristen entstehen einmal und haken sich selbst ab", () =>
            {
                // A fixed moment instead of the current time makes every expected due date
                // reproducible; all other dates are offsets from this day.
                var jetzt = new DateTime(2026, 12, 1, 9, 0, 0);
                var heute = jetzt.Date;
                var daten = new Datenbestand();
                DatenSpeicher.Vervollstaendigen(daten);
                // With SachleistungProzent 0 the patient is expected to need an advisory visit;
                // the check further down shows that 60 percent removes that duty.
                var p = new Patient { Vorname = "Frieda", Nachname = "Fristtest", Pflegegrad = 3, SachleistungProzent = 0 };
                // Approved prescription ending in 6 days: it should trigger a follow-up deadline
                // due 5 days before its end, so 6 − 5 = 1 day from today.
                p.Verordnungen.Add(new Verordnung { Art = "HKP (§ 37 SGB V)", Leistung = "Medikamentengabe", Von = heute.AddDays(-80), Bis = heute.AddDays(6), Arzt = "Dr. Muster", Genehmigt = true });
                // Unapproved prescription issued yesterday: it should trigger a submit-to-insurer
                // task due 3 working days after issue.
                p.Verordnungen.Add(new Verordnung { Art = "HKP (§ 37 SGB V)", Leistung = "Kompressionsstrümpfe", Von = heute.AddDays(-1), Bis = heute.AddDays(90), Genehmigt = false });
                // Evaluation due in 3 days, expected to yield the fourth automatic deadline.
                p.Pflegeplanung = new Pflegeplanung { Eingangsfrage = "Ich möchte zu Hause bleiben.", NaechsteEvaluation = heute.AddDays(3) };
                daten.Patienten.Add(p);

                // Pruefen returns counts of newly created (Neu) and self-completed (Erledigt)
                // deadlines; the created ones land in daten.Termine with Automatisch set.
                var e = Fristenwaechter.Pruefen(daten, jetzt);
                var fristen = daten.Termine.Where(t => t.Automatisch).ToList();
                // Quelle carries a kind prefix before the first colon, such as verordnung or
                // genehmigung, and only that prefix is printed.
                foreach (var t in fristen) Zeile($"   Frist: {t.Datum:dd.MM.yyyy} {t.Titel} ({t.Quelle.Split(':')[0]})");
                // Exactly one deadline per source: follow-up prescription, insurer submission,
                // advisory visit and evaluation.
                Pruefe(e.Neu == 4 && fristen.Count == 4, $"4 Fristen angelegt: Folgeverordnung, Einreichen, Beratungsbesuch, Evaluation ({e.Neu})");
                Pruefe(fristen.All(t => t.IstAufgabe && !t.Erledigt && t.PatientId == p.Id && t.Wichtig), "als offene, wichtige Aufgabe mit Patient");
                var folge = fristen.FirstOrDefault(t => t.Quelle.StartsWith("verordnung:"));
                Pruefe(folge != null && folge.Datum == heute.AddDays(1), "Folgeverordnung fällig 5 Tage vor Ablauf");
                var einreichen = fristen.FirstOrDefault(t => t.Quelle.StartsWith("genehmigung:"));
                // The expected date comes from the same Arbeitstage helper, counted from the issue
                // date (yesterday), so the test does not hard-code weekend handling.
                Pruefe(einreichen != null && einreichen.Datum == Fristenwaechter.Arbeitstage(heute.AddDays(-1), 3), "Einreichen: 3 Arbeitstage nach Ausstellung");
                var beratung = fristen.FirstOrDefault(t => t.Quelle.StartsWith("beratung:"));
                // The advisory-visit deadline must fall on a fixed date inside the current
                // half-year, and its title must name that half-year.
                Pruefe(beratung != null && beratung.Datum == new DateTime(2026, 12, 17) && beratung.Titel.Contains("2. Halbjahr 2026"), "Beratungsbesuch im 2. Halbjahr");

                // zweiter Lauf am selben Tag: nichts Doppeltes
                Pruefe(Fristenwaechter.Pruefen(daten, jetzt).Neu == 0 && daten.Termine.Count == 4, "zweiter Lauf legt nichts doppelt an");

                // zweiter PC (eigene, frisch geladene Kopie): dieselben Kennungen
                var zweit = JsonSerializer.Deserialize<Datenbestand>(JsonSerializer.Serialize(daten, DatenSpeicher.Optionen), DatenSpeicher.Optionen)!;
                // The round-tripped copy already holds the four tasks, so they are cleared to
                // force a fresh generation on this simulated second PC.
                zweit.Termine.Clear();
                Fristenwaechter.Pruefen(zweit, jetzt);
                // Both ID lists are sorted before comparing, because only the set of IDs must
                // match and not their order; equal IDs show that each ID comes from its source and
                // not from chance.
                Pruefe(zweit.Termine.Select(t => t.Id).OrderBy(x => x).SequenceEqual(daten.Termine.Select(t => t.Id).OrderBy(x => x)),
                    "zweiter PC erzeugt genau dieselben Kennungen");
                // Compares the serialized content of one regenerated task with its counterpart, so
                // syncing the two copies would find identical records.
                Pruefe(VerbundSaetze.Json(zweit.Termine[0], typeof(Termin)) == VerbundSaetze.Json(daten.Termine.First(t => t.Id == zweit.Termine[0].Id), typeof(Termin)),
                    "und genau denselben Inhalt (kein Konflikt beim Abgleich)");

                // Folgeverordnung vorhanden → Frist weg; Beratungsbesuch angelegt → Frist weg; Evaluation ausgewertet → Frist weg
                p.Verordnungen.Add(new Verordnung { Art = "HKP (§ 37 SGB V)", Leistung = "Medikamentengabe", Von = heute.AddDays(7), Bis = heute.AddDays(97), Arzt = "Dr. Muster" });
                // Approving the second prescription should resolve the insurer-submission
                // deadline; the prescription added just above covers the follow-up.
                p.Verordnungen[1].Genehmigt = true;
                // Moving the evaluation six months out counts as evaluated and should clear the
                // evaluation deadline.
                p.Pflegeplanung.NaechsteEvaluation = heute.AddMonths(6);
                // A manually created advisory-visit appointment should satisfy the advisory-visit
                // deadline.
                daten.Termine.Add(new Termin { Art = "Termin", Kategorie = "Beratungsbesuch", Datum = heute.AddDays(8), PatientId = p.Id });
                var zweiter = Fristenwaechter.Pruefen(daten, jetzt);
                // fristen holds the same Termin objects as daten.Termine, so their flags show the
                // watcher's in-place changes, marked as done by "automatisch".
                Pruefe(zweiter.Erledigt == 4 && fristen.All(t => t.Erledigt && t.ErledigtVon == "automatisch"),
                    $"alle 4 haken sich selbst ab ({zweiter.Erledigt}), neu: {zweiter.Neu}");
                // The prescription added above has no approval set, so exactly one new submission
                // task is expected.
                Pruefe(zweiter.Neu == 1, "neue Verordnung (noch nicht genehmigt) → Aufgabe „bei der Kasse einreichen“");

                // ausgeschaltete Fristen entstehen nicht
                var ohne = new Datenbestand();
                // Vervollstaendigen is called before the switches are changed, so the four flags
                // below are not reset afterwards.
                DatenSpeicher.Vervollstaendigen(ohne);
                ohne.Fristen.Verordnungen = ohne.Fristen.Genehmigungen = ohne.Fristen.Beratungsbesuche = ohne.Fristen.Evaluationen = false;
                // The patient is copied via JSON, so this run cannot change p or its
                // prescriptions.
                ohne.Patienten.Add(JsonSerializer.Deserialize<Patient>(JsonSerializer.Serialize(p, DatenSpeicher.Optionen), DatenSpeicher.Optionen)!);
                Pruefe(Fristenwaechter.Pruefen(ohne, jetzt).Neu == 0, "ausgeschaltete Fristen werden nicht angelegt");
                // 60 percent benefit-in-kind makes it a combined benefit, for which no mandatory
                // advisory visit is expected.
                p.SachleistungProzent = 60;
                Pruefe(!Fristenwaechter.BrauchtBeratungsbesuch(p), "Kombinationsleistung: kein Pflicht-Beratungsbesuch");
                // March falls in the first half-year; the key has the form year-H1 or year-H2.
                Pruefe(Fristenwaechter.Halbjahr(new DateTime(2027, 3, 1)).Kennung == "2027-H1", "Halbjahr richtig erkannt");
            });

            Schritt("Büro: Nachrichten, gelesen/ungelesen, Startseite je Benutzer", BueroNachrichten);

            // From here the shared data set is used; everything added is removed again in the
            // finally block.
            Schritt("Büro: Startseite, Aufgaben- und Nachrichtenfenster", () =>
            {
                var heute = DateTime.Today;
                // No user may be logged in, so mich can be null; the checks that depend on the
                // user then pass automatically.
                var mich = Sitzung.Angemeldet?.Id;
                var p = daten.Patienten.First(x => x.Aktiv);
                // Task assigned to the current user, due today and important, so it is expected
                // first in MeineAufgaben.
                var aufgabe = new Termin { Art = "Aufgabe", Kategorie = "Verordnung", Titel = "Selbsttest: Folgeverordnung anfordern", Datum = heute,
                    PatientId = p.Id, ZustaendigId = mich, Zustaendig = Sitzung.Angemeldet?.Anzeige ?? "", ErstelltVon = "Selbsttest", Wichtig = true };
                // Task without anyone responsible, counted by OhneZustaendig.
                var ohneMich = new Termin { Art = "Aufgabe", Kategorie = "Sonstiges", Titel = "Selbsttest: Schlüssel abholen", Datum = heute.AddDays(2), ErstelltVon = "Selbsttest" };
                // Important meeting today, expected in HeuteWichtig.
                var sitzung = new Termin { Art = "Termin", Kategorie = "Teamsitzung", Titel = "Selbsttest: Teamsitzung", Datum = heute, Uhrzeit = "14:00", Wichtig = true };
                daten.Termine.Add(aufgabe); daten.Termine.Add(ohneMich); daten.Termine.Add(sitzung);
                // Sender ID is random, so the message counts as unread for the current user.
                var nachricht = new Nachricht { VonId = Guid.NewGuid(), Von = "Ben (Büro Süd)",
                    Text = "Selbsttest: Frau " + p.Nachname + " ruft heute zurück.", PatientId = p.Id };
                daten.Nachrichten.Add(nachricht);
                try
                {
                    // The last argument lists who else is in the program; Online is expected to
                    // contain that name.
                    var arbeitsplatz = Buero.Berechnen(daten, DateTime.Now, mich, new[] { "Ben (Büro Süd)" });
                    Pruefe(mich == null || arbeitsplatz.MeineAufgaben.FirstOrDefault()?.Termin == aufgabe, "Startseite: meine Aufgabe steht oben");
                    Pruefe(arbeitsplatz.OhneZustaendig >= 1, "Aufgaben ohne Zuständigen werden gezählt");
                    Pruefe(arbeitsplatz.Ungelesen >= 1 && arbeitsplatz.Nachrichten.Any(z => z.Nachricht == nachricht && z.Patient.Length > 0), "neue Nachricht mit Patient");
                    Pruefe(arbeitsplatz.HeuteWichtig.Any(x => x.Termin == sitzung), "heute wichtig: Teamsitzung");
                    Pruefe(arbeitsplatz.Online.Contains("Ben"), "wer ist sonst noch im Programm");

                    var pdl = new Fenster.PdlUebersicht();
                    var fenster = new Window { Content = pdl, Title = "Startseite" };
                    // The start page gets both the management overview and the user's workplace
                    // data before the first screenshot.
                    pdl.Anzeigen(Uebersicht.Berechnen(daten, DateTime.Now, true, true, Sitzung.Name));
                    pdl.ArbeitsplatzAnzeigen(arbeitsplatz);
                    Zeigen(fenster, 1500, 1300);
                    Bild(fenster, "startseite_buero_alles");
                    // Kacheln je Startseite: Tourenplanung ohne Fristen/Aufgaben/Akten
                    arbeitsplatz.Startseite = "Tourenplanung";
                    pdl.ArbeitsplatzAnzeigen(arbeitsplatz);
                    Warten();
                    // The check runs after Warten, so it reads the tile visibility after the
                    // re-display for the new start page.
                    Pruefe(pdl.FristenKarte.Visibility == Visibility.Collapsed && pdl.TourenListe.Visibility != Visibility.Hidden, "Startseite Tourenplanung: ohne Fristen und Akten");
                    Bild(fenster, "startseite_buero_tourenplanung");
                    arbeitsplatz.Startseite = "Abrechnung";
                    pdl.ArbeitsplatzAnzeigen(arbeitsplatz);
                    Warten();
                    // For the Abrechnung start page the absence tile is hidden and the
                    // file-completeness tile is shown.
                    Pruefe(pdl.NichtDaKarte.Visibility == Visibility.Collapsed && pdl.AktenKarte.Visibility == Visibility.Visible, "Startseite Abrechnung: mit Akten-Vollständigkeit");
                    Bild(fenster, "startseite_buero_abrechnung");
                    fenster.Close();

                    // The empty callback means changes from this window trigger nothing.
                    var aufgaben = new Fenster.AufgabenFenster(daten, () => { });
                    Zeigen(aufgaben, 1120, 820);
                    Bild(aufgaben, "fenster_aufgaben");
                    // Fristen einblenden
                    aufgaben.FilterFristen.IsChecked = true;
                    Warten();
                    Bild(aufgaben, "fenster_aufgaben_fristen");
                    aufgaben.Close();

                    var druck = Druck.Vorlagen.Aufgabenliste(daten, "Offene Aufgaben",
                        Buero.OffeneAufgaben(daten).Select(t => Buero.Zeile(daten, t, heute)));
                    Pruefe(druck.Blocks.Count >= 2, "Ausdruck Aufgabenliste");

                    var nachrichten = new Fenster.NachrichtenFenster(daten, "PC Test", false);
                    Zeigen(nachrichten, 820, 780);
                    Bild(nachrichten, "fenster_nachrichten");
                    // Opening the message window is expected to mark the message as read for the
                    // current user and to set Geaendert.
                    Pruefe(mich == null || (nachrichten.Geaendert && !Buero.IstUngelesen(daten, nachricht, mich)), "Nachrichten-Fenster merkt „gelesen“");
                    nachrichten.Close();

                    var termin = new Fenster.TerminFenster(daten, aufgabe, false);
                    Zeigen(termin, 640, 760); Bild(termin, "fenster_aufgabe_bearbeiten"); termin.Close();
                }
                finally
                {
                    // Runs even if a check throws, so the shared data keeps none of the temporary
                    // records.
                    daten.Termine.Remove(aufgabe); daten.Termine.Remove(ohneMich); daten.Termine.Remove(sitzung); daten.Nachrichten.Remove(nachricht);
                    // Removes only workplace entries whose single read mark is this message and
                    // that have no start page; those can only have come from this test.
                    daten.Arbeitsplaetze.RemoveAll(x => x.Gelesen.Contains(nachricht.Id) && x.Gelesen.Count == 1 && string.IsNullOrEmpty(x.Startseite));
                }
            });
        }

        /// <summary>Teil des Selbsttests: feste Besetzung der Touren und ihre Fenster.</summary>
        private static void BesetzungTesten(Datenbestand daten)
        {
            var heute = DateTime.Today;
            // Monday of the week seven days ahead, so real staffing for the current week stays
            // untouched.
            var montag = Dienstplaner.Montag(heute.AddDays(7));   // nächste Woche
            Tour? f1 = daten.Dienstplanung.FindeTour("F1"), m1 = daten.Dienstplanung.FindeTour("M1");
            // Looks for the first day Monday to Saturday on which both F1 and M1 run; this is
            // needed for the double-shift check.
            var tag = Enumerable.Range(0, 7).Select(i => montag.AddDays(i))
                .FirstOrDefault(t => f1 != null && m1 != null && t.DayOfWeek != DayOfWeek.Sunday
                    && daten.Dienstplanung.FaehrtAm(f1, t) && daten.Dienstplanung.FaehrtAm(m1, t));
            // If a tour is missing or no day fits, the search yields default(DateTime), and Monday
            // is used instead.
            if (tag == default) tag = montag;

            Schritt("Touren-Besetzung: frei machen, zuteilen, Doppeldienst F + M", () =>
            {
                Pruefe(f1 != null && m1 != null, "Touren F1 und M1 vorhanden");
                // The failure is already reported above; the remaining steps would need both
                // tours.
                if (f1 == null || m1 == null) return;

                // F1 frei machen → offen
                TourBesetzung.Freigeben(daten, f1, tag);
                // Planindex is a snapshot of the plan and is rebuilt after every change, otherwise
                // Zelle and Fahrer would see the old staffing.
                var index = new Planindex(daten);
                Pruefe(TourBesetzung.Zelle(index, daten, f1, tag).Offen, $"F1 am {tag:ddd dd.MM.} frei gemacht → offen");

                // Kandidaten für F1
                var kand = TourBesetzung.Kandidaten(daten, f1, tag);
                // The first possible candidate who would not need a double shift.
                var kandidat = kand.FirstOrDefault(x => x.Moeglich && !x.Doppeldienst);
                Zeile($"   F1: {kand.Count(x => x.Moeglich)} von {kand.Count} können, zuerst: {kandidat?.Zeile1} – {kandidat?.Text}");
                Pruefe(kandidat != null, "es gibt Kandidaten für F1");
                if (kandidat == null) return;

                // zuteilen → Tag, Dienstplan, Tourenplan
                TourBesetzung.Zuteilen(daten, f1, tag, kandidat.Person, kandidat.NeueSchicht);
                index = new Planindex(daten);
                var fahrer = TourBesetzung.Fahrer(index, daten, f1, tag);
                Pruefe(fahrer.Count == 1 && fahrer[0].Id == kandidat.Person.Id, "F1 fährt jetzt " + kandidat.Person.Name);
                // Checks the same change through Tourenverwaltung, so both views of who drives F1
                // must agree.
                Pruefe(Tourenverwaltung.Fahrer(daten, index, "F1", tag)?.Id == kandidat.Person.Id, "der Tourenplan kennt den neuen Fahrer");

                // Doppeldienst: derselbe Fahrer kann auch Mittag
                var fuer_m1 = TourBesetzung.Kandidaten(daten, m1, tag);
                var doppel = fuer_m1.FirstOrDefault(x => x.Doppeldienst && x.Moeglich);
                Zeile($"   Doppeldienst-Angebote für M1: {fuer_m1.Count(x => x.Doppeldienst && x.Moeglich)}" + (doppel == null ? "" : " – z. B. " + doppel.Person.Name + ": " + doppel.Text));
                Pruefe(doppel != null, "Doppeldienst (Früh + Mittag) wird angeboten");
                if (doppel != null)
                {
                    // Remembers the shift before the double shift, so releasing M1 can be checked
                    // to restore it.
                    var erster = index.Eintrag(doppel.Person.Id, tag)?.Schicht;
                    TourBesetzung.Zuteilen(daten, m1, tag, doppel.Person, doppel.NeueSchicht);
                    index = new Planindex(daten);
                    Pruefe(index.Eintrag(doppel.Person.Id, tag)?.Schicht == doppel.NeueSchicht, "Dienstplan: " + doppel.NeueSchicht);
                    Pruefe(TourBesetzung.Fahrer(index, daten, m1, tag).Any(m => m.Id == doppel.Person.Id), "fährt jetzt auch M1");
                    // M1 wieder frei: der erste Teil (Früh) bleibt
                    TourBesetzung.Freigeben(daten, m1, tag);
                    index = new Planindex(daten);
                    // Compared case-insensitively, since only the shift code must match.
                    Pruefe(string.Equals(index.Eintrag(doppel.Person.Id, tag)?.Schicht, erster, StringComparison.OrdinalIgnoreCase),
                        "M1 wieder frei: der erste Teil bleibt (" + erster + ")");
                }
                // Rest removes one part from a combined shift code: F1S1 without S1 leaves F1, and
                // F1 without F1 leaves an empty string.
                Pruefe(TourBesetzung.Rest(daten.Dienstplanung, "F1S1", "S1") == "F1" && TourBesetzung.Rest(daten.Dienstplanung, "F1", "F1") == "",
                    "Doppeldienst richtig auflösen (F1S1 ohne S1 = F1)");

                // Kandidaten für S1
                var fuer_s1 = TourBesetzung.Kandidaten(daten, daten.Dienstplanung.FindeTour("S1") ?? m1, tag);
                var s1 = fuer_s1.FirstOrDefault(x => x.Person.Id == kandidat.Person.Id);
                Zeile("   " + kandidat.Person.Name + " für S1: " + s1?.Text);
            });

            Schritt("Touren-Besetzung: feste Besetzung (Stamm, Partner, Springer) und Lücken füllen", () =>
            {
                if (f1 == null) return;
                // The original fixed driver and partners are kept and written back at the end of
                // this step; the partner list is copied so later edits don't reach it.
                var stamm0 = f1.StammMitarbeiterId;
                var partner0 = f1.Partner?.ToList() ?? new List<Guid>();

                // Stammfahrer eintragen: F1 fährt der wirklich eingesetzte Fahrer
                var index = new Planindex(daten);
                var jetzt = TourBesetzung.Fahrer(index, daten, f1, tag).FirstOrDefault();
                Pruefe(jetzt != null, "F1 ist besetzt");
                if (jetzt == null) return;
                // Makes the driver who actually runs F1 on that day its fixed driver, so RolleVon
                // should report Stamm.
                f1.StammMitarbeiterId = jetzt.Id;
                Pruefe(TourBesetzung.RolleVon(f1, jetzt) == BesetzungRolle.Stamm, "Stammfahrer erkannt");

                // frei machen und Lücken der Woche füllen
                TourBesetzung.Freigeben(daten, f1, tag);
                // Refills open slots of the whole week, limited to F1; the result lists what was
                // filled, and the first three entries are printed.
                var fuellt = TourBesetzung.WocheFuellen(daten, montag, new[] { f1 });
                index = new Planindex(daten);
                var wieder = TourBesetzung.Fahrer(index, daten, f1, tag).FirstOrDefault();
                Zeile($"   Lücken gefüllt: {fuellt.Count} – {string.Join(" · ", fuellt.Take(3))}");
                Pruefe(wieder != null, "F1 am " + tag.ToString("ddd") + " wieder besetzt (" + wieder?.Name + ")");
                // der fällige Kandidat ist Stammfahrer, Partner oder Springer (oder war es schon)
                Pruefe(wieder == null || TourBesetzung.RolleVon(f1, wieder) != BesetzungRolle.Keine || index.Dienst(wieder, tag) != null,
                    "gefüllt nach fester Besetzung (Stamm/Partner/Springer oder schon im Dienst)");
                // Ausgangszustand wiederherstellen (der Selbsttest ändert keine Tourendaten)
                f1.StammMitarbeiterId = stamm0; f1.Partner = partner0;

                // Fenster: Wochenbesetzung, feste Besetzung, Kandidaten in Farbe
                var fenster = new Fenster.TourBesetzungFenster(daten, montag, () => { });
                Zeigen(fenster, 1560, 900);
                Bild(fenster, "fenster_besetzung_woche");
                // Selecting the F1 cell for that day is what fills the window's candidate list.
                fenster.FeldWaehlen(f1, tag);
                Warten();
                Pruefe(fenster.Kandidaten.Count > 0, $"Fenster zeigt Kandidaten ({fenster.Kandidaten.Count})");
                Bild(fenster, "fenster_besetzung_kandidaten");
                // Switches the window to F1's fixed-crew view for the last screenshot.
                fenster.TourZeigen(f1);
                Warten();
                Bild(fenster, "fenster_besetzung_feste_tour");
                fenster.Close();

                // Ausdruck Woche Touren-Besetzung
                var druck = Druck.Vorlagen.TourBesetzungWoche(daten, montag);
                Pruefe(druck.Blocks.Count >= 2, "Ausdruck Touren-Besetzung");
            });

            Schritt("Termine und Aufgaben: erscheinen am Tag, erledigte verschwinden", () =>
            {
                // Appointment at 10:30 for the first patient on tour F1, on the day chosen above.
                var termin = new Termin { Art = "Termin", Kategorie = "Arzttermin", Titel = "Hausarzt kommt zur Visite",
                    Datum = tag, Uhrzeit = "10:30", PatientId = daten.Patienten[0].Id, Tour = "F1", Wichtig = true, ErstelltVon = "Selbsttest" };
                var aufgabe = new Termin { Art = "Aufgabe", Kategorie = "Verordnung", Titel = "Folgeverordnung beim Hausarzt anfordern",
                    Datum = tag, PatientId = daten.Patienten[0].Id, ErstelltVon = "Selbsttest" };
                daten.Termine.Add(termin); daten.Termine.Add(aufgabe);

                var liste = Ereignisse.Am(daten, tag, true);
                Pruefe(liste.Any(x => x.Termin == termin) && liste.Any(x => x.Termin == aufgabe), "Termin und Aufgabe stehen am Tag");
                // Timed appointments are expected to show their time at the start of the display
                // text.
                Pruefe(liste.First(x => x.Termin == termin).Anzeige.StartsWith("10:30"), "Termin mit Uhrzeit vorne");

                // Bild: Besetzungsfenster mit Terminen
                var fenster = new Fenster.TourBesetzungFenster(daten, montag, () => { });
                Zeigen(fenster, 1560, 900); Bild(fenster, "fenster_besetzung_mit_terminen"); fenster.Close();

                // Aufgabe als erledigt → verschwindet vom Tag
                var fensterAufgabe = new Fenster.TerminFenster(daten, new Termin { Art = "Aufgabe", Datum = tag }, true);
                Zeigen(fensterAufgabe, 640, 760); Bild(fensterAufgabe, "fenster_termin_aufgabe"); fensterAufgabe.Close();
                // Once marked done, the task must no longer appear in that day's list.
                aufgabe.Erledigt = true;
                Pruefe(!Ereignisse.Am(daten, tag, false).Any(x => x.Termin == aufgabe), "erledigte Aufgabe steht nicht mehr am Tag");

                // Removes both test entries, so the shared data ends up as it was.
                daten.Termine.Remove(termin); daten.Termine.Remove(aufgabe);
            });
        }
    }
}
