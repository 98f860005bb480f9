using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster
{
    /// <summary>Der Monatsplan: oben je Mitarbeiter eine Zeile und je Tag eine Spalte, darunter die Besetzung der Schichten
    /// und Touren, rechts Prüfung, Einspringen und Mitarbeiter. Eine Zelle wird angeklickt und über Palette, Tastatur
    /// oder Rechtsklick überschrieben; beim Schließen wird gespeichert.</summary>
    public partial class DienstplanFenster : Window
    {
        /// <summary>
        /// A plan column's day index is its column index minus this value. AusgewaehlteZellen and
        /// Auswaehlen rely on SpaltenBauen adding exactly these four fixed columns before the first
        /// day column.
        /// </summary>
        private const int FesteSpalten = 4;    // Mitarbeiter, Qualifikation, Plan/Soll, ± – danach kommen die Tage
        /// <summary>
        /// Used as Width, MinWidth and MaxWidth of every day column in both grids. The plan and
        /// staffing columns therefore keep the same width and stay aligned under each other while
        /// the two grids scroll together.
        /// </summary>
        private const double TagBreite = 32;   // Breite einer Tagesspalte

        /// <summary>
        /// All brushes come from Pinsel and are frozen, so these static instances can be shared by
        /// every cell binding without being changed.
        /// </summary>
        private static readonly Brush WochenendeGrund = Pinsel(0xEE, 0xF2, 0xF5);
        private static readonly Brush HeuteGrund = Pinsel(0xD8, 0xEA, 0xF0);
        private static readonly Brush Grau = Pinsel(0x9A, 0xA5, 0xAE);
        private static readonly Brush Dunkel = Pinsel(0x1E, 0x2A, 0x32);
        private static readonly Brush Rot = Pinsel(0xC0, 0x39, 0x2B);
        private static readonly Brush RotHell = Pinsel(0xFB, 0xEA, 0xE8);
        private static readonly Brush GruenHell = Pinsel(0xE3, 0xF4, 0xEA);
        private static readonly Brush Gruen = Pinsel(0x1B, 0x6B, 0x45);

        /// <summary>
        /// The data set is changed in place by every edit. _speichern persists it and may be null,
        /// which is why every call goes through ?.Invoke. _darfAendern is fixed once in the
        /// constructor.
        /// </summary>
        private readonly Datenbestand _daten;
        private readonly Action _speichern;
        private readonly bool _darfAendern;

        /// <summary>
        /// Holds the shown month, always normalised to its first day by Dienstplaner.Monatsanfang.
        /// _tage and Ende are derived from it in Aufbauen.
        /// </summary>
        private DateTime _monat;                   // der gezeigte Monat (immer der Erste)
        private int _tage;                         // Tage im Monat
        /// <summary>
        /// The lookup over plan entries that all reads go through. It is rebuilt whenever entries
        /// are changed directly on _daten.Dienstplan, as in delete, undo, planning and import, and
        /// is otherwise changed only through its own Setzen.
        /// </summary>
        private Planindex _index;
        /// <summary>
        /// Each entry pairs the first day of a month with copies of all that month's entries, taken
        /// before a change. Merken caps the stack at 30 entries, and switching month or importing
        /// clears it.
        /// </summary>
        private readonly Stack<(DateTime Monat, List<DienstEintrag> Stand)> _rueckgaengig = new Stack<(DateTime, List<DienstEintrag>)>();
        /// <summary>
        /// _zeilen and _besetzung are the item sources of the two grids. Their cells are mutated in
        /// place by Anzeigen rather than replaced.
        /// </summary>
        private List<PlanZeile> _zeilen = new List<PlanZeile>();
        private List<BesetzungZeile> _besetzung = new List<BesetzungZeile>();
        /// <summary>
        /// _probleme keeps the latest check result, which ProblemListe shows.
        /// </summary>
        private List<DienstplanProblem> _probleme = new List<DienstplanProblem>();
        private DateTime? _einspringTag;           // für welchen Tag „Einspringen“ zeigt
        /// <summary>
        /// Typed keys collect here until the 1.2-second timer runs out, Enter is pressed or the
        /// code can no longer grow. _zuletzt and _zuletztZeit remember the last applied code, so
        /// that a separator pressed within 3 seconds can continue from it.
        /// </summary>
        private string _tastenPuffer = "";
        private readonly DispatcherTimer _tastenUhr = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
        private string _zuletzt = "";
        private DateTime _zuletztZeit;
        /// <summary>
        /// Only decides whether OnClosing writes a log entry. Saving on close happens either way.
        /// </summary>
        private bool _geaendert;
        /// <summary>
        /// Set while ProblemListe receives a new item source, so that ProblemListe_SelectionChanged
        /// does not jump around the plan during a refresh.
        /// </summary>
        private bool _auswahlSperre;               // beim Aufbauen nichts auslösen

        // Plan und Besetzung scrollen waagerecht gemeinsam.
        private ScrollViewer _planScroll;
        /// <summary>
        /// Both ScrollViewers are looked up once, inside the grids' templates, when PlanRaster has
        /// loaded.
        /// </summary>
        private ScrollViewer _besetzungScroll;

        /// <summary>
        /// The named elements from InitializeComponent are used right afterwards. Aufbauen must run
        /// last, because it needs the settings and the month.
        /// </summary>
        public DienstplanFenster(Datenbestand daten, DateTime tag, Action speichern)
        {
            InitializeComponent();
            _daten = daten;
            _speichern = speichern;
            // After this, Dienstplanung is never null, and every method below dereferences it
            // without a check. Ergaenzen runs before anything reads the settings.
            _daten.Dienstplanung ??= new DienstplanEinstellungen();
            _daten.Dienstplanung.Ergaenzen();
            // Only management or users with billing rights may change the plan. Everyone else gets
            // a read-only view.
            _darfAendern = Sitzung.IstLeitung || Sitzung.DarfAbrechnung;
            _monat = Dienstplaner.Monatsanfang(tag);
            _einspringTag = tag.Date;
            // Hiding these controls is only the visible half of the rule. Anwenden,
            // Eintragen_Click, PlanenMenue_Click and the key handler each check _darfAendern
            // again.
            if (!_darfAendern) { PalettenLeiste.Visibility = Visibility.Collapsed; PlanenKnopf.Visibility = Visibility.Collapsed; RueckgaengigKnopf.Visibility = Visibility.Collapsed; EinstellungenKnopf.Visibility = Visibility.Collapsed; EintragenKnopf.IsEnabled = false; }
            // After 1.2 seconds without another key, the buffered code is applied.
            _tastenUhr.Tick += (s, e) => TastenAuswerten();
            Aufbauen();
        }

        /// <summary>Der Monat, der geöffnet ist – die Hauptseite öffnet im selben Monat weiter.</summary>
        public DateTime Monat => _monat;
        /// <summary>
        /// The last day of the shown month. For a 30-day month, _monat.AddDays(29) is the 30th. All
        /// month ranges below use Ende inclusively.
        /// </summary>
        private DateTime Ende => _monat.AddDays(_tage - 1);

        // ------------------------------------------------------------------ Aufbau

        private void Aufbauen()
        {
            // Every month change and every master-data edit passes through here, so the row count,
            // the columns and the index always match the current month and data.
            _tage = DateTime.DaysInMonth(_monat.Year, _monat.Month);
            _index = new Planindex(_daten);
            // The palette that follows lists the shift types, then one button per tour, and always
            // ends with a "leeren" entry whose Art is null, so a click on it deletes.
            MonatText.Text = _monat.ToString("MMMM yyyy");

            // ---- die Palette bekommt die Tasten („leeren“ immer dabei) ----
            Palette.ItemsSource = _daten.Dienstplanung.Schichtarten
                .Select(art => new PalettenEintrag
                {
                    Art = art,
                    Kuerzel = art.Kuerzel,
                    Name = art.Name,
                    Pinsel = art.Pinsel,
                    Tipp = (art.IstDienst ? $"{art.Name} {art.ZeitText} ({art.Stunden:0.##} Std.)" : art.Name)
                           + (string.IsNullOrEmpty(art.Taste) ? "" : " – Taste " + art.Taste)
                })
                .Concat(_daten.Dienstplanung.TourDienste()
                    .Select(art => new PalettenEintrag
                    {
                        Art = art,
                        Kuerzel = art.Kuerzel,
                        Name = "",
                        Pinsel = art.Pinsel,
                        Tipp = $"Tour {art.Kuerzel} {art.ZeitText} ({art.Stunden:0.##} Std.) – tippen: {art.Kuerzel}. "
                               + "Zwei Touren: F1S1 oder F1/M1, Dienst + Tour: D/S1"
                    }))
                .Concat(new[] { new PalettenEintrag { Art = null, Kuerzel = "–", Name = "leeren", Pinsel = Brushes.White, Tipp = "Eintrag löschen (Taste Entf)" } })
                .ToList();

            // ---- die Mitarbeiter-Zeilen ----
            _zeilen = _daten.Mitarbeiter.Where(m => m.Aktiv && !string.IsNullOrWhiteSpace(m.Name))
                .OrderBy(m => Vorlagen.QualiReihenfolge(m)).ThenBy(m => m.Name)
                .Select(m =>
                {
                    // Each row gets exactly _tage cells, so the Tage[i] bindings of every day
                    // column resolve. Rows are ordered by Vorlagen.QualiReihenfolge and then by
                    // name.
                    var z = new PlanZeile { Person = m };
                    for (var i = 0; i < _tage; i++) z.Tage.Add(new PlanZelle());
                    return z;
                })
                .ToList();

            // ---- die Besetzungszeilen: je gebrauchte Schicht eine „Pflege“-Zeile und eine „davon Fachkräfte“-Zeile ----
            _besetzung = new List<BesetzungZeile>();
            // The federal state from the index decides which days count as holidays, both for
            // demand and for the highlighted columns.
            var land = _index.Bundesland;
            foreach (var schicht in _daten.Dienstplanung.PlanDienste())
            {
                // A shift gets staffing rows when it has non-skilled demand on any day of the
                // month, or when any active employee is entered for it on any day. A night shift
                // with zero demand but one entered night therefore still appears.
                var gebraucht = Enumerable.Range(0, _tage).Any(i => { var tag = _monat.AddDays(i);
                    return _daten.Dienstplanung.BedarfAm(tag, schicht.Name, false, Feiertage.Ist(tag, land)) > 0
                        || _daten.Mitarbeiter.Any(m => m.Aktiv && _index.Dienst(m, tag)?.Name == schicht.Name); });
                if (!gebraucht) continue;
                // false comes first, so the total row for "Pflege" always sits directly above its
                // "davon Fachkräfte" row.
                foreach (var fachkraft in new[] { false, true })
                {
                    var z = new BesetzungZeile { Schicht = schicht, Fachkraft = fachkraft,
                        Titel = fachkraft ? "      davon Fachkräfte" : $"Besetzung {schicht.Name} ({schicht.ZeitText})" };
                    for (var i = 0; i < _tage; i++) z.Tage.Add(new PlanZelle());
                    _besetzung.Add(z);
                }
            }
            // unten je Tour eine Zeile
            foreach (var art in _daten.Dienstplanung.TourDienste())
            {
                // The tour is looked up by the duty's code. A non-null Tour is what
                // BesetzungBerechnen uses to tell tour rows from shift rows.
                var tour = _daten.Dienstplanung.FindeTour(art.Kuerzel);
                var z = new BesetzungZeile { Schicht = art, Tour = tour,
                    Titel = $"Tour {tour.Kuerzel} ({tour.ZeitText})" + (string.IsNullOrWhiteSpace(tour.Bezeichnung) ? "" : " " + tour.Bezeichnung) };
                for (var i = 0; i < _tage; i++) z.Tage.Add(new PlanZelle());
                _besetzung.Add(z);
            }

            // The columns must exist before ItemsSource is set, because their templates bind to
            // each row's Tage[i].
            SpaltenBauen();
            PlanRaster.ItemsSource = _zeilen;
            BesetzungRaster.ItemsSource = _besetzung;
            // With no active, named employees, the hint text is laid over the empty plan grid.
            LeerText.Visibility = _zeilen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            KontextmenueBauen();

            // Lists every duty, shifts and tours alike. The first one is chosen only when nothing
            // is selected yet.
            EinspringSchicht.ItemsSource = _daten.Dienstplanung.AlleDienste();
            if (EinspringSchicht.SelectedItem == null && EinspringSchicht.Items.Count > 0) EinspringSchicht.SelectedIndex = 0;
            if (_einspringTag != null && (_einspringTag.Value < _monat || _einspringTag.Value > Ende))
                _einspringTag = DateTime.Today >= _monat && DateTime.Today <= Ende ? DateTime.Today : _monat;

            Anzeigen();
        }

        /// <summary>Die Spalten: Mitarbeiter, Qualifikation, Plan/Soll, Differenz; dazu je Tag eine Spalte,
        /// Wochenende und Feiertage hinterlegt, heute hervorgehoben, Feiertage rot mit ihrem Namen als Tipp.</summary>
        private void SpaltenBauen()
        {
            // Both grids are rebuilt from scratch. kopf is the app's header style, if the
            // resources define one, and each day header below builds on it.
            PlanRaster.Columns.Clear();
            BesetzungRaster.Columns.Clear();
            var kopf = TryFindResource(typeof(DataGridColumnHeader)) as Style;

            // Mitarbeiter, Qualifikation, Plan/Soll, Differenz – zusammen so breit wie die Bezeichnungsspalte der Besetzung
            PlanRaster.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Mitarbeiter", Width = 190, MinWidth = 190,
                CellTemplate = Vorlage("<TextBlock Text=\"{Binding Name}\" ToolTip=\"{Binding Tipp}\" Margin=\"8,0,4,0\" VerticalAlignment=\"Center\" TextTrimming=\"CharacterEllipsis\" FontWeight=\"SemiBold\"/>")
            });
            // The fixed widths add up to 190 + 46 + 84 + 50 = 370, the width of the staffing label
            // column. This keeps the day columns of both grids under each other.
            PlanRaster.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Qual.", Width = 46, MinWidth = 46,
                CellTemplate = Vorlage("<TextBlock Text=\"{Binding Quali}\" Margin=\"4,0\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Center\" FontSize=\"12\" Foreground=\"#5F6B75\"/>")
            });
            PlanRaster.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Plan/Soll", Width = 84, MinWidth = 84,
                CellTemplate = Vorlage("<TextBlock Text=\"{Binding StundenText}\" ToolTip=\"{Binding Tipp}\" Margin=\"4,0,6,0\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Right\" FontSize=\"12\"/>")
            });
            PlanRaster.Columns.Add(new DataGridTemplateColumn
            {
                Header = "±", Width = 50, MinWidth = 50,
                CellTemplate = Vorlage("<TextBlock Text=\"{Binding DifferenzText}\" Foreground=\"{Binding DifferenzFarbe}\" Margin=\"4,0,6,0\" VerticalAlignment=\"Center\" HorizontalAlignment=\"Right\" FontSize=\"12\" FontWeight=\"SemiBold\"/>")
            });
            // die Besetzungsbezeichnung – so breit wie die vier festen Spalten oben, damit die Tage untereinander stehen
            BesetzungRaster.Columns.Add(new DataGridTemplateColumn
            {
                Width = 370, MinWidth = 370,
                CellTemplate = Vorlage("<TextBlock Text=\"{Binding Titel}\" Margin=\"8,0,4,0\" VerticalAlignment=\"Center\" FontSize=\"12\" FontWeight=\"SemiBold\" Foreground=\"#1F6F8B\" TextTrimming=\"CharacterEllipsis\"/>")
            });

            // ---- die Tage ----
            var land = _index.Bundesland;
            // One plan column and one staffing column are added per day. Both use the same
            // TagBreite and the same day index i in their bindings.
            for (var i = 0; i < _tage; i++)
            {
                var tag = _monat.AddDays(i);
                var feiertag = Feiertage.Name(tag, land);
                // Weekends and holidays share the background. A holiday additionally gets red text
                // and its name as the header tooltip.
                var frei = Dienstplaner.IstWochenende(tag) || feiertag != null;
                // Each day gets its own style derived from the base, so the setters for one day
                // never leak into the others.
                var kopfstil = new Style(typeof(DataGridColumnHeader), kopf);
                kopfstil.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, 3, 0, 3)));
                kopfstil.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
                kopfstil.Setters.Add(new Setter(Control.FontSizeProperty, 11.5));
                // Today's background wins over the weekend background, so today stays recognisable
                // on a Saturday.
                if (tag == DateTime.Today) kopfstil.Setters.Add(new Setter(Control.BackgroundProperty, HeuteGrund));
                else if (frei) kopfstil.Setters.Add(new Setter(Control.BackgroundProperty, WochenendeGrund));
                if (feiertag != null) { kopfstil.Setters.Add(new Setter(Control.ForegroundProperty, Rot)); kopfstil.Setters.Add(new Setter(ToolTipProperty, feiertag)); }

                // The header is the short weekday name with a trailing dot removed, then the day
                // number on a second line. Under German culture, "Mo." therefore becomes "Mo".
                PlanRaster.Columns.Add(new DataGridTemplateColumn
                {
                    Header = tag.ToString("ddd", CultureInfo.CurrentCulture).TrimEnd('.') + "\n" + tag.Day,
                    HeaderStyle = kopfstil, Width = TagBreite, MinWidth = TagBreite, MaxWidth = TagBreite,
                    CellTemplate = TagVorlage(i, 0)
                });
                // die Besetzung steht unter dem Plan, in der festen Bezeichnungsspalte daneben fängt sie am selben Pixel an
                BesetzungRaster.Columns.Add(new DataGridTemplateColumn
                {
                    Width = TagBreite, MinWidth = TagBreite, MaxWidth = TagBreite,
                    CellTemplate = TagVorlage(i, 10)
                });
            }
        }

        /// <summary>
        /// The default namespace is supplied here, so the fragments passed in need no xmlns of
        /// their own. Their bindings resolve against the grid's row object.
        /// </summary>
        private static DataTemplate Vorlage(string inhalt) => (DataTemplate)XamlReader.Parse(
            "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">" + inhalt + "</DataTemplate>");

        /// <summary>Eine Tageszelle: oben das Kürzel, darunter die Uhrzeit des Dienstes (beides aus PlanZelle).</summary>
        private static DataTemplate TagVorlage(int tag, int schrift) => schrift > 0
            // bei der Besetzung steht die Trefferquote in einer Zeile
            ? Vorlage($"<Border Background=\"{{Binding Tage[{tag}].Hintergrund}}\" BorderBrush=\"{{Binding Tage[{tag}].Rahmen}}\" BorderThickness=\"{{Binding Tage[{tag}].RahmenDicke}}\" ToolTip=\"{{Binding Tage[{tag}].Tipp}}\">"
                + $"<TextBlock Text=\"{{Binding Tage[{tag}].Text}}\" Foreground=\"{{Binding Tage[{tag}].Vordergrund}}\" FontWeight=\"{{Binding Tage[{tag}].Gewicht}}\" "
                + $"FontSize=\"{schrift.ToString(CultureInfo.InvariantCulture)}\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border>")
            : Vorlage(
                $"<Border Background=\"{{Binding Tage[{tag}].Hintergrund}}\" BorderBrush=\"{{Binding Tage[{tag}].Rahmen}}\" BorderThickness=\"{{Binding Tage[{tag}].RahmenDicke}}\" ToolTip=\"{{Binding Tage[{tag}].Tipp}}\">"
                + "<StackPanel HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\">"
                + $"<TextBlock Text=\"{{Binding Tage[{tag}].Text}}\" Foreground=\"{{Binding Tage[{tag}].Vordergrund}}\" FontWeight=\"{{Binding Tage[{tag}].Gewicht}}\" "
                + $"FontSize=\"{{Binding Tage[{tag}].Schrift}}\" HorizontalAlignment=\"Center\" LineStackingStrategy=\"BlockLineHeight\" LineHeight=\"{{Binding Tage[{tag}].Schrift}}\"/>"
                + $"<TextBlock Text=\"{{Binding Tage[{tag}].Text2}}\" Visibility=\"{{Binding Tage[{tag}].Text2Sichtbar}}\" Foreground=\"{{Binding Tage[{tag}].Vordergrund}}\" "
                + "FontSize=\"9.5\" HorizontalAlignment=\"Center\" LineStackingStrategy=\"BlockLineHeight\" LineHeight=\"11\" Margin=\"0,1,0,0\"/></StackPanel></Border>");

        /// <summary>Rechtsklick auf eine Zelle im Plan: die Schichtarten, Touren und Teildienste zur Auswahl.</summary>
        private void KontextmenueBauen()
        {
            // The menu is rebuilt with every Aufbauen, so changed shift types, keys and tours
            // appear after the settings windows close.
            var menu = new ContextMenu { FontSize = 14 };
            if (_darfAendern)
            {
                foreach (var art in _daten.Dienstplanung.Schichtarten)
                {
                    var eintrag = new MenuItem
                    {
                        Header = $"{art.Kuerzel} – {art.Name}{(art.IstDienst ? "  (" + art.ZeitText + ")" : "")}",
                        Tag = art,
                        InputGestureText = art.Taste
                    };
                    // Each handler captures its own art from the foreach, so the item applies
                    // exactly the shift it shows.
                    eintrag.Click += (s, e) => Anwenden(art);
                    menu.Items.Add(eintrag);
                }
                // Tours are listed as single entries and also paired into split duties.
                var touren = _daten.Dienstplanung.TourDienste();
                if (touren.Count > 0)
                {
                    var tourenMenue = new MenuItem { Header = "Tour" };
                    foreach (var art in touren)
                    {
                        var eintrag = new MenuItem { Header = $"{art.Kuerzel}  ({art.ZeitText})", InputGestureText = art.Kuerzel };
                        eintrag.Click += (s, e) => Anwenden(art);
                        tourenMenue.Items.Add(eintrag);
                    }
                    menu.Items.Add(tourenMenue);
                    var teilMenue = new MenuItem { Header = "Teildienst (zwei Touren)" };
                    foreach (var frueher in touren)
                        foreach (var spaeter in touren)
                        {
                            // A pair is offered only for two different tours where the later one
                            // starts no earlier than the first one ends, both timed on today's
                            // date. The submenu stops at 40 entries.
                            if (ReferenceEquals(frueher, spaeter) || teilMenue.Items.Count >= 40 || spaeter.DienstBeginn(DateTime.Today) < frueher.DienstEnde(DateTime.Today)) continue;
                            // Teildienst builds the combined duty from both tours. Pairs it
                            // returns null for are left out.
                            var kombi = _daten.Dienstplanung.Teildienst(_daten.Dienstplanung.FindeTour(frueher.Kuerzel), _daten.Dienstplanung.FindeTour(spaeter.Kuerzel));
                            if (kombi == null) continue;
                            var eintrag = new MenuItem { Header = $"{kombi.Kuerzel}  ({kombi.ZeitText}, {kombi.Stunden:0.#} Std.)" };
                            eintrag.Click += (s, e) => Anwenden(kombi);
                            teilMenue.Items.Add(eintrag);
                        }
                    if (teilMenue.Items.Count > 0) menu.Items.Add(teilMenue);
                }
                var leer = new MenuItem { Header = "leeren", InputGestureText = "Entf" };
                leer.Click += (s, e) => Anwenden(null);
                menu.Items.Add(leer);
                menu.Items.Add(new Separator());
            }
            var wer = new MenuItem { Header = "Wer kann an diesem Tag einspringen?" };
            wer.Click += (s, e) => { SeitenReiter.SelectedItem = EinspringReiter; };
            menu.Items.Add(wer);
            PlanRaster.ContextMenu = menu;
        }

        // ---------------------------------------------------------------- Anzeigen

        private void Anzeigen()
        {
            var land = _index.Bundesland;
            // Problems with a person are rule breaks or absences. Problems without a person are
            // unfilled shifts, and the counts in the summary are split along this line.
            _probleme = Dienstplanpruefer.Pruefen(_index, _daten.Mitarbeiter, _monat);

            // zu jedem Fehler der Grund, den der Prüfer geschrieben hat (Name + Tag) – so kommt er in den Tipp der Zelle
            var gruende = new Dictionary<(Guid, DateTime), string>();
            // Error texts are keyed by employee and date. Several errors on the same day are
            // joined with line breaks into one tooltip addition.
            foreach (var p in _probleme.Where(p => p.Fehler && p.Person != null))
            {
                var schluessel = (p.Person.Id, p.Datum.Date);
                gruende[schluessel] = gruende.TryGetValue(schluessel, out var alt) ? alt + "\n" + p.Text : p.Text;
            }

            // The sums over all rows feed the planned-versus-target figure in the summary line.
            double sollGesamt = 0, planGesamt = 0;
            foreach (var z in _zeilen)
            {
                var m = z.Person;
                for (var i = 0; i < _tage; i++)
                {
                    var tag = _monat.AddDays(i);
                    // When an employee has no error on that day, grund stays null and ZelleSetzen
                    // draws no red frame.
                    gruende.TryGetValue((m.Id, tag), out var grund);
                    ZelleSetzen(z.Tage[i], m, tag, land, grund);
                }
                // The target comes from Dienstplaner.Soll for the month range, and the plan from
                // the hours in the index. The difference is plan minus target.
                var soll = Dienstplaner.Soll(m, _monat, Ende, land);
                var plan = Dienstplaner.PlanStunden(_index, m, _monat, Ende);
                sollGesamt += soll; planGesamt += plan;
                var differenz = plan - soll;
                z.StundenText = Dienstplaner.Stunden(plan) + "/" + Dienstplaner.Stunden(soll);
                z.DifferenzText = Dienstplaner.Differenz(differenz);
                var ohne = m.Dienste == "nicht automatisch planen";
                // Employees marked "nicht automatisch planen" who have practically no planned
                // hours, under 0.05, show a dash instead of a negative difference.
                z.DifferenzText = ohne && plan < 0.05 ? "–" : Dienstplaner.Differenz(differenz);
                // Grey for excluded employees, red above the tolerance from the rules, orange when
                // more than 8 hours short, otherwise green. With a target of 160, a plan of 150
                // (−10) is orange, while 155 (−5) is green.
                z.DifferenzFarbe = ohne ? Grau : differenz > _index.Regeln.Toleranz ? Rot : differenz < -8 ? HinweisFarben.Orange : Gruen;
                // Counts the days on which the index returns a duty, which is the "Dienste" number
                // in the row tooltip.
                var dienste = Enumerable.Range(0, _tage).Count(i => _index.Dienst(m, _monat.AddDays(i)) != null);
                z.Tipp = $"{m.Name} · {m.Qualifikation} · {m.Wochenstunden:0.#} Std./Woche · {m.Dienste}\n"
                         + $"{dienste} Dienste · Plan {Dienstplaner.Stunden(plan)} von {Dienstplaner.Stunden(soll)} Soll-Std. ({Dienstplaner.Differenz(differenz)})";
            }

            // The staffing grid is filled after the employee rows, from the same index and the
            // same state.
            BesetzungBerechnen(land);

            // luecken counts errors without a person, which are unfilled shifts. prueferfehler
            // counts errors tied to a person. Everything that is not an error is a hint.
            var luecken = _probleme.Count(p => p.Fehler && p.Person == null);
            var prueferfehler = _probleme.Count(p => p.Fehler && p.Person != null);
            var hinweise = _probleme.Count(p => !p.Fehler);
            var arbeitstage = Feiertage.Arbeitstage(_monat, Ende, land);

            // A month counts as empty only when none of the shown employees has any entry in it.
            // In that case the summary asks for automatic planning instead of reporting gaps.
            var leerMonat = !_zeilen.Any(z => _index.HatEintraege(z.Person, _monat, Ende));
            var zeile = $"{_monat:MMMM yyyy}: {_zeilen.Count} Mitarbeiter · {arbeitstage} Arbeitstage · "
                        + $"geplant {Dienstplaner.Stunden(planGesamt)} von {Dienstplaner.Stunden(sollGesamt)} Soll-Stunden  ·  ";
            zeile += leerMonat
                ? "Noch kein Plan – oben rechts „Automatisch planen“ klicken."
                : (luecken == 0 ? "alle Schichten besetzt" : $"{luecken} Lücke(n)")
                  + " · " + (prueferfehler == 0 ? "keine Regelverstöße" : $"{prueferfehler} Regelverstoß/Abwesenheit")
                  + $" · {hinweise} Hinweis(e)";
            // Read-only users see why the editing tools are missing.
            if (!_darfAendern) zeile += "  ·  Nur ansehen – ändern darf die Leitung oder Verwaltung.";
            ZusammenfassungText.Text = zeile;
            // The banner turns light red only for a month that is not empty and has at least one
            // gap or person error.
            ZusammenfassungRahmen.Background = (Brush)FindResource(!leerMonat && luecken + prueferfehler > 0 ? "RotHell" : "PrimaerHell");

            // The text distinguishes three states: nothing entered, no problems at all (not even
            // hints), and a count of errors and hints.
            PruefText.Text = leerMonat ? "Noch nichts zu prüfen."
                : _probleme.Count == 0 ? "Alles in Ordnung: alle Schichten besetzt, keine Regelverstöße."
                : $"{luecken + prueferfehler} Fehler (rot) und {hinweise} Hinweise (orange). Anklicken springt in den Plan.";
            // Replacing the item source can raise SelectionChanged. The lock keeps that from
            // moving the plan selection.
            _auswahlSperre = true;
            ProblemListe.ItemsSource = _probleme;
            _auswahlSperre = false;
            // The tab header shows the number of errors only, without hints.
            PruefReiter.Header = luecken + prueferfehler > 0 ? $"Prüfung ({luecken + prueferfehler})" : "Prüfung";
            RueckgaengigKnopf.IsEnabled = _rueckgaengig.Count > 0;

            EinspringenAnzeigen();
            // The employee panel follows the first selected day cell. With no day cell selected,
            // it shows the hint instead.
            PersonAnzeigen(AusgewaehlteZellen().Select(z => z.Zeile.Person).FirstOrDefault());
        }

        /// <summary>Eine Zelle des Plans. Ist für den Tag eine Fehlzeit gemeldet und trotzdem ein Dienst geplant,
        /// wird die Zelle rot markiert; Fehler des Prüfers bekommen einen roten Rahmen.</summary>
        private void ZelleSetzen(PlanZelle zelle, Mitarbeiter person, DateTime tag, string land, string fehlerText)
        {
            // art is what the index shows for the day, which may be a shift, a tour, a free day, a
            // wish or an absence. eigener is the stored entry itself. planDienst is only a real
            // duty.
            var art = _index.Art(person, tag);
            var eigener = _index.Eintrag(person.Id, tag);
            var planDienst = _index.GeplanterDienst(person, tag);
            // Uses the first absence from the employee record that covers this day.
            var fehlzeit = person.Fehlzeiten?.FirstOrDefault(f => f.Gilt(tag));
            var wochenende = Dienstplaner.IstWochenende(tag) || Feiertage.Ist(tag, land);
            // The base background gives today priority over weekend and holiday.
            var grund = tag == DateTime.Today ? HeuteGrund : wochenende ? WochenendeGrund : Brushes.Transparent;
            string hinweis;

            // This case is checked first, so a duty that clashes with a reported absence is always
            // drawn as a conflict, whatever else applies.
            if (planDienst != null && fehlzeit != null)                     // Fehlzeit gemeldet, aber ein Dienst geplant
            {
                // If the absence reason maps to a shift type, its colour is used. Otherwise the
                // cell falls back to light red, with red bold text either way.
                var fehlart = _daten.Dienstplanung.AusFehlzeit(fehlzeit.Grund);
                (zelle.Text, zelle.Text2) = planDienst.Zeilen;
                zelle.Hintergrund = fehlart?.Pinsel ?? RotHell; zelle.Vordergrund = Rot; zelle.Gewicht = FontWeights.Bold;
                hinweis = $"{fehlzeit.Grund} gemeldet ({fehlzeit.Von:dd.MM.}–{fehlzeit.Bis:dd.MM.}), steht aber im Plan: {planDienst.Name}. Ersatz suchen: rechts „Wer kann einspringen?“";
            }
            else if (art == null)
            {
                // An empty cell keeps the day's background. The tooltip notes that the employee
                // counts as available in the tour plan.
                zelle.Text = "";
                zelle.Text2 = "";
                zelle.Hintergrund = grund;
                zelle.Vordergrund = Dunkel; zelle.Gewicht = FontWeights.Normal;
                hinweis = "nicht geplant (gilt im Tourenplan als verfügbar)";
            }
            else if (art.IstFrei && !art.IstWunsch)
            {
                // A free day that is not a wish shows a grey dot. It is bold only when someone
                // entered it by hand rather than the planner.
                zelle.Text = "·"; zelle.Text2 = "";
                zelle.Hintergrund = grund;
                zelle.Vordergrund = Grau; zelle.Gewicht = eigener != null && !eigener.Automatisch ? FontWeights.Bold : FontWeights.Normal;
                hinweis = eigener != null && !eigener.Automatisch ? "frei (von Hand)" : "frei";
            }
            else
            {
                (zelle.Text, zelle.Text2) = art.Zeilen;
                // A duty or absence shows in its own colour. Bold marks values entered by hand or
                // backed by an absence from the employee record.
                zelle.Hintergrund = art.Pinsel;
                zelle.Vordergrund = Dunkel;
                var handWert = fehlzeit != null || (eigener != null && !eigener.Automatisch);
                zelle.Gewicht = handWert ? FontWeights.Bold : FontWeights.Normal;
                // The detail text depends on the kind of entry. Non-duties show their name. Split
                // duties list their tour parts. A tour with an extra part shows both. Everything
                // else shows name, time and hours.
                hinweis = !art.IstDienst ? art.Name
                    : art.IstTour && art.TourTeile.Count > 1 ? $"Teildienst {string.Join(" + ", art.TourTeile)}: {art.ZeitText} ({art.Stunden:0.##} Std.)"
                    : art.IstTour && !string.IsNullOrEmpty(art.Nebenteil) ? $"Tour {art.TourTeile[0]} + {art.Nebenteil}: {art.ZeitText} ({art.Stunden:0.##} Std.)"
                    : $"{art.Name} {art.ZeitText} ({art.Stunden:0.##} Std.)";
                // For absences taken from the employee record, the source and date range are
                // added. Otherwise the text says whether the planner or a person set the entry.
                if (fehlzeit != null && !art.IstDienst)
                    hinweis += $" – aus dem Mitarbeiter-Fenster ({fehlzeit.Von:dd.MM.}–{fehlzeit.Bis:dd.MM.})";
                else
                    hinweis += (eigener != null && eigener.Automatisch) ? " – automatisch geplant" : " – von Hand eingetragen";
            }
            // Each tooltip starts with the name, the weekday and date, and a holiday name if there
            // is one.
            var feiertag = Feiertage.Name(tag, land);
            hinweis = $"{person.Name}, {tag:dddd dd.MM.}" + (feiertag != null ? " (" + feiertag + ")" : "") + ":\n" + hinweis;
            // The frame is reset in both branches, because cells are reused from one Anzeigen call
            // to the next.
            if (fehlerText != null) { zelle.Rahmen = Rot; zelle.RahmenDicke = new Thickness(2); hinweis += "\n⚠ " + fehlerText; }
            else { zelle.Rahmen = Brushes.Transparent; zelle.RahmenDicke = new Thickness(0); }
            zelle.Tipp = hinweis;
        }

        /// <summary>Die Besetzungszeilen: wer da ist, gegen den Bedarf – je Tag, rot wenn es zu wenige sind.</summary>
        private void BesetzungBerechnen(string land)
        {
            // Pflegekräfte – nur sie zählen in der Besetzung der Schichten
            var pflege = _daten.Mitarbeiter.Where(m => m.Aktiv && m.IstPflegekraft).ToList();

            // die Touren-Zeilen: wer fährt, was die Tour braucht und ob er das kann
            foreach (var zeile in _besetzung.Where(z => z.Tour != null))
                for (var i = 0; i < _tage; i++)
                {
                    // Tour rows show, per day, who drives and whether that person meets what the
                    // tour requires that day.
                    var tag = _monat.AddDays(i);
                    var zelleT = zeile.Tage[i];
                    // On days the tour does not run, the cell is cleared and the rest of the day
                    // is skipped.
                    if (!_daten.Dienstplanung.FaehrtAm(zeile.Tour, tag, Feiertage.Ist(tag, land)))
                    { zelleT.Text = ""; zelleT.Hintergrund = Brushes.Transparent; zelleT.Tipp = "Tour " + zeile.Tour.Kuerzel + " fährt an diesem Tag nicht"; continue; }
                    var fahrer = Tourenverwaltung.Fahrer(_daten, _index, zeile.Tour.Kuerzel, tag);
                    var braucht = Tourenverwaltung.Anforderung(_daten, zeile.Tour, tag);
                    // The cell is green only when a driver exists and meets the requirement. A
                    // missing driver or an unqualified one is red and bold.
                    var reicht = fahrer != null && fahrer.Erfuellt(braucht);
                    // Without a driver the cell shows a dash. Otherwise it shows the driver's
                    // initials.
                    zelleT.Text = fahrer == null ? "–" : Initialen(fahrer.Name);
                    zelleT.Gewicht = reicht ? FontWeights.Normal : FontWeights.Bold;
                    zelleT.Hintergrund = reicht ? GruenHell : RotHell; zelleT.Vordergrund = reicht ? Gruen : Rot;
                    zelleT.Tipp = $"{tag:dddd dd.MM.}: Tour {zeile.Tour.Kuerzel} ({zeile.Tour.ZeitText}, braucht: {braucht})\n"
                                  + (fahrer == null ? "Niemand eingeteilt – anklicken: Wer kann einspringen?"
                                    : reicht ? $"fährt: {fahrer.Name} ({fahrer.Qualifikation})" : fahrer.Name + " ist keine " + braucht + "!");
                }

            // Shift rows compare the number of nursing staff on duty with the demand for that day.
            // The skilled row counts only skilled staff.
            foreach (var zeile in _besetzung.Where(z => z.Tour == null))
                for (var i = 0; i < _tage; i++)
                {
                    var tag = _monat.AddDays(i);
                    var zelle = zeile.Tage[i];
                    var feiertag = Feiertage.Ist(tag, land);
                    // Demand is looked up per weekday and holiday state. With a demand of 3 and
                    // two nurses in the shift, the cell reads "2/3" in red and bold.
                    int soll = _daten.Dienstplanung.BedarfAm(tag, zeile.Schicht.Name, zeile.Fachkraft, feiertag), ist = pflege
                        .Count(m => (!zeile.Fachkraft || m.IstFachkraft) && _index.Dienst(m, tag)?.Name == zeile.Schicht.Name);
                    // zu wenige: fett
                    zelle.Gewicht = ist < soll ? FontWeights.Bold : FontWeights.Normal;
                    // A day without demand and without anyone on duty stays blank, with no
                    // tooltip.
                    if (soll == 0 && ist == 0) { zelle.Text = ""; zelle.Hintergrund = Brushes.Transparent; zelle.Tipp = null; }
                    else
                    {
                        zelle.Text = $"{ist}/{soll}";
                        zelle.Hintergrund = ist < soll ? RotHell : GruenHell;
                        zelle.Vordergrund = ist < soll ? Rot : Gruen;
                        zelle.Tipp = $"{tag:dddd dd.MM.}: {zeile.Schicht.Name} – {ist} im Dienst, gebraucht {soll}"
                                     + (zeile.Fachkraft ? " Fachkräfte" : " Pflegekräfte") + (ist < soll ? "\nAnklicken: Wer kann einspringen?" : "");
                    }
                }
        }

        // ------------------------------------------------- den Plan bedienen

        /// <summary>Die angeklickten Tageszellen als (Zeile, Tag-Nummer).</summary>
        private List<(PlanZeile Zeile, int Tag)> AusgewaehlteZellen()
        {
            // Only day cells count. With a selected cell in column 9, the day index is 9 − 4 = 5,
            // which is the sixth of the month. The name and hour columns give negative indices and
            // are skipped.
            var auswahl = new List<(PlanZeile, int)>();
            foreach (var zelle in PlanRaster.SelectedCells)
            {
                if (zelle.Item is not PlanZeile zeile || zelle.Column == null) continue;
                var tag = PlanRaster.Columns.IndexOf(zelle.Column) - FesteSpalten;
                if (tag < 0 || tag >= _tage) continue;
                auswahl.Add((zeile, tag));
            }
            return auswahl;
        }

        /// <summary>Markiert den Mitarbeiter an seinem Tag im Plan und scrollt dorthin.</summary>
        public void Auswaehlen(Mitarbeiter person, DateTime tag)
        {
            // Rows are matched by reference to the Mitarbeiter object. A person without a row, or
            // a date outside the shown month, is ignored without a message.
            var zeile = _zeilen.FirstOrDefault(z => ReferenceEquals(z.Person, person));
            var spalte = (tag.Date - _monat).Days;
            if (zeile == null || spalte < 0 || spalte >= _tage) return;
            // The selection is replaced by exactly this cell, which also becomes the current cell,
            // and the grid scrolls so it is visible.
            var tagSpalte = PlanRaster.Columns[FesteSpalten + spalte];
            PlanRaster.SelectedCells.Clear();
            var info = new DataGridCellInfo(zeile, tagSpalte);
            PlanRaster.CurrentCell = info;
            PlanRaster.SelectedCells.Add(info);
            PlanRaster.ScrollIntoView(zeile, tagSpalte);
        }

        private void Merken()
        {
            // The snapshot holds copies of every entry dated within the shown month. Later edits
            // to the live entries therefore cannot change it.
            _rueckgaengig.Push((_monat, _daten.Dienstplan.Where(e => e.Datum >= _monat && e.Datum <= Ende).Select(e => e.Kopie()).ToList()));
            // Enumerating a stack yields the newest entry first, so Reverse lists the oldest
            // first. Skip(1) drops the oldest, and pushing the rest again restores the order. At
            // 31 entries, the oldest one is removed.
            while (_rueckgaengig.Count > 30) { var rest = _rueckgaengig.Reverse().Skip(1).ToList(); _rueckgaengig.Clear(); foreach (var e in rest) _rueckgaengig.Push(e); }
        }

        /// <summary>Schreibt den Dienst in die angeklickten Zellen (null = löschen) – wie Excel: eintippen, weiter zur nächsten.</summary>
        private void Anwenden(Schichtart art)
        {
            // Read-only users cannot write, even through key presses or menu clicks that slipped
            // through.
            if (!_darfAendern) return;
            var auswahl = AusgewaehlteZellen();
            if (auswahl.Count == 0)
            {
                MessageBox.Show(this, "Bitte zuerst im Plan eine oder mehrere Zellen anklicken.", "Dienstplan",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The snapshot is taken before any cell changes, so one undo reverts the whole
            // multi-cell edit.
            Merken();
            foreach (var (zeile, spalte) in auswahl)
                _index.Setzen(zeile.Person.Id, _monat.AddDays(spalte), art?.Name, false);
            _geaendert = true;
            // Anzeigen recomputes every cell, so colours, hours and staffing reflect the new
            // entries at once.
            Anzeigen();
            // After a single-cell entry the selection moves one day to the right, unless that was
            // the last day of the month. Multi-cell entries keep their selection.
            if (auswahl.Count == 1 && auswahl[0].Tag + 1 < _tage)
                Auswaehlen(auswahl[0].Zeile.Person, _monat.AddDays(auswahl[0].Tag + 1));
        }

        private void Palette_Click(object sender, RoutedEventArgs e)
        {
            // Each palette button's DataContext is its PalettenEintrag. Focus goes back to the
            // grid, so typing can continue right away.
            if (sender is FrameworkElement f && f.DataContext is PalettenEintrag art)
            {
                Anwenden(art.Art);                      // „leeren“ hat keine Schichtart dahinter – dann wird gelöscht
                PlanRaster.Focus();
            }
        }

        private void PlanRaster_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shortcuts with Ctrl or Alt are left to the grid. Any code typed so far is applied
            // first, so it is not lost.
            if (!_darfAendern || (Keyboard.Modifiers != 0 && Keyboard.Modifiers != ModifierKeys.Shift))
            { if (_tastenPuffer.Length > 0) TastenAuswerten(); return; }

            // Delete or Backspace clears the selected cells. It also empties the buffer and the
            // remembered code, so a following separator cannot reuse them.
            if (e.Key == Key.Delete || e.Key == Key.Back)
            { _tastenUhr.Stop(); _tastenPuffer = ""; _zuletzt = ""; Anwenden(null); e.Handled = true; return; }
            // der Schrägstrich trennt zwei Einträge (F1/M1): / oder + im Ziffernblock, die Tasten OemQuestion und OemPlus,
            // die Leertaste oder Umschalt+7
            if (e.Key == Key.Divide || e.Key == Key.OemQuestion || e.Key == Key.Add || e.Key == Key.OemPlus
                || e.Key == Key.Space || (e.Key == Key.D7 && Keyboard.Modifiers == ModifierKeys.Shift))
            {
                e.Handled = true;
                // A separator pressed on an empty buffer within 3 seconds of the last applied code
                // starts from that code. Typing F1, then "/" and M1 on the next cell therefore
                // applies F1/M1 there.
                if (_tastenPuffer.Length == 0 && _zuletzt.Length > 0 && (DateTime.Now - _zuletztZeit).TotalSeconds < 3)
                    _tastenPuffer = _zuletzt;
                // A separator is never added first or twice in a row.
                if (_tastenPuffer.Length == 0 || _tastenPuffer.EndsWith("/")) return;
                _tastenUhr.Stop();
                _tastenPuffer += "/";
                ZusammenfassungText.Text = "Getippt: " + _tastenPuffer + " …";
                _tastenUhr.Start();
                return;
            }
            // Enter with a buffered code applies it immediately. Enter with an empty buffer is
            // left to the grid.
            if (e.Key == Key.Enter || e.Key == Key.Return) { if (_tastenPuffer.Length > 0) { e.Handled = true; TastenAuswerten(); } return; }

            // Letters give their own name. Top-row digits count only without Shift, because
            // Shift+7 is the separator. Numpad digits always count.
            string zeichen = null;
            if (e.Key >= Key.A && e.Key <= Key.Z) zeichen = e.Key.ToString();
            else if (e.Key >= Key.D0 && e.Key <= Key.D9 && Keyboard.Modifiers == 0) zeichen = (e.Key - Key.D0).ToString(CultureInfo.InvariantCulture);
            else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9) zeichen = (e.Key - Key.NumPad0).ToString(CultureInfo.InvariantCulture);
            // Any other key, such as an arrow key, applies what was typed and is then handled by
            // the grid as usual.
            if (zeichen == null) { if (_tastenPuffer.Length > 0) TastenAuswerten(); return; }

            e.Handled = true;
            _tastenUhr.Stop();
            _tastenPuffer += zeichen;
            // While the buffer can still grow into a known code, input waits for more keys or the
            // timer. Otherwise it is applied at once.
            if (_daten.Dienstplanung.KannNochWerden(_tastenPuffer))
            {
                ZusammenfassungText.Text = "Getippt: " + _tastenPuffer + " …  (Enter = sofort eintragen)";
                _tastenUhr.Start();
            }
            else TastenAuswerten();
        }

        /// <summary>Ein Mausklick trägt erst das bisher Getippte ein.</summary>
        private void PlanRaster_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This runs before the click moves the selection, so the typed code lands in the cell
            // it was typed for.
            if (_tastenPuffer.Length > 0) TastenAuswerten();
        }

        /// <summary>Ein Tipp: erst die ganze Taste (z. B. „D2“), sonst die Buchstaben jeder Zeile, z. B. „F1S1“ = „F1/S1“ – je Zeile, getrennt mit „/“.</summary>
        private void TastenAuswerten()
        {
            _tastenUhr.Stop();
            // A trailing separator is dropped, so "F1/" is applied as "F1". The buffer is emptied
            // before anything is looked up.
            var puffer = _tastenPuffer.TrimEnd('/');
            _tastenPuffer = "";
            if (string.IsNullOrEmpty(puffer)) return;

            // A single character is first matched, ignoring case, against the shift types' keys.
            // Any other input, or a key no type uses, is looked up through Dienstplanung.Art,
            // which also resolves codes such as tour combinations.
            Schichtart art = puffer.Length == 1
                ? _daten.Dienstplanung.Schichtarten.FirstOrDefault(s => string.Equals(s.Taste, puffer, StringComparison.OrdinalIgnoreCase))
                : null;
            art ??= _daten.Dienstplanung.Art(puffer);
            // For an unknown code, the summary line shows the valid tours and the combination
            // syntax, and the remembered code is cleared.
            if (art == null) { ZusammenfassungText.Text = $"„{puffer}“ gibt es nicht. Touren: " + string.Join(", ", _daten.Dienstplanung.TourDienste().Select(t => t.Kuerzel)) + " – zwei Touren: F1S1 oder F1/M1, Dienst + Tour: z. B. D/S1 (D muss es als Schicht mit Uhrzeit geben)."; _zuletzt = ""; return; }
            // A single key for a non-tour type is remembered as its short code, or as the key
            // itself when the code is blank. Everything else is remembered by its name.
            _zuletzt = puffer.Length == 1 && !art.IstTour ? (!string.IsNullOrWhiteSpace(art.Kuerzel) ? art.Kuerzel : puffer) : art.Name;
            _zuletztZeit = DateTime.Now;
            Anwenden(art);
        }

        /// <summary>Rechtsklick markiert erst die Zelle, dann erscheint das Menü.</summary>
        private void PlanRaster_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click target is usually an inner TextBlock, so the visual tree is walked up to
            // the enclosing cell.
            var zelle = e.OriginalSource as DependencyObject;
            while (zelle != null && !(zelle is DataGridCell)) zelle = VisualTreeHelper.GetParent(zelle);
            // A cell that is already selected keeps the whole selection, so a menu choice applies
            // to every marked cell. Otherwise only the clicked cell is selected.
            if (zelle is DataGridCell c && !c.IsSelected)
            {
                PlanRaster.SelectedCells.Clear();
                var info = new DataGridCellInfo(c);
                PlanRaster.CurrentCell = info;
                PlanRaster.SelectedCells.Add(info);
            }
        }

        private void PlanRaster_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // The side panels follow the first selected day cell.
            var auswahl = AusgewaehlteZellen();
            if (auswahl.Count == 0)
            {
                // When only fixed columns are selected, the employee tab opens for that row.
                var zeile = PlanRaster.SelectedCells.Select(z => z.Item).OfType<PlanZeile>().FirstOrDefault();
                if (zeile != null) { PersonAnzeigen(zeile.Person); SeitenReiter.SelectedItem = PersonReiter; }
                return;
            }
            var tag = _monat.AddDays(auswahl[0].Tag);
            // The shift with the largest gap is picked only when the day changes. Moving within
            // the same day keeps the shift the user chose.
            if (_einspringTag != tag)
            {
                _einspringTag = tag;
                SchichtMitLueckeWaehlen(tag);
                EinspringenAnzeigen();
            }
            PersonAnzeigen(auswahl[0].Zeile.Person);
        }

        private void BesetzungRaster_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (BesetzungRaster.SelectedCells.Count == 0) return;
            var zelle = BesetzungRaster.SelectedCells[0];
            if (zelle.Item is not BesetzungZeile zeile || zelle.Column == null) return;
            var tag = BesetzungRaster.Columns.IndexOf(zelle.Column) - 1;
            if (tag < 0 || tag >= _tage) return;
            _einspringTag = _monat.AddDays(tag);
            EinspringSchicht.SelectedItem = zeile.Schicht;
            EinspringenAnzeigen();
            SeitenReiter.SelectedItem = EinspringReiter;
        }

        /// <summary>Die Besetzung scrollt waagerecht mit dem Plan mit.</summary>
        private void PlanRaster_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs only once. From then on, horizontal scrolling of the plan moves the staffing
            // grid to the same offset, in one direction only.
            if (_planScroll != null) return;
            _planScroll = Finde<ScrollViewer>(PlanRaster);
            _besetzungScroll = Finde<ScrollViewer>(BesetzungRaster);
            if (_planScroll != null) _planScroll.ScrollChanged += (s, args) => _besetzungScroll?.ScrollToHorizontalOffset(args.HorizontalOffset);
        }

        /// <summary>Das erste Element vom Typ T unterhalb von wurzel, der Tiefe nach gesucht; sonst null.</summary>
        internal static T? Finde<T>(DependencyObject? wurzel) where T : DependencyObject
        {
            // Depth-first with children in index order, so a match inside an earlier child wins.
            if (wurzel == null) return null;
            for (int n = 0; n < VisualTreeHelper.GetChildrenCount(wurzel); n++)
            {
                var kind = VisualTreeHelper.GetChild(wurzel, n);
                if (kind is T treffer) return treffer;
                if (Finde<T>(kind) is T tiefer) return tiefer;
            }
            return null;
        }

        private void ProblemListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_auswahlSperre || ProblemListe.SelectedItem is not DienstplanProblem p) return;
            if (p.Person != null) Auswaehlen(p.Person, p.Datum);
            else
            {
                _einspringTag = p.Datum.Date;
                var art = _daten.Dienstplanung.Art(p.Schicht);
                if (art != null) EinspringSchicht.SelectedItem = art;
                EinspringenAnzeigen();
                SeitenReiter.SelectedItem = EinspringReiter;
            }
        }

        // ---------------------------------------------------------- Einspringen

        private void SchichtMitLueckeWaehlen(DateTime tag)
        {
            // Among the gaps of the day, the one with the most missing staff decides the shift.
            // Without gaps, the current choice stays.
            var groessteLuecke = Dienstplanpruefer.Luecken(_index, _daten.Mitarbeiter, tag, tag).OrderByDescending(l => l.Fehlen).FirstOrDefault();
            if (groessteLuecke == null) return;
            var art = _daten.Dienstplanung.Art(groessteLuecke.Schicht);
            if (art != null) EinspringSchicht.SelectedItem = art;
        }

        private void EinspringSchicht_Changed(object sender, SelectionChangedEventArgs e) => EinspringenAnzeigen();

        private void EinspringenAnzeigen()
        {
            // The ComboBox can fire before Aufbauen has created the index, so the panel waits
            // until then.
            if (_index == null) return;                                 // die Boxen feuern schon beim Aufbau
            if (_einspringTag == null) { EinspringTitel.Text = "Im Plan einen Tag anklicken (oder unten in der Besetzung eine rote Zahl)."; KandidatenListe.ItemsSource = null; EinspringBesetzung.Text = ""; return; }
            var tag = _einspringTag.Value;
            var feiertag = Feiertage.Name(tag, _index.Bundesland);
            EinspringTitel.Text = $"{tag:dddd, dd.MM.yyyy}" + (feiertag != null ? " – " + feiertag : "");

            if (EinspringSchicht.SelectedItem is not Schichtart schicht) { KandidatenListe.ItemsSource = null; EinspringBesetzung.Text = ""; return; }
            // Whether the day is a holiday is passed to BedarfAm as the holiday flag.
            var istFeiertag = feiertag != null;
            var soll = _daten.Dienstplanung.BedarfAm(tag, schicht.Name, false, istFeiertag);              // insgesamt Pflegekräfte
            var sollFachkraefte = _daten.Dienstplanung.BedarfAm(tag, schicht.Name, true, istFeiertag);     // davon Fachkräfte
            // Counts active employees whose duty that day has this shift's name. Nursing staff and
            // skilled staff are counted separately from that list.
            var im = _daten.Mitarbeiter.Where(m => m.Aktiv && _index.Dienst(m, tag)?.Name == schicht.Name).ToList();
            var pflege = im.Count(m => m.IstPflegekraft);
            var fachkraefte = im.Count(m => m.IstFachkraft);
            // Both numbers must reach their demand. Three nurses against a demand of 3 still count
            // as short when 1 skilled worker is required and none is there.
            var voll = pflege >= soll && fachkraefte >= sollFachkraefte;
            EinspringBesetzung.Text = $"{schicht.Name} {schicht.ZeitText}: {pflege} von {soll} Pflegekräften, davon {fachkraefte} von {sollFachkraefte} Fachkräften" + (voll ? " – voll besetzt." : " – ES FEHLT JEMAND.")
                                      + (im.Count > 0 ? "\nIm Dienst: " + string.Join(", ", im.Select(m => m.Name)) : "");
            EinspringBesetzung.Foreground = voll ? Gruen : Rot;
            // The candidate list comes entirely from Dienstplaner.Ersatz for this day and shift.
            KandidatenListe.ItemsSource = Dienstplaner.Ersatz(_daten, tag, schicht);
        }

        /// <summary>
        /// A double-click in the list acts like the Eintragen button.
        /// </summary>
        private void KandidatenListe_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Eintragen_Click(sender, e);

        private void Eintragen_Click(object sender, RoutedEventArgs e)
        {
            if (!_darfAendern) return;
            if (KandidatenListe.SelectedItem is not ErsatzVorschlag v || _einspringTag == null || EinspringSchicht.SelectedItem is not Schichtart schicht)
            { MessageBox.Show(this, "Bitte zuerst in der Liste eine Person anklicken.", "Einspringen", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var tag = _einspringTag.Value;
            // An absence stops the entry outright. A candidate marked impossible or carrying a
            // hint only needs confirmation, with a warning icon when not possible.
            if (v.Person.IstAbwesend(tag))
            { MessageBox.Show(this, v.Name + " ist an diesem Tag abwesend (" + v.Person.AbwesenheitsGrund(tag) + ").", "Einspringen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!v.Moeglich || v.MitHinweis)
            {
                var frage = $"{v.Name}: {v.Text}\n\nTrotzdem für {schicht.Name} am {tag:dd.MM.} eintragen?";
                if (MessageBox.Show(this, frage, "Einspringen", MessageBoxButton.YesNo, v.Moeglich ? MessageBoxImage.Question : MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            }
            Merken();
            _index.Setzen(v.Person.Id, tag, schicht.Name, false);
            _geaendert = true;
            Sitzung.Protokoll(_daten, $"Dienstplan: {v.Name} springt am {tag:dd.MM.yyyy} ein ({schicht.Name})");
            Anzeigen();
            _speichern?.Invoke();
        }

        // ---------------------------------------------------------- Mitarbeiter

        private void PersonAnzeigen(Mitarbeiter person)
        {
            // Without a person, the panel shows a hint and the print button is disabled, so
            // PersonDrucken_Click never sees a stale person.
            if (person == null) { PersonName.Text = "Im Plan eine Zeile anklicken."; PersonText.Text = ""; PersonDruckKnopf.IsEnabled = false; return; }
            var land = _index.Bundesland;
            var soll = Dienstplaner.Soll(person, _monat, Ende, land);
            var plan = Dienstplaner.PlanStunden(_index, person, _monat, Ende);
            // Counts duties and nights, wish-free days and weekends with at least one duty, over
            // the shown month.
            var dienste = 0; var naechte = 0; var wuensche = 0; var wochenenden = 0;
            for (var i = 0; i < _tage; i++)
            {
                var tag = _monat.AddDays(i);
                var art = _index.Dienst(person, tag);
                if (art != null) { dienste++; if (art.IstNacht) naechte++; }
                if (_index.Art(person, tag)?.IstWunsch == true) wuensche++;
                // A weekend counts once, by its Saturday, when that Saturday or the following
                // Sunday has a duty. A Sunday duty whose Saturday lies in the previous month is
                // not counted, and a Saturday on the last day checks only itself.
                if (tag.DayOfWeek == DayOfWeek.Saturday && (art != null || (i + 1 < _tage && _index.Dienst(person, tag.AddDays(1)) != null))) wochenenden++;
            }
            // Holiday taken is counted over the whole year of the shown month, against the annual
            // entitlement. The rest shown is entitlement minus that count.
            var urlaub = Dienstplaner.UrlaubImJahr(_index, person, _monat.Year);
            PersonName.Text = person.Name;
            PersonText.Text = person.Qualifikation + "\n" + person.Wochenstunden.ToString("0.#") + " Std./Woche · " + person.Dienste + "\n\n"
                + _monat.ToString("MMMM yyyy") + ":\nSoll " + Dienstplaner.Stunden(soll) + " Std. · geplant " + Dienstplaner.Stunden(plan) + " Std. (" + Dienstplaner.Differenz(plan - soll) + ")\n"
                + dienste + " Dienste, davon " + naechte + " Nächte · " + wochenenden + " Wochenende(n) im Dienst · " + wuensche + " Wunschfrei\n\n"
                + "Stundenkonto seit Jahresbeginn: " + Dienstplaner.Differenz(Dienstplaner.SaldoJahr(_index, person, _monat)) + " Std.\n"
                + "Urlaub " + _monat.Year + ": " + urlaub + " von " + person.Urlaubstage + " Tagen eingetragen (Rest " + (person.Urlaubstage - urlaub) + ")\n\n"
                + "Wochenstunden, Einsatzart und Urlaubsanspruch ändert man oben unter „Mitarbeiter“.";
            PersonDruckKnopf.IsEnabled = true;
            // The shown person is stored on the button for PersonDrucken_Click.
            PersonDruckKnopf.Tag = person;
        }

        // ---------------------------------------------------- Leiste und Drucken

        private void Planen_Click(object sender, RoutedEventArgs e) => MenueOeffnen(PlanenKnopf);
        private void Drucken_Click(object sender, RoutedEventArgs e) => MenueOeffnen(DruckKnopf);
        /// <summary>
        /// A left click opens the button's own context menu directly below it. Without that, the
        /// menu would only appear on a right-click.
        /// </summary>
        private static void MenueOeffnen(Button knopf)
        { if (knopf.ContextMenu == null) return; knopf.ContextMenu.PlacementTarget = knopf; knopf.ContextMenu.Placement = PlacementMode.Bottom; knopf.ContextMenu.IsOpen = true; }

        private void PlanenMenue_Click(object sender, RoutedEventArgs e)
        {
            // The Tag strings come from the menu items of the planning button.
            if (!_darfAendern || sender is not FrameworkElement f || f.Tag is not string art) return;
            if (art == "Import") { DateiUebernehmen(); return; }
            if (art == "Loeschen")
            {
                if (MessageBox.Show(this, $"Alle automatisch geplanten Einträge im {_monat:MMMM yyyy} löschen?\n\nVon Hand Eingetragenes (fett) bleibt.", "Dienstplan", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                Merken();
                // Only automatic entries in the shown month are removed. The list is changed
                // directly, so the index is rebuilt.
                _daten.Dienstplan.RemoveAll(x => x.Automatisch && x.Datum >= _monat && x.Datum <= Ende);
                _geaendert = true;
                _index = new Planindex(_daten);
                Anzeigen();
                return;
            }
            // "Luecken" only fills gaps. Planning stops early when no non-skilled demand value
            // above zero exists for any weekday index 0–6 and no tour is active.
            var luecken = art == "Luecken";

            // ohne Besetzungsbedarf und ohne Touren gibt es nichts zu planen
            if (!_daten.Dienstplanung.Bedarf.Any(b => !b.Fachkraft && Enumerable.Range(0, 7).Any(i => b.Wert(i) > 0))
                && !_daten.Dienstplanung.Touren.Any(t => t.Aktiv))
            {
                MessageBox.Show(this, "Es ist noch kein Besetzungsbedarf und keine Tour eingetragen.\n\n"
                    + "Ambulant: zuerst unter „Touren“ die Touren anlegen (F1, M1, S1 …).\n"
                    + "Stationär: unter „Schichten & Bedarf“ eintragen, wie viele Pflegekräfte jede Schicht braucht.",
                    "Dienstplan", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var frage = luecken
                ? $"Lücken im {_monat:MMMM yyyy} automatisch füllen?\n\nAlles, was schon im Plan steht, bleibt wie es ist.\n"
                  + "Felder, die von Hand geleert wurden (Entf), bekommen wieder einen Dienst – wer an dem Tag frei haben soll: X eintragen."
                : $"Den {_monat:MMMM yyyy} automatisch planen?\n\n"
                  + "• Von Hand Eingetragenes (fett), Wünsche, Urlaub und Krankmeldungen bleiben.\n"
                  + "• Automatisch Geplantes in diesem Monat wird neu verteilt.\n"
                  + "• Beachtet werden: Bedarf und Fachkraft-Quote, Ruhezeit, Tage am Stück, Nachtdienste, Soll-Stunden, gerechte Wochenenden.\n\n"
                  + "Mit „Rückgängig“ kommt der alte Stand zurück.";
            if (MessageBox.Show(this, frage, "Automatisch planen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The snapshot is taken only after confirmation, so cancelling leaves the undo stack
            // unchanged.
            Merken();
            Cursor = Cursors.Wait;
            PlanErgebnis ergebnis;
            // The wait cursor is reset in finally. An exception from Planen still propagates, with
            // the snapshot already pushed.
            try { ergebnis = Dienstplaner.Planen(_daten, _monat, luecken); }
            finally { Cursor = null; }
            // Planen writes to the data directly, so the index is rebuilt before anything is
            // displayed.
            _geaendert = true; _index = new Planindex(_daten);
            Anzeigen();
            // The result is saved and logged with the number of new duties and gaps. The message
            // uses a warning icon when gaps remain.
            _speichern?.Invoke();
            Sitzung.Protokoll(_daten, $"Dienstplan {_monat:MM/yyyy} automatisch geplant ({ergebnis.NeueDienste} Dienste, {ergebnis.Luecken.Count} Lücken)");
            MessageBox.Show(this, ergebnis.Zusammenfassung(), "Automatisch planen – Ergebnis",
                MessageBoxButton.OK, ergebnis.Luecken.Count == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        private void Rueckgaengig_Click(object sender, RoutedEventArgs e)
        {
            if (_rueckgaengig.Count == 0) return;
            // The whole month of the snapshot is replaced: every entry in it is removed and the
            // copies are added back.
            var (von, stand) = _rueckgaengig.Pop();
            // From the snapshot's first day, one month on minus one day is the last day of that
            // month.
            var bis = von.AddMonths(1).AddDays(-1);
            _daten.Dienstplan.RemoveAll(x => x.Datum >= von && x.Datum <= bis);
            _daten.Dienstplan.AddRange(stand);
            _geaendert = true; _index = new Planindex(_daten);
            Anzeigen();
        }

        /// <summary>„Mitarbeiter“ bearbeitet die Stammdaten; danach wird gespeichert und der Plan neu aufgebaut (ein neuer Mitarbeiter bekommt sonst keine Zeile).</summary>
        private void Mitarbeiter_Click(object sender, RoutedEventArgs e)
        {
            // The employee dialog's result is ignored. The window always saves and rebuilds, so
            // new or deactivated employees gain or lose their rows.
            new MitarbeiterFenster(_daten) { Owner = this }.ShowDialog();
            _speichern?.Invoke();
            Aufbauen();
        }

        /// <summary>Die Plandatei aus dem alten Dienstplan-Programm (dienstplan-2026-05.json) einlesen: Mitarbeiter,
        /// Touren, Urlaub, Krankheit und Wunschfrei; danach öffnet der Plan im Monat der Datei.</summary>
        private void DateiUebernehmen()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Alte Dienstplan-Datei wählen (z. B. dienstplan-2026-05.json)",
                Filter = "Dienstplan-Datei (*.json)|*.json|Alle Dateien (*.*)|*.*"
            };
            // Only a confirmed file choice continues.
            if (dialog.ShowDialog(this) != true) return;

            string text;
            // Read errors end the import with a message. IstAlteDatei then rejects text that does
            // not look like the expected plan file.
            try { text = File.ReadAllText(dialog.FileName); }
            catch (Exception ex) { MessageBox.Show(this, "Die Datei lässt sich nicht lesen:\n" + ex.Message, "Übernehmen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!DienstplanImport.IstAlteDatei(text))
            { MessageBox.Show(this, "Das ist keine Datei aus dem alten Dienstplan-Programm (es fehlen Mitarbeiter und Touren).", "Übernehmen", MessageBoxButton.OK, MessageBoxImage.Information); return; }

            if (MessageBox.Show(this,
                "Mitarbeiter, Touren, Urlaub, Krankheit und Wunschfrei aus der Datei übernehmen?\n\n"
                + "• Mitarbeiter mit gleichem Namen werden aktualisiert, neue werden angelegt.\n"
                + "• Touren mit gleichem Kürzel werden überschrieben. Die Uhrzeiten sind geschätzt (Früh ab 06:30, Mittag ab 11:15, Spät ab 16:00) – bitte unter „Touren“ prüfen.\n"
                + "• Frühtour und Mittagstour mit gleicher Nummer werden zum Teildienst (F1 + M1).\n"
                + "• Tourenpartner und Springer werden übernommen.\n"
                + "• Büro, QM und Reinigung bekommen feste Dienste Mo–Fr und werden nicht automatisch verplant.\n"
                + "• Der allgemeine Besetzungsbedarf (Früh/Spät/Nacht) wird auf 0 gesetzt – die Touren bestimmen den Bedarf.",
                "Alte Dienstplan-Datei übernehmen", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            Cursor = Cursors.Wait;
            DienstplanImportErgebnis ergebnis;
            // The cursor is reset both in catch and in finally. A failed import shows the error
            // and changes nothing in this window.
            try { ergebnis = DienstplanImport.Einlesen(_daten, text); }
            catch (Exception ex) { Cursor = null; MessageBox.Show(this, "Übernehmen hat nicht geklappt:\n" + ex.Message, "Übernehmen", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            finally { Cursor = null; }

            // The import is saved right away, and the undo history is dropped, so Rückgängig
            // cannot restore the state before the import.
            _geaendert = true;
            _speichern?.Invoke();
            _rueckgaengig.Clear();
            // The window jumps to the month given by the import result and is rebuilt from the
            // imported data.
            _monat = Dienstplaner.Monatsanfang(ergebnis.Monat);
            Aufbauen();
            MessageBox.Show(this,
                "Übernommen: " + ergebnis.Text + "\n\n"
                + (ergebnis.NichtAutomatisch.Count > 0 ? "Nicht automatisch verplant: " + string.Join(", ", ergebnis.NichtAutomatisch) + "\n\n" : "")
                + (ergebnis.Hinweise.Count > 0 ? string.Join("\n", ergebnis.Hinweise) + "\n\n" : "")
                + "Jetzt „Automatisch planen“ klicken – dann prüft die App, ob alle Touren besetzt sind und die Stunden passen.",
                "Übernommen", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void Touren_Click(object sender, RoutedEventArgs e)
        {
            // Only a confirmed dialog (true) leads to saving and rebuilding the plan. The same
            // holds for the settings dialog below.
            if (new TourenFenster(_daten) { Owner = this }.ShowDialog() != true) return;
            _speichern?.Invoke();
            Aufbauen();
        }

        private void Einstellungen_Click(object sender, RoutedEventArgs e)
        {
            if (new DienstplanEinstellungenFenster(_daten) { Owner = this }.ShowDialog() != true) return;
            _speichern?.Invoke();
            Aufbauen();
        }

        private void DruckMenue_Click(object sender, RoutedEventArgs e)
        {
            // The Tag strings come from the print menu. Only the monthly plans print in landscape.
            if (sender is not FrameworkElement f || f.Tag is not string art) return;
            switch (art)
            {
                case "Monat": Vorschau(Vorlagen.DienstplanMonat(_daten, _monat, false), $"Dienstplan {_monat:MMMM yyyy}"); break;
                case "Buero": Vorschau(Vorlagen.DienstplanMonat(_daten, _monat, true), $"Dienstplan {_monat:MMMM yyyy} – Büro"); break;
                // "Alle" prints the employees in the order of the rows on screen.
                case "Alle": Vorschau(Vorlagen.DienstplanPersoenlich(_daten, _monat, _zeilen.Select(z => z.Person)), $"Persönliche Dienstpläne {_monat:MMMM yyyy}", false); break;
                case "Markiert":
                    // Each marked employee is printed once, however many of their cells are
                    // selected.
                    var personen = AusgewaehlteZellen().Select(z => z.Zeile.Person).Distinct().ToList();
                    if (personen.Count == 0) { MessageBox.Show(this, "Bitte zuerst im Plan Zellen der gewünschten Mitarbeiter markieren.", "Drucken", MessageBoxButton.OK, MessageBoxImage.Information); break; }
                    Vorschau(Vorlagen.DienstplanPersoenlich(_daten, _monat, personen), $"Persönlicher Dienstplan {_monat:MMMM yyyy}", false);
                    break;
                case "Woche":
                    // The week is the one of the first selected day cell. Without one, it is
                    // today's week when today lies in the shown month, otherwise the month's first
                    // week.
                    var an = AusgewaehlteZellen().Select(z => (DateTime?)_monat.AddDays(z.Tag)).FirstOrDefault() ?? (_monat <= DateTime.Today && DateTime.Today <= Ende ? DateTime.Today : _monat);
                    Vorschau(Vorlagen.DienstplanWoche(_daten, an), "Dienstplan Woche", false);
                    break;
            }
        }

        private void PersonDrucken_Click(object sender, RoutedEventArgs e)
        {
            if (PersonDruckKnopf.Tag is not Mitarbeiter m) return;
            Vorschau(Vorlagen.DienstplanPersoenlich(_daten, _monat, new[] { m }), $"Dienstplan {_monat:MMMM yyyy} – {m.Name}", false);
        }

        /// <summary>
        /// Landscape is the default. Personal and weekly plans pass false.
        /// </summary>
        private void Vorschau(FlowDocument dokument, string name, bool querformat = true) =>
            new DruckVorschauFenster(dokument, name, null, _daten, _speichern, querformat) { Owner = this }.ShowDialog();

        private void Wechseln(DateTime neuerMonat)
        {
            // The current month is saved before the switch. The undo stack is cleared, so
            // Rückgängig only ever restores the month on screen.
            _speichern?.Invoke();
            _rueckgaengig.Clear();
            _monat = Dienstplaner.Monatsanfang(neuerMonat);
            _einspringTag = null;
            Aufbauen();
        }

        private void Zurueck_Click(object sender, RoutedEventArgs e) => Wechseln(_monat.AddMonths(-1));
        private void Vor_Click(object sender, RoutedEventArgs e) => Wechseln(_monat.AddMonths(1));
        private void Heute_Click(object sender, RoutedEventArgs e) => Wechseln(DateTime.Today);
        private void Fertig_Click(object sender, RoutedEventArgs e) => Close();             // das Fenster speichert beim Schließen

        protected override void OnClosing(CancelEventArgs e)
        {
            // A log entry is written only after changes, but the data is saved on every close.
            if (_geaendert) Sitzung.Protokoll(_daten, $"Dienstplan bearbeitet ({_monat:MM/yyyy})");
            _speichern?.Invoke();
            base.OnClosing(e);
        }

        private static string Initialen(string name)
        {
            // Splits on spaces and hyphens. "Ab Cd-Ef" gives "AE", from the first and last parts
            // in upper case. A single word like "Nord" gives its first two characters unchanged,
            // "No". An empty name gives "?".
            var teile = (name ?? "").Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (teile.Length == 0) return "?";
            if (teile.Length == 1) return teile[0].Substring(0, Math.Min(2, teile[0].Length));
            return (teile[0].Substring(0, 1) + teile[teile.Length - 1].Substring(0, 1)).ToUpperInvariant();
        }

        /// <summary>
        /// The brush is frozen, so the shared static instances cannot be modified.
        /// </summary>
        private static Brush Pinsel(byte r, byte g, byte b) { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }
    }
}
