/*
 * Turns plan data into WPF FlowDocument content for printing. MonatsTabelle draws the month grid,
 * and PlanZelle, Kurzname and QualiMehrzahl are its cell and label helpers. DienstplanPersoenlich,
 * Tourenliste and DienstplanWoche each return a finished FlowDocument. The plan-based methods
 * build one Planindex from the Datenbestand and read every shift through it. Documents with one
 * sheet per item set BreakPageBefore on every heading except the first, and add a placeholder
 * paragraph when the input list is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck
{
    /// <summary>
    /// Die Druckvorlagen.
    /// </summary>
    public static partial class Vorlagen
    {
        /// <summary>
        /// Plantabelle: Zeile = Person, Spalte = Tag.
        /// </summary>
        private static Table MonatsTabelle(Planindex index, List<Mitarbeiter> team,
            DateTime start, int tage, string land, HashSet<(Guid, DateTime)> fehlerZellen,
            HashSet<(DateTime, string)> luecken, Datenbestand besetzung, bool fuerBuero)
        {
            // The table draws only its top and left border, and every cell from PlanZelle draws
            // only its right and bottom edge, so neighbouring cells never produce doubled grid
            // lines.
            Table tabelle = new Table { CellSpacing = 0,
                Margin = new Thickness(0, 0, 0, 6),
                BorderBrush = Linie,
                BorderThickness = new Thickness(1, 1, 0, 0) };
            // Soll/Plan/Diff nur im Büro-Druck.
            int zusatz = fuerBuero ? 3 : 0;
            // Namen breiter, damit auch lange Namen in eine Zeile passen.
            tabelle.Columns.Add(new TableColumn { Width = new GridLength(fuerBuero ? 5.4 : 4.6, GridUnitType.Star) });
            // Widths are star-relative. In an office print of a 30-day month the stars are 5.4 +
            // 30 × 1 + 3 × 1.35 = 39.45, so the name column gets about 14 % of the width.
            for (int i = 0; i < tage; i++)
                tabelle.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
            // These are the Soll, Plan and ± columns. zusatz is 0 outside the office print, so no
            // extra columns are added there.
            for (int i = 0; i < zusatz; i++)
                tabelle.Columns.Add(new TableColumn { Width = new GridLength(1.35, GridUnitType.Star) });

            TableRowGroup gruppe = new TableRowGroup();
            TableRow kopf = new TableRow { Background = KopfGrund };
            kopf.Cells.Add(PlanZelle("Mitarbeiter", null, 9, true, TextAlignment.Left));
            for (int i = 0; i < tage; i++)
            {
                DateTime tag = start.AddDays(i);
                // Weekends and holidays both get the weekend shading in the header. Holidays are
                // also set in red below.
                bool frei = Dienstplaner.IstWochenende(tag) || Feiertage.Ist(tag, land);
                // Tag immer auf zwei Zeilen: Zahl und Wochentag.
                var z = PlanZelle($"{tag.Day}\n{tag:ddd}".Replace(".", ""),
                    frei ? WochenendeGrund : null, 7.5, true, TextAlignment.Center);
                // The cast is valid because PlanZelle always builds its cell from exactly one
                // Paragraph. The other casts on FirstBlock in this code rely on the same fact.
                if (Feiertage.Ist(tag, land)) ((Paragraph)z.Blocks.FirstBlock).Foreground = Rot;
                kopf.Cells.Add(z);
            }
            if (fuerBuero)
            {
                kopf.Cells.Add(PlanZelle("Soll", null, 7.5, true, TextAlignment.Right));
                kopf.Cells.Add(PlanZelle("Plan", null, 7.5, true, TextAlignment.Right));
                kopf.Cells.Add(PlanZelle("±", null, 7.5, true, TextAlignment.Right));
            }
            gruppe.Rows.Add(kopf);

            // A group heading is emitted whenever a person's Qualifikation differs from the
            // previous person's. Grouping therefore depends on the caller passing the team already
            // ordered by qualification.
            string letzteQuali = null;
            // ende is the inclusive last day. With tage = 30 it is start plus 29 days, and Soll
            // and PlanStunden below receive this same range.
            DateTime ende = start.AddDays(tage - 1);
            foreach (Mitarbeiter person in team)
            {
                // Überschrift bei Wechsel der Gruppe
                if (person.Qualifikation != letzteQuali)
                {
                    letzteQuali = person.Qualifikation;
                    TableRow ueberschrift = new TableRow();
                    var z = PlanZelle(QualiMehrzahl(person.Qualifikation), KopfGrund, 8, true, TextAlignment.Left);
                    // The heading spans the name column, all day columns and any office columns,
                    // so it covers the full table width.
                    z.ColumnSpan = 1 + tage + zusatz;
                    ueberschrift.Cells.Add(z);
                    gruppe.Rows.Add(ueberschrift);
                }

                TableRow zeile = new TableRow();
                // Im Büro-Druck stehen Qualifikation und Wochenstunden beim Namen.
                zeile.Cells.Add(PlanZelle(fuerBuero
                    ? $"{person.Name} · {person.QualiKurz} · {person.Wochenstunden:0.#} h"
                    : person.Name, null, 8, false, TextAlignment.Left));
                for (int i = 0; i < tage; i++)
                {
                    DateTime tag = start.AddDays(i);
                    // art decides the text and colour of the cell. eintrag is fetched separately
                    // only to tell whether the entry was made by hand.
                    Schichtart art = index.Art(person, tag);
                    // Im Büro-Druck erscheint ein von Hand eingetragener Dienst fett.
                    DienstEintrag eintrag = index.Eintrag(person.Id, tag);
                    // The property pattern is true only when an entry exists and Automatisch is
                    // false. Such cells are bold, and only in the office print.
                    bool eigener = fuerBuero && eintrag is { Automatisch: false };
                    bool fehler = fehlerZellen.Contains((person.Id, tag));
                    string text;
                    // An empty cell means no shift kind. A free day that is not a wish shows a
                    // dot. Otherwise the two-line Zeilen tuple is used, and the second line is
                    // dropped when it is empty.
                    if (art == null) text = "";
                    // "·" statt ausgeschrieben für Frei.
                    else if (art.IstFrei && !art.IstWunsch) text = "·";
                    else { var (z, t) = art.Zeilen; text = string.IsNullOrEmpty(t) ? z : z + "\n" + t; }

                    // Work shifts and wishes use the shift's own brush. Free or empty days fall
                    // back to weekend/holiday shading, or to no background.
                    Brush hinter = (art != null && (!art.IstFrei || art.IstWunsch))
                        ? art.Pinsel
                        : (Dienstplaner.IstWochenende(tag) || Feiertage.Ist(tag, land) ? WochenendeGrund : null);
                    // Schriftgröße richtet sich nach der längsten Zeile der Zelle.
                    int längste = text.Split('\n').Max(x => x.Length);
                    // An empty text splits into one empty line, so it gets 8.5. A single
                    // three-letter code gets 7.5. Four or more characters, or any two-line text,
                    // drop to 6.5.
                    double groesse = text.Contains('\n') ? 6.5 : längste >= 4 ? 6.5 : längste == 3 ? 7.5 : 8.5;
                    var zelle = PlanZelle(text, hinter, groesse, eigener, TextAlignment.Center);
                    // Cells listed in fehlerZellen keep their shift background but get a thicker
                    // red frame and red text.
                    if (fehler)
                    {
                        // Rote Umrandung für Zellen mit Fehler.
                        zelle.BorderBrush = Rot;
                        zelle.BorderThickness = new Thickness(1.2);
                        ((Paragraph)zelle.Blocks.FirstBlock).Foreground = Rot;
                    }
                    zeile.Cells.Add(zelle);
                }

                if (fuerBuero)
                {
                    // Target and planned hours are both computed over the same start to ende range
                    // as the grid.
                    double soll = Dienstplaner.Soll(person, start, ende, land);
                    double plan = Dienstplaner.PlanStunden(index, person, start, ende);
                    zeile.Cells.Add(PlanZelle(Dienstplaner.Stunden(soll), null, 7.5, false, TextAlignment.Right));
                    zeile.Cells.Add(PlanZelle(Dienstplaner.Stunden(plan), null, 7.5, false, TextAlignment.Right));
                    // Wer nicht automatisch geplant wird, bekommt keine Warnung bei Überschreitung der Toleranz.
                    bool automatisch = person.Dienste != "nicht automatisch planen";
                    // A person who is not planned automatically and has under 0.05 planned hours
                    // shows a dash instead of a negative balance. Example: soll 160, plan 172,
                    // Toleranz 10 gives "+12"-style text that is turned red, because only a
                    // surplus above the tolerance is marked.
                    var diff = PlanZelle(!automatisch && plan < 0.05 ? "–" : Dienstplaner.Differenz(plan - soll),
                        null, 7.5, automatisch, TextAlignment.Right);
                    if (automatisch && plan - soll > index.Regeln.Toleranz)
                        ((Paragraph)diff.Blocks.FirstBlock).Foreground = Rot;
                    zeile.Cells.Add(diff);
                }
                gruppe.Rows.Add(zeile);
            }

            // The coverage and route rows appear only when a Datenbestand is passed for besetzung.
            if (besetzung != null)
            {
                // Coverage counts only active caregivers from besetzung, not the team rows shown
                // above.
                List<Mitarbeiter> pflege = besetzung.Mitarbeiter.Where(m => m.Aktiv && m.IstPflegekraft).ToList();
                // Besetzung je Schicht: Ist/Soll.
                foreach (Schichtart schicht in index.Einstellungen.PlanDienste())
                {
                    // A shift is left out entirely if no day in the range has demand for it and no
                    // caregiver is assigned to it.
                    bool wird = Enumerable.Range(0, tage).Any(i =>
                    {
                        DateTime tag = start.AddDays(i);
                        return index.Einstellungen.BedarfAm(tag, schicht.Name, false, Feiertage.Ist(tag, land)) > 0
                               || pflege.Any(m => index.Dienst(m, tag)?.Name == schicht.Name);
                    });
                    if (!wird) continue;
                    // For each shift, false comes first and produces the total row. true follows
                    // with the row counting only specialists.
                    foreach (bool fachkraft in new[] { false, true })
                    {
                        // Pro Schicht zwei Zeilen: alle und davon Fachkräfte.
                        TableRow ziel = new TableRow();
                        ziel.Cells.Add(PlanZelle(fachkraft ? "   davon Fachkräfte" : "Besetzung " + schicht.Name,
                            KopfGrund, 8, !fachkraft, TextAlignment.Left));

                        for (int i = 0; i < tage; i++)
                        {
                            DateTime tag = start.AddDays(i);
                            int soll = index.Einstellungen.BedarfAm(tag, schicht.Name, fachkraft,
                                Feiertage.Ist(tag, land));
                            // ist counts caregivers whose shift name matches. In the specialist
                            // row, non-specialists are filtered out first.
                            int ist = pflege.Count(m =>
                                (!fachkraft || m.IstFachkraft) && index.Dienst(m, tag)?.Name == schicht.Name);
                            bool lücke = ist < soll;
                            // Example: 2 assigned against 3 required shows "2/3" in bold red on
                            // the error background. "3/3" gets the good background. 0 against 0
                            // stays blank and uncoloured.
                            var zelle = PlanZelle(soll == 0 && ist == 0 ? "" : $"{ist}/{soll}",
                                lücke ? FehlerGrund : soll > 0 ? GutGrund : null,
                                6.5, lücke, TextAlignment.Center);
                            // A day listed in luecken gets red text even when the count itself
                            // meets demand.
                            if (lücke || luecken.Contains((tag, schicht.Name)))
                                ((Paragraph)zelle.Blocks.FirstBlock).Foreground = Rot;
                            ziel.Cells.Add(zelle);
                        }
                        // The row ends in a header-shaded cell spanning three columns instead of
                        // the Soll/Plan/± values.
                        var leerZelle = PlanZelle("", KopfGrund, 7, false, TextAlignment.Left);
                        leerZelle.ColumnSpan = 3;
                        ziel.Cells.Add(leerZelle);
                        gruppe.Rows.Add(ziel);
                    }
                }

                // Touren: nur aktive, nach Lage, dann nach Kürzel.
                foreach (Tour tour in index.Einstellungen.Touren.Where(t => t.Aktiv)
                             .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel))
                {
                    // Routes are ordered by Lage, then by Kuerzel length, then alphabetically.
                    // This makes "2" sort before "10".
                    TableRow zeile = new TableRow();
                    // Kürzel und Zeit der Tour.
                    zeile.Cells.Add(PlanZelle($"Tour {tour.Kuerzel} ({tour.ZeitText})", KopfGrund, 8, true, TextAlignment.Left));
                    for (int i = 0; i < tage; i++)
                    {
                        DateTime tag = start.AddDays(i);
                        // Days on which the route does not run get an empty cell without colour,
                        // so no driver lookup is done for them.
                        if (!index.Einstellungen.FaehrtAm(tour, tag, Feiertage.Ist(tag, land))) { zeile.Cells.Add(PlanZelle("", null, 6.5, false, TextAlignment.Center)); continue; }
                        Mitarbeiter fahrer = Tourenverwaltung.Fahrer(besetzung, index, tour.Kuerzel, tag);
                        // A day is fine only if a driver is found and that driver meets the
                        // route's requirement for the day. A missing driver shows "–" in red on
                        // the error background.
                        bool ok = fahrer != null && fahrer.Erfuellt(Tourenverwaltung.Anforderung(besetzung, tour, tag));
                        var zelle = PlanZelle(fahrer == null ? "–" : Kurzname(fahrer.Name), ok ? GutGrund : FehlerGrund, 6.5, !ok, TextAlignment.Center);
                        if (!ok) ((Paragraph)zelle.Blocks.FirstBlock).Foreground = Rot;
                        zeile.Cells.Add(zelle);
                    }
                    var leerZelle = PlanZelle("", KopfGrund, 7, false, TextAlignment.Left);
                    leerZelle.ColumnSpan = 3;
                    zeile.Cells.Add(leerZelle);
                    gruppe.Rows.Add(zeile);
                }
            }
            tabelle.RowGroups.Add(gruppe);
            return tabelle;
        }

        /// <summary>
        /// Kurzname splits on spaces and hyphens. "Anna Maria-Schulz" becomes "AS", a single name
        /// like "Anna" keeps its first two letters as written ("An"), and a null or blank name
        /// gives "?".
        /// </summary>
        private static string Kurzname(string name)
        {
            string[] teile = (name ?? "").Split([' ', '-'], StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0) return "?";
            if (teile.Length == 1) return teile[0][..Math.Min(2, teile[0].Length)];
            return (teile[0][..1] + teile[^1][..1]).ToUpperInvariant();
        }

        /// <summary>
        /// The known qualifications map to plural labels. Any other non-blank value is used as it
        /// is, and null or blank becomes "Ohne Qualifikation".
        /// </summary>
        private static string QualiMehrzahl(string qualifikation) => qualifikation switch
        {
            "Pflegefachkraft" => "Pflegefachkräfte",
            "Pflegehilfskraft" => "Pflegehilfskräfte",
            "Betreuungskraft" => "Betreuungskräfte",
            "Hauswirtschaft" => "Hauswirtschaft",
            _ when !string.IsNullOrWhiteSpace(qualifikation) => qualifikation,
            _ => "Ohne Qualifikation",
        };

        // Jede Zeile des Textes kommt mit LineBreak in denselben Absatz,
        // der Zeilenabstand wird eng gehalten.
        private static TableCell PlanZelle(string text, Brush hintergrund,
            double groesse, bool fett, TextAlignment ausrichtung)
        {
            // The line height is 1.25 times the font size, for example 10 points for 8-point text,
            // so two-line cells stay compact.
            Paragraph absatz = new Paragraph
            {
                Margin = new Thickness(0),
                FontSize = groesse,
                FontWeight = fett ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = ausrichtung,
                LineHeight = groesse * 1.25,
            };
            // Null text becomes one empty Run. Each "\n" becomes a LineBreak between Runs, so the
            // cell always holds a single Paragraph.
            string[] zeilen = (text ?? "").Split('\n');
            for (int i = 0; i < zeilen.Length; i++)
            {
                if (i > 0) absatz.Inlines.Add(new LineBreak());
                absatz.Inlines.Add(new Run(zeilen[i]));
            }
            // The cell draws only its right and bottom edges and relies on the table's top and
            // left border to close the grid.
            return new TableCell(absatz)
            {
                Padding = new Thickness(2, 1.5, 2, 1.5),
                Background = hintergrund,
                BorderBrush = Linie,
                BorderThickness = new Thickness(0, 0, 0.75, 0.75),
            };
        }

        /// <summary>Pro Person ein eigenes Blatt.</summary>
        public static FlowDocument DienstplanPersoenlich(Datenbestand daten,
            DateTime monat, IEnumerable<Mitarbeiter> personen)
        {
            // The sheet covers the whole calendar month from Monatsanfang to the day before the
            // next month starts, so a 30-day month ends on day 30.
            Planindex index = new Planindex(daten);
            DateTime start = Dienstplaner.Monatsanfang(monat), ende = start.AddMonths(1).AddDays(-1);
            string land = index.Bundesland;
            FlowDocument blatt = Neu();
            // erstes controls both the page break before every later sheet and the placeholder
            // when personen is empty.
            bool erstes = true;
            foreach (Mitarbeiter person in personen)
            {
                // Jedes Blatt beginnt auf einer neuen Seite – aber die erste Seite nicht.
                Paragraph ueberschrift = Titel($"Mein Dienstplan {start:MMMM yyyy}",
                    $"{person.Name} · {person.Qualifikation} · {person.Wochenstunden:0.#} Std./Woche");
                if (!erstes) ueberschrift.BreakPageBefore = true;
                erstes = false;
                blatt.Blocks.Add(ueberschrift);
                double soll = Dienstplaner.Soll(person, start, ende, land);
                double plan = Dienstplaner.PlanStunden(index, person, start, ende);
                // zahl counts days that have a Dienst, and nächte counts the subset whose Dienst
                // is a night shift. Both feed the summary line.
                int zahl = 0, nächte = 0;
                List<string[]> zeilen = [];

                for (DateTime tag = start; tag <= ende; tag = tag.AddDays(1))
                {
                    Schichtart art = index.Art(person, tag);
                    Schichtart dienst = index.Dienst(person, tag);
                    if (dienst != null) { zahl++; if (dienst.IstNacht) nächte++; }
                    string feiertag = Feiertage.Name(tag, land);
                    // The hours column is blank on days with zero hours rather than showing a
                    // formatted zero.
                    string std = index.Stunden(person, tag) > 0 ? Dienstplaner.Stunden(index.Stunden(person, tag)) : "";
                    // Each row holds six strings in the same order as the header passed to Tabelle
                    // below. A day without a shift kind shows "–".
                    zeilen.Add([tag.ToString("dd.MM."), tag.ToString("dddd"), art?.Name ?? "–",
                        dienst?.ZeitText ?? "", std, feiertag ?? ""]);
                }

                // The summary shows the month's target and planned hours with their difference,
                // the year-to-date balance from the plan, and the leave entered for the year
                // against the yearly entitlement.
                blatt.Blocks.Add(Felder([("Soll-Stunden", Dienstplaner.Stunden(soll) + " Std."),
                    ("Geplant", $"{Dienstplaner.Stunden(plan)} Std. ({Dienstplaner.Differenz(plan - soll)}) · {zahl} Dienste, davon {nächte} Nächte"),
                    ("Stundenkonto seit Jahresbeginn", Dienstplaner.Differenz(Dienstplaner.SaldoJahr(index, person, start)) + " Std. (laut Dienstplan)"),
                    ("Urlaub " + start.Year, $"{Dienstplaner.UrlaubImJahr(index, person, start.Year)} von {person.Urlaubstage} Tagen eingetragen")]));

                // The widths are relative, and each row must hold one value per header.
                blatt.Blocks.Add(Tabelle(
                    ["Datum", "Tag", "Dienst", "Zeit", "Std.", "Bemerkung"],
                    [1, 1.6, 1.6, 2.4, 0.8, 2.2], zeilen, 1.5));
                blatt.Blocks.Add(Absatz("Änderungen nur nach Absprache mit der Pflegedienstleitung. Tausch bitte vorher melden.",
                    Grau, 10.5, false));
            }
            if (erstes) blatt.Blocks.Add(Keine("Keine Mitarbeiter ausgewählt."));
            return blatt;
        }


        /// <summary>Je Tour ein Blatt mit ihren Einsätzen und der Wochenübersicht.</summary>
        public static FlowDocument Tourenliste(Datenbestand daten, IList<Tour> touren)
        {
            // Tours are printed in the order given, whether active or not. Inactive tours are
            // marked "AUSGESCHALTET" in the subtitle.
            FlowDocument blatt = Neu();
            bool erste = true;
            foreach (Tour tour in touren)
            {
                string anforderung = Tourenverwaltung.AnforderungWoche(daten, tour);
                // Guid.Empty means no regular staff member. An Id that matches no employee also
                // leaves the name out.
                Mitarbeiter stamm = tour.StammMitarbeiterId == Guid.Empty ? null :
                    daten.Mitarbeiter.FirstOrDefault(m => m.Id == tour.StammMitarbeiterId);
                Paragraph ueberschrift = Titel("Tour " + tour.Anzeige,
                    $"{tour.ZeitText} Uhr · {tour.TageText} · braucht mindestens: {anforderung}" +
                    (stamm != null ? " · Stamm: " + stamm.Name : "") +
                    (tour.Aktiv ? "" : " · AUSGESCHALTET"));
                if (!erste) ueberschrift.BreakPageBefore = true;
                erste = false;
                blatt.Blocks.Add(ueberschrift);

                var einsaetze = Tourenverwaltung.Einsaetze(daten, tour.Kuerzel);
                // HinweiseSetzen runs on the list before it is rendered. A non-empty Hinweis of an
                // entry is appended to the service text with a warning sign.
                Tourenverwaltung.HinweiseSetzen(tour, einsaetze);
                // A tour with no visits gets only the placeholder and no weekly overview.
                if (einsaetze.Count == 0) blatt.Blocks.Add(Keine("Noch keine Einsätze in dieser Tour."));
                else
                {
                    blatt.Blocks.Add(Tabelle(
                        ["Zeit", "Min.", "Patient", "Adresse / Zugang", "Leistung", "Abr.-Nr.", "Tage"],
                        [0.8, 0.7, 2, 2.6, 2.4, 1.2, 1.4],
                        einsaetze.Select(x => new[] { x.Besuch.Uhrzeit, x.Besuch.DauerMinuten.ToString(), x.Patient.Anzeigename,
                            Verbinde(x.Patient.AdresseEinzeilig, x.Patient.Zugang),
                            string.IsNullOrEmpty(x.Hinweis) ? x.Besuch.Leistung : x.Besuch.Leistung + " – ⚠ " + x.Hinweis,
                            x.Besuch.Abrechnung, x.Besuch.Tage }), 4));

                    blatt.Blocks.Add(Absatz("Wochenübersicht (Einsätze, Minuten mit Fahrzeit, Auslastung)", null, 12, true));
                    // Every string returned by Pruefen becomes one row of a single-column table.
                    blatt.Blocks.Add(Tabelle(["Tag"], [1], Tourenverwaltung.Pruefen(daten, tour).Select(zeile => new[] { zeile }), 1));
                }
            }
            if (erste) blatt.Blocks.Add(Keine("Es sind noch keine Touren angelegt."));
            return blatt;
        }


        /// <summary>Wochenplan zum Aushängen.</summary>
        public static FlowDocument DienstplanWoche(Datenbestand daten, DateTime tag)
        {
            // The week always runs Monday to Sunday around the given day. The week number is taken
            // from the Monday by ISO 8601 rules.
            Planindex index = new Planindex(daten);
            DateTime montag = Dienstplaner.Montag(tag);
            DateTime sonntag = montag.AddDays(6);
            FlowDocument blatt = Neu();
            int kw = ISOWeek.GetWeekOfYear(montag);
            blatt.Blocks.Add(Titel($"Dienstplan KW {kw}: {montag:dd.MM.} – {sonntag:dd.MM.yyyy}",
                Schichten.Erklaerung(daten)));

            List<string> kopf = ["Mitarbeiter"];
            List<double> breiten = [2.8];
            // The header has nine columns: the name at 2.8 stars, seven days at 1 star each, and
            // the hours total at 0.8.
            for (int i = 0; i < 7; i++) { kopf.Add(montag.AddDays(i).ToString("ddd dd.MM.")); breiten.Add(1); }
            kopf.Add("Std."); breiten.Add(0.8);

            // Row order and membership come from PlanTeam. Unlike the month table, no
            // qualification headings are inserted.
            List<string[]> zeilen = PlanTeam(daten).Select(person =>
            {
                List<string> zeile = [person.Name + " (" + person.QualiKurz + ")"];
                double summe = 0;
                for (int i = 0; i < 7; i++)
                {
                    DateTime tag2 = montag.AddDays(i);
                    Schichtart art = index.Art(person, tag2);
                    // A dash marks a day with no shift kind, a dot marks an ordinary free day, and
                    // anything else shows its short text.
                    zeile.Add(art == null ? "–" : (art.IstFrei && !art.IstWunsch ? "·" : art.KurzText));
                    // The weekly total adds the Stunden of each day's Dienst. Days without a
                    // Dienst add 0.
                    summe += index.Dienst(person, tag2)?.Stunden ?? 0;
                }
                zeile.Add(Dienstplaner.Stunden(summe));
                return zeile.ToArray();
            }).ToList();

            blatt.Blocks.Add(Tabelle(kopf.ToArray(), breiten.ToArray(), zeilen, 3));
            // The sheet closes with signature lines for the creator and for changes.
            blatt.Blocks.Add(Unterschriften("Erstellt (Datum, Pflegedienstleitung)", "Änderungen nur nach Absprache"));
            return blatt;
        }
    }
}
