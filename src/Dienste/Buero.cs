/*
 * Builds everything the office start page shows from a Datenbestand that is passed in, and reads
 * the logged-in user and the user list from Sitzung. State that belongs to one user lives in an
 * Arbeitsplatz record, which Platz finds or creates; it holds the chosen start page and the ids of
 * messages already read. Messages and appointments sit in the shared data, so every user sees the
 * same ones. The message helpers decide who sees a message and whether it is unread, tasks are
 * appointments flagged IstAufgabe, and Berechnen combines tasks, messages, today's events and tour
 * staffing into one ArbeitsplatzDaten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    /// <summary>
    /// Die gemeinsame Tagesplanung der Pflegekräfte.
    ///
    /// Der Arbeitsplatz merkt sich für jede Angemeldete, was als
    /// Startseite aufgeht und welche Meldungen schon gelesen sind.
    /// Die Meldungen und Termine liegen im selben Tresor und gehen
    /// damit an alle.
    ///
    /// Die Berechnung steckt hier, damit sie ohne die Anzeige auf eigenen
    /// Beinen gehen kann.
    /// </summary>
    public static class Buero
    {
        /// <summary>
        /// Null when nobody is logged in; the methods below treat a null id as having no user.
        /// </summary>
        public static Guid? Ich => Sitzung.Angemeldet?.Id;

        /// <summary>
        /// Keeps only active, non-null users, ordered by display name, and returns an empty list
        /// when Sitzung has no data.
        /// </summary>
        public static List<Benutzer> Kollegen()
        {
            return (Sitzung.Datei?.Benutzer ?? new List<Benutzer>())
                .Where(b => b != null && b.Aktiv)
                .OrderBy(b => b.Anzeigename)
                .ToList();
        }

        /// <summary>Anzeigename einer Kennung aus dem Tresor</summary>
        public static string NameVon(Guid? id)
        {
            // Returns an empty string for a null or unknown id and falls back to the login name
            // when the display name is blank; the lookup uses Sitzung.Datei, not a Datenbestand.
            if (id == null) return "";
            var b = Sitzung.Datei?.Benutzer?.FirstOrDefault(x => x.Id == id.Value);
            if (b == null) return "";
            return string.IsNullOrWhiteSpace(b.Anzeigename) ? b.Benutzername : b.Anzeigename;
        }

        /// <summary>
        /// Matches the record whose Id equals the user id; with anlegen true a missing record is
        /// created and added, so null can only come back when anlegen is false. Even then the
        /// Arbeitsplaetze list is created on daten, and any record returned has a non-null Gelesen
        /// list.
        /// </summary>
        public static Arbeitsplatz? Platz(Datenbestand daten, Guid benutzer,
            bool anlegen)
        {
            daten.Arbeitsplaetze ??= new List<Arbeitsplatz>();
            var a = daten.Arbeitsplaetze.FirstOrDefault(x => x != null
                && x.Id == benutzer);
            if (a == null && anlegen)
            {
                a = new Arbeitsplatz { Id = benutzer };
                daten.Arbeitsplaetze.Add(a);
            }
            if (a != null) a.Gelesen ??= new List<Guid>();
            return a;
        }

        /// <summary>Startseite aus dem Tresor, leer heißt wie bisher</summary>
        public static string Startseite(Datenbestand daten, Guid? benutzer)
        {
            if (benutzer == null) return "";
            var a = Platz(daten, benutzer.Value, false);
            // A stored start page wins; otherwise the role "Verwaltung" maps to that page and
            // every other role gets an empty string, meaning the default page.
            if (a != null && !string.IsNullOrEmpty(a.Startseite))
                return a.Startseite;
            var b = Sitzung.Datei?.Benutzer?.FirstOrDefault(x => x.Id == benutzer.Value);
            return b?.Rolle == "Verwaltung" ? "Verwaltung" : "";
        }

        /// <summary>Startseite für genau diesen Arbeitsplatz speichern</summary>
        public static bool StartseiteSetzen(Datenbestand daten, Guid? benutzer,
            string? wert)
        {
            if (benutzer == null) return false;
            // The ! holds because anlegen is true. Null and empty count as equal, so clearing an
            // unset page reports no change. The record is created before the comparison, so a
            // false result can still leave a new Arbeitsplatz in daten.
            var a = Platz(daten, benutzer.Value, true)!;
            if ((a.Startseite ?? "") == (wert ?? "")) return false;
            a.Startseite = wert ?? "";
            return true;
        }

        // --------------------------------------------------------------
        // Meldungen an das Team
        //
        // Die Meldungen liegen in einem gemeinsamen Postkasten im Tresor.
        // Man sieht alles, was an einen selbst geht, an alle gerichtet
        // ist oder von einem selbst stammt.
        // --------------------------------------------------------------

        /// <summary>Geht das Schreiben an den eigenen Arbeitsplatz?</summary>
        public static bool Sichtbar(Nachricht? n, Guid? ich)
        {
            // Without a user every message counts as visible; with one, only messages to all, to
            // that user or from that user do. A direct message from A to B is hidden for C.
            if (n == null) return false;
            if (ich != null && !n.AnAlle)
            {
                if (n.AnId != ich && n.VonId != ich) return false;
            }
            return true;
        }

        public static bool IstUngelesen(Datenbestand daten, Nachricht? n, Guid? ich)
        {
            // Only messages addressed to me or to all, and not sent by me, can be unread; without
            // a workplace record nothing has been marked read, so every such message counts as
            // unread.
            if (n == null || ich == null || n.VonId == ich) return false;
            if (!n.AnAlle && n.AnId != ich) return false;
            var a = Platz(daten, ich.Value, false);
            return a == null || !a.Gelesen.Contains(n.Id);
        }

        public static List<Nachricht> Ungelesene(Datenbestand daten, Guid? ich)
        {
            // Oldest first, in contrast to the display rows.
            return (daten.Nachrichten ?? new List<Nachricht>())
                .Where(n => IstUngelesen(daten, n, ich))
                .OrderBy(n => n.Zeit)
                .ToList();
        }

        /// <summary>Alles auf dem eigenen Zettel zugleich gelesen setzen</summary>
        public static bool AlleGelesen(Datenbestand daten, Guid? ich)
        {
            if (ich == null) return false;
            // Returns false without touching the data when nothing is unread.
            var offen = Ungelesene(daten, ich);
            if (offen.Count == 0) return false;
            var a = Platz(daten, ich.Value, true)!;
            // After appending, Gelesen is cut down to ids of messages that still exist, with
            // duplicates removed. With Gelesen [a, x], unread [b] and messages {a, b}, the result
            // is [a, b].
            a.Gelesen.AddRange(offen.Select(n => n.Id));
            var vorhanden = new HashSet<Guid>(
                (daten.Nachrichten ?? new List<Nachricht>())
                .Where(n => n != null).Select(n => n.Id));
            a.Gelesen = a.Gelesen.Where(vorhanden.Contains).Distinct().ToList();
            return true;
        }

        public static Nachricht Senden(Datenbestand daten, string text,
            Guid? an, Guid? patientId, bool wichtig, string pc)
        {
            // The sender comes from the current session; the recipient name is only looked up when
            // an id is given. The text is trimmed, and a null text or pc becomes empty.
            daten.Nachrichten ??= new List<Nachricht>();
            var n = new Nachricht
            {
                Zeit = DateTime.Now,
                VonId = Ich,
                Von = Sitzung.Name,
                VonPc = pc ?? "",
                AnId = an,
                An = an != null ? NameVon(an) : "",
                Text = (text ?? "").Trim(),
                PatientId = patientId,
                Wichtig = wichtig,
            };
            daten.Nachrichten.Add(n);
            return n;
        }

        /// <summary>Wer die Meldung schon gelesen hat</summary>
        public static string GelesenVon(Datenbestand daten, Nachricht? n)
        {
            // Walks all workplace records, skips the sender's own and any id whose name cannot be
            // resolved, and sorts the names alphabetically; the empty text differs between
            // broadcast and direct messages.
            if (n == null) return "";
            var namen = new List<string>();
            foreach (var a in daten.Arbeitsplaetze ?? new List<Arbeitsplatz>())
            {
                if (a?.Gelesen == null) continue;
                if (a.Id == n.VonId) continue;
                if (!a.Gelesen.Contains(n.Id)) continue;
                var name = NameVon(a.Id);
                if (name.Length > 0) namen.Add(name);
            }
            if (namen.Count == 0)
                return n.AnAlle ? "noch von niemandem gelesen" : "noch nicht gelesen";
            return "gelesen von " + string.Join(", ",
                namen.OrderBy(x => x));
        }

        /// <summary>Die Anzeigezeile einer Meldung in einem Stueck gebaut</summary>
        public static NachrichtZeile Zeile(Datenbestand daten, Nachricht n,
            Guid? ich, DateTime jetzt)
        {
            // von marks my own message. The time label reads "HH:mm Uhr" for today and "gestern
            // HH:mm" for yesterday, otherwise "dd.MM. HH:mm"; a message from yesterday at 17:05
            // shows "gestern 17:05".
            var von = ich != null && n.VonId == ich;
            string zeit;
            if (n.Zeit.Date == jetzt.Date) zeit = n.Zeit.ToString("HH:mm") + " Uhr";
            else if (n.Zeit.Date == jetzt.Date.AddDays(-1)) zeit = "gestern " + n.Zeit.ToString("HH:mm");
            else zeit = n.Zeit.ToString("dd.MM. HH:mm");
            var kopf = string.IsNullOrWhiteSpace(n.Von) ? "?" : n.Von;
            // "an dich" appears only for a direct message to me; other direct messages use the
            // message's AnText.
            var an = n.AnAlle
                ? "an alle"
                : (ich != null && n.AnId == ich ? "an dich" : n.AnText);
            // A patient id with no matching patient leaves the patient name empty.
            var p = n.PatientId != null
                ? daten.Patienten.FirstOrDefault(x => x.Id == n.PatientId.Value)
                : null;
            // The read-by text is only built for my own messages, so only the sender sees who has
            // read them.
            return new NachrichtZeile
            {
                Nachricht = n,
                Kopf = (von ? "Du" : kopf) + " " + an
                    + (n.Wichtig ? " · WICHTIG" : ""),
                Zeit = zeit,
                Text = n.Text ?? "",
                Patient = p?.Anzeigename ?? "",
                Gelesen = von ? GelesenVon(daten, n) : "",
                Ungelesen = IstUngelesen(daten, n, ich),
                VonMir = von,
            };
        }

        /// <summary>Alle sichtbaren Meldungen, neueste zuerst</summary>
        public static List<NachrichtZeile> Zeilen(Datenbestand daten, Guid? ich,
            DateTime jetzt, int max = int.MaxValue)
        {
            // Newest first; Take runs before Select, so only max rows are built.
            return (daten.Nachrichten ?? new List<Nachricht>())
                .Where(n => Sichtbar(n, ich))
                .OrderByDescending(n => n.Zeit)
                .Take(max)
                .Select(n => Zeile(daten, n, ich, jetzt))
                .ToList();
        }

        // --------------------------------------------------------------
        // Aufgaben: wer fährt, wer holt, zu wem ist der Arzt
        //
        // Eine Aufgabe ist ein Termin mit einem Haken obendrauf, keine
        // zweite Art Eintrag.
        // --------------------------------------------------------------

        /// <summary>Alle Aufgaben ohne Haken, mit Fälligkeit</summary>
        public static List<Termin> OffeneAufgaben(Datenbestand daten)
        {
            // Ordered by date and then Zeitpunkt, so past-due tasks come first.
            return (daten.Termine ?? new List<Termin>())
                .Where(t => t != null && t.IstAufgabe && !t.Erledigt)
                .OrderBy(t => t.Datum).ThenBy(t => t.Zeitpunkt)
                .ToList();
        }

        /// <summary>Die eigenen offenen Aufgaben, überfällige zuerst</summary>
        public static List<Termin> MeineAufgaben(Datenbestand daten, Guid? ich)
        {
            // The filter keeps the order of OffeneAufgaben, which puts overdue tasks first.
            if (ich == null) return new List<Termin>();
            return OffeneAufgaben(daten)
                .Where(t => t.ZustaendigId == ich)
                .ToList();
        }

        /// <summary>
        /// Serves plain appointments as well as tasks.
        /// </summary>
        public static AufgabeZeile Zeile(Datenbestand daten, Termin t, DateTime heute)
        {
            // tage is the whole number of days between the two dates, negative for the past. A
            // task due yesterday gives -1, which yields "seit dd.MM." in red and the status
            // "überfällig".
            heute = heute.Date;
            var p = t.PatientId != null
                ? daten.Patienten.FirstOrDefault(x => x.Id == t.PatientId.Value)
                : null;
            var tage = (t.Datum.Date - heute).Days;

            string faellig;
            Brush farbe;
            // A completed task is green and shows its completion date.
            if (t.IstAufgabe && t.Erledigt)
            {
                faellig = "erledigt " + t.ErledigtAm?.ToString("dd.MM.");
                farbe = HinweisFarben.Gruen;
            }
            else
            {
                // A past date overwrites the label, and only tasks get the "seit" prefix. A time,
                // if set, is appended in every case.
                faellig = tage switch
                {
                    0 => "heute",
                    1 => "morgen",
                    _ => t.Datum.ToString("ddd dd.MM."),
                };
                if (tage < 0) faellig = (t.IstAufgabe ? "seit " : "") + t.Datum.ToString("dd.MM.");
                if (!string.IsNullOrWhiteSpace(t.Uhrzeit)) faellig += " " + t.Uhrzeit;

                // Tasks are red when overdue, orange when due today or tomorrow, and blue when
                // later; plain appointments are red only if Wichtig.
                farbe = t.IstAufgabe
                    ? (tage < 0 ? HinweisFarben.Rot
                        : tage <= 1 ? HinweisFarben.Orange
                        : HinweisFarben.Blau)
                    : (t.Wichtig ? HinweisFarben.Rot : HinweisFarben.Blau);
            }

            // Zu wem die Aufgabe gehört: die Kennung aus dem Tresor hat
            // Vorrang vor dem Namen, damit eine Ummeldung nichts verdreht.
            var zustaendig = !t.IstAufgabe ? "" :
                (t.ZustaendigId == null ? "noch niemand"
                    : NameVon(t.ZustaendigId) is { Length: > 0 } n ? n : t.Zustaendig);

            // Plain appointments show "vorbei" or "Termin", while tasks show "erledigt" with the
            // name if known, "überfällig" or "offen".
            return new AufgabeZeile
            {
                Termin = t,
                Faellig = faellig,
                Was = string.IsNullOrWhiteSpace(t.Titel) ? t.Kategorie : t.Titel,
                Patient = p?.Anzeigename ?? "",
                Zustaendig = zustaendig,
                Status = !t.IstAufgabe
                    ? (tage < 0 ? "vorbei" : "Termin")
                    : t.Erledigt
                        ? "erledigt" + (string.IsNullOrWhiteSpace(t.ErledigtVon)
                            ? "" : " von " + t.ErledigtVon)
                        : (tage < 0 ? "überfällig" : "offen"),
                Farbe = farbe,
            };
        }

        /// <summary>Den Haken setzen oder lösen.</summary>
        public static void Erledigen(Termin? t, bool erledigt)
        {
            // Does nothing for null, for non-tasks or when the state is unchanged, so the first
            // time and name stay. Unchecking clears both.
            if (t == null || !t.IstAufgabe || t.Erledigt == erledigt) return;
            t.Erledigt = erledigt;
            t.ErledigtAm = erledigt ? DateTime.Now : null;
            t.ErledigtVon = erledigt ? Sitzung.Name : "";
        }

        /// <summary>Alles für die Übersicht des Arbeitsplatzes in einem Zug
        /// berechnet: Aufgaben, Meldungen, Wichtiges von heute und die
        /// Touren des Tages.</summary>
        public static ArbeitsplatzDaten Berechnen(Datenbestand daten, DateTime jetzt,
            Guid? ich, IEnumerable<string>? online)
        {
            var heute = jetzt.Date;
            var d = new ArbeitsplatzDaten
            {
                Startseite = Startseite(daten, ich),
                MitBenutzer = ich != null,
            };

            // Without a user, meine is the full open list, so the "mine" counts equal the totals.
            var offen = OffeneAufgaben(daten);
            var meine = ich != null
                ? offen.Where(t => t.ZustaendigId == ich).ToList()
                : offen;
            d.AlleOffen = offen.Count;
            d.MeineOffen = meine.Count;
            // Overdue means a due date before today; a task due today is not counted.
            d.MeineUeberfaellig = meine.Count(t => t.Datum.Date < heute);
            d.OhneZustaendig = offen.Count(t => t.ZustaendigId == null);

            // Eigene zuerst, dazu was offen ist und frei.
            var bild = ich != null
                ? meine.Concat(offen.Where(t => t.ZustaendigId == null)).ToList()
                : offen;
            // Only the first seven become rows. Without a user this is every open task in date
            // order.
            d.MeineAufgaben = bild.Take(7).Select(t => Zeile(daten, t, heute)).ToList();

            // Shows the five newest visible messages, while the unread count covers the whole
            // mailbox.
            d.Nachrichten = Zeilen(daten, ich, jetzt, 5);
            d.Ungelesen = Ungelesene(daten, ich).Count;

            // Keeps today's entries that are important or tied to an appointment, at most eight.
            d.HeuteWichtig = Ereignisse.Am(daten, heute, false)
                .Where(e => e.Wichtig || e.Termin != null)
                .Take(8).ToList();

            // Blank and duplicate names are dropped, and an empty list gives an empty string.
            var namenOnline = (online ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            d.Online = namenOnline.Count == 0
                ? ""
                : "Gerade auch im Programm: " + string.Join(", ", namenOnline);

            // Alle Touren des Tages, auch die ohne Fahrer: offene stechen ins Auge.
            try
            {
                // Tours are ordered by Lage, then by a shorter Kuerzel, then alphabetically, so
                // "T2" comes before "T10".
                var index = new Planindex(daten);
                foreach (var tour in daten.Dienstplanung.Touren
                    .Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel))
                    .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage))
                    .ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel))
                {
                    var k = TourBesetzung.Zelle(index, daten, tour, heute);
                    // Skips tours that do not run today and have no drivers, while a running tour
                    // without drivers is listed as OFFEN.
                    if (!k.Faehrt && k.Fahrer.Count == 0) continue;
                    var fahrer = k.Fahrer.Count == 0
                        ? "OFFEN – niemand eingeteilt"
                        : string.Join(" + ", k.Fahrer.Select(m => m.Name));
                    // Only the first warning is shown; red marks an open tour, orange a warning,
                    // and green everything else.
                    if (k.Warnungen.Count > 0) fahrer += " – " + k.Warnungen[0];
                    d.TourenHeute.Add(new TourHeuteZeile
                    {
                        Tour = tour.Kuerzel + " (" + tour.ZeitText + ")",
                        Fahrer = fahrer,
                        Farbe = k.Offen ? HinweisFarben.Rot
                            : k.Warnungen.Count > 0 ? HinweisFarben.Orange
                            : HinweisFarben.Gruen,
                    });
                    // Counts only the tours shown in red.
                    if (k.Offen) d.TourenOffen++;
                }
            }
            catch (Exception) { }
            // Any exception in the tour section is swallowed, so the result still carries tasks
            // and messages, and TourenHeute keeps the rows added before the failure.
            return d;
        }
    }
}
