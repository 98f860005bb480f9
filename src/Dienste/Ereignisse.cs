/*
 * Builds the list of events for one day. Sources are appointments and open tasks, the first and
 * return days of patient absences, patient birthdays, the first days of staff absences, and a
 * public holiday in the configured state. Null entries and inactive patients or staff are skipped.
 * The list can be limited to important entries. Entries with a time come first, ordered by time,
 * and important entries come before others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    /// <summary>Ein Eintrag für die Startseite / „Was steht an".</summary>
    public sealed class Ereignis
    {
        public string Uhrzeit { get; set; } = "";
        public string Text { get; set; } = "";
        public string Art { get; set; } = "";
        public bool Wichtig { get; set; }
        /// <summary>Zugehöriger Termin, sonst null.</summary>
        public Termin? Termin { get; set; }
        public Guid? PatientId { get; set; }
        public string Tour { get; set; } = "";
        public string Anzeige => (string.IsNullOrWhiteSpace(Uhrzeit) ? "" : Uhrzeit + " ") + Text;
        /// <summary>
        /// Appointments carry their category as Art, so any category not named here falls to the
        /// default, and its colour depends on Wichtig.
        /// </summary>
        public System.Windows.Media.Brush Farbe => Art switch
        {
            "Aufgabe" => HinweisFarben.Orange,
            "Abwesend" or "Krankenhaus" or "Mitarbeiter" => HinweisFarben.Rot,
            "Zurück" => HinweisFarben.Gruen,
            "Feiertag" or "Geburtstag" => HinweisFarben.Grau,
            _ => Wichtig ? HinweisFarben.Rot : HinweisFarben.Orange
        };
        public DateTime Tag { get; set; }
    }

    /// <summary>Was steht an diesem Tag an? Termine und Aufgaben, Abwesenheiten und
    /// Geburtstage von Patienten, Fehlzeiten von Mitarbeitern und Feiertage.</summary>
    public static class Ereignisse
    {
        public static List<Ereignis> Am(Datenbestand daten, DateTime tag, bool nurWichtige = false)
        {
            // Dropping the time of day lets the date comparisons below match on the calendar day
            // alone.
            tag = tag.Date;
            var liste = new List<Ereignis>();

            foreach (var t in daten.Termine ?? [])
            {
                if (t == null) continue;
                if (t.Datum.Date != tag)
                    continue;
                // Finished tasks are hidden. Appointments stay listed whether or not they are
                // marked done.
                if (t.IstAufgabe && t.Erledigt) continue;
                var bezug = Bezug(daten, t);
                // Titel, sonst die Kategorie
                var was = string.IsNullOrWhiteSpace(t.Titel) ? t.Kategorie : t.Titel;
                liste.Add(new Ereignis
                {
                    Tag = tag,
                    Uhrzeit = t.Uhrzeit ?? "",
                    Text = (t.IstAufgabe ? "Aufgabe: " : "") + was
                           + (bezug.Length > 0 ? " – " + bezug : ""),
                    Art = t.IstAufgabe ? "Aufgabe" : t.Kategorie,
                    Wichtig = t.Wichtig || t.IstAufgabe || t.Kategorie == "Krankenhaus"
                              || t.Kategorie == "Arzttermin",
                    Termin = t,
                    PatientId = t.PatientId,
                    Tour = t.Tour ?? ""
                });
            }

            foreach (var p in daten.Patienten.Where(x => x != null && x.Aktiv))
            {
                foreach (var a in p.Abwesenheiten ?? [])
                {
                    if (a == null) continue;
                    // An absence is listed on its first day, with its start time only if it ends
                    // on the same day. A return is listed on the day after Bis. For example, an
                    // absence ending on the 12th gives a "wieder da" entry on the 13th.
                    if (a.Von.Date == tag)
                        liste.Add(new Ereignis
                        {
                            Tag = tag,
                            Uhrzeit = a.Von.Date == a.Bis.Date ? (a.VonUhrzeit ?? "") : "",
                            Text = p.Anzeigename + ": " + a.Grund + (a.Bis.Date > tag ? $" bis {a.Bis:dd.MM.}" : "") + " – Einsätze fallen aus",
                            Art = "Abwesend",
                            Wichtig = true,
                            PatientId = p.Id
                        });
                    else if (a.Bis.Date.AddDays(1) == tag)
                        liste.Add(new Ereignis
                        {
                            Tag = tag,
                            Text = p.Anzeigename + ": wieder da (" + a.Grund + " zu Ende) – Einsätze wieder normal",
                            Art = "Zurück",
                            Wichtig = true,
                            PatientId = p.Id
                        });
                }
                // The age is the difference in years, which is the age reached on this day. A 29
                // February birthday only matches in leap years.
                if (p.Geburtsdatum is { } geb && geb.Month == tag.Month && geb.Day == tag.Day)
                    liste.Add(new Ereignis { Tag = tag, Text = $"{p.Anzeigename} hat Geburtstag ({tag.Year - geb.Year})", Art = "Geburtstag", PatientId = p.Id });
            }

            foreach (var m in daten.Mitarbeiter.Where(x => x != null && x.Aktiv))
            {
                foreach (var f in m.Fehlzeiten ?? [])
                {
                    if (f == null) continue;
                    // Staff absences are listed only on their first day, with no entry for their
                    // return.
                    if (f.Von.Date == tag)
                        liste.Add(new Ereignis { Tag = tag, Text = m.Name + ": " + f.Grund + (f.Bis.Date > tag ? $" bis {f.Bis:dd.MM.}" : ""), Art = "Mitarbeiter", Wichtig = true });
                }
            }

            // Feiertag im Bundesland der Einrichtung
            string fn = Feiertage.Name(tag, daten.Dienstplanung?.Regeln?.Bundesland ?? "bundesweit");
            if (fn != null)
                liste.Add(new Ereignis { Tag = tag, Text = "Feiertag: " + fn, Art = "Feiertag", Wichtig = true });

            return liste
                .Where(e => !nurWichtige || e.Wichtig)
                .OrderBy(e => string.IsNullOrWhiteSpace(e.Uhrzeit) ? 1 : 0).ThenBy(e => e.Uhrzeit)
                .ThenBy(e => e.Wichtig ? 0 : 1)
                .ToList();
        }

        /// <summary>
        /// Joins the names of the linked patient and employee and the tour, separated by commas.
        /// Ids that match no record are left out, and the result is empty when nothing is linked.
        /// </summary>
        public static string Bezug(Datenbestand daten, Termin t)
        {
            var worum = new List<string>();
            if (t.PatientId is { } pId)
            {
                var patient = daten.Patienten.FirstOrDefault(x => x.Id == pId);
                if (patient != null) worum.Add(patient.Anzeigename);
            }
            if (t.MitarbeiterId is { } mId)
            {
                var mit = daten.Mitarbeiter.FirstOrDefault(x => x.Id == mId);
                if (mit != null) worum.Add(mit.Name);
            }
            if (!string.IsNullOrWhiteSpace(t.Tour)) worum.Add("Tour " + t.Tour);
            return string.Join(", ", worum);
        }
    }
}
