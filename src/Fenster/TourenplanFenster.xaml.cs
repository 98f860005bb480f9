/*
 * Shows one day's home-care visit plan, groups it by round and lets the planner change individual
 * visits. Neuplanen is the central refresh: it asks Tourenplaner for the day's TourEinsatz list,
 * rebuilds the sidebar cards and the grouped, filtered list, writes the summary banner and
 * restores the selection, which then drives the detail pane through ZeigeDetails. Every edit
 * (assign, move, cancel, undo, drag and drop) goes through AenderungFuer to find or create one
 * TourAenderung per visit and day, then through Uebernehmen to save and replan. Visit
 * confirmations are kept as separate Durchfuehrungen entries, and the other windows opened from
 * the toolbar are followed by a save and a replan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster
{
    public partial class TourenplanFenster : Window
    {
        private readonly Datenbestand _daten;
        private readonly Action _speichern;
        /// <summary>
        /// Stays false while the constructor sets the date picker, so TagWahl_Changed does not
        /// replan before _daten is assigned; the constructor then replans once itself.
        /// </summary>
        private bool _bereit;

        public TourenplanFenster(Datenbestand daten, DateTime tag, Action speichern)
        {
            InitializeComponent();
            _daten = daten;
            _speichern = speichern;
            TagWahl.SelectedDate = tag.Date;
            _bereit = true;
            Neuplanen();
        }

        /// <summary>
        /// Falls back to today when the date picker is cleared, so every method always works with a
        /// concrete day.
        /// </summary>
        private DateTime Datum => (TagWahl.SelectedDate ?? DateTime.Today).Date;

        /// <summary>
        /// Survives each Neuplanen, so the chosen round stays filtered across day changes and edits
        /// as long as that round still exists.
        /// </summary>
        private string _leistenAuswahl;                           // Tourschlüssel; null = alle Einsätze

        /// <summary>
        /// The unfiltered plan for Datum; the summary, sidebar counts, route and print all read it,
        /// not the filtered view.
        /// </summary>
        private List<TourEinsatz> _plan = new List<TourEinsatz>();
        /// <summary>Der links angeklickte Einsatz bestimmt, worum es in der Ansicht rechts geht.</summary>
        private TourEinsatz Ausgewaehlt => EinsatzListe.SelectedItem as TourEinsatz;

        /// <param name="besuchAuswahl">Diesen Einsatz nach dem Neuplanen wieder anklicken</param>
        private void Neuplanen(Guid? besuchAuswahl = null)
        {
            // Plan holen und nach Tour gruppieren.
            _plan = Tourenplaner.Plane(_daten, Datum);
            // A new view is built on every replan; assigning it as ItemsSource drops the old
            // selection, which is why the visit to keep selected is passed in and set again below.
            var sicht = new ListCollectionView(_plan);
            sicht.GroupDescriptions.Add(new PropertyGroupDescription("TourName"));
            // Runs before the filter is attached because LeisteAufbauen may reset _leistenAuswahl
            // to null; the filter lambda reads the field whenever it is evaluated or refreshed.
            LeisteAufbauen();
            sicht.Filter = o => _leistenAuswahl == null || o is TourEinsatz e && e.TourName == _leistenAuswahl;
            EinsatzListe.ItemsSource = sicht;
            LeerText.Visibility = _plan.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Cancelled visits still belong to _plan but are subtracted from the headline count,
            // e.g. 12 visits with 2 cancelled show "10 Einsätze".
            int abgesagt = _plan.Count(x => x.Status == EinsatzStatus.FaelltAus);
            int offen = _plan.Count(x => x.Status == EinsatzStatus.Offen);
            int umgeplant = _plan.Count(x => x.Status == EinsatzStatus.Umgeplant);
            int verschoben = _plan.Count(x => x.Status == EinsatzStatus.Verschoben);
            // Rounds are counted as distinct assigned employees among visits that still take
            // place: visits by A, A and B give "2 Touren", and unassigned visits add none.
            int touren = _plan.Where(x => x.Mitarbeiter != null && x.Status != EinsatzStatus.FaelltAus)
                              .Select(x => x.Mitarbeiter.Id).Distinct().Count();

            var text = $"{Datum:dddd, dd.MM.yyyy}:  {_plan.Count - abgesagt} Einsätze in {touren} " +
                       $"{(touren == 1 ? "Tour" : "Touren")}  ·  {offen} offen  ·  {umgeplant} umgeplant  ·  " +
                       $"{verschoben} verschoben  ·  {abgesagt} fallen aus";
            if (!_daten.Mitarbeiter.Any(person => person.Aktiv))
            {
                text += "  –  Noch keine Mitarbeiter angelegt: oben auf „Mitarbeiter“ klicken.";
            }
            // Wie viele hat der Dienstplan für diesen Tag in jeder Schicht? (Spätdienst 4, Nacht 1, …)
            var index = new Planindex(_daten);
            // For each shift type, counts the active employees whose scheduled duty on this day
            // has the same name; shifts with nobody are left out of the line.
            var zeile = _daten.Dienstplanung.Dienste
                .Select(schicht => (schicht, anzahl: _daten.Mitarbeiter.Count(m => m.Aktiv && index.Dienst(m, Datum)?.Name == schicht.Name)))
                .Where(x => x.anzahl > 0)
                .Select(x => $"{x.schicht.Name} {x.anzahl}")
                .ToList();
            if (zeile.Count > 0) text += "\nLaut Dienstplan im Dienst: " + string.Join(" · ", zeile);
            // Die festen Touren, die an diesem Tag fahren, mit ihrem Fahrer
            var festeTouren = _daten.Dienstplanung.Touren
                .Where(t => t.Aktiv && _daten.Dienstplanung.FaehrtAm(t, Datum, Feiertage.Ist(Datum, _daten.Dienstplanung.Regeln.Bundesland)))
                .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel)
                .Select(t => t.Kuerzel + ": " + (Tourenverwaltung.Fahrer(_daten, index, t.Kuerzel, Datum)?.Name ?? "NIEMAND"))
                .ToList();
            if (festeTouren.Count > 0) text += "\nFeste Touren: " + string.Join(" · ", festeTouren);
            // Unterbesetzung oben einblenden.
            var luecken = Dienstplanpruefer.Luecken(index, _daten.Mitarbeiter, Datum, Datum);
            if (luecken.Count > 0)
            {
                // Round gaps only say that nobody drives; shift gaps show filled versus needed,
                // and the qualified-staff part is appended only when that count falls short.
                text += "  –  Dienstplan nicht voll besetzt: " + string.Join(", ", luecken.Select(l =>
                    l.IstTour ? "Tour " + l.Schicht + " niemand"
                              : $"{l.Schicht} {l.Besetzt} von {l.Bedarf}" +
                                (l.BesetztFachkraft < l.BedarfFachkraft ? $" (Fachkräfte {l.BesetztFachkraft} von {l.BedarfFachkraft})" : "")));
            }
            // Wichtige Dinge des Tages.
            var wichtig = Ereignisse.Am(_daten, Datum, nurWichtige: true);
            if (wichtig.Count > 0)
            {
                // At most five events are listed; with 7 events the line shows five and " · (+2)".
                text += "\nWichtig: " + string.Join(" · ", wichtig.Take(5).Select(x => x.Anzeige)) + (wichtig.Count > 5 ? $" · (+{wichtig.Count - 5})" : "");
            }
            if (offen > 0) text += "\nTipp: Offene Einsätze entstehen, wenn niemand Passendes im Dienst ist. Oben „Besetzung (Woche)“ zeigt, wer einspringen kann.";
            Zusammenfassung.Text = text;
            // The banner turns red as soon as one visit is still open; FindResource throws if the
            // named brush is missing from the resources.
            ZusammenfassungRahmen.Background = FindResource(offen > 0 ? "RotHell" : "PrimaerHell") as Brush;

            if (besuchAuswahl != null)
            {
                // If the visit is no longer in the plan, FirstOrDefault yields null and the
                // selection stays empty, so the detail pane shows its placeholder.
                EinsatzListe.SelectedItem =
                    _plan.FirstOrDefault(x => x.Besuch.Id == besuchAuswahl.Value);
            }
            ZeigeDetails();
        }

        // Die schmale Leiste links: Touren als Karten, Name und Anzahl in Zeile kurz untereinander.

        private void LeisteAufbauen()
        {
            // Fetches the named brush from the resources.
            Brush Hell(string name) => (Brush)FindResource(name);
            var einträge = new List<TourLeistenEintrag>();
            // The first card has a null key and stands for all rounds; its count leaves out
            // cancelled visits.
            einträge.Add(new TourLeistenEintrag { Schluessel = null, Kurz = "Alle", Name = "Alle Touren",
                Hinweis = $"{_plan.Count(x => x.Status != EinsatzStatus.FaelltAus)} Einsätze", Farbe = Hell("PrimaerHell") });
            // Cards follow the round's sort value taken from its first visit, and ties are broken
            // by the round name in current-culture order.
            foreach (var gruppe in _plan.GroupBy(x => x.TourName).OrderBy(g => g.First().TourSortierung).ThenBy(g => g.Key, StringComparer.CurrentCulture))
            {
                var erster = gruppe.First();
                // Whether the whole card counts as cancelled is read from the first visit of the
                // group alone.
                bool ausgefallen = erster.Status == EinsatzStatus.FaelltAus;
                // The driver is the first assigned employee in the group; a cancelled card never
                // gets one, so it is never highlighted and dropping on it does nothing.
                var fahrer = ausgefallen ? null : gruppe.Select(x => x.Mitarbeiter).FirstOrDefault(m => m != null);
                int alle = gruppe.Count();
                int erledigt = gruppe.Count(x => x.IstErledigt);
                // The time span runs from the earliest start to the latest end in the group, e.g.
                // visits 07:00–07:30 and 09:00–09:45 give 07:00–09:45.
                string zeit = Zeit.Text(gruppe.Min(x => x.Beginn)) + "–" + Zeit.Text(gruppe.Max(x => x.Ende));
                Schichtart schicht = string.IsNullOrEmpty(erster.TourText) ? null : _daten.Dienstplanung.Art(erster.TourText);

                // Three card variants: cancelled (grey), no driver yet (red, asks for assignment)
                // and staffed (shift colour and code, driver name, completed count).
                TourLeistenEintrag karte;
                if (ausgefallen)
                    karte = new TourLeistenEintrag { Schluessel = gruppe.Key, Kurz = "✕", Name = "Fällt aus",
                        Anzahl = alle.ToString(), Fahrer = fahrer, Hinweis = "abgesagt oder gestrichen",
                        Farbe = Brushes.Gainsboro, Tipp = gruppe.Key };
                else if (fahrer == null)
                    karte = new TourLeistenEintrag { Schluessel = gruppe.Key, Kurz = "offen", Name = "Noch niemand",
                        Anzahl = alle.ToString(), Fahrer = fahrer, Hinweis = zeit + " · bitte zuteilen",
                        Farbe = Hell("RotHell"), HinweisFarbe = HinweisFarben.Rot, Tipp = gruppe.Key };
                else
                    karte = new TourLeistenEintrag { Schluessel = gruppe.Key,
                        Kurz = schicht != null ? schicht.KurzText : string.IsNullOrEmpty(erster.TourText) ? "–" : erster.TourText,
                        Name = fahrer.Name,
                        Anzahl = alle.ToString(),
                        Fahrer = fahrer,
                        Hinweis = zeit + (erledigt > 0 ? $" · {erledigt} erledigt" : ""),
                        Farbe = schicht?.Pinsel ?? Hell("PrimaerHell"),
                        HinweisFarbe = erledigt == alle ? HinweisFarben.Dunkelgruen : HinweisFarben.Grau,
                        Tipp = gruppe.Key };
                einträge.Add(karte);
            }
            // Ein Tourname, der an diesem Tag nicht mehr da ist, fällt auf „Alle Touren“ zurück.
            if (_leistenAuswahl != null && !einträge.Any(x => x.Schluessel == _leistenAuswahl)) _leistenAuswahl = null;
            // Setting ItemsSource and SelectedItem raises SelectionChanged; the flag makes that
            // handler ignore these programmatic changes while the list is half built.
            _leisteWirdGebaut = true;
            TourLeiste.ItemsSource = einträge;
            // First cannot fail: the key was either found among the cards or reset to null, which
            // matches the "Alle" card.
            TourLeiste.SelectedItem = einträge.First(x => x.Schluessel == _leistenAuswahl);
            _leisteWirdGebaut = false;
        }

        /// <summary>
        /// True only while LeisteAufbauen swaps the sidebar items.
        /// </summary>
        private bool _leisteWirdGebaut;

        private void TourLeiste_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_leisteWirdGebaut || !(TourLeiste.SelectedItem is TourLeistenEintrag eintrag)) return;
            // Refresh runs the view filter again with the new key; the plan itself is not rebuilt.
            _leistenAuswahl = eintrag.Schluessel;
            (EinsatzListe.ItemsSource as ListCollectionView)?.Refresh();
            // When a specific round is picked and the previous visit has been filtered out, the
            // first visible visit is selected so the detail pane is not left empty.
            if (EinsatzListe.SelectedItem == null && _leistenAuswahl != null && EinsatzListe.Items.Count > 0)
                EinsatzListe.SelectedIndex = 0;
            ZeigeDetails();
        }

        // Ziehen auf die linke Leiste: eine Tourkarte teilt den Einsatz dem Fahrer dieser Tour zu.

        private void Leiste_DragEnter(object sender, DragEventArgs e)    // hervorgehoben wird nur eine Karte mit Fahrer
        {
            // Ignores drags that do not carry a TourEinsatz.
            if (!e.Data.GetDataPresent(typeof(TourEinsatz))) return;
            if (!((sender as FrameworkElement)?.DataContext is TourLeistenEintrag eintrag) || eintrag.Fahrer == null) return;
            GruppeHervorheben(sender, true);
        }

        private void Leiste_Drop(object sender, DragEventArgs e)
        {
            GruppeHervorheben(sender, false);
            if (!(e.Data.GetData(typeof(TourEinsatz)) is TourEinsatz einsatz)) return;
            // Drops on the "Alle" card are ignored; a card with no driver still passes through and
            // ends in the explanatory message of HeuteZuteilen.
            if (!((sender as FrameworkElement)?.DataContext is TourLeistenEintrag eintrag) || eintrag.Schluessel == null) return;
            e.Handled = true;
            // Deferred to Background priority so the dialog and the list rebuild run after the
            // drop event has been handled, not inside the ongoing drag operation.
            Dispatcher.BeginInvoke(new Action(() => HeuteZuteilen(einsatz, eintrag.Fahrer)), DispatcherPriority.Background);
        }

        // ----- Ansicht rechts: der ausgewählte Einsatz -----

        private void ZeigeDetails()
        {
            var einsatz = Ausgewaehlt;
            // The detail bindings read the selected visit through this DataContext; with no
            // selection the pane is hidden and the placeholder text shows instead.
            DetailBereich.DataContext = einsatz;
            DetailBereich.Visibility = einsatz == null ? Visibility.Collapsed : Visibility.Visible;
            KeinEinsatzText.Visibility = einsatz == null ? Visibility.Visible : Visibility.Collapsed;
            if (einsatz == null) return;

            // The leading entry has no employee; choosing it and assigning stores an empty id (see
            // Zuteilen_Click).
            var auswahl = new List<MitarbeiterAuswahl> { new MitarbeiterAuswahl { Mitarbeiter = null, Text = "(automatisch verteilen lassen)" } };
            var schichten = Tourenplaner.SchichtenAmTag(_daten, Datum);   // wer laut Dienstplan wann im Dienst ist
            foreach (var person in _daten.Mitarbeiter.Where(m => m.Aktiv).OrderBy(m => m.Name))
            {
                string hinweis = person.Anzeige;
                // Only the first matching reason is shown: absence wins over a qualification
                // mismatch, and shift times are added only for people who are present and
                // qualified.
                if (person.IstAbwesend(Datum)) hinweis += " – abwesend: " + person.AbwesenheitsGrund(Datum);
                else if (!person.Erfuellt(einsatz.Anforderung)) hinweis += " – Qualifikation passt nicht";
                else
                {
                    if (schichten.TryGetValue(person.Id, out var dienst))
                    {
                        // A duty without a matching shift type, or a type that is not a working
                        // shift, is shown as its raw name from the schedule.
                        var schicht = _daten.Dienstplanung.Art(dienst);  // die Zeiten stehen in der Schichtart
                        hinweis += schicht != null && schicht.IstDienst
                            ? " – " + schicht.Name + " " + schicht.ZeitText
                            : " – laut Dienstplan: " + dienst;
                    }
                }
                auswahl.Add(new MitarbeiterAuswahl { Mitarbeiter = person, Text = hinweis });
            }
            MitarbeiterWahl.ItemsSource = auswahl;

            // True for today and earlier, so only visits that are not in the future can be
            // confirmed.
            bool vergangen = einsatz.Datum.Date <= DateTime.Today;
            bool belegt = einsatz.Mitarbeiter != null && einsatz.Status != EinsatzStatus.FaelltAus;
            // Confirming needs a day that is not in the future, an employee and a visit that is
            // neither cancelled nor already confirmed.
            QuittierenKnopf.IsEnabled = vergangen && belegt && !einsatz.IstErledigt;
            QuittungLoeschenKnopf.Visibility = einsatz.IstErledigt ? Visibility.Visible : Visibility.Collapsed;
            if (einsatz.IstErledigt)
            {
                var l = einsatz.Erledigung;
                // Three wordings: signed, unsigned with a stated reason, or "OHNE Unterschrift" in
                // capitals when no reason was given.
                string unterschrift = l.HatUnterschrift ? "mit Unterschrift" : string.IsNullOrWhiteSpace(l.OhneUnterschriftGrund)
                    ? "OHNE Unterschrift" : "ohne Unterschrift: " + l.OhneUnterschriftGrund;
                ErledigtText.Text = $"Erledigt {l.Zeitraum} Uhr von {l.Mitarbeiter}, {unterschrift}. " +
                                    $"Erfasst am {l.Erfasst:dd.MM. HH:mm} von {l.ErfasstVon}.";
            }
            else if (!vergangen) ErledigtText.Text = "Quittieren ist erst am Tag des Einsatzes möglich.";
            else if (!belegt) ErledigtText.Text = "Erst einem Mitarbeiter zuteilen, dann quittieren.";
            else ErledigtText.Text = "Noch nicht quittiert.";

            // Matched by Id because the list holds the current employee objects; if the assigned
            // person is not among the active staff, the automatic entry is shown.
            MitarbeiterWahl.SelectedItem = einsatz.Mitarbeiter != null
                ? auswahl.FirstOrDefault(eintrag => eintrag.Mitarbeiter != null && eintrag.Mitarbeiter.Id == einsatz.Mitarbeiter.Id) ?? auswahl[0]
                : auswahl[0];
            // Reset on every call, so a time typed but not applied is lost when the selection or
            // plan changes.
            UhrzeitFeld.Text = einsatz.Uhrzeit;
        }

        // ----- links: die Einsätze sortiert, je Tour eine Gruppe mit Fahrerkopf  (im XAML eingetragen) --

        private void EinsatzListe_SelectionChanged(object sender, RoutedEventArgs e)
        {
            ZeigeDetails();
        }

        // ----- Datum -----

        private void TagWahl_Changed(object sender, RoutedEventArgs e)
        {
            // Every date change, including those from the arrow and quick-day buttons, ends up
            // here and replans.
            if (_bereit) Neuplanen();
        }

        /// <summary>
        /// Steps from the shown date, not from today, and relies on TagWahl_Changed to replan.
        /// </summary>
        private void TagZurueck_Click(object sender, RoutedEventArgs e) { TagWahl.SelectedDate = Datum.AddDays(-1); }
        private void TagVor_Click(object sender, RoutedEventArgs e) { TagWahl.SelectedDate = Datum.AddDays(1); }

        private void Schnelltag_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds a day offset from today, "0" for today and "1" for tomorrow;
            // a Tag that is not a number does nothing.
            if (sender is FrameworkElement knopf && knopf.Tag is string tag && int.TryParse(tag, out int tage))
                TagWahl.SelectedDate = DateTime.Today.AddDays(tage);
        }

        // ----- Änderungen merken -----

        /// <summary>Die Handänderung für diesen Einsatz an diesem Tag; fehlt sie, wird sie angelegt.</summary>
        private TourAenderung AenderungFuer(TourEinsatz einsatz)
        {
            // Matches on the visit's date and visit id, so each visit gets a single change record
            // per day that later edits keep reusing.
            var aenderung = _daten.TourAenderungen.FirstOrDefault(eintrag =>
                eintrag.Datum.Date == einsatz.Datum.Date && eintrag.BesuchId == einsatz.Besuch.Id);
            if (aenderung == null)
            {
                aenderung = new TourAenderung
                {
                    Datum = einsatz.Datum.Date,
                    BesuchId = einsatz.Besuch.Id,
                    PatientId = einsatz.Patient.Id
                };
                _daten.TourAenderungen.Add(aenderung);
            }
            // The stamp and user are renewed on every call, even when an existing record is
            // reused.
            aenderung.Erstellt = DateTime.Now;
            aenderung.Benutzer = Sitzung.Name;
            return aenderung;
        }

        private void Uebernehmen(TourEinsatz einsatz)
        {
            // Records whose IstLeer reports true are dropped before saving, so a change that ends
            // up unused is not kept.
            _daten.TourAenderungen.RemoveAll(eintrag => eintrag.IstLeer);
            _speichern?.Invoke();
            // Replanning applies the change and selects the same visit again.
            Neuplanen(einsatz.Besuch.Id);
        }

        // ----- quittieren -----

        private void Quittieren_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            // Visits that are already confirmed must be deleted first through
            // QuittungLoeschen_Click.
            if (einsatz == null || einsatz.IstErledigt) return;
            var fenster = new QuittierenFenster(einsatz, _daten.Abrechnung) { Owner = this };
            // Nothing is stored if the dialog is cancelled or returns no result.
            if (fenster.ShowDialog() != true || fenster.Ergebnis == null) return;
            // Any earlier record for the same visit and day is removed first, so at most one
            // confirmation exists per visit and day.
            _daten.Durchfuehrungen.RemoveAll(eintrag =>
                eintrag.Datum.Date == einsatz.Datum.Date && eintrag.BesuchId == einsatz.Besuch.Id);
            _daten.Durchfuehrungen.Add(fenster.Ergebnis);
            Sitzung.Protokoll(_daten, $"Einsatz quittiert ({einsatz.Datum:dd.MM.} {einsatz.Uhrzeit})", einsatz.PatientName);
            _speichern?.Invoke();
            Neuplanen(einsatz.Besuch.Id);
        }

        private void QuittungLoeschen_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null || !einsatz.IstErledigt) return;
            if (MessageBox.Show(this, "Quittierung (Leistungsnachweis) dieses Einsatzes wirklich löschen?",
                    "Quittierung löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            // Removes every record for this visit and day, then logs, saves and replans.
            _daten.Durchfuehrungen.RemoveAll(eintrag =>
                eintrag.Datum.Date == einsatz.Datum.Date && eintrag.BesuchId == einsatz.Besuch.Id);
            Sitzung.Protokoll(_daten, $"Quittierung gelöscht ({einsatz.Datum:dd.MM.} {einsatz.Uhrzeit})", einsatz.PatientName);
            _speichern?.Invoke();
            Neuplanen(einsatz.Besuch.Id);
        }

        private void Touren_Click(object sender, RoutedEventArgs e)
        {
            var vormals = Ausgewaehlt?.Besuch.Id;
            var fenster = new TourenFenster(_daten) { Owner = this };
            // Saves only when the dialog reports success, but replans in any case and keeps the
            // previous selection.
            if (fenster.ShowDialog() == true) _speichern?.Invoke();
            Neuplanen(vormals);
        }

        // ----- Ziehen und Ablegen -----

        private Point _ziehStart;
        /// <summary>
        /// The visit under the last left-button press; it becomes a drag only after the mouse has
        /// moved far enough.
        /// </summary>
        private TourEinsatz _ziehEinsatz;

        private void Einsatz_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Handled on the preview event, so the ListBox still selects the row normally.
            _ziehEinsatz = (sender as FrameworkElement)?.DataContext as TourEinsatz;
            _ziehStart = e.GetPosition(this);
        }

        private void Einsatz_MouseMove(object sender, MouseEventArgs e)
        {
            if (_ziehEinsatz == null || e.LeftButton != MouseButtonState.Pressed) return;
            var delta = e.GetPosition(this) - _ziehStart;
            // A drag starts only after the system minimum drag distance on either axis, so a plain
            // click stays a selection.
            if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) return;

            var quelle = _ziehEinsatz;
            // Cleared before the checks, so one press can start at most one drag.
            _ziehEinsatz = null;
            // Confirmed and cancelled visits cannot be dragged.
            if (quelle.IstErledigt || quelle.Status == EinsatzStatus.FaelltAus) return;
            if (sender is DependencyObject objekt)
                DragDrop.DoDragDrop(objekt, new DataObject(typeof(TourEinsatz), quelle), DragDropEffects.Move);
        }

        /// <summary>Welcher Fahrer zu einer Gruppe gehört.</summary>
        private static Mitarbeiter FahrerVon(object gruppe)
        {
            // Returns the first assigned employee among the group's visits that still take place;
            // null when the object is not a view group or nobody is assigned yet.
            if (!(gruppe is CollectionViewGroup cv)) return null;
            return cv.Items.OfType<TourEinsatz>().Where(x => x.Status != EinsatzStatus.FaelltAus)
                     .Select(x => x.Mitarbeiter).FirstOrDefault(m => m != null);
        }

        private static void GruppeHervorheben(object sender, bool an)
        {
            if (!(sender is Border rahmen)) return;
            // Bound as a resource reference so the highlight follows the current "Primaer" brush;
            // only Border senders are affected, so visit rows are never highlighted.
            if (an) rahmen.SetResourceReference(Border.BorderBrushProperty, "Primaer");
            else rahmen.BorderBrush = Brushes.Transparent;
        }

        private void Gruppe_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TourEinsatz))) GruppeHervorheben(sender, true);
        }

        private void Gruppe_DragOver(object sender, DragEventArgs e)
        {
            // Shared by cards, group headers and visit rows; only TourEinsatz data shows the move
            // cursor, and marking it handled stops the event bubbling to the containers.
            e.Effects = e.Data.GetDataPresent(typeof(TourEinsatz)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void Gruppe_DragLeave(object sender, DragEventArgs e)
        {
            GruppeHervorheben(sender, false);
        }

        /// <summary>Auf einen Gruppenkopf geworfen: der Einsatz geht an den Fahrer dieser Tour.</summary>
        private void Gruppe_Drop(object sender, DragEventArgs e)
        {
            GruppeHervorheben(sender, false);
            if (!(e.Data.GetData(typeof(TourEinsatz)) is TourEinsatz einsatz)) return;
            e.Handled = true;
            // The target driver is worked out from the group's visits at the moment of the drop; a
            // group with nobody assigned gives null.
            var ziel = FahrerVon((sender as FrameworkElement)?.DataContext);
            Dispatcher.BeginInvoke(new Action(() => HeuteZuteilen(einsatz, ziel)), DispatcherPriority.Background);
        }

        /// <summary>Auf einen einzelnen Einsatz geworfen: der Einsatz geht an dessen Mitarbeiter.</summary>
        private void Einsatz_Drop(object sender, DragEventArgs e)
        {
            if (!(e.Data.GetData(typeof(TourEinsatz)) is TourEinsatz einsatz)) return;
            // Dropping a visit on itself does nothing.
            if (!((sender as FrameworkElement)?.DataContext is TourEinsatz ziel) || ziel == einsatz) return;
            e.Handled = true;
            // A cancelled target visit offers no employee, so the drop ends in the message of
            // HeuteZuteilen.
            var person = ziel.Status == EinsatzStatus.FaelltAus ? null : ziel.Mitarbeiter;
            Dispatcher.BeginInvoke(new Action(() => HeuteZuteilen(einsatz, person)), DispatcherPriority.Background);
        }

        /// <summary>Teilt den Einsatz an diesem Tag der Person zu, als Handänderung mit Protokolleintrag.</summary>
        private void HeuteZuteilen(TourEinsatz einsatz, Mitarbeiter person)
        {
            // Reached for drops on open rounds, cancelled visits or groups without a driver.
            if (person == null)
            {
                MessageBox.Show(this,
                    "Bitte auf eine Tour ziehen, die schon jemand fährt (links in der Leiste oder grauer Kopf mit Namen).\n\n" +
                    "Einsätze ganz ohne Person bitte rechts über „Mitarbeiter zuteilen“ vergeben.",
                    "Verschieben", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Already assigned to this person: nothing is changed, logged or saved.
            if (einsatz.Mitarbeiter?.Id == person.Id) return;   // schon der Fahrer
            // A mismatch in qualification is only a warning; the planner can still confirm the
            // assignment.
            if (!person.Erfuellt(einsatz.Besuch.Anforderung))
            {
                if (MessageBox.Show(this, $"{einsatz.PatientName} ({einsatz.Uhrzeit} Uhr) braucht: {einsatz.Besuch.Anforderung}.\n{person.Name} ist {person.Qualifikation}.\n\nTrotzdem zuteilen?",
                        "Qualifikation", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }
            var aenderung = AenderungFuer(einsatz);
            aenderung.MitarbeiterId = person.Id;
            // Assigning also clears a cancellation on the change record.
            aenderung.Gestrichen = false;
            Sitzung.Protokoll(_daten, $"Tourenplan {einsatz.Datum:dd.MM.}: {einsatz.Uhrzeit} Uhr an {person.Name} (gezogen)", einsatz.PatientName);
            Uebernehmen(einsatz);
        }

        // ----- Plantafel -----

        private void Plantafel_Click(object sender, RoutedEventArgs e)
        {
            var ausgewaehlt = Ausgewaehlt?.Besuch.Id;
            var fenster = new PlantafelFenster(_daten, _daten.Dienstplanung.Touren, "Speichern") { Owner = this };
            fenster.ShowDialog();
            // Saves only when the board reports that its changes were applied; replans either way.
            if (fenster.Uebernommen) _speichern?.Invoke();
            Neuplanen(ausgewaehlt);
        }

        // ----- Besetzung -----

        private void Besetzung_Click(object sender, RoutedEventArgs e)
        {
            var ausgewaehlt = Ausgewaehlt?.Besuch.Id;
            new TourBesetzungFenster(_daten, Datum, _speichern, null) { Owner = this }.ShowDialog();
            // Saves after the dialog closes, whatever the outcome, because the dialog got the save
            // callback and may have changed data; the same holds for the schedule and staff
            // windows.
            _speichern?.Invoke();
            Neuplanen(ausgewaehlt);
        }

        // ----- Dienstplan -----

        private void Dienstplan_Click(object sender, RoutedEventArgs e)
        {
            var ausgewaehlt = Ausgewaehlt?.Besuch.Id;
            new DienstplanFenster(_daten, Datum, _speichern) { Owner = this }.ShowDialog();
            _speichern?.Invoke();
            Neuplanen(ausgewaehlt);
        }

        // ----- einzelne Einsätze: zuteilen, verschieben, streichen -----

        private void Zuteilen_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null) return;
            var wahl = MitarbeiterWahl.SelectedItem as MitarbeiterAuswahl;
            var aenderung = AenderungFuer(einsatz);
            // The automatic entry has no employee, so an empty id is stored for it.
            aenderung.MitarbeiterId = wahl?.Mitarbeiter?.Id ?? Guid.Empty;
            // Assigning also clears a cancellation on the change record.
            aenderung.Gestrichen = false;
            Uebernehmen(einsatz);
        }

        private void Verschieben_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null) return;
            // Invalid input leaves the change record untouched and puts focus back on the time
            // field.
            if (!Zeit.Lesen(UhrzeitFeld.Text, out var start))
            {
                MessageBox.Show(this, "Bitte eine Uhrzeit wie 10:30 eingeben.", "Uhrzeit", MessageBoxButton.OK, MessageBoxImage.Information);
                UhrzeitFeld.Focus();
                return;
            }
            var aenderung = AenderungFuer(einsatz);
            // Entering the visit's regular start stores an empty value instead of the time itself;
            // e.g. a visit at 08:00 moved to 10:30 stores the new time, and typing 08:00 again
            // stores the empty value.
            aenderung.NeueUhrzeit = start == einsatz.Besuch.Startzeit ? "" : Zeit.Text(start);
            aenderung.Gestrichen = false;
            Uebernehmen(einsatz);
        }

        private void Streichen_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null) return;
            if (MessageBox.Show(this, $"Einsatz {einsatz.Uhrzeit} Uhr bei {einsatz.PatientName} am {einsatz.Datum:dd.MM.yyyy} streichen?",
                    "Einsatz streichen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var aenderung = AenderungFuer(einsatz);
            // Only the cancellation flag is set; a different employee or time already on the
            // record is kept.
            aenderung.Gestrichen = true;
            Uebernehmen(einsatz);
        }

        private void Zuruecknehmen_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null) return;
            // Deletes every change record for this visit and day, so the plan falls back to what
            // Tourenplaner produces without edits.
            var entfernt = _daten.TourAenderungen.RemoveAll(eintrag =>
                eintrag.Datum.Date == einsatz.Datum.Date && eintrag.BesuchId == einsatz.Besuch.Id);
            // Nothing was removed: show a note and skip saving and replanning.
            if (entfernt == 0)
            {
                MessageBox.Show(this, "An diesem Einsatz wurde nichts von Hand geändert.",
                    "Änderung zurücknehmen", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Uebernehmen(einsatz);
        }

        private void Navigation_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null) return;
            Navigation.OeffneZiel(this, einsatz.Adresse);
        }

        private void Route_Click(object sender, RoutedEventArgs e)
        {
            var einsatz = Ausgewaehlt;
            if (einsatz == null) return;
            // Unassigned or cancelled visits belong to no round, so there is no route to show.
            if (einsatz.Mitarbeiter == null || einsatz.Status == EinsatzStatus.FaelltAus)
            {
                MessageBox.Show(this, "Dieser Einsatz gehört zu keiner Tour.", "Route",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var personId = einsatz.Mitarbeiter.Id;
            // Stops are every visit of the same employee on this day that still takes place, in
            // order of start time, taken from the full plan whatever the sidebar filter shows.
            var stopps = _plan.Where(x => x.Mitarbeiter != null && x.Mitarbeiter.Id == personId &&
                    x.Status != EinsatzStatus.FaelltAus)
                .OrderBy(x => x.Beginn).Select(x => x.Adresse);
            // The start is the facility address with empty parts left out; with no street it is
            // just the postal code and town.
            var start = string.Join(", ", new[] { _daten.Einrichtung.Strasse, _daten.Einrichtung.PlzOrt }
                .Where(teil => !string.IsNullOrWhiteSpace(teil)));
            Navigation.OeffneRoute(this, start, stopps);
        }

        private void Mitarbeiter_Click(object sender, RoutedEventArgs e)
        {
            var ausgewaehlt = Ausgewaehlt?.Besuch.Id;
            new MitarbeiterFenster(_daten) { Owner = this }.ShowDialog();
            _speichern?.Invoke();
            Neuplanen(ausgewaehlt);
        }

        private void Drucken_Click(object sender, RoutedEventArgs e)
        {
            // Prints the full plan of the day, not the sidebar's filtered view.
            var vorlage = Druck.Vorlagen.Tourenplan(Datum, _plan);
            new Druck.DruckVorschauFenster(vorlage, $"Tourenplan {Datum:dd.MM.yyyy}", null, _daten, _speichern, false) { Owner = this }.ShowDialog();
        }

        private void Schliessen_Click(object sender, RoutedEventArgs e) { Close(); }
    }
}
