/*
 * Builds a week grid of active tours by seven days from the shared Datenbestand, asking
 * TourBesetzung for each cell's drivers, warnings and shift, and shows one of four side panels:
 * empty, a marked cell, a tour's fixed staffing, or a day's appointments. The fields _feld, _tour
 * and _tag record which panel is open, and every entry point sets one of them while clearing the
 * other two. Aufbauen reads those fields to draw the highlighted borders, so it always runs before
 * the panel is filled. Every change to the data goes through the same steps: change via
 * TourBesetzung or the model, write a log entry, call the optional save callback, rebuild, then
 * refresh the open panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster
{
    /// <summary>Woche × Tour mit festen Stamm- und Partnerfahrern, Lücken rechnet das Programm aus.</summary>
    public partial class TourBesetzungFenster : Window
    {
        /// <summary>
        /// Static and frozen, so all window instances share these two brushes for non-driving cells
        /// and weekend headers.
        /// </summary>
        private static readonly Brush FaehrtNicht = Hell("#F1F3F5");
        private static readonly Brush Wochenende = Hell("#F7F7F9");
        private readonly Datenbestand _daten;
        /// <summary>
        /// Optional save callback; when null, changes stay in memory and every call site skips
        /// saving through the null-conditional invoke.
        /// </summary>
        private readonly Action? _speichern;
        /// <summary>
        /// Kept normalized through Dienstplaner.Montag, so days 0 to 6 added to it make up the
        /// shown week.
        /// </summary>
        private DateTime _montag;
        /// <summary>
        /// Tour Id plus the date part of the day; comparing by Id keeps the mark valid after the
        /// tour list is rebuilt.
        /// </summary>
        private (Guid Tour, DateTime Tag)? _feld;   // markiertes Feld
        private Tour? _tour;                        // aufgeklappte Tour
        private DateTime? _tag;                     // aufgeklappter Tag (mit Terminen)

        /// <summary>
        /// InitializeComponent must run first because Aufbauen writes to the named controls;
        /// passing a tour opens its fixed-staffing panel straight away.
        /// </summary>
        public TourBesetzungFenster(Datenbestand daten, DateTime tag, Action? speichern, Tour? tour = null)
        {
            InitializeComponent();
            _daten = daten;
            _speichern = speichern;
            _montag = Dienstplaner.Montag(tag);
            Aufbauen();
            if (tour != null) TourZeigen(tour);
        }

        /// <summary>
        /// Looks up a brush by resource key through FindResource, which throws when the key cannot
        /// be found in the resource tree.
        /// </summary>
        private Brush Farbe(string schluessel) => (Brush)FindResource(schluessel);

        /// <summary>
        /// Parses a hex colour string and freezes the result so it can live in a static field.
        /// </summary>
        private static Brush Hell(string hex)
        {
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
            b.Freeze();
            return b;
        }

        /// <summary>Montag der angezeigten Woche.</summary>
        public DateTime Montag => _montag;

        // ============================ Aufbau

        private List<Tour> AktiveTouren() => _daten.Dienstplanung.Touren
            .Where(t => t.Aktiv && !string.IsNullOrWhiteSpace(t.Kuerzel))
            .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage))
            .ThenBy(t => t.Kuerzel.Length)      // A vor A10
            .ThenBy(t => t.Kuerzel, StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>
        /// Shortens a name to first name plus initial: "Müller, Anna" becomes "Anna M." and "Anna
        /// Maria Müller" becomes "Anna Maria M."; a single word, or a comma form with an empty
        /// part, comes back unchanged, and null gives an empty string.
        /// </summary>
        private static string Kurzname(Mitarbeiter? m)
        {
            var n = (m?.Name ?? "").Trim();
            if (n.Contains(','))
            {
                // Only the text before the first comma and the text after it are used; any further
                // comma parts are ignored.
                var t = n.Split(',');
                var vorname = t.Length > 1 ? t[1].Trim() : "";
                return vorname.Length > 0 && t[0].Trim().Length > 0
                    ? $"{vorname} {t[0].Trim()[0]}." : n;
            }
            int lz = n.LastIndexOf(' ');
            // The check lz > 0 skips a name that starts with a space, and lz < n.Length - 1 makes
            // sure a letter follows the last space.
            return lz > 0 && lz < n.Length - 1 ? $"{n[..lz]} {n[lz + 1]}." : n;
        }

        /// <summary>
        /// Gives the grey subtitle under the tour code, for example "★ Anna M. · 2 Partner", or
        /// "kein Stammfahrer" when no employee's Id matches StammMitarbeiterId.
        /// </summary>
        private string StammText(Tour tour)
        {
            var stamm = _daten.Mitarbeiter.FirstOrDefault(m => m.Id == tour.StammMitarbeiterId);
            int partner = tour.Partner?.Count ?? 0;
            var s = stamm != null ? "★ " + Kurzname(stamm) : "kein Stammfahrer";
            if (partner > 0) s += $" · {partner} Partner";
            return s;
        }

        /// <summary>
        /// Rebuilds every ItemsSource from scratch with a new Planindex, so each call reflects the
        /// current data; it is called after every change and whenever the selection moves.
        /// </summary>
        private void Aufbauen()
        {
            var index = new Planindex(_daten);
            var ende = _montag.AddDays(6);
            WocheText.Text = $"KW {System.Globalization.ISOWeek.GetWeekOfYear(_montag)}: {_montag:dd.MM.} – {ende:dd.MM.yyyy}";
            var tage = Enumerable.Range(0, 7).Select(i => _montag.AddDays(i)).ToList();

            var kopf = new List<TagKopfVm>();
            var wichtig = new List<WichtigVm>();
            foreach (var tag in tage)
            {
                var feier = Feiertage.Name(tag, index.Bundesland);
                var ereignisse = Ereignisse.Am(_daten, tag, true);
                // The day header gets the thick primary border only when the day panel for that
                // date is open.
                bool gewaehlt = _tag != null && _tag.Value == tag;
                var vm = new TagKopfVm
                {
                    Tag = tag,
                    Titel = tag.ToString("ddd dd.MM.") + (tag == DateTime.Today ? " · heute" : ""),
                    Untertitel = feier ?? (ereignisse.Count > 0 ? $"⚑ {ereignisse.Count} wichtig" : " "),
                    UntertitelFarbe = feier != null ? Farbe("Rot") : Farbe("Orange"),
                    Hintergrund = tag == DateTime.Today ? Farbe("PrimaerHell")
                        : Dienstplaner.IstWochenende(tag) ? Wochenende : Brushes.White,
                    Rand = gewaehlt ? Farbe("Primaer") : Farbe("Rahmen"),
                    RandDicke = new Thickness(gewaehlt ? 2 : 1),
                    Hilfe = ereignisse.Count == 0 ? "Nichts Besonderes – anklicken, um einen Termin einzutragen"
                        : string.Join("\n", ereignisse.Select(e => e.Anzeige)),
                };
                kopf.Add(vm);
                // The Wichtig row shows at most three events per day, plus one summary line; with
                // 5 events it shows three of them and "+ 2 weitere".
                var zeilen = ereignisse.Take(3).ToList();
                if (ereignisse.Count > 3)
                    zeilen.Add(new Ereignis { Text = $"+ {ereignisse.Count - 3} weitere", Art = "Feiertag" });
                wichtig.Add(new WichtigVm { Kopf = vm, Zeilen = zeilen });
            }
            TageKopf.ItemsSource = kopf;
            WichtigZeile.ItemsSource = wichtig;

            var touren = AktiveTouren();
            KeineTouren.Visibility = touren.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The counters are independent: a cell is either open or filled, and a cell with
            // warnings also counts as a problem, so the same cell can be counted twice. A cell
            // that drives with nobody assigned gets a red border in ZelleAnzeigen, but only cells
            // with warnings add to this problem counter.
            int offen = 0, problem = 0, besetzt = 0;
            var tourZeilen = new List<ZeileVm>();
            foreach (var tour in touren)
            {
                // Matches by Id so the open tour stays highlighted even if _tour holds a different
                // instance of the same tour.
                var aufgeklappt = _tour != null && _tour.Id == tour.Id;
                var vm = new ZeileVm
                {
                    Tour = tour,
                    Kuerzel = tour.Kuerzel,
                    ZeitText = tour.ZeitText + (string.IsNullOrWhiteSpace(tour.Mit) ? "" : " · mit " + tour.Mit),
                    StammText = StammText(tour),
                    Farbe = tour.Pinsel,
                    Rand = aufgeklappt ? Farbe("Primaer") : Farbe("Rahmen"),
                    RandDicke = new Thickness(aufgeklappt ? 2 : 1),
                };
                foreach (var tag in tage)
                {
                    var z = TourBesetzung.Zelle(index, _daten, tour, tag);
                    // A cell with no drivers that is not open is not counted at all.
                    if (z.Offen) offen++; else if (z.Fahrer.Count > 0) besetzt++;
                    if (z.Warnungen.Count > 0) problem++;
                    vm.Zellen.Add(ZelleAnzeigen(z));
                }
                tourZeilen.Add(vm);
            }
            Zeilen.ItemsSource = tourZeilen;

            // Springer-Zeile: wer kann an welchem Tag einspringen
            SpringerZeile.ItemsSource = tage.Select(tag =>
            {
                var frei = new List<string>();
                foreach (var m in _daten.Mitarbeiter.Where(x => x.Aktiv && x.Springer).OrderBy(x => x.Name))
                {
                    if (m.IstAbwesend(tag)) continue;
                    var dienst = index.Dienst(m, tag);
                    if (dienst == null)
                    {
                        var art = index.Art(m, tag);
                        if (art == null || art.IstFrei) frei.Add(Kurzname(m));
                    }
                    else if (!dienst.IstTour)
                        frei.Add(Kurzname(m) + " (" + dienst.Name + " ohne Tour)");
                }
                return frei.Count == 0 ? "–" : string.Join(", ", frei);
            }).ToList();

            StatusText.Text = touren.Count == 0
                ? "Noch keine Touren."
                : $"{touren.Count} Touren · {besetzt} Felder besetzt · {offen} offen · " +
                  $"{problem} mit Problem (rot umrandet)";
        }

        /// <summary>
        /// Turns one computed cell into its display model in one of three styles: not driving (grey
        /// dash), open (red, counted as a problem for the border), or filled with drivers.
        /// </summary>
        private ZelleVm ZelleAnzeigen(BesetzungZelle z)
        {
            var vm = new ZelleVm
            {
                Zelle = z,
                NameFarbe = Farbe("TextDunkel"),
                Zeile2Farbe = Farbe("TextGrau"),
            };
            // Both sides hold only the date part, so the date comparison matches the marked cell.
            bool gewaehlt = _feld.HasValue && _feld.Value.Tour == z.Tour.Id && _feld.Value.Tag == z.Tag;
            bool problem = z.Warnungen.Count > 0;

            if (z.Fahrer.Count == 0)
            {
                if (!z.Faehrt)
                {
                    vm.Name = "–";
                    vm.Zeile2 = "fährt nicht";
                    vm.Hintergrund = FaehrtNicht;
                    vm.NameFarbe = Farbe("TextGrau");
                    vm.Gewicht = FontWeights.Normal;
                }
                else
                {
                    vm.Name = "offen";
                    vm.Zeile2 = "niemand eingeteilt";
                    vm.Hintergrund = Farbe("RotHell");
                    vm.NameFarbe = Farbe("Rot");
                    vm.Zeile2Farbe = Farbe("Rot");
                    vm.Gewicht = FontWeights.Bold;
                    problem = true;
                }
            }
            else
            {
                vm.Name = string.Join(" + ", z.Fahrer.Select(Kurzname));
                // The role label is taken from the first driver only, even when several drivers
                // are joined with " + ".
                var rolle = TourBesetzung.RolleVon(z.Tour, z.Fahrer[0]);
                var r = rolle switch
                {
                    BesetzungRolle.Stamm => "★ Stamm",
                    BesetzungRolle.Partner => "P Partner",
                    BesetzungRolle.Springer => "S Springer",
                    _ => "",
                };
                // A shift name that differs from the tour code, ignoring case, means the driver
                // works another shift that day, shown as "Doppeldienst" plus that shift.
                var s = !string.IsNullOrWhiteSpace(z.Schicht)
                        && !string.Equals(z.Schicht, z.Tour.Kuerzel, StringComparison.OrdinalIgnoreCase)
                    ? "Doppeldienst " + z.Schicht : "";
                // With warnings the first warning replaces the role text; the full list is in the
                // tooltip.
                vm.Zeile2 = problem
                    ? z.Warnungen[0]
                    : string.Join(" · ", new[] { r, s }.Where(t => t.Length > 0));
                if (vm.Zeile2.Length == 0) vm.Zeile2 = " ";
                vm.Hintergrund = problem ? Farbe("RotHell") : z.Tour.Pinsel;
                vm.Gewicht = rolle == BesetzungRolle.Stamm ? FontWeights.Bold : FontWeights.SemiBold;
                if (problem) vm.Zeile2Farbe = Farbe("Rot");
            }

            vm.Rand = gewaehlt ? Farbe("Primaer") : (problem ? Farbe("Rot") : Farbe("Rahmen"));
            // Border strength shows priority: a selected cell gets 3, a problem cell 1.5 in red,
            // and anything else 1.
            vm.RandDicke = new Thickness(gewaehlt ? 3 : (problem ? 1.5 : 1));
            // The tooltip lists the tour, day, time and requirement, then the drivers with their
            // duty-plan shift, then every warning, then the click hint.
            var hilfe = new List<string> { $"{z.Tour.Kuerzel} am {z.Tag:dddd, dd.MM.} · {z.Tour.ZeitText} · braucht {z.Anforderung}" };
            if (z.Fahrer.Count > 0)
                hilfe.Add("Fährt: " + string.Join(", ", z.Fahrer.Select(m => m.Anzeige)) +
                          (z.Schicht.Length > 0 ? " (Dienstplan: " + z.Schicht + ")" : ""));
            hilfe.AddRange(z.Warnungen);
            hilfe.Add("Anklicken: Mitarbeiter wählen");
            vm.Hilfe = string.Join("\n", hilfe);
            return vm;
        }

        /// <summary>
        /// Exactly one of the four side panels is visible after this call.
        /// </summary>
        private void Panel(FrameworkElement sichtbar)
        {
            foreach (var w in new FrameworkElement[] { LeerPanel, ZellPanel, TourPanel, TagPanel })
                w.Visibility = w == sichtbar ? Visibility.Visible : Visibility.Collapsed;
        }

        // ============================ Woche

        private void WocheWechseln(DateTime montag)
        {
            // The field and day marks belong to the old week and are dropped; the open tour is
            // kept because its fixed staffing does not depend on the week.
            _montag = Dienstplaner.Montag(montag);
            _feld = null;
            _tag = null;
            Aufbauen();
            if (_tour != null) TourZeigen(_tour);
            else Panel(LeerPanel);
        }

        private void WocheZurueck_Click(object sender, RoutedEventArgs e) => WocheWechseln(_montag.AddDays(-7));
        private void WocheVor_Click(object sender, RoutedEventArgs e) => WocheWechseln(_montag.AddDays(7));
        private void DieseWoche_Click(object sender, RoutedEventArgs e) => WocheWechseln(DateTime.Today);
        private void NaechsteWoche_Click(object sender, RoutedEventArgs e) => WocheWechseln(DateTime.Today.AddDays(7));

        // ============================ Feld bearbeiten

        private void Zelle_Click(object sender, RoutedEventArgs e)
        {
            // Each cell button carries its ZelleVm as Tag, which in turn holds the source cell.
            if ((sender as FrameworkElement)?.Tag is not ZelleVm z) return;
            FeldWaehlen(z.Zelle.Tour, z.Zelle.Tag);
        }

        /// <summary>
        /// Public entry point to mark a cell; the rebuild comes before FeldZeigen so the cell gets
        /// its selection border.
        /// </summary>
        public void FeldWaehlen(Tour tour, DateTime tag)
        {
            _feld = (tour.Id, tag.Date);
            _tour = null;
            _tag = null;
            Aufbauen();
            FeldZeigen();
        }

        /// <summary>
        /// Fills the cell panel from fresh data; if the marked tour no longer exists, the empty
        /// panel is shown instead.
        /// </summary>
        private void FeldZeigen()
        {
            if (_feld == null) { Panel(LeerPanel); return; }
            var tour = _daten.Dienstplanung.Touren.FirstOrDefault(t => t.Id == _feld.Value.Tour);
            if (tour == null) { Panel(LeerPanel); return; }
            var tag = _feld.Value.Tag;
            Panel(ZellPanel);
            var index = new Planindex(_daten);
            var zelle = TourBesetzung.Zelle(index, _daten, tour, tag);
            // Counts the tour's stops on that weekday, looked up by tour code.
            int orts = Tourenverwaltung.Einsaetze(_daten, tour.Kuerzel, tag.DayOfWeek).Count;
            ZellTitel.Text = $"{tour.Kuerzel} · {tag:dddd, dd.MM.yyyy}";
            // The role switch maps Keine to no suffix and every role not listed, Springer
            // included, to " (Springer)".
            var wer = zelle.Fahrer.Count == 0
                ? (zelle.Faehrt ? "Noch niemand eingeteilt." : "Die Tour fährt an diesem Tag nicht.")
                : "Fährt: " + string.Join(", ", zelle.Fahrer.Select(m =>
                    m.Name + (TourBesetzung.RolleVon(tour, m) switch
                    {
                        BesetzungRolle.Keine => "",
                        BesetzungRolle.Partner => " (Partner)",
                        BesetzungRolle.Stamm => " (Stamm)",
                        _ => " (Springer)",
                    })))
                  + (zelle.Schicht.Length > 0 && !string.Equals(zelle.Schicht, tour.Kuerzel, StringComparison.OrdinalIgnoreCase)
                        ? " · Doppeldienst " + zelle.Schicht : "");
            ZellInfo.Text = $"{tour.ZeitText} Uhr · braucht: {zelle.Anforderung} · {orts} Einsätze\n{wer}";
            ZellWarnung.Text = string.Join("\n", zelle.Warnungen);
            FreigebenKnopf.IsEnabled = zelle.Fahrer.Count > 0;

            var kandidaten = TourBesetzung.Kandidaten(_daten, tour, tag);
            KandidatenListe.ItemsSource = kandidaten;
            // Preselects the first candidate who can drive, so Zuteilen is ready at once; if
            // nobody can, nothing is selected and the button is disabled.
            KandidatenListe.SelectedItem = kandidaten.FirstOrDefault(k => k.Moeglich);
            KandidatAnzeigen();
        }

        /// <summary>
        /// Returns the candidate list shown for the marked cell, or a new empty list when none is
        /// shown.
        /// </summary>
        public List<BesetzungKandidat> Kandidaten => KandidatenListe.ItemsSource as List<BesetzungKandidat>
            ?? new List<BesetzungKandidat>();

        /// <summary>
        /// The assign button is enabled only for a possible candidate; its text names the person
        /// and, when the assignment creates a second shift, the new shift.
        /// </summary>
        private void KandidatAnzeigen()
        {
            var k = KandidatenListe.SelectedItem as BesetzungKandidat;
            ZuteilenKnopf.IsEnabled = k != null && k.Moeglich;
            ZuteilenText.Text = k == null ? "Zuteilen"
                : !k.Moeglich ? $"{k.Person.Name} geht an dem Tag nicht"
                : k.Doppeldienst ? $"{k.Person.Name}: Doppeldienst {k.NeueSchicht}"
                : $"{k.Person.Name} zuteilen";
        }

        private void Kandidat_SelectionChanged(object sender, SelectionChangedEventArgs e) => KandidatAnzeigen();

        private void Kandidat_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (KandidatenListe.SelectedItem is not BesetzungKandidat k) return;
            // A double-click on a candidate who cannot drive shows the reason instead of
            // assigning.
            if (!k.Moeglich) { MessageBox.Show(this, k.Person.Name + ": " + k.Text,
                "Geht an dem Tag nicht", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            Zuteilen(k);
        }

        private void Zuteilen_Click(object sender, RoutedEventArgs e)
            => Zuteilen(KandidatenListe.SelectedItem as BesetzungKandidat);

        /// <summary>
        /// Does nothing without a possible candidate or a marked cell; the candidate's NeueSchicht
        /// goes to TourBesetzung.Zuteilen, and the message it returns is used for the log and the
        /// status line.
        /// </summary>
        public void Zuteilen(BesetzungKandidat? k)
        {
            if (k == null || !k.Moeglich || _feld == null) return;
            var tour = _daten.Dienstplanung.Touren.FirstOrDefault(t => t.Id == _feld.Value.Tour);
            if (tour == null) return;
            var meldung = TourBesetzung.Zuteilen(_daten, tour, _feld.Value.Tag, k.Person, k.NeueSchicht);
            Sitzung.Protokoll(_daten, "Touren-Besetzung: " + meldung);
            _speichern?.Invoke();
            Aufbauen();
            FeldZeigen();
            StatusText.Text = $"{meldung} – steht jetzt im Dienstplan und im Tourenplan.";
        }

        private void Freigeben_Click(object sender, RoutedEventArgs e)
        {
            if (_feld == null) return;
            var tour = _daten.Dienstplanung.Touren.FirstOrDefault(t => t.Id == _feld.Value.Tour);
            if (tour == null) return;
            // A result of zero means nothing was released, so there is no log entry, no save and
            // no refresh.
            if (TourBesetzung.Freigeben(_daten, tour, _feld.Value.Tag) == 0) return;
            Sitzung.Protokoll(_daten, $"Touren-Besetzung: {tour.Kuerzel} am {_feld.Value.Tag:dd.MM.} frei gemacht");
            _speichern?.Invoke();
            Aufbauen();
            FeldZeigen();
            StatusText.Text = $"{tour.Kuerzel} am {_feld.Value.Tag:ddd dd.MM.} ist jetzt offen.";
        }

        // ============================ Lücken füllen

        private void WocheFuellen_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the planner confirms with Yes.
            if (MessageBox.Show(this,
                "Leere Touren dieser Woche besetzen?\n\n" +
                "Reihenfolge: Stammfahrer, sonst Tourenpartner, sonst Springer, sonst wer an dem Tag " +
                "schon den passenden Dienst ohne Tour hat. Nur wer wirklich kann (frei, Qualifikation, " +
                "Ruhezeiten). Vorhandene Einteilungen bleiben.",
                "Lücken füllen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Fills all active tours of the shown week; each returned message stands for one
            // filled gap.
            var meldungen = TourBesetzung.WocheFuellen(_daten, _montag, AktiveTouren());
            Fertig(meldungen);
        }

        private void TourFuellen_Click(object sender, RoutedEventArgs e)
        {
            if (_tour == null) return;
            // The same filling, limited to the tour whose panel is open.
            Fertig(TourBesetzung.WocheFuellen(_daten, _montag, new[] { _tour }));
        }

        /// <summary>
        /// Logs and saves only when at least one gap was filled, but always rebuilds. The status
        /// lists at most six messages, so eight messages show six of them followed by " …".
        /// </summary>
        private void Fertig(List<string> meldungen)
        {
            if (meldungen.Count > 0)
            {
                Sitzung.Protokoll(_daten, $"Touren-Besetzung: {meldungen.Count} Lücken gefüllt (KW {System.Globalization.ISOWeek.GetWeekOfYear(_montag)})");
                _speichern?.Invoke();
            }
            Aufbauen();
            if (_tour != null) TourZeigen(_tour);
            else if (_feld != null) FeldZeigen();
            StatusText.Text = meldungen.Count == 0
                ? "Keine Lücke konnte nach der festen Besetzung gefüllt werden – bitte Felder einzeln anklicken."
                : $"{meldungen.Count} Lücken gefüllt: " + string.Join(" · ", meldungen.Take(6)) + (meldungen.Count > 6 ? " …" : "");
        }

        // ============================ Tourkopf

        private void Tour_Click(object sender, RoutedEventArgs e)
        {
            // The tour button carries the Tour itself as its Tag.
            if ((sender as FrameworkElement)?.Tag is Tour t) TourZeigen(t);
        }

        /// <summary>
        /// Opens the fixed-staffing editor; the controls are filled from the tour, and nothing is
        /// written back until Übernehmen.
        /// </summary>
        public void TourZeigen(Tour tour)
        {
            _tour = tour;
            _feld = null;
            _tag = null;
            Aufbauen();
            Panel(TourPanel);
            TourTitel.Text = "Feste Besetzung " + tour.Kuerzel + (string.IsNullOrWhiteSpace(tour.Bezeichnung) ? "" : " – " + tour.Bezeichnung);
            TourInfo.Text = $"{tour.ZeitText} Uhr · {tour.TageText} · braucht: {Tourenverwaltung.AnforderungWoche(_daten, tour)}";

            var personen = _daten.Mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name))
                                             .OrderBy(m => m.Name).ToList();
            // The first entry, holding Guid.Empty, stands for no fixed driver; an Id that matches
            // no active named person also falls back to this entry.
            var stamm = new List<WahlVm> { new WahlVm { Wert = Guid.Empty, Text = "– niemand fest –" } };
            stamm.AddRange(personen.Select(m => new WahlVm { Wert = m.Id, Text = m.Anzeige }));
            StammWahl.ItemsSource = stamm;
            StammWahl.SelectedItem = stamm.FirstOrDefault(w => (Guid)w.Wert == tour.StammMitarbeiterId) ?? stamm[0];

            // Offers every active named employee as a partner; the check state is two-way bound to
            // Gewaehlt.
            PartnerListe.ItemsSource = personen.Select(m => new WahlVm
            {
                Wert = m.Id,
                Text = m.Anzeige,
                Gewaehlt = tour.Partner != null && tour.Partner.Contains(m.Id),
            }).ToList();

            // An empty string means no shared duty; a null Mit on the tour is compared as "",
            // ignoring case, and the tour itself is left out of the choices.
            var mit = new List<WahlVm> { new WahlVm { Wert = "", Text = "– kein Teildienst –" } };
            mit.AddRange(AktiveTouren().Where(t => t.Id != tour.Id)
                .Select(t => new WahlVm { Wert = t.Kuerzel, Text = t.Kuerzel + " (" + t.ZeitText + ")" }));
            MitWahl.ItemsSource = mit;
            MitWahl.SelectedItem = mit.FirstOrDefault(w => string.Equals((string)w.Wert, tour.Mit ?? "", StringComparison.OrdinalIgnoreCase)) ?? mit[0];

            SpringerListe.ItemsSource = personen.Select(m => new WahlVm
            {
                Wert = m,   // hier wird der Mitarbeiter selbst verändert
                Text = m.Anzeige,
                Gewaehlt = m.Springer,
            }).ToList();
        }

        private void TourUebernehmen_Click(object sender, RoutedEventArgs e)
        {
            if (_tour == null) return;
            // Guid.Empty is stored when nothing is selected.
            _tour.StammMitarbeiterId = StammWahl.SelectedItem is WahlVm s ? (Guid)s.Wert : Guid.Empty;
            // Replaces the partner list with the checked entries, so any earlier partner who is no
            // longer active or has no name is dropped, because they were never listed.
            _tour.Partner = ((PartnerListe.ItemsSource as IEnumerable<WahlVm>) ?? new List<WahlVm>())
                .Where(w => w.Gewaehlt).Select(w => (Guid)w.Wert).ToList();
            _tour.Mit = MitWahl.SelectedItem is WahlVm mit ? (string)mit.Wert : "";
            // Writes every listed employee's Springer flag, checked or not.
            foreach (var w in (SpringerListe.ItemsSource as IEnumerable<WahlVm>) ?? new List<WahlVm>())
                ((Mitarbeiter)w.Wert).Springer = w.Gewaehlt;
            _daten.Dienstplanung.TourenNeu();
            Sitzung.Protokoll(_daten, "Feste Besetzung " + _tour.Kuerzel + " geändert");
            _speichern?.Invoke();
            // Keeps the tour in a local so it can be reopened with TourZeigen after the rebuild,
            // which refreshes the row's Stamm text.
            var tour = _tour;
            Aufbauen();
            TourZeigen(tour);
            StatusText.Text = "Feste Besetzung für " + tour.Kuerzel + " gespeichert.";
        }

        // ============================ Tag mit Terminen und Aufgaben

        private void Tag_Click(object sender, RoutedEventArgs e)
        {
            // Both the header buttons and the Wichtig row buttons carry a TagKopfVm as Tag, so
            // either one opens the same day.
            if ((sender as FrameworkElement)?.Tag is TagKopfVm t) TagZeigen(t.Tag);
        }

        /// <summary>
        /// Opens the day panel; Bearbeiten stays disabled until an event that has a Termin is
        /// selected.
        /// </summary>
        private void TagZeigen(DateTime tag)
        {
            _tag = tag.Date;
            _feld = null;
            _tour = null;
            Aufbauen();
            Panel(TagPanel);
            TagTitel.Text = tag.ToString("dddd, dd.MM.yyyy");
            EreignisListe.ItemsSource = Ereignisse.Am(_daten, tag, false);
            TerminBearbeitenKnopf.IsEnabled = false;
        }

        /// <summary>
        /// Only events backed by a Termin can be edited.
        /// </summary>
        private void Ereignis_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => TerminBearbeitenKnopf.IsEnabled = (EreignisListe.SelectedItem as Ereignis)?.Termin != null;

        /// <summary>
        /// A double-click runs the same path as the edit button.
        /// </summary>
        private void Ereignis_DoubleClick(object sender, MouseButtonEventArgs e)
            => TerminBearbeiten_Click(sender, e);

        private void TerminNeu_Click(object sender, RoutedEventArgs e)
        {
            // Aufgeklappter Tag, sonst markiertes Feld, sonst heute (in dieser Woche) oder der Montag.
            var datum = _tag ?? (_feld is { } d ? d.Tag : DateTime.Today >= _montag && DateTime.Today <= _montag.AddDays(6)
                        ? DateTime.Today : _montag);
            // A marked cell pre-fills the appointment's tour with that tour's code.
            var tour = _feld is { } fg ? _daten.Dienstplanung.Touren.FirstOrDefault(t => t.Id == fg.Tour)?.Kuerzel ?? "" : "";
            var termin = new Termin { Datum = datum, Tour = tour,
                ErstelltVon = Sitzung.Name, Wichtig = true };
            var fenster = new TerminFenster(_daten, termin, neu: true) { Owner = this };
            if (fenster.ShowDialog() != true) return;
            // The appointment is added to the data only after the dialog returns true.
            _daten.Termine.Add(termin);
            _speichern?.Invoke();
            // Opens the appointment's day if it falls in the shown week; otherwise the day it was
            // started from.
            TagZeigen(termin.Datum >= _montag && termin.Datum <= _montag.AddDays(6) ? termin.Datum : datum);
            StatusText.Text = $"{(termin.IstAufgabe ? "Aufgabe" : "Termin")} eingetragen: {termin.Kurztext} am {termin.Datum:dd.MM.}";
        }

        private void TerminBearbeiten_Click(object sender, RoutedEventArgs e)
        {
            // Only events backed by a Termin can be edited; anything else is ignored.
            if ((EreignisListe.SelectedItem as Ereignis)?.Termin is not Termin termin) return;
            var fenster = new TerminFenster(_daten, termin, neu: false) { Owner = this };
            if (fenster.ShowDialog() != true) return;
            // Deletion is handled here by removing the Termin; the Termin object itself was passed
            // to the dialog.
            if (fenster.Geloescht) _daten.Termine.Remove(termin);
            _speichern?.Invoke();
            TagZeigen(_tag ?? termin.Datum);
        }

        /// <summary>
        /// After the modal duty plan closes, the week is saved and rebuilt whatever happened in it;
        /// FeldZeigen switches to the empty panel when no cell is marked.
        /// </summary>
        private void Dienstplan_Click(object sender, RoutedEventArgs e)
        {
            new DienstplanFenster(_daten, _montag, _speichern) { Owner = this }.ShowDialog();
            _speichern?.Invoke();
            Aufbauen();
            FeldZeigen();
        }

        private void Drucken_Click(object sender, RoutedEventArgs e)
        {
            // Builds the print template for the shown week and opens it in a landscape preview.
            var vorlage = Druck.Vorlagen.TourBesetzungWoche(_daten, _montag);
            new Druck.DruckVorschauFenster(vorlage,
                $"Touren-Besetzung KW {System.Globalization.ISOWeek.GetWeekOfYear(_montag)}",
                patient: null, daten: _daten, speichern: null, querformat: true)
            { Owner = this }.ShowDialog();
        }

        private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

        // ============================ Ansichtszeilen

        public class TagKopfVm
        {
            /// <summary>
            /// The date a click on this header or its Wichtig cell opens.
            /// </summary>
            public DateTime Tag { get; set; }
            public string Titel { get; set; } = "";
            public string Untertitel { get; set; } = "";
            public Brush? UntertitelFarbe { get; set; }
            public Brush? Hintergrund { get; set; }
            public Brush? Rand { get; set; }
            public Thickness RandDicke { get; set; } = new Thickness(1);
            public string Hilfe { get; set; } = "";
        }

        public class WichtigVm
        {
            /// <summary>
            /// The same instance as the header for that day, so both rows open the same day.
            /// </summary>
            public TagKopfVm Kopf { get; set; } = null!;
            public List<Ereignis> Zeilen { get; set; } = new();
        }

        public class ZeileVm
        {
            public Tour Tour { get; set; } = null!;
            public string Kuerzel { get; set; } = "";
            public string ZeitText { get; set; } = "";
            public string StammText { get; set; } = "";
            public Brush? Farbe { get; set; }
            public Brush? Rand { get; set; }
            public Thickness RandDicke { get; set; } = new Thickness(1);
            /// <summary>
            /// Seven entries, Monday to Sunday, added in order by Aufbauen to match the
            /// seven-column grid.
            /// </summary>
            public List<ZelleVm> Zellen { get; } = new();
        }

        public class ZelleVm
        {
            /// <summary>
            /// The source cell, read back on click for its tour and day.
            /// </summary>
            public BesetzungZelle Zelle { get; set; } = null!;
            public string Name { get; set; } = "";
            public string Zeile2 { get; set; } = "";
            public Brush? Hintergrund { get; set; }
            public Brush? Rand { get; set; }
            public Brush? NameFarbe { get; set; }
            public Brush? Zeile2Farbe { get; set; }
            public Thickness RandDicke { get; set; } = new Thickness(1);
            public FontWeight Gewicht { get; set; } = FontWeights.SemiBold;
            public string Hilfe { get; set; } = "";
        }

        public class WahlVm
        {
            public object Wert { get; set; } = null!;
            public string Text { get; set; } = "";
            /// <summary>
            /// Two-way bound to the check boxes, so it holds the planner's choice until Übernehmen
            /// reads it.
            /// </summary>
            public bool Gewaehlt { get; set; }
        }
    }
}
