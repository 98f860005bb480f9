/*
 * Main window of the office program, working on one shared Datenbestand held in _daten. Almost
 * every action first commits open grid edits (TabellenUebernehmen), then saves through Speichern.
 * Speichern writes the file, records the change for the other office PCs and marks it for the
 * phones. Sub-windows open modally with a save callback, and afterwards hints, the overview and
 * the toolbar counters are refreshed. Three DispatcherTimers run background work: phone sync,
 * multi-PC sync and office deadlines. They back off while another window is open or the store is
 * locked. Closing first flushes multi-PC changes, then saves and backs up.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Fenster;
using PflegeApp.Modelle;
using WinWindow = System.Windows.Window;

namespace PflegeApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// Windows MessageBeep from user32, used only in BueroNachFremdenAenderungen for an audible
    /// note. Any exception from the call is swallowed there.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "MessageBeep")]
    private static extern bool MessageBeep(uint art);

    /// <summary>
    /// The order matters: InitializeComponent must create the named controls before anything
    /// touches them, and _daten must be set before Verbinden binds the patient list to it. The load
    /// message is only stored here and shown later in Window_Loaded, once the window is visible and
    /// can own a message box.
    /// </summary>
    public MainWindow(Datenbestand daten, string? meldung)
    {
        InitializeComponent();
        _daten = daten;
        _ladeMeldung = meldung;
        // Runs once, so rights are fixed for the window's lifetime. Health tabs and leadership
        // buttons are hidden before the first patient is shown.
        RechteAnwenden();
        Verbinden();
        // The overview raises events instead of opening things itself. They are routed into the
        // same methods the toolbar and shortcuts use, so every path commits, saves and refreshes
        // the same way.
        UebersichtBereich.PatientGewaehlt += (patient, bereich) => PatientOeffnen(patient, bereich);
        UebersichtBereich.HinweisGewaehlt += HinweisOeffnen;
        UebersichtBereich.ZielGewaehlt += ZielOeffnen;
        UebersichtBereich.DruckenGewuenscht += () => DruckeDokument("Uebersicht");
        UebersichtBereich.AktualisierenGewuenscht += UebersichtAktualisieren;
        UebersichtBereich.SicherungGewuenscht += SicherungOeffnen;
        // Wires the remaining overview events for tasks, messages, events and start page.
        BueroVerbinden();
        // Leitung, Verwaltung und wer etwas Offenes hat, startet auf der Übersicht.
        AnsichtZeigen(Sitzung.IstLeitung || Sitzung.Rolle == "Verwaltung"
                      || Buero.MeineAufgaben(_daten, Buero.Ich).Count > 0
                      || Buero.Ungelesene(_daten, Buero.Ich).Count > 0);
        // The 5-second interval is only the polling step. HandyUhr_Tick itself decides per tick
        // whether an upload, a pickup or a full sync is due.
        _handyUhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _handyUhr.Tick += HandyUhr_Tick;
        _handyUhr.Start();
        // Stopping on Closed keeps ticks from running against a window that is already gone.
        Closed += (_, _) => _handyUhr.Stop();
        // Sets the phone badge before the first tick, so the count is right from the start.
        HandyZahlAktualisieren();
    }

    #region Mehrplatz (mehrere Büro-Rechner an einer Datenkopie)

    // Merkt sich den Stand der Daten, um eigene Änderungen für die anderen Büro-PCs zu erfassen.
    private readonly Aenderungsverfolgung _aenderungen = new();
    // true: eigene Änderungen beim nächsten Abgleich hochladen.
    private bool _verbundGeaendert = true;
    /// <summary>
    /// Time of the last successful upload. MinValue makes the 20-second rule in VerbundUhr_Tick
    /// true on the very first tick.
    /// </summary>
    private DateTime _verbundHochgeladen = DateTime.MinValue;
    // Wann zuletzt getippt, geklickt oder das Fenster gewechselt wurde – gerade im Eintippen
    // nichts nachladen, sonst rutscht der Cursor aus der Akte.
    private DateTime _letzteEingabe = DateTime.MinValue;
    /// <summary>
    /// Created lazily in VerbundAnwerfen, so it stays null while multi-PC is never started in this
    /// session.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _verbundUhr;

    /// <summary>
    /// Called from Window_Loaded. The change tracker takes its baseline first, so only edits made
    /// from now on count as own changes. The sync starts only if a saved state exists and is marked
    /// active. Without a session key there is no state to load.
    /// </summary>
    private void MehrplatzStarten()
    {
        _aenderungen.Start(_daten);
        // Any mouse press counts as user input. Keys are recorded in Window_PreviewKeyDown, and
        // both feed the "is someone typing" checks in VerbundDarfAnwenden.
        PreviewMouseDown += (_, _) => _letzteEingabe = DateTime.Now;

        var zustand = Sitzung.Schluessel == null ? null : Verbund.ZustandLaden(Sitzung.Schluessel);
        if (zustand is { Aktiv: true })
            VerbundAnwerfen(zustand);
        // Always called, because it also hides the status text when no Verbund is running.
        VerbundAnzeigen();
    }

    /// <summary>
    /// Compares the data with the tracker's baseline under this user and PC name. Errors from that
    /// comparison are swallowed so a save never fails because of it. The upload flag is set either
    /// way, so the next tick sends whatever is there.
    /// </summary>
    private void AenderungenErfassen()
    {
        try { _aenderungen.Pruefen(_daten, Sitzung.Name, PcName); } catch { /* nie das Speichern stören */ }
        _verbundGeaendert = true;
    }

    /// <summary>
    /// Empty text while multi-PC is not active.
    /// </summary>
    private static string PcName => Verbund.Aktiv?.Zustand.PcName ?? "";

    /// <summary>
    /// True while any other window of the application is visible. All sub-windows here are modal,
    /// so this serves as "the user is busy in a dialog" for the timers and the apply rule.
    /// </summary>
    private bool AndereFensterOffen =>
        Application.Current.Windows.OfType<WinWindow>().Any(f => f != this && f.IsVisible);

    /// <summary>
    /// Also handed to VerbundFenster as a callback, so it can run several times in one session. The
    /// timer and its Closed handler are created only once, guarded by the null check, while
    /// callbacks, flag and interval are set on every start.
    /// </summary>
    private void VerbundAnwerfen(VerbundZustand zustand)
    {
        // The save callback is StillSpeichern, so background saves during a sync never pop up a
        // message box.
        var v = Verbund.Starten(_daten, zustand, () => StillSpeichern());
        v.DarfAnwenden = VerbundDarfAnwenden;
        v.Ort = VerbundOrt;
        // Keys look like "Patienten/" plus the patient Id in Guid format "N", which is 32 hex
        // digits without hyphens. Only when the open record is among the incoming keys are its
        // grid edits committed into the model first.
        v.VorFremdenAenderungen = schluessel =>
        {
            // An einem offenen Patienten werden die Felder im Speicher noch bearbeitet –
            // erst übernehmen, dann tauschen (sonst ginge die eigene Arbeit verloren).
            if (AktePanel.DataContext is Patient offen && schluessel.Contains("Patienten/" + offen.Id.ToString("N")))
                TabellenUebernehmen();
            // Runs for every incoming batch. Own pending edits are recorded as changes before
            // foreign data is merged in.
            AenderungenErfassen();
        };
        // After foreign data is applied, the tracker is handed the merged data, so the next
        // Pruefen compares against what now exists.
        v.NachFremdenAenderungen = () => _aenderungen.Uebernehmen(_daten);
        if (_verbundUhr == null)
        {
            _verbundUhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _verbundUhr.Tick += VerbundUhr_Tick;
            Closed += (_, _) => _verbundUhr.Stop();
        }
        // Forces an upload on the first tick and resets the interval to 2 seconds. Earlier rounds
        // may have stretched it to 6 or 20 seconds.
        _verbundGeaendert = true;
        _verbundUhr.Interval = TimeSpan.FromSeconds(2);
        _verbundUhr.Start();
        // Writes the start, with this PC's name, into the program's log through Sitzung.Protokoll.
        Sitzung.Protokoll(_daten, "Mehrplatz gestartet (" + zustand.PcName + ")", "");
    }

    /// <summary>
    /// Clears every GeoeffnetBei marker, since presence data stops with the sync and the list would
    /// otherwise keep showing stale "geöffnet bei" lines.
    /// </summary>
    private void VerbundAnhalten()
    {
        _verbundUhr?.Stop();
        Verbund.Anhalten();
        foreach (var p in _daten.Patienten) p.GeoeffnetBei = "";
        VerbundAnzeigen();
    }

    /// <summary>
    /// Skips the tick while no Verbund runs, a round is still in progress, the store is locked or
    /// closing has begun. Closing has its own final round in MehrplatzBeenden.
    /// </summary>
    private async void VerbundUhr_Tick(object? sender, EventArgs e)
    {
        var v = Verbund.Aktiv;
        if (v == null || v.Laeuft || DatenSpeicher.Gesperrt || _schliessenErlaubt) return;
        if (v.Gesperrt) { VerbundAnzeigen(); return; }
        // Eigenes hochladen, wenn etwas geändert wurde – sonst nur alle paar Intervalle:
        // wer gerade nichts tut, schickt auch nichts.
        bool hochladen = _verbundGeaendert || (DateTime.Now - _verbundHochgeladen).TotalSeconds >= 20;
        try
        {
            // A null round means nothing was done. The upload flag and time are reset only for a
            // non-null round, so a failed upload is tried again on the next tick.
            var runde = await v.Abgleichen(hochladen);
            if (runde != null)
            {
                if (hochladen) { _verbundGeaendert = false; _verbundHochgeladen = DateTime.Now; }
                // Applied foreign changes take priority in the status line. Error hints are shown
                // only when the round had no changes to report.
                if (runde.GeaenderteArten.Count > 0)
                    FremdeAenderungenZeigen(runde);
                else if (runde.Fehler > 0 && runde.Hinweise.Count > 0)
                    StatusText.Text = "Mehrplatz: " + runde.Hinweise[0];
                // Wo etwas aufgelaufen ist, gleich nachlegen – sonst 6 Sekunden warten.
                _verbundUhr!.Interval = TimeSpan.FromSeconds(runde.NochEinmal ? 1 : 6);
            }
        }
        catch { _verbundUhr!.Interval = TimeSpan.FromSeconds(20); }
        // Runs after every tick, failures included, so the online list and error state stay
        // current.
        VerbundAnzeigen();
    }

    // Fremde Änderungen erst anwenden, wenn dieser PC gerade nicht bearbeitet wird –
    // sonst würde die eigene offene Arbeit überschrieben oder der Cursor reißt ab.
    private bool VerbundDarfAnwenden(string schluessel)
    {
        // Returns false whenever a dialog is open or the last input was under 3 seconds ago.
        // Example: typing in patient X 10 seconds ago blocks keys for X until 30 seconds have
        // passed, while keys for other patients are allowed again after 3 seconds.
        if (AndereFensterOffen) return false;
        if ((DateTime.Now - _letzteEingabe).TotalSeconds < 3) return false;
        if (AktePanel.DataContext is Patient offen && schluessel == "Patienten/" + offen.Id.ToString("N")
            && (DateTime.Now - _letzteEingabe).TotalSeconds < 30) return false;
        return true;
    }

    // Wo der Arbeitsplatz hinter dieser Liste gerade ist – Patient, Fenster oder Übersicht.
    private (string Ort, Guid? PatientId) VerbundOrt()
    {
        // The last visible other window in Application.Windows is reported by its title as this
        // PC's location. A null title becomes an empty string.
        var oben = Application.Current.Windows.OfType<WinWindow>()
            .LastOrDefault(f => f != this && f.IsVisible);
        if (oben != null) return (oben.Title ?? "", null);
        // Without a dialog, the location is either the overview or the patient view with the Id of
        // the patient shown in the record, if any.
        if (UebersichtAktiv) return ("Übersicht", null);
        return ("Patienten", (AktePanel.DataContext as Patient)?.Id);
    }

    // Ein neuer Zustand vom anderen Büro-PC: was sich geändert hat, ist schon eingespielt –
    // hier die Ansicht nachziehen und eine kurze Meldung zeigen (ohne Modal).
    private void FremdeAenderungenZeigen(VerbundRunde runde)
    {
        // The merge may replace patient objects. The open patient's Id and the selected tab are
        // captured first, the filtered view is refreshed, and the patient is then found again by
        // Id, not by reference.
        if (runde.GeaenderteArten.Contains("Patienten"))
        {
            // Falls back to the list selection when the record panel is empty.
            var offen = AktePanel.DataContext as Patient ?? Aktuell;
            var gewaehlt = offen?.Id;
            var reiter = AkteTabs.SelectedIndex;
            _ansicht?.Refresh();                                   // Filter/Sortierung neu anwenden
            if (gewaehlt != null)
            {
                // Lookup by Id, because the object behind that Id may now be a different instance.
                var wieder = _daten.Patienten.FirstOrDefault(p => p.Id == gewaehlt);
                if (wieder != null && !ReferenceEquals(wieder, AktePanel.DataContext))
                {
                    // Setting this first keeps ZeigePatient from writing a second "Akte geöffnet"
                    // log entry for the same patient.
                    _zuletztProtokolliert = wieder;
                    if (!ReferenceEquals(PatientenListe.SelectedItem, wieder))
                        PatientenListe.SelectedItem = wieder;
                    if (!ReferenceEquals(AktePanel.DataContext, wieder)) ZeigePatient(wieder);
                    // Restores the tab index captured before the refresh.
                    if (reiter >= 0) AkteTabs.SelectedIndex = reiter;
                }
                else if (wieder == null)
                    ZeigePatient(Aktuell);
            }
            AktualisiereAnzahl();
        }
        // The Tour and Stammdienst combo columns are built from staff and roster data, so they are
        // refilled when either changed.
        if (runde.GeaenderteArten.Contains("Mitarbeiter") || runde.GeaenderteArten.Contains("Dienstplanung"))
            AktualisiereMitarbeiterAuswahl();
        if (runde.GeaenderteArten.Contains("Einrichtung"))
        {
            EinrichtungText.Text = $"{_daten.Einrichtung.Name} · angemeldet: {Sitzung.Name} ({Sitzung.Rolle})";
            Title = "PflegeApp – " + _daten.Einrichtung.Name;
        }
        // Hints, overview, phone badge and office counters are recomputed for every kind of
        // change, not only for patients.
        AktualisiereHinweise();
        UebersichtFallsOffen();
        HandyZahlAktualisieren();
        // Names at most three senders. Example: Von = [A, B, C, D] gives " von A, B, C".
        var von = runde.Von.Count > 0 ? " von " + string.Join(", ", runde.Von.Take(3)) : "";
        // Singular for exactly one applied change ("1 Änderung"), plural otherwise ("3
        // Änderungen"). The merge note is appended only when Konflikte is above zero.
        StatusText.Text = $"{DateTime.Now:HH:mm} Uhr: {runde.Angewendet} Änderung{(runde.Angewendet == 1 ? "" : "en")}{von} übernommen"
                          + (runde.Konflikte > 0 ? " · gleichzeitige Änderungen wurden zusammengeführt (siehe Änderungsprotokoll)" : "") + ".";
        // Checks afterwards whether the merged data brought new messages or tasks for this user.
        BueroNachFremdenAenderungen(runde);
    }

    /// <summary>
    /// Colour and text follow three states in order: this PC locked (red), connection error
    /// (orange), otherwise green with the online list. The tooltip lists every other participant
    /// and where they are. The last step updates the "geöffnet bei" markers in the patient list.
    /// </summary>
    private void VerbundAnzeigen()
    {
        var v = Verbund.Aktiv;
        if (v == null) { VerbundText.Visibility = Visibility.Collapsed; return; }
        // Only other participants with a non-blank name count. Entries marked Ich are this PC.
        var andere = v.Anwesende.Where(p => !p.Ich && !string.IsNullOrWhiteSpace(p.Name)).ToList();
        VerbundText.Visibility = Visibility.Visible;
        if (v.Gesperrt)
        {
            VerbundText.Text = "⚠ Mehrplatz: dieser PC ist gesperrt";
            VerbundText.Foreground = (System.Windows.Media.Brush)FindResource("Rot");
        }
        else if (v.Fehler != null)
        {
            VerbundText.Text = "⚠ Mehrplatz: gerade keine Verbindung – wird nachgeholt";
            VerbundText.Foreground = (System.Windows.Media.Brush)FindResource("Orange");
        }
        else
        {
            // The count covers all others, but names are deduplicated and cut to four. Example:
            // six others with five distinct names shows "6 weitere online:" with four names and "
            // …".
            VerbundText.Text = andere.Count == 0 ? "● Mehrplatz: sonst niemand online"
                                                  : $"● {andere.Count} weitere online: "
                                                    + string.Join(", ", andere.Select(p => p.Name).Distinct().Take(4))
                                                    + (andere.Count > 4 ? " …" : "");
            VerbundText.Foreground = (System.Windows.Media.Brush)FindResource("Gruen");
        }
        var zeilen = new List<string> { "Mehrplatz – dieser PC: " + v.Zustand.PcName };
        if (v.LetzterErfolg != null) zeilen.Add($"zuletzt abgeglichen: {v.LetzterErfolg.Value:HH:mm:ss} Uhr");
        if (v.Fehler != null) zeilen.Add(v.Fehler);
        foreach (var p in andere)
        {
            // Location is the participant's Ansicht text, or "Akte " plus the patient's display
            // name. A patient Id not found locally shows as "?".
            var wo = p.PatientId == null ? p.Ansicht
                : "Akte " + (_daten.Patienten.FirstOrDefault(x => x.Id == p.PatientId.Value)?.Anzeigename ?? "?");
            zeilen.Add("• " + p.Anzeige + (string.IsNullOrWhiteSpace(p.Rolle) ? "" : ", " + p.Rolle)
                       + (string.IsNullOrWhiteSpace(wo) ? "" : " – " + wo));
        }
        zeilen.Add("Klicken: Mehrplatz-Einstellungen");
        VerbundText.ToolTip = string.Join("\n", zeilen);
        // In der Patientenliste kennzeichnen, welche Akten gerade offen sind.
        var offenBei = new Dictionary<Guid, string>();
        // Several PCs on the same patient are joined into one text, for example "A, B".
        foreach (var p in andere.Where(p => p.PatientId != null))
            offenBei[p.PatientId!.Value] = offenBei.TryGetValue(p.PatientId.Value, out var vorher)
                ? vorher + ", " + p.Anzeige : p.Anzeige;
        // Writes GeoeffnetBei only where the value differs, and sets it to empty for patients
        // nobody has open.
        foreach (var p in _daten.Patienten)
            if (p.GeoeffnetBei != (offenBei.TryGetValue(p.Id, out var bei) ? bei : ""))
                p.GeoeffnetBei = offenBei.TryGetValue(p.Id, out bei) ? bei : "";
    }

    private void VerbundText_Click(object sender, MouseButtonEventArgs e) => VerbundFensterOeffnen();

    /// <summary>
    /// Commits and saves before the dialog, so it works on the current file. The dialog gets start
    /// and stop callbacks and can switch the sync on or off directly.
    /// </summary>
    private void VerbundFensterOeffnen()
    {
        TabellenUebernehmen();
        Speichern(meldung: false);
        var fenster = new VerbundFenster(_daten, () => Speichern(meldung: false), VerbundAnwerfen, VerbundAnhalten)
        { Owner = this };
        fenster.ShowDialog();
        // NeuStarten means the multi-PC setup was removed. Setting _schliessenErlaubt first makes
        // Window_Closing skip the final sync round, so the shutdown proceeds straight to save and
        // backup.
        if (fenster.NeuStarten)
        {
            // Der Mehrplatz wurde gerade ganz entfernt – das Programm beenden und neu starten lassen.
            _schliessenErlaubt = true;
            Application.Current.Shutdown();
        }
        else
            VerbundAnzeigen();
    }

    // Wer hat an der geöffneten Akte gerade was geändert?
    private void AkteAenderungen_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without an open record.
        if (AktePanel.DataContext is not Patient p) return;
        TabellenUebernehmen();
        // Saving first means this user's latest edits are already recorded before the change
        // history is shown.
        Speichern(meldung: false);
        new AenderungenFenster(_daten, p.Id) { Owner = this }.ShowDialog();
    }

    // Vor dem Schließen: Änderungen an die anderen Büro-PCs schicken und die eigene Sperre
    // freigeben, sonst wartet der nächste kurz auf den Ablauf der Sperrzeit.
    // Beim ersten Schließen einmalig den Mehrplatz beenden; gibt true zurück, wenn das gerade läuft.
    private bool MehrplatzVorDemSchliessen()
    {
        // Returns true only once per closing attempt, and only with an active, unlocked Verbund
        // and an unlocked store.
        // Because _schliessenErlaubt is set before MehrplatzBeenden starts, the later Close()
        // passes through this check and closes normally.
        if (_schliessenErlaubt || Verbund.Aktiv == null || Verbund.Aktiv.Gesperrt || DatenSpeicher.Gesperrt)
            return false;
        _schliessenErlaubt = true;
        MehrplatzBeenden();
        return true;
    }

    /// <summary>
    /// async void that disables the window, saves, then waits for the final round for at most 15
    /// seconds. Exceptions are swallowed so Close() is always reached and the window still shuts.
    /// </summary>
    private async void MehrplatzBeenden()
    {
        StatusText.Text = "Letzte Änderungen an die anderen Büro-PCs schicken …";
        Mouse.OverrideCursor = Cursors.Wait;
        IsEnabled = false;
        var zustand = Verbund.Aktiv?.Zustand;
        try
        {
            Speichern(meldung: false);
            var v = Verbund.Aktiv;
            // WhenAny with a 15000 ms delay only caps the wait. The final round is not cancelled
            // if it takes longer.
            if (v != null)
                await Task.WhenAny(AbgleichenBeimBeenden(v), Task.Delay(15000));
        }
        catch { }
        finally { Mouse.OverrideCursor = null; }
        // Re-enters Window_Closing. With _schliessenErlaubt already true, that pass saves and runs
        // the backup.
        Close();
        // Schließen abgebrochen: weiterarbeiten und den Mehrplatz wieder aufnehmen.
        if (IsVisible)
        {
            IsEnabled = true;
            _schliessenErlaubt = false;
            if (zustand != null && Verbund.Aktiv == null) VerbundAnwerfen(zustand);
            VerbundAnzeigen();
        }
    }

    private static async Task AbgleichenBeimBeenden(Verbund v)
    {
        // Waits up to 10 × 500 ms = 5 seconds for a round that is already running before starting
        // the final upload.
        for (int w = 0; w < 10 && v.Laeuft; w++) await Task.Delay(500);
        // Each step has its own try, so a failed upload still lets the locks be released and the
        // Verbund stopped.
        try { await v.Abgleichen(hochladen: true); } catch { }
        try { await v.SperrenFreigeben(); } catch { }
        Verbund.Anhalten();
    }

    #endregion
    #region Büro-Zahlen, fremde Änderungen, automatische Fristen

    /// <summary>
    /// The 20-minute deadline timer, created once in BueroStarten.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _bueroUhr;
    /// <summary>
    /// Ids of messages already seen. It stays null until BekannteMerken runs, and later rounds
    /// report only ids not in this set.
    /// </summary>
    private HashSet<Guid>? _bekannteNachrichten;
    /// <summary>
    /// Ids of this user's tasks already seen, with the same role as _bekannteNachrichten.
    /// </summary>
    private HashSet<Guid>? _bekannteAufgaben;

    private void BueroVerbinden()
    {
        UebersichtBereich.AufgabeGewaehlt += AufgabeOeffnen;
        UebersichtBereich.AufgabeErledigt += AufgabeAbhaken;
        UebersichtBereich.AufgabenGewuenscht += () => AufgabenOeffnen();
        UebersichtBereich.NachrichtenGewuenscht += neu => NachrichtenOeffnen(neu);
        UebersichtBereich.EreignisGewaehlt += EreignisOeffnen;
        UebersichtBereich.TourenHeuteGewuenscht += () => TourBesetzungOeffnen(DateTime.Today);
        // Saves only when StartseiteSetzen reports a change. The status line is updated either
        // way.
        UebersichtBereich.SchwerpunktGewaehlt += wert =>
        {
            // Gilt für diese Person an jedem PC mit der Büro-Ansicht.
            if (Buero.StartseiteSetzen(_daten, Buero.Ich, wert))
                Speichern(meldung: false, handy: false);
            StatusText.Text = "Startseite: " + Startseiten.Text(wert) + " – gilt für dich an jedem Büro-PC.";
        };
    }

    /// <summary>
    /// Called from Window_Loaded after MehrplatzStarten. Deadlines are created first so that new
    /// tasks are included in the snapshot and the counters. Tasks dated today or earlier count as
    /// due, so one dated yesterday shows as overdue.
    /// </summary>
    private void BueroStarten()
    {
        if (FristenNachziehen()) Speichern(meldung: false, handy: false);
        BekannteMerken();
        BueroZahlenAktualisieren();
        UebersichtFallsOffen();
        int ungelesen = Buero.Ungelesene(_daten, Buero.Ich).Count;
        int aufgaben = Buero.MeineAufgaben(_daten, Buero.Ich).Count(t => t.Datum.Date <= DateTime.Today);
        if (ungelesen > 0 || aufgaben > 0)
        {
            var teile = new List<string>();
            if (ungelesen > 0) teile.Add($"✉ {ungelesen} ungelesene Nachricht{(ungelesen == 1 ? "" : "en")}");
            if (aufgaben > 0) teile.Add($"☑ {aufgaben} Aufgabe{(aufgaben == 1 ? "" : "n")} heute fällig oder überfällig");
            StatusText.Text = string.Join(" · ", teile) + " – siehe Übersicht.";
        }
        // Fristen laufen auch während der offenen Sitzung weiter.
        if (_bueroUhr == null)
        {
            // Created only once. Each tick adds due deadlines, saves when something changed, and
            // refreshes the counters and overview.
            _bueroUhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(20) };
            _bueroUhr.Tick += (_, _) =>
            {
                // The tick is skipped while a dialog is open or the store is locked. The next
                // attempt comes 20 minutes later.
                if (AndereFensterOffen || DatenSpeicher.Gesperrt) return;
                if (FristenNachziehen()) Speichern(meldung: false, handy: false);
                BueroZahlenAktualisieren();
                UebersichtFallsOffen();
            };
            _bueroUhr.Start();
            Closed += (_, _) => _bueroUhr.Stop();
        }
    }

    // Fällige Fristen als Aufgaben anlegen. true, wenn sich die Daten geändert haben.
    private bool FristenNachziehen()
    {
        // Also called at the start of every Speichern, so deadline tasks are created before each
        // save. The status line is written only when the control exists and at least one new task
        // was made.
        if (_daten == null || DatenSpeicher.Gesperrt) return false;
        try
        {
            var fristen = Fristenwaechter.Pruefen(_daten, DateTime.Now);
            if (fristen.Neu > 0 && StatusText != null)
                StatusText.Text = $"☑ {fristen.Neu} neue Frist{(fristen.Neu == 1 ? "" : "en")} als Aufgabe angelegt" +
                                  " (z. B. Folgeverordnung, Beratungsbesuch) – siehe „Aufgaben“.";
            // Neu counts the created tasks, while Geaendert tells the caller whether a save is
            // needed.
            return fristen.Geaendert;
        }
        catch { /* die Fristen sind ein Hinweis – der Start darf daran nicht scheitern */ return false; }
    }

    // Wer noch an einem anderen Büro-PC online ist.
    private System.Collections.Generic.IEnumerable<string> AndereOnline()
    {
        // Empty while the sync is off or has an error, so the overview never shows stale presence.
        var v = Verbund.Aktiv;
        if (v == null || v.Fehler != null) return Array.Empty<string>();
        return v.Anwesende.Where(p => !p.Ich && !string.IsNullOrWhiteSpace(p.Name))
                          .Select(p => p.Anzeige).ToList();
    }

    // Bekannte Nachrichten merken, damit neue (von anderen PCs eingespielte) auffallen.
    private void BekannteMerken()
    {
        // A null message list counts as empty and null entries are skipped.
        _bekannteNachrichten = (_daten.Nachrichten ?? new List<Nachricht>()).Where(n => n != null)
            .Select(n => n.Id).ToHashSet();
        // Only tasks of the current user are remembered. Tasks for others never trigger the "new
        // task" note.
        _bekannteAufgaben = Buero.MeineAufgaben(_daten, Buero.Ich).Select(t => t.Id).ToHashSet();
    }

    // Zahlen auf dem Nachrichten- und Aufgaben-Knopf: ungelesene Nachrichten, offene
    // Aufgaben (Termine mit Aufgabenhaken).
    private void BueroZahlenAktualisieren()
    {
        // Guards against calls before the data or the badge controls exist.
        if (_daten == null || AufgabenZahl == null) return;
        var ich = Buero.Ich;
        int ungelesen = Buero.Ungelesene(_daten, ich).Count;
        // Caps the text at "99+". For example, 120 unread gives "99+".
        NachrichtenZahl.Text = ungelesen > 99 ? "99+" : ungelesen.ToString();
        NachrichtenZahlRahmen.Visibility = ungelesen > 0 ? Visibility.Visible : Visibility.Collapsed;
        NachrichtenKnopf.ToolTip = (ungelesen > 0 ? $"{ungelesen} neue Nachricht{(ungelesen == 1 ? "" : "en")} – " : "")
                                   + "Nachrichten im Büro – an alle oder an einzelne Kollegen (Strg+M)";
        var offene = Buero.OffeneAufgaben(_daten);
        // With no known user, all open tasks count as "mine".
        var meine = ich == null ? offene : offene.Where(t => t.ZustaendigId == ich).ToList();
        int faellig = meine.Count(t => t.Datum.Date <= DateTime.Today);
        // Same cap as the message badge: 100 or more shows "99+".
        AufgabenZahl.Text = meine.Count <= 99 ? meine.Count.ToString() : "99+";
        AufgabenZahlRahmen.Visibility = meine.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The badge turns red when any of these tasks is dated today or earlier, otherwise it uses
        // the primary colour.
        AufgabenZahlRahmen.Background = (System.Windows.Media.Brush)FindResource(faellig > 0 ? "Rot" : "Primaer");
        // The tooltip always adds how many open tasks have no one assigned, counted over all open
        // tasks.
        AufgabenKnopf.ToolTip = (ich != null ? $"{meine.Count} offene Aufgabe(n) für dich, {faellig} fällig" : $"{offene.Count} offene Aufgabe(n)")
                                + $" · {offene.Count(t => t.ZustaendigId == null)} ohne Zuständigen – Aufgaben und Termine öffnen";
    }

    // Nach jeder (geänderten) Abgleichsrunde: gab es neue Nachrichten,
    // eine neue Aufgabe für diese Person oder Termin-Änderungen? Kurz in der Zeile
    // unten und mit einem leisen Ton melden.
    private void BueroNachFremdenAenderungen(VerbundRunde runde)
    {
        // The snapshots are created lazily if a round arrives before BueroStarten. Tasks are
        // checked only when Termine changed and a user is known. Messages are checked when
        // Nachrichten changed. A message note overwrites a task note because it is assigned later.
        if (_bekannteNachrichten is null || _bekannteAufgaben is null) BekannteMerken();
        var ich = Buero.Ich;
        string? meldung = null;
        bool laut = false;
        if (runde.GeaenderteArten.Contains("Termine") && ich != null)
        {
            var meine = Buero.MeineAufgaben(_daten, ich);
            // New means not in the snapshot. The union right after makes sure each task is
            // announced only once.
            var neue = meine.Where(t => !_bekannteAufgaben!.Contains(t.Id)).ToList();
            // Updated even when nothing is new, so the snapshot follows the current task list.
            _bekannteAufgaben!.UnionWith(meine.Select(t => t.Id));
            if (neue.Count > 0)
            {
                meldung = "☑ Neue Aufgabe für dich: " + Kurz(neue[0].Titel, 70) + (neue.Count > 1 ? $" (und {neue.Count - 1} weitere)" : "");
                laut = true;
            }
        }
        if (runde.GeaenderteArten.Contains("Nachrichten"))
        {
            // Only messages unread by this user and not seen before count, ordered by time.
            var neue = (_daten.Nachrichten ?? new List<Nachricht>())
                .Where(n => n != null && !_bekannteNachrichten!.Contains(n.Id) && Buero.IstUngelesen(_daten, n, ich))
                .OrderBy(n => n.Zeit).ToList();
            // Every current id is added, including messages for others, so they never count as new
            // later.
            foreach (var n in _daten.Nachrichten ?? new List<Nachricht>()) if (n != null) _bekannteNachrichten!.Add(n.Id);
            if (neue.Count > 0)
            {
                // Shows the newest of the new messages, and the count of the others.
                var n = neue[^1];
                meldung = $"✉ {(n.Wichtig ? "WICHTIG – " : "")}Nachricht von {n.Von}: {Kurz(n.Text, 90)}" + (neue.Count > 1 ? $" (und {neue.Count - 1} weitere)" : "") + " – Strg+M zum Lesen";
                laut = true;
            }
        }
        if (meldung != null) StatusText.Text = meldung;
        // The beep plays only when something new was announced. A failing call is ignored.
        if (laut) { try { MessageBeep(0x40); } catch { } }
        BueroZahlenAktualisieren();
    }

    /// <summary>
    /// Line breaks become spaces, and text longer than max is cut to max−1 characters plus "…", so
    /// the result is never longer than max. Example: 100 characters with max 70 gives 69 characters
    /// + "…". Callers pass 70, 80 and 90, and null is treated as empty.
    /// </summary>
    private static string Kurz(string text, int max)
    {
        var t = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length > max ? t[..(max - 1)] + "…" : t;
    }

    /// <summary>
    /// Runs after every office dialog. It saves without marking a phone change when asked, then
    /// takes a new snapshot so this user's own edits are not announced later as news from another
    /// PC.
    /// </summary>
    private void NachBueroAktion(bool speichern)
    {
        if (speichern) Speichern(meldung: false, handy: false);
        BekannteMerken();
        BueroZahlenAktualisieren();
        UebersichtFallsOffen();
    }

    private void Aufgaben_Click(object sender, RoutedEventArgs e) => AufgabenOeffnen();

    private void Nachrichten_Click(object sender, RoutedEventArgs e) => NachrichtenOeffnen();

    /// <summary>
    /// Saves before the dialog and hands it a save callback. The Geaendert flag after closing
    /// decides whether a further save runs.
    /// </summary>
    private void AufgabenOeffnen()
    {
        TabellenUebernehmen();
        Speichern(meldung: false, handy: false);
        var fenster = new AufgabenFenster(_daten, () => Speichern(meldung: false, handy: false)) { Owner = this };
        fenster.ShowDialog();
        NachBueroAktion(fenster.Geaendert);
    }

    private void AufgabeOeffnen(Termin? termin)
    {
        TabellenUebernehmen();
        // A null Termin means a new entry. TerminFenster.Neu returns non-null only when one was
        // created.
        bool geaendert = termin == null
            ? TerminFenster.Neu(this, _daten, null) != null
            : TerminFenster.Bearbeiten(this, _daten, termin);
        if (geaendert) NachBueroAktion(speichern: true);
    }

    private void AufgabeAbhaken(Termin? termin)
    {
        // Only entries flagged as tasks can be ticked off here.
        if (termin == null || !termin.IstAufgabe) return;
        Buero.Erledigen(termin, true);
        NachBueroAktion(speichern: true);
        // Falls back to the category when the title is blank.
        StatusText.Text = "Erledigt: " + Kurz(string.IsNullOrWhiteSpace(termin.Titel) ? termin.Kategorie : termin.Titel, 80);
    }

    private void NachrichtenOeffnen(bool neu = false, Guid? patientId = null)
    {
        TabellenUebernehmen();
        // The dialog gets the PC name plus the optional new-message flag and patient. If it asks
        // to open a patient, that happens after the office refresh.
        var fenster = new NachrichtenFenster(_daten, PcName, neu, patientId: patientId) { Owner = this };
        fenster.ShowDialog();
        NachBueroAktion(fenster.Geaendert);
        if (fenster.OeffnePatient != null) PatientOeffnen(fenster.OeffnePatient);
    }

    // Von der Übersicht: Termin öffnen, Patienten-Akte öffnen oder Dienstplan/Tour.
    private void EreignisOeffnen(Dienste.Ereignis? ereignis)
    {
        // Priority order: an attached Termin, then a patient still present (tab 7, Abwesenheit),
        // then the duty roster for Mitarbeiter events, otherwise the tour plan for that day.
        if (ereignis == null) return;
        if (ereignis.Termin != null) { AufgabeOeffnen(ereignis.Termin); return; }
        if (ereignis.PatientId is { } id && _daten.Patienten.FirstOrDefault(p => p.Id == id) is { } gefunden)
            PatientOeffnen(gefunden, Pruefer.ReiterAbwesenheiten);
        else if (ereignis.Art == "Mitarbeiter") OeffneDienstplan(ereignis.Tag);
        else OeffneTourenplan(ereignis.Tag);
    }

    // Wer die Touren heute abfährt – von der Übersicht aus.
    private void TourBesetzungOeffnen(DateTime tag)
    {
        // Saves before and after the dialog, and hands it a save callback.
        TabellenUebernehmen();
        Speichern(meldung: false);
        new TourBesetzungFenster(_daten, tag, () => Speichern(meldung: false), null) { Owner = this }.ShowDialog();
        Speichern(meldung: false);
        UebersichtFallsOffen();
    }

    // Patient öffnen (bereich: Index des Reiters in der Akte, -1 = Reiter nicht wechseln).
    private void PatientOeffnen(Patient? patient, int bereich = -1)
    {
        // Switches to the patient view and selects the patient, clearing filters if needed.
        if (patient == null) return;
        AnsichtZeigen(false);
        WaehlePatient(patient);
        // The tab changes only when the index exists and that tab is visible. Example: bereich 3
        // (Medikation) for a user without health rights leaves the current tab, since
        // RechteAnwenden collapsed it.
        if (bereich >= 0 && bereich < AkteTabs.Items.Count
            && AkteTabs.Items[bereich] is TabItem tab && tab.Visibility == Visibility.Visible)
            AkteTabs.SelectedIndex = bereich;
    }

    private void HinweisOeffnen(Hinweis? hinweis)
    {
        if (hinweis == null) return;
        // Tour-plan hints carry no patient and open the plan for their date, or today when no date
        // is set.
        if (hinweis.Tourenplan)
            OeffneTourenplan(hinweis.Datum ?? DateTime.Today);
        else
            PatientOeffnen(hinweis.Patient, hinweis.Bereich);
    }

    private void ZielOeffnen(UebersichtZiel ziel)
    {
        // Hinweise and Patienten both go to the patient view, where the hint list sits on the
        // right.
        switch (ziel)
        {
            case UebersichtZiel.TourenplanHeute: OeffneTourenplan(DateTime.Today); break;
            case UebersichtZiel.TourenplanMorgen: OeffneTourenplan(DateTime.Today.AddDays(1)); break;
            case UebersichtZiel.Hinweise:
            case UebersichtZiel.Patienten: AnsichtZeigen(false); break;
            case UebersichtZiel.Mitarbeiter:
                TabellenUebernehmen();
                // Roster combos are refilled after the staff dialog, since the Stammdienst choices
                // come from staff data.
                new MitarbeiterFenster(_daten) { Owner = this }.ShowDialog();
                AktualisiereMitarbeiterAuswahl();
                Speichern(meldung: false);
                UebersichtFallsOffen();
                break;
            case UebersichtZiel.Abrechnung:
                // Goes through the click handler so the billing rights check there applies.
                Abrechnung_Click(this, new RoutedEventArgs());
                break;
            case UebersichtZiel.Dienstplan:
                OeffneDienstplan(DateTime.Today);
                break;
        }
    }

    #endregion
    #region Rechte und Werkzeuge

    private void RechteAnwenden()
    {
        // The six health tabs and the emergency and record print buttons share one visibility.
        // Medication and prescription grids stay visible but read-only without
        // DarfMedizinBearbeiten.
        var gesundheit = Sitzung.SiehtGesundheitsdaten ? Visibility.Visible : Visibility.Collapsed;
        foreach (var tab in new[] { DiagnosenTab, MedikamenteTab, VitalwerteTab, BerichteTab, PflegeplanungTab, WundenTab })
            tab.Visibility = gesundheit;
        NotfallblattKnopf.Visibility = gesundheit;
        AkteDruckenKnopf.Visibility = gesundheit;
        MedikamenteGrid.IsReadOnly = !Sitzung.DarfMedizinBearbeiten;
        VerordnungenGrid.IsReadOnly = !Sitzung.DarfMedizinBearbeiten;
        AbrechnungKnopf.Visibility = Sitzung.DarfAbrechnung ? Visibility.Visible : Visibility.Collapsed;
        KatalogKnopf.Visibility = Sitzung.DarfAbrechnung ? Visibility.Visible : Visibility.Collapsed;
        AbrechnungsAngaben.Visibility = Sitzung.DarfAbrechnung ? Visibility.Visible : Visibility.Collapsed;
        // Settings and the phone window are for leadership only.
        EinstellungenKnopf.Visibility = Sitzung.IstLeitung ? Visibility.Visible : Visibility.Collapsed;
        HandyKnopf.Visibility = Sitzung.IstLeitung ? Visibility.Visible : Visibility.Collapsed;
    }


    private void Handy_Click(object sender, RoutedEventArgs e)
    {
        // Commits and saves before the dialog, then refreshes the phone badge, hints and overview,
        // since the dialog can change phone reports.
        TabellenUebernehmen();
        Speichern(meldung: false);
        new HandyFenster(_daten, () => Speichern(meldung: false)) { Owner = this }.ShowDialog();
        HandyZahlAktualisieren();
        AktualisiereHinweise();
        UebersichtFallsOffen();
    }

    private void Fahrtenbuch_Click(object sender, RoutedEventArgs e) => OeffneFahrtenbuch();

    /// <summary>
    /// Used by the button and by Ctrl+B. It saves before and after, and the dialog gets a save
    /// callback.
    /// </summary>
    private void OeffneFahrtenbuch()
    {
        TabellenUebernehmen();
        Speichern(meldung: false);
        new FahrtenbuchFenster(_daten, () => Speichern(meldung: false)) { Owner = this }.ShowDialog();
        Speichern(meldung: false);
        AktualisiereHinweise();
        UebersichtFallsOffen();
    }
    #endregion
    #region Handy-Abgleich

    /// <summary>
    /// Runs HandyUhr_Tick every 5 seconds, and is stopped on Closed.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _handyUhr;
    /// <summary>
    /// Time of the last upload check. It drives the 20-second upload rule.
    /// </summary>
    private DateTime _handyGeprueft = DateTime.MinValue;
    /// <summary>
    /// Time of the last pickup of phone reports, compared with AbholenSekunden.
    /// </summary>
    private DateTime _handyAbgeholt = DateTime.MinValue;
    /// <summary>
    /// Time of the first still-pending change for the phones, null when nothing is pending.
    /// Speichern sets it only if it is null, so the 3-second rule counts from the earliest unsent
    /// change.
    /// </summary>
    private DateTime? _handyGeaendert;
    /// <summary>
    /// Pickup interval in seconds.
    /// </summary>
    private const int AbholenSekunden = 15;

    // Zahl der unerledigten Meldungen von den Handys am Handy-Knopf.
    private void HandyZahlAktualisieren()
    {
        // Counts reports not yet marked Erledigt. The badge shows only for leadership, while the
        // tooltip is set for everyone.
        int offen = _daten.Handy.Meldungen.Count(m => !m.Erledigt);
        HandyZahl.Text = offen.ToString();
        HandyZahlRahmen.Visibility = offen > 0 && Sitzung.IstLeitung ? Visibility.Visible : Visibility.Collapsed;
        HandyKnopf.ToolTip = offen > 0
            ? $"{offen} neue Meldung(en) von den Handys (Krankmeldungen, Notizen) – hier ansehen"
            : "Handy-App der Mitarbeiter: Anmeldecodes, Abgleich, Krankmeldungen und Notizen von den Handys";
    }

    // Im Mehrplatz gleicht nur ein Büro-PC mit den Handys ab – wer die Sperre hat.
    private async Task<bool> HandyAbgleichHierErlaubt()
    {
        // Without a Verbund this PC always syncs the phones. If it holds the "system/handy" lock
        // it may sync. A foreign lock that has not expired refuses without a network call.
        // Otherwise it tries to take the lock, and any failure counts as no.
        var v = Verbund.Aktiv;
        if (v == null) return true;
        if (v.HatSperre("system", "handy")) return true;
        var fremd = v.Sperren.FirstOrDefault(s => s.Art == "system" && s.Sid == "handy" && !s.Ich
                                                  && s.Bis > DateTime.Now);
        if (fremd != null)
        {
            HandyKnopf.ToolTip = "Den Abgleich mit den Handys macht gerade " + v.SperreVon(fremd) + ".";
            return false;
        }
        try
        {
            var (erhalten, inhaber) = await v.SperreHolen("system", "handy");
            if (!erhalten)
                HandyKnopf.ToolTip = "Den Abgleich mit den Handys macht gerade " + inhaber + ".";
            return erhalten;
        }
        catch { return false; }
    }

    /// <summary>
    /// At most one action runs per tick, in priority order: upload pending changes, pick up phone
    /// reports every 15 seconds, then the full sync. The whole tick is skipped while not set up,
    /// not automatic, already syncing, locked, or while another office PC holds the phone lock.
    /// </summary>
    private async void HandyUhr_Tick(object? sender, EventArgs e)
    {
        var handy = _daten.Handy;
        if (!handy.IstEingerichtet || !handy.Automatisch || HandyAbgleich.Laeuft || DatenSpeicher.Gesperrt)
            return;
        if (!await HandyAbgleichHierErlaubt()) return;
        // Gemeldete Änderungen schnell hochladen, wenn niemand mehr etwas tippt –
        // sonst alle 20 Sekunden.
        bool raus = _handyGeaendert != null && (DateTime.Now - _handyGeaendert.Value).TotalSeconds >= 3;
        bool holen = (DateTime.Now - _handyGeprueft).TotalSeconds >= 20;
        if (raus || holen)
        {
            // Both markers are reset before the await, so a save made during the upload sets a
            // fresh timestamp and is sent next time.
            _handyGeaendert = null;
            _handyGeprueft = DateTime.Now;
            try
            {
                // Returns the number of phones that received data. Nothing is shown when it is
                // zero.
                int n = await HandyAbgleich.NurHochladen(_daten, StillSpeichern);
                if (n > 0)
                    StatusText.Text = $"Änderungen um {DateTime.Now:HH:mm} Uhr an {n} Handy{(n == 1 ? "" : "s")} geschickt.";
            }
            catch (Exception ex)
            {
                // Später erneut versuchen.
                _handyGeaendert = DateTime.Now.AddSeconds(30);
                // On failure _handyGeaendert is moved 30 seconds ahead, so the 3-second rule fires
                // only 33 seconds later. The 20-second rule can trigger a retry sooner.
                StatusText.Text = "Handys konnten nicht aktualisiert werden: " + ex.Message;
            }
            return;
        }
        // Alle 15 Sekunden abholen, was die Handys gemeldet haben.
        if ((DateTime.Now - _handyAbgeholt).TotalSeconds >= AbholenSekunden)
        {
            // The pickup tells HandyAbgleich whether a dialog is open, so it can take that into
            // account.
            _handyAbgeholt = DateTime.Now;
            bool anderesFensterOffen = Application.Current.Windows.OfType<WinWindow>()
                .Any(fenster => !ReferenceEquals(fenster, this) && fenster.IsVisible);
            try
            {
                // After a pickup that changed data, _handyGeaendert is set so the next ticks send
                // the result back to the phones.
                var ergebnis = await HandyAbgleich.Abholen(_daten, StillSpeichern, anderesFensterOffen);
                if (ergebnis != null && ergebnis.Geaendert)
                {
                    string eingang = ergebnis.EingangText;
                    if (eingang.Length > 0)
                        StatusText.Text = $"Vom Handy um {DateTime.Now:HH:mm} Uhr: {eingang}";
                    AktualisiereHinweise();
                    UebersichtFallsOffen();
                    // Bald wieder hochladen, damit die Änderungen zurück aufs Handy kommen.
                    _handyGeaendert = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = $"Meldungen der Handys um {DateTime.Now:HH:mm} Uhr nicht abgeholt: {ex.Message}";
            }
            finally { HandyZahlAktualisieren(); }
            return;
        }
        // Der große Abgleich in den einstellbaren Abständen (mindestens 5 Minuten).
        if (handy.LetzterAbgleich != null
            && (DateTime.Now - handy.LetzterAbgleich.Value).TotalMinutes < Math.Max(5, handy.Minuten))
            return;
        // Nie, solange ein anderes Fenster offen ist (sonst könnten gemachte Eingaben überschrieben werden).
        if (Application.Current.Windows.OfType<WinWindow>().Any(
                fenster => !ReferenceEquals(fenster, this) && fenster.IsVisible)) return;
        try
        {
            // A null result means no sync happened. The badge is still refreshed in finally.
            var ergebnis = await HandyAbgleich.Abgleichen(_daten, StillSpeichern);
            if (ergebnis is null) return;
            if (ergebnis.Geaendert)
            {
                StatusText.Text = $"Handy-Abgleich um {DateTime.Now:HH:mm} Uhr: {ergebnis.Text}";
                AktualisiereHinweise();
                UebersichtFallsOffen();
            }
        }
        catch (Exception ex) { StatusText.Text = $"Handy-Abgleich um {DateTime.Now:HH:mm} Uhr hat nicht geklappt: {ex.Message}"; }
        finally { HandyZahlAktualisieren(); }
    }

    #endregion
    #region Ansicht, Übersicht und Sprünge zwischen den Bereichen

    /// <summary>
    /// The overview counts as active exactly while its panel is visible.
    /// </summary>
    private bool UebersichtAktiv => UebersichtBereich.Visibility == Visibility.Visible;

    /// <summary>
    /// Guard against re-entry. Setting IsChecked on the radio buttons raises Checked, which calls
    /// Ansicht_Changed and would call AnsichtZeigen again.
    /// </summary>
    private bool _ansichtWechselt;

    private void AnsichtZeigen(bool uebersicht)
    {
        // A nested call during a switch is ignored, so the first request decides the view.
        if (_ansichtWechselt) return;
        _ansichtWechselt = true;
        try
        {
            if (uebersicht)
            {
                // Commits edits in the record before leaving it and recomputes the overview before
                // it is shown.
                TabellenUebernehmen();
                UebersichtAktualisieren();
            }

            UebersichtBereich.Visibility = uebersicht ? Visibility.Visible : Visibility.Collapsed;
            PatientenBereich.Visibility = uebersicht ? Visibility.Collapsed : Visibility.Visible;
            // The radio buttons follow the view, also when it was switched by shortcut or code.
            UebersichtKnopf.IsChecked = uebersicht;
            PatientenKnopf.IsChecked = !uebersicht;
        }
        finally
        {
            _ansichtWechselt = false;
        }
    }

    // Klick auf „Übersicht“/„Patienten“: Ansicht umschalten.
    private void Ansicht_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored while a switch is already running or before the constructor has assigned the
        // data.
        if (_ansichtWechselt || _daten == null) return;
        // Clicking the Übersicht button shows the overview, and any other sender shows patients.
        AnsichtZeigen(sender == UebersichtKnopf);
    }

    private void UebersichtAktualisieren()
    {
        // The overview gets the session's rights, so health and billing figures appear only where
        // allowed.
        var daten = Dienste.Uebersicht.Berechnen(_daten, DateTime.Now,
            Sitzung.SiehtGesundheitsdaten, Sitzung.DarfAbrechnung, Sitzung.Name);
        UebersichtBereich.Anzeigen(daten);
        // The office part shows this user's tasks and messages and who else is online.
        UebersichtBereich.ArbeitsplatzAnzeigen(Buero.Berechnen(_daten, DateTime.Now, Buero.Ich, AndereOnline()));
    }


    // Übersicht nur neu berechnen, wenn sie gerade zu sehen ist.
    private void UebersichtFallsOffen()
    {
        // Hidden overviews are not recomputed. AnsichtZeigen recomputes when the overview is
        // shown.
        if (UebersichtAktiv) UebersichtAktualisieren();
    }

    #endregion
    #region Patientenliste und Filter

    /// <summary>
    /// Not readonly, because a test-data reload replaces the whole object and rebinds through
    /// Verbinden.
    /// </summary>
    private Datenbestand _daten;
    /// <summary>
    /// Null until Verbinden has set up sorting and filter. Filter_Changed and AnsichtNeuSortieren
    /// do nothing while it is null.
    /// </summary>
    private ICollectionView? _ansicht;
    private readonly string? _ladeMeldung;
    /// <summary>
    /// The patient last written to the log as opened, so selecting the same patient again adds no
    /// new entry.
    /// </summary>
    private Patient? _zuletztProtokolliert;
    private List<Hinweis> _hinweise = new();

    /// <summary>
    /// The patient selected in the list, which may differ from the record's DataContext after
    /// foreign changes.
    /// </summary>
    private Patient? Aktuell => PatientenListe.SelectedItem as Patient;

    /// <summary>
    /// Every editable grid of the record, committed together by TabellenUebernehmen. A grid added
    /// to the record must be listed here, or its pending edit would not be committed before saving.
    /// </summary>
    private IEnumerable<DataGrid> Tabellen =>
        new[]
        {
            KontakteGrid,
            DiagnosenGrid,
            MedikamenteGrid,
            VitalwerteGrid,
            VerordnungenGrid,
            BesuchszeitenGrid,
            AbwesenheitenGrid,
            RisikenGrid,
            MassnahmenGrid,
            WundenGrid,
            WundVerlaufGrid
        };

    /// <summary>
    /// Called from the constructor, after Blanko-Start and after a test-data reload. _ansicht is
    /// null during setup, so filter events fired meanwhile are ignored. The default view of the
    /// collection is the one the ListBox uses, so its sort (Nachname, then Vorname) and filter
    /// apply to the list.
    /// </summary>
    private void Verbinden()
    {
        _ansicht = null; // Filter erst nach dem Einrichten anwenden
        PatientenListe.ItemsSource = _daten.Patienten;
        var ansicht = CollectionViewSource.GetDefaultView(_daten.Patienten);
        ansicht.SortDescriptions.Clear();
        ansicht.SortDescriptions.Add(new SortDescription(nameof(Patient.Nachname), ListSortDirection.Ascending));
        ansicht.SortDescriptions.Add(new SortDescription(nameof(Patient.Vorname), ListSortDirection.Ascending));
        ansicht.Filter = PasstZumFilter;
        _ansicht = ansicht;

        // The tooltip repeats the text, because the toolbar cuts it to 320 pixels.
        EinrichtungText.Text = $"{_daten.Einrichtung.Name} · angemeldet: {Sitzung.Name} ({Sitzung.Rolle})";
        EinrichtungText.ToolTip = EinrichtungText.Text;
        Title = "PflegeApp – " + _daten.Einrichtung.Name;
        AktualisiereMitarbeiterAuswahl();
        AktualisiereHinweise();
        AktualisiereAnzahl();

        // Selects the first visible patient, or none for an empty list. The record is then shown
        // directly, since this does not pass through the SelectionChanged path.
        PatientenListe.SelectedIndex = PatientenListe.Items.Count > 0 ? 0 : -1;
        ZeigePatient(Aktuell);
    }

    private void ZeigePatient(Patient? patient)
    {
        // Null hides the record and shows the "Kein Patient" text instead.
        AktePanel.DataContext = patient;
        AktePanel.Visibility = patient == null ? Visibility.Collapsed : Visibility.Visible;
        KeinPatient.Visibility = patient == null ? Visibility.Visible : Visibility.Collapsed;
        // Clears the draft report text and the wound photo, so nothing carries over to another
        // patient.
        NeuerBerichtText.Text = "";
        WundBild.Source = null;
        // Each switch to a different patient is logged once.
        if (patient != null && patient != _zuletztProtokolliert)
        {
            Sitzung.Protokoll(_daten, "Akte geöffnet", patient.Anzeigename);
            _zuletztProtokolliert = patient;
        }
    }

    // Patienten von außen öffnen (auch wenn der Filter etwas ausblendet).
    private void WaehlePatient(Patient? patient)
    {
        if (patient == null) return;
        // Only a patient hidden by the filter needs it reset. The search is cleared and the combo
        // set to "Alle", and "nur aktive" is unticked only for an inactive patient. These changes
        // also raise Filter_Changed.
        if (!PatientenListe.Items.Contains(patient))
        {
            SuchFeld.Text = "";
            FilterBox.SelectedIndex = 0;
            if (!patient.Aktiv) NurAktiveBox.IsChecked = false;
            _ansicht?.Refresh();
        }
        // Selecting raises SelectionChanged, which commits edits and shows the record.
        PatientenListe.SelectedItem = patient;
        PatientenListe.ScrollIntoView(patient);
    }

    // Prüfliste mit wichtigen Dingen neu berechnen.
    private void AktualisiereHinweise()
    {
        // Recomputed for today. Without health rights, hints pointing to a health tab are dropped,
        // while tour-plan hints always stay.
        _hinweise = Pruefer.PruefeAlle(_daten, DateTime.Today);
        if (!Sitzung.SiehtGesundheitsdaten)
            _hinweise = _hinweise.Where(h => h.Tourenplan || !Pruefer.GesundheitsReiter.Contains(h.Bereich)).ToList();

        HinweisListe.ItemsSource = _hinweise;
        // Info is whatever is neither urgent nor important. Example: 10 hints with 2 urgent and 3
        // important gives "2 dringend · 3 wichtig · 5 Info".
        var dringend = _hinweise.Count(h => h.Stufe == Dringlichkeit.Dringend);
        var wichtig = _hinweise.Count(h => h.Stufe == Dringlichkeit.Wichtig);
        var info = _hinweise.Count - dringend - wichtig;
        HinweisZusammenfassung.Text = _hinweise.Count == 0
            ? "Keine offenen Hinweise."
            : $"{dringend} dringend · {wichtig} wichtig · {info} Info";
    }

    // Auswahllisten der Spalten Tour und Stammdienst neu füllen
    // (wichtig, wenn Touren oder Mitarbeiter geändert wurden).
    private void AktualisiereMitarbeiterAuswahl()
    {
        // Filled from Tourenplaner.StammAuswahl. The Tour column begins with an empty entry, so a
        // visit can be left without a tour.
        StammSpalte.ItemsSource = Tourenplaner.StammAuswahl(_daten);
        // Tour: leer oder Kürzel der Touren (nach Lage, Länge und Kürzel sortiert)
        TourSpalte.ItemsSource = new[] { "" }.Concat(_daten.Dienstplanung.Touren
            .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel)
            .Select(t => t.Kuerzel))
            .ToList();
    }

    // Leistung(en) einer Besuchszeit über das Auswahlfenster wählen.
    private void BesuchKatalog_Click(object sender, RoutedEventArgs e)
    {
        // The "…" button's DataContext is the row's Besuchszeit. A read-only grid or a click
        // outside a row does nothing.
        if (BesuchszeitenGrid.IsReadOnly
            || (sender as FrameworkElement)?.DataContext is not Besuchszeit zeit) return;
        // Laufende Bearbeitung abschließen (sonst ginge der gerade angeklickte Zelltext verloren)
        try
        {
            // Cell first, then row, so the typed text reaches the model. If committing throws
            // InvalidOperationException, the edit is cancelled instead.
            BesuchszeitenGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            BesuchszeitenGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException) { BesuchszeitenGrid.CancelEdit(); }

        // False from the dialog means nothing changed, so the grid is not refreshed.
        if (!LeistungAuswahlFenster.Bearbeiten(this, _daten, zeit,
            "Leistungen für " + zeit.Uhrzeit + " Uhr")) return;
        // Geänderte Leistungen neu anzeigen.
        BesuchszeitenGrid.Items.Refresh();
    }

    /// <summary>
    /// Creates the visit only after a service has been chosen, then puts the user straight into
    /// editing its time.
    /// </summary>
    private void BesuchNeu_Click(object sender, RoutedEventArgs e)
    {
        var patient = Aktuell;
        if (patient == null || BesuchszeitenGrid.IsReadOnly) return;
        try
        {
            BesuchszeitenGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            BesuchszeitenGrid.CommitEdit(DataGridEditingUnit.Row, true);
        }
        catch (InvalidOperationException) { BesuchszeitenGrid.CancelEdit(); }

        // Der Einsatz wird erst angelegt, wenn eine Leistung gewählt wurde.
        var neue = new Besuchszeit { Uhrzeit = "08:00" };
        // The new Besuchszeit is not yet in the patient's list, so cancelling leaves no empty row
        // behind.
        if (!LeistungAuswahlFenster.Bearbeiten(this, _daten, neue,
                "Neuer Einsatz bei " + patient.Anzeigename))
            return;
        // A visit with neither billing code nor service text is not added.
        if (string.IsNullOrWhiteSpace(neue.Abrechnung) && string.IsNullOrWhiteSpace(neue.Leistung))
            return; // abgebrochen oder ohne Auswahl übernommen – nichts anlegen

        // The grid is bound to this list and shows the new row. It is then selected, scrolled into
        // view, and editing starts in column 0 (Uhrzeit).
        patient.Besuchszeiten.Add(neue);
        BesuchszeitenGrid.SelectedItem = neue;
        BesuchszeitenGrid.ScrollIntoView(neue);
        BesuchszeitenGrid.CurrentCell = new DataGridCellInfo(neue, BesuchszeitenGrid.Columns[0]);
        BesuchszeitenGrid.Focus();
        // Gleich die Uhrzeit bearbeiten.
        BesuchszeitenGrid.BeginEdit();
    }

    /// <summary>
    /// Visible against total, for example "12 von 40" with the active filter.
    /// </summary>
    private void AktualisiereAnzahl() =>
        AnzahlText.Text = $"{PatientenListe.Items.Count} von {_daten.Patienten.Count}";

    // Liste neu sortieren und filtern, die Auswahl behalten.
    private void AnsichtNeuSortieren()
    {
        // Keeps the selection only if the patient still passes the filter. Otherwise the list
        // decides.
        if (_ansicht == null) return;
        var aktueller = Aktuell;
        _ansicht.Refresh();
        if (aktueller != null && PatientenListe.Items.Contains(aktueller))
            PatientenListe.SelectedItem = aktueller;
        AktualisiereAnzahl();
    }

    /// <summary>
    /// All conditions must hold: active if "nur aktive" is ticked, matching care type unless "Alle"
    /// or empty, and the trimmed search found in first name, last name, town or insurance number.
    /// Example: "berg" matches surname "Bergmann" or town "Heidelberg", ignoring case.
    /// </summary>
    private bool PasstZumFilter(object eintrag)
    {
        if (eintrag is not Patient patient) return false;
        if (NurAktiveBox.IsChecked == true && !patient.Aktiv) return false;
        if (FilterBox.SelectedItem is string versorgungsart && !string.IsNullOrEmpty(versorgungsart)
            && versorgungsart != "Alle" && patient.Versorgungsart != versorgungsart) return false;

        var suche = (SuchFeld.Text ?? "").Trim();
        if (suche.Length == 0) return true;
        return Enthaelt(patient.Vorname, suche) || Enthaelt(patient.Nachname, suche)
            || Enthaelt(patient.Ort, suche) || Enthaelt(patient.Versichertennummer, suche);
    }

    /// <summary>
    /// Ordinal substring search that ignores case. A null field never matches.
    /// </summary>
    private static bool Enthaelt(string? text, string suche) =>
        text != null && text.IndexOf(suche, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Raised by the search box, combo and checkbox. It commits record edits before the list may
    /// drop the shown patient.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        if (_ansicht == null) return; // während des Startens
        TabellenUebernehmen();
        AnsichtNeuSortieren();
    }

    // Was in der Liste links aktuell zu sehen ist (für die Drucken-Knöpfe).
    private string FilterBeschreibung()
    {
        // Text for printed lists, for example "Ambulant, nur aktive, Suche „berg“".
        var teile = new List<string>();
        teile.Add(FilterBox.SelectedItem is string vart && !string.IsNullOrEmpty(vart) && vart != "Alle"
            ? vart : "alle Versorgungsarten");
        teile.Add(NurAktiveBox.IsChecked == true ? "nur aktive" : "auch inaktive");
        if (!string.IsNullOrWhiteSpace(SuchFeld.Text)) teile.Add("Suche „" + SuchFeld.Text.Trim() + "“");
        return string.Join(", ", teile);
    }

    private void PatientenListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores SelectionChanged bubbling up from other selectors inside the list.
        if (e.OriginalSource != PatientenListe) return;
        // Commits edits while the old patient is still bound, so they land on that patient and not
        // the next.
        TabellenUebernehmen();
        ZeigePatient(Aktuell);
    }

    private void HinweisListe_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to the hint list's own selection events.
        if (e.OriginalSource != HinweisListe) return;
        var hinweis = HinweisListe.SelectedItem as Hinweis;
        if (hinweis == null) return;
        // Tourenplan-Hinweise haben keinen Patienten – sie öffnen den Tourenplan und werden
        // wieder abgewählt. Übrige: Patient und Reiter wie im Hinweis angegeben.
        if (hinweis.Tourenplan) HinweisListe.SelectedItem = null;
        HinweisOeffnen(hinweis);
    }
    #endregion
    #region Datenübernahme und Speichern

    /// <summary>
    /// Commits cell, then row, in every record grid. A grid that throws InvalidOperationException
    /// has its edit cancelled, which drops that grid's pending input. Null grids are skipped.
    /// </summary>
    private void TabellenUebernehmen()
    {
        foreach (var tabelle in Tabellen)
        {
            if (tabelle == null) continue;
            try
            {
                tabelle.CommitEdit(DataGridEditingUnit.Cell, true);
                tabelle.CommitEdit(DataGridEditingUnit.Row, true);
            }
            catch (InvalidOperationException)
            {
                tabelle.CancelEdit();
            }
        }
    }

    /// <summary>
    /// Background save used by the multi-PC and phone syncs. It writes and records the change for
    /// other PCs but skips grid commit, deadlines, hints and messages, and reports failure only as
    /// false.
    /// </summary>
    private bool StillSpeichern()
    {
        try { DatenSpeicher.Speichern(_daten); AenderungenErfassen(); return true; }
        catch (Exception) { return false; }
    }

    // meldung: false = keine Meldung in der Statuszeile
    // handy: false = nicht als Änderung für die Handys vormerken
    private bool Speichern(bool meldung = true, bool handy = true)
    {
        // Commits grid edits before writing, so typed values are part of the file.
        TabellenUebernehmen();
        // Creates due deadline tasks before the write, so they are saved in the same pass.
        FristenNachziehen();
        try
        {
            DatenSpeicher.Speichern(_daten);
            // Every successful save is recorded for the other office PCs.
            AenderungenErfassen();
            // Keeps the earliest pending time, so repeated saves do not keep delaying the phone
            // upload.
            if (handy) _handyGeaendert ??= DateTime.Now;
            AktualisiereHinweise();
            if (meldung)
                StatusText.Text = $"Gespeichert um {DateTime.Now:HH:mm} Uhr · {DatenSpeicher.Datei}";
            return true;
        }
        catch (Exception ex)
        {
            // A failed save shows the error and returns false. Window_Closing uses that to ask
            // before quitting.
            MessageBox.Show(this, "Speichern fehlgeschlagen:\n\n" + ex.Message, "PflegeApp",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        // The list is re-sorted and re-filtered only after a successful save, since edited names
        // or flags may move patients.
        if (Speichern()) AnsichtNeuSortieren();
    }

    #endregion
    #region Start und globale Tastenkürzel

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Order: load message, catalogue fix-up, multi-PC start (its change baseline follows the
        // catalogue save), office counters, then server setup.
        StatusText.Text = $"{_daten.Patienten.Count} Patienten geladen · Daten: {DatenSpeicher.Datei}";
        if (!string.IsNullOrEmpty(_ladeMeldung))
            MessageBox.Show(this, _ladeMeldung, "PflegeApp", MessageBoxButton.OK, MessageBoxImage.Warning);
        KatalogPruefen();
        MehrplatzStarten();
        BueroStarten();
        ServerEinrichtungPruefen();
    }

    private void KatalogPruefen()
    {
        // Creates the billing settings if missing. When StandardStand is below
        // Leistungskatalog.StandardVersion, the data are saved after the catalogue steps even if
        // nothing was added.
        var abr = _daten.Abrechnung ??= new AbrechnungsEinstellungen();
        bool veraltet = abr.StandardStand < Leistungskatalog.StandardVersion;
        // Alte Dateien ohne Katalog (oder ohne Behandlungspflege): fehlende Standard-Leistungen
        // ergänzen, bestehende nicht anrühren.
        int leer = Leistungskatalog.LeerAuffuellen(abr);
        // Standard services are added to an existing catalogue only when it was not filled just
        // now.
        int neu = leer == 0 ? Leistungskatalog.StandardNachruesten(abr) : 0;
        if (veraltet) Speichern(meldung: false);
        if (neu > 0) StatusText.Text = $"Leistungskatalog: {neu} neue Standard-Leistungen ergänzt (z. B. Blutdruckmessung, Mahlzeit zubereiten).";
        if (leer == 0) return;
        StatusText.Text = $"Leistungskatalog war leer – Standard-Katalog mit {leer} Leistungen eingetragen (oben „Leistungskatalog“).";
        // The explanatory message box is skipped during a Selbsttest run.
        if (Selbsttest.Laeuft) return;
        MessageBox.Show(this,
            $"Der Leistungskatalog war noch leer. Die PflegeApp hat den Standard-Katalog eingetragen ({leer} Leistungen):\n\n" +
            "• Pflegekasse (Leistungskomplexe LK 1 bis LK 15, Beratungsbesuch)\n" +
            "• Krankenkasse (Behandlungspflege HKP 1 bis HKP 12)\n" +
            "• Entlastungsbetrag, Tagespflege und Privatleistungen\n\n" +
            "Ab jetzt werden Leistungen bei den Patienten, in den Touren und auf dem Handy nur noch angeklickt.\n\n" +
            "Die Preise sind Beispielwerte. Ansehen und ändern: oben der Knopf „Leistungskatalog“.",
            "Leistungskatalog eingerichtet", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Katalog_Click(object sender, RoutedEventArgs e)
    {
        // Billing rights are checked here too, because Ctrl+L reaches this handler without the
        // hidden button.
        if (!Sitzung.DarfAbrechnung) return;
        TabellenUebernehmen();
        Speichern(meldung: false);
        new KatalogFenster(_daten, () => Speichern(meldung: false)) { Owner = this }.ShowDialog();
        Speichern(meldung: false);
    }

    // Liegt das Server-Programm vor, richtet die Leitung damit die Server-Verbindung ein.
    private async void ServerEinrichtungPruefen()
    {
        // Runs only for leadership and only when the server program file is found.
        if (!Sitzung.IstLeitung) return;                                // nur die Leitung richtet den Server ein
        if (Dienste.ServerEinrichtung.DateiFinden() is null) return;    // das Server-Programm ist nicht da
        try
        {
            StatusText.Text = "Server-Verbindung wird eingerichtet …";
            // A null message means nothing was set up, so no message box appears.
            var meldung = await Dienste.ServerEinrichtung.Ausfuehren(_daten, () => Speichern(meldung: false));
            if (meldung is null) return;
            StatusText.Text = $"Server-Verbindung um {DateTime.Now:HH:mm} Uhr eingerichtet ✓";
            MessageBox.Show(this, meldung, "PflegeApp – Server",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Server-Verbindung konnte nicht eingerichtet werden.";
            MessageBox.Show(this, "Die Verbindung zum Server konnte nicht automatisch eingerichtet werden:\n\n" + ex.Message,
                "PflegeApp – Server", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Set once closing (or restart) has begun. It lets the second pass of Window_Closing through
    /// and stops further multi-PC ticks.
    /// </summary>
    private bool _schliessenErlaubt;

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // A locked store closes without saving.
        if (DatenSpeicher.Gesperrt) return; // anderer Arbeitsplatz übernimmt
        // Der erste Schließversuch schickt noch die letzten Änderungen an die anderen Büro-PCs;
        // danach schließt sich das Fenster von selbst.
        if (MehrplatzVorDemSchliessen())
        {
            e.Cancel = true;
            return;
        }
        // A backup runs only after a successful save. If the save failed, closing continues only
        // on an explicit Yes.
        if (Speichern(meldung: false))
            AutomatischSichern();
        else if (MessageBox.Show(this, "Die Daten konnten nicht gespeichert werden. Trotzdem beenden?",
                     "PflegeApp", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            e.Cancel = true;
    }

    // Sicherung im eingestellten Rhythmus beim Schließen (USB-Stick oder Sicherungsordner).
    private void AutomatischSichern()
    {
        // Runs only when the backup schedule says one is due.
        if (!Dienste.Sicherungsdienst.AutomatischFaellig(_daten.Sicherung)) return;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            Dienste.Sicherungsdienst.Sichern(_daten);
        }
        catch (Exception ex)
        {
            // Resets the wait cursor before the message box so the dialog is not shown with it.
            // finally resets it again on every path.
            Mouse.OverrideCursor = null;
            MessageBox.Show(this,
                "Die automatische Datensicherung hat nicht geklappt:\n\n" + ex.Message
                + "\n\nDie Daten sind trotzdem auf diesem PC gespeichert. Bitte beim nächsten Mal den USB-Stick einstecken oder unter Einstellungen → Datensicherung nachsehen.",
                "Datensicherung", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Mouse.OverrideCursor = null; }
    }

    /// <summary>
    /// The dialog's save callback writes straight to DatenSpeicher. It skips the deadline check,
    /// multi-PC recording and phone marking that Speichern does.
    /// </summary>
    private void SicherungOeffnen()
    {
        TabellenUebernehmen();
        new Fenster.SicherungFenster(_daten, () =>
            {
                TabellenUebernehmen();
                DatenSpeicher.Speichern(_daten);
            })
        { Owner = this }.ShowDialog();
        UebersichtFallsOffen();
    }

    /// <summary>
    /// Any key counts as input for the multi-PC rules, with or without Ctrl. Shortcuts fire only
    /// when Ctrl is the sole modifier, so Ctrl+Shift+S does nothing here.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        _letzteEingabe = DateTime.Now;
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        switch (e.Key)
        {
            case Key.S:
                if (Speichern()) AnsichtNeuSortieren();
                e.Handled = true;
                break;
            case Key.N:
                NeuerPatient_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.P:
                // Prints the overview when it is shown, otherwise the record of the selected
                // patient.
                DruckeDokument(UebersichtAktiv ? "Uebersicht" : "Akte");
                e.Handled = true;
                break;
            case Key.T:
                OeffneTourenplan(DateTime.Today);
                e.Handled = true;
                break;
            case Key.L:
                Katalog_Click(this, new RoutedEventArgs());
                e.Handled = true;
                break;
            case Key.M:
                NachrichtenOeffnen();
                e.Handled = true;
                break;
            case Key.F:
                AnsichtZeigen(false);
                // Ctrl+F switches to the patient view and selects the search text, so typing
                // replaces it.
                SuchFeld.Focus();
                SuchFeld.SelectAll();
                e.Handled = true;
                break;
            case Key.D1:
            case Key.NumPad1:
                AnsichtZeigen(true);
                e.Handled = true;
                break;
            case Key.D2:
            case Key.NumPad2:
                AnsichtZeigen(false);
                e.Handled = true;
                break;
            case Key.D:
                OeffneDienstplan(DateTime.Today);
                e.Handled = true;
                break;
            case Key.B:
                OeffneFahrtenbuch();
                e.Handled = true;
                break;
        }
    }

    #endregion
    #region Patient aufnehmen, Fenster und Formulare

    /// <summary>
    /// Only a confirmed wizard with a result adds a patient. It is saved, the view switches to
    /// patients, and it is selected (clearing filters if needed) on tab 0.
    /// </summary>
    private void NeuerPatient_Click(object sender, RoutedEventArgs e)
    {
        TabellenUebernehmen();
        var assistent = new AufnahmeAssistent(_daten) { Owner = this };
        if (assistent.ShowDialog() != true || assistent.Ergebnis == null) return;
        var patient = assistent.Ergebnis;

        _daten.Patienten.Add(patient);
        Speichern(meldung: false);
        AnsichtZeigen(false);
        WaehlePatient(patient);
        AkteTabs.SelectedIndex = Pruefer.ReiterStammdaten;
        AktualisiereAnzahl();
        StatusText.Text = $"{patient.VollerName} wurde aufgenommen und gespeichert.";
    }

    private void AusfallMelden_Click(object sender, RoutedEventArgs e)
    {
        TabellenUebernehmen();
        var fenster = new AusfallFenster(_daten.Patienten, Aktuell) { Owner = this };
        // All three are required: an OK, an absence entry and a chosen patient.
        if (fenster.ShowDialog() != true || fenster.Ergebnis == null || fenster.GewaehlterPatient == null) return;

        var patient = fenster.GewaehlterPatient;
        patient.Abwesenheiten.Add(fenster.Ergebnis);
        Speichern(meldung: false);
        AnsichtZeigen(false);
        WaehlePatient(patient);
        // Tab 7 is Abwesenheit in the record's tab order, where the new entry is visible.
        AkteTabs.SelectedIndex = Pruefer.ReiterAbwesenheiten; // Reiter Abwesenheit

        StatusText.Text = $"Ausfall für {patient.VollerName} gespeichert. Die betroffenen Einsätze stehen rechts bei den Hinweisen.";
    }

    private void Abrechnung_Click(object sender, RoutedEventArgs e)
    {
        // The rights check also covers calls from the overview's billing target.
        if (!Sitzung.DarfAbrechnung) return;
        TabellenUebernehmen();
        Speichern(meldung: false);
        new AbrechnungFenster(_daten, () => Speichern(meldung: false)) { Owner = this }.ShowDialog();
        Speichern(meldung: false);
        UebersichtFallsOffen();
    }

    private void Evaluation_Click(object sender, RoutedEventArgs e)
    {
        // Works on the selected patient. The creation date and author are set only for a plan
        // never created before.
        if (Aktuell is not { } patient) return;
        TabellenUebernehmen();
        var plan = patient.Pflegeplanung;
        if (plan.Erstellt == null) { plan.Erstellt = DateTime.Today; plan.ErstelltVon = Sitzung.Name; }
        plan.LetzteEvaluation = DateTime.Today;
        // Next evaluation is three months ahead, with AddMonths clamping the day. For example, 31
        // January gives 30 April.
        plan.NaechsteEvaluation = DateTime.Today.AddMonths(3);
        // Resetting DataContext to null and back makes every binding re-read the changed
        // evaluation dates.
        AktePanel.DataContext = null;
        AktePanel.DataContext = patient;
        AkteTabs.SelectedIndex = Pruefer.ReiterPflegeplanung; // Reiter Pflegeplanung
        Speichern(meldung: false);
        StatusText.Text = $"Evaluation eingetragen. Nächste Evaluation am {plan.NaechsteEvaluation:dd.MM.yyyy}.";
    }

    private void WundVerlauf_SelectionChanged(object sender, RoutedEventArgs e)
    {
        // Shows the selected measurement's stored photo, or nothing when no row is selected.
        WundBild.Source = WundVerlaufGrid.SelectedItem is WundEintrag eintrag
            ? Bilder.AusBase64(eintrag.Foto)
            : null;
    }

    private void Foto_Click(object sender, RoutedEventArgs e)
    {
        TabellenUebernehmen();
        // A photo needs a selected measurement row. Edits are committed first so a row just typed
        // in exists.
        if (WundVerlaufGrid.SelectedItem is not WundEintrag eintrag)
        {
            MessageBox.Show(this, "Bitte zuerst oben eine Wunde und darunter eine Messung (Zeile) anklicken.\n\nNeue Messung: in die leere Zeile im Verlauf klicken.",
                "Foto", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Wundfoto auswählen",
            Filter = "Bilder (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp"
        };
        if (dialog.ShowDialog(this) != true) return;
        // The file is loaded through Bilder.FotoLaden with a limit of 1200. On error nothing is
        // changed or saved.
        try { eintrag.Foto = Bilder.FotoLaden(dialog.FileName, 1200); }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Das Foto konnte nicht geladen werden:\n" + ex.Message, "Foto", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        WundBild.Source = Bilder.AusBase64(eintrag.Foto);
        WundVerlaufGrid.Items.Refresh(); // Verlauf neu anzeigen
        Speichern(meldung: false);
        StatusText.Text = "Foto gespeichert (verschlüsselt in den Daten). Die Originaldatei kann gelöscht werden.";
    }

    private void Tourenplan_Click(object sender, RoutedEventArgs e) => OeffneTourenplan(DateTime.Today);
    private void Dienstplan_Click(object sender, RoutedEventArgs e) => OeffneDienstplan(DateTime.Today);

    /// <summary>
    /// Saves before the dialog, then refreshes the tour and Stammdienst combos, since the roster
    /// may change their choices, and saves again.
    /// </summary>
    private void OeffneDienstplan(DateTime tag)
    {
        TabellenUebernehmen();
        Speichern(meldung: false);
        new DienstplanFenster(_daten, tag, () => Speichern(meldung: false)) { Owner = this }.ShowDialog();
        AktualisiereMitarbeiterAuswahl();
        Speichern(meldung: false);
        UebersichtFallsOffen();
    }

    /// <summary>
    /// Same sequence as OeffneDienstplan, for the tour plan of the given day.
    /// </summary>
    private void OeffneTourenplan(DateTime tag)
    {
        TabellenUebernehmen();
        Speichern(meldung: false);
        new TourenplanFenster(_daten, tag, () => Speichern(meldung: false)) { Owner = this }.ShowDialog();
        AktualisiereMitarbeiterAuswahl();
        Speichern(meldung: false);
        UebersichtFallsOffen();
    }

    // Neuer Verlaufseintrag im Pflegebericht (oben im Reiter).
    private void BerichtHinzufuegen_Click(object sender, RoutedEventArgs e)
    {
        var patient = Aktuell;
        if (patient == null) return;
        // A blank text only shows a hint and puts focus back into the box.
        var text = (NeuerBerichtText.Text ?? "").Trim();
        if (text.Length == 0)
        {
            MessageBox.Show(this, "Bitte zuerst einen Text eingeben.", "Pflegebericht", MessageBoxButton.OK, MessageBoxImage.Information);
            NeuerBerichtText.Focus();
            return;
        }
        // Inserted at index 0, so the newest report is at the top of the list.
        patient.Berichte.Insert(0, new Bericht { Zeitpunkt = DateTime.Now, Verfasser = Sitzung.Name, Text = text });
        NeuerBerichtText.Text = "";
        Speichern(meldung: false);
        StatusText.Text = $"Pflegebericht für {patient.VollerName} gespeichert ({DateTime.Now:HH:mm} Uhr).";
    }

    #endregion
    #region Blanko-Start: Testdaten gegen echte Daten tauschen

    // Testpatienten entfernen; dienstplanLeeren: auch die Dienstplanung leeren.
    // Mitarbeiter und Touren bleiben erhalten.
    private void BlankoStartAusfuehren(bool dienstplanLeeren)
    {
        // Stops when the current state cannot be saved, so nothing is removed from unsaved data.
        if (!Speichern(meldung: false, handy: false)) return; // aktuellen Stand sichern, bevor etwas entfernt wird
        string sicherung;
        BlankoStart.Ergebnis ergebnis;
        try
        {
            // The backup is made before any removal. If it fails, the method returns with all data
            // untouched.
            sicherung = BlankoStart.SicherungAnlegen();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Die Sicherung vor dem Blanko-Start konnte nicht angelegt werden – es wurde nichts entfernt.\n\n" + ex.Message,
                "Blanko-Start", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ergebnis = BlankoStart.Ausfuehren(_daten, dienstplanLeeren);
        ergebnis.Sicherung = sicherung;
        _aenderungen.Start(_daten); // die Testdaten gehen nicht als Änderungen an die anderen

        // Rebinds list, combos and hints to the reduced data before saving it.
        Verbinden();
        Speichern(meldung: false);
        StatusText.Text = $"Blanko-Start: {ergebnis.Patienten} Testpatienten entfernt – Mitarbeiter und Touren sind geblieben.";
        MessageBox.Show(this, ergebnis.Zusammenfassung()
            + "\n\nDie Handys bekommen beim nächsten Abgleich (in wenigen Sekunden) ihre Dienste ohne Patienten.\n"
            + "Neue Patienten legst du oben mit „Neuer Patient“ an.",
            "Blanko-Start", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    #endregion
    #region Einstellungen, Druck und Dokumentenvorschau

    private void Einstellungen_Click(object sender, RoutedEventArgs e)
    {
        TabellenUebernehmen();
        // Settings open only for leadership. Edits are committed even before the rights check.
        if (!Sitzung.IstLeitung) return;
        var fenster = new EinstellungenFenster(_daten)
        {
            Owner = this,
            MehrplatzOeffnen = VerbundFensterOeffnen
        };
        if (fenster.ShowDialog() != true) return;

        // A test-data reload or Blanko-Start is refused while multi-PC is active, and only a
        // message is shown.
        if (fenster.TestdatenNeuLaden && Verbund.Aktiv != null)
        {
            MessageBox.Show(this, "Im Mehrplatz können die Testdaten nicht neu geladen werden – das würde die Daten aller Büro-PCs ersetzen.\n\nDafür zuerst den Mehrplatz auf diesem PC ausschalten (Einstellungen → Mehrplatz).",
                "Testdaten", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (fenster.BlankoStarten && Verbund.Aktiv != null)
        {
            MessageBox.Show(this, "Im Mehrplatz ist der Blanko-Start gesperrt – er würde die Patienten auf allen Büro-PCs entfernen.\n\nDafür zuerst den Mehrplatz auf diesem PC ausschalten (Einstellungen → Mehrplatz).",
                "Blanko-Start", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (fenster.BlankoStarten)
        {
            BlankoStartAusfuehren(fenster.BlankoDienstplanLeeren);
        }
        else if (fenster.TestdatenNeuLaden)
        {
            // Replaces the whole data object. Verbinden must rebind, because the list and views
            // still point to the old collections.
            _daten = Beispieldaten.Erzeugen();
            _aenderungen.Start(_daten); // frisch erzeugte Daten – nichts ist geändert
            Verbinden();
            Speichern(meldung: false);
            StatusText.Text = "Die Testdaten wurden neu geladen.";
        }
        else
        {
            // Der Name der Einrichtung kann sich geändert haben – Anzeige und Fenstertitel nachziehen.
            EinrichtungText.Text = $"{_daten.Einrichtung.Name} · angemeldet: {Sitzung.Name} ({Sitzung.Rolle})";
            Title = "PflegeApp – " + _daten.Einrichtung.Name;
            // Other settings changes end with a save that shows a status message.
            Speichern(meldung: true);
        }
        UebersichtFallsOffen();
    }

    private void DruckKnopf_Click(object sender, RoutedEventArgs e)
    {
        // Opens the print menu below the button on a normal click, instead of only by right-click.
        if (DruckKnopf.ContextMenu == null) return;
        DruckKnopf.ContextMenu.PlacementTarget = DruckKnopf;
        DruckKnopf.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        DruckKnopf.ContextMenu.IsOpen = true;
    }

    private void DruckMenue_Click(object sender, RoutedEventArgs e)
    {
        // The element's Tag names the document type passed to DruckeDokument.
        if (sender is FrameworkElement elem && elem.Tag is string art) DruckeDokument(art);
    }

    // Druckknopf in einem Reiter der Akte: druckt nur diesen Bereich.
    private void BereichDrucken_Click(object sender, RoutedEventArgs e)
    {
        // Commits and saves before printing, so the printout matches the file. A Tag that is not
        // an AkteBereich name prints nothing.
        TabellenUebernehmen();
        Speichern(meldung: false);
        var patient = Aktuell;
        if (!PatientGewaehlt(patient)) return;
        if (sender is FrameworkElement elem && elem.Tag is string art
            && Enum.TryParse(art, out AkteBereich bereich))
        {
            Vorschau(Vorlagen.Akte(patient!, bereich), Vorlagen.BereichName(bereich), patient);
        }
    }

    // Dokumente mit Gesundheitsdaten – nur mit dem Recht, diese zu sehen.
    private static readonly string[] GesundheitsDokumente =
        { "Akte", "Notfallblatt", "Medikamentenplan", "Uebergabe", "Leistungsnachweis" };

    /// <summary>
    /// The rights check comes first: without health rights, the documents in GesundheitsDokumente
    /// are refused. Patient documents need a selected patient.
    /// </summary>
    private void DruckeDokument(string art)
    {
        TabellenUebernehmen();
        var patient = Aktuell;
        if (!Sitzung.SiehtGesundheitsdaten && Array.Exists(GesundheitsDokumente, d => d == art))
        {
            MessageBox.Show(this, "Dafür fehlt die Berechtigung (Gesundheitsdaten).", "Drucken",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        switch (art)
        {
            case "Uebersicht":
                TabellenUebernehmen();
                Vorschau(Vorlagen.PdlUebersicht(Dienste.Uebersicht.Berechnen(_daten, DateTime.Now,
                    Sitzung.SiehtGesundheitsdaten, Sitzung.DarfAbrechnung, Sitzung.Name)), "PDL-Übersicht");
                break;
            case "Leistungsnachweis":
                if (!PatientGewaehlt(patient)) break;
                // The current month runs from its first day up to, not including, the first of the
                // next month. Example: on 15 March that is 1 March ≤ date < 1 April.
                var monat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                var eintraege = _daten.Durchfuehrungen
                    .Where(d => d.PatientId == patient!.Id && d.Datum >= monat && d.Datum < monat.AddMonths(1))
                    .OrderBy(d => d.Datum).ThenBy(d => d.Beginn).ToList();
                // With no entries for the month, the document is built from an empty group list.
                var gruppen = new List<(Patient, List<Durchfuehrung>)>();
                if (eintraege.Count > 0) gruppen.Add((patient!, eintraege));
                Vorschau(Vorlagen.Leistungsnachweise(gruppen, monat, _daten.Einrichtung), $"Leistungsnachweis {monat:MMMM yyyy}", patient);
                break;
            case "Uebergabe":
                AktualisiereHinweise();
                // The handover covers the last 24 hours, with freshly computed hints.
                Vorschau(Vorlagen.Uebergabe(_daten, _hinweise, DateTime.Now.AddHours(-24)), "Übergabe");
                break;
            case "DienstplanWoche":
                Vorschau(Vorlagen.DienstplanWoche(_daten, DateTime.Today), "Dienstplan diese Woche");
                break;
            case "Aufgaben":
                // Lists all open tasks in landscape, not only this user's.
                Vorschau(Vorlagen.Aufgabenliste(_daten, "Offene Aufgaben",
                    Buero.OffeneAufgaben(_daten).Select(t => Buero.Zeile(_daten, t, DateTime.Today))), "Offene Aufgaben", null, querformat: true);
                break;
            case "Touren":
                Vorschau(Vorlagen.Tourenliste(_daten,
                    _daten.Dienstplanung.Touren.Where(t => t.Aktiv)
                        .OrderBy(t => DienstplanEinstellungen.LageReihenfolge(t.Lage)).ThenBy(t => t.Kuerzel.Length).ThenBy(t => t.Kuerzel).ToList()), "Touren");
                break;
            case "DienstplanMonat":
                Vorschau(Vorlagen.DienstplanMonat(_daten, DateTime.Today), $"Dienstplan {DateTime.Today:MMMM yyyy}", null, querformat: true);
                break;
            case "Zugriffsprotokoll":
                // The access log is for leadership only.
                if (!Sitzung.IstLeitung)
                {
                    MessageBox.Show(this, "Das Zugriffsprotokoll darf nur die Leitung ansehen.", "Drucken", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                }
                Vorschau(Vorlagen.Zugriffsprotokoll(_daten.Zugriffsprotokoll), "Zugriffsprotokoll");
                break;
            case "Akte":
                if (!PatientGewaehlt(patient)) break;
                Vorschau(Vorlagen.Akte(patient!, AkteBereich.Alles), "Patientenakte", patient);
                break;
            case "Notfallblatt":
                if (!PatientGewaehlt(patient)) break;
                Vorschau(Vorlagen.Notfallblatt(patient!), "Notfallblatt", patient);
                break;
            case "Medikamentenplan":
                if (!PatientGewaehlt(patient)) break;
                Vorschau(Vorlagen.Medikamentenplan(patient!), "Medikamentenplan", patient);
                break;
            case "TourMorgen":
            case "TourHeute":
                // "TourMorgen" plans tomorrow and "TourHeute" plans today.
                var tag = DateTime.Today.AddDays(art == "TourMorgen" ? 1 : 0);
                Vorschau(Vorlagen.Tourenplan(tag, Tourenplaner.Plane(_daten, tag)), $"Tourenplan {tag:dd.MM.yyyy}");
                break;
            case "Patientenliste":
                // Prints exactly what the list shows, with its filter and sort, plus a description
                // of the filter.
                var anzeige = _ansicht == null ? new List<Patient>() : _ansicht.Cast<Patient>().ToList();
                Vorschau(Vorlagen.Patientenliste(anzeige, FilterBeschreibung()), "Patientenliste");
                break;
            case "Hinweise":
                AktualisiereHinweise();
                Vorschau(Vorlagen.Hinweisliste(_hinweise), "Hinweise / Prüfliste");
                break;
            case "Aufnahmebogen":
                Vorschau(Vorlagen.AufnahmebogenLeer(), "Aufnahmebogen (leer)");
                break;
            case "Druckprotokoll":
                Vorschau(Vorlagen.Druckprotokoll(_daten.Druckprotokoll), "Druckprotokoll");
                break;
        }
    }

    /// <summary>
    /// Shows a hint and returns false when no patient is selected.
    /// </summary>
    private bool PatientGewaehlt(Patient? patient)
    {
        if (patient != null) return true;
        MessageBox.Show(this, "Bitte zuerst links einen Patienten auswählen.", "Drucken", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>
    /// Opens the print preview modally with a save callback. The patient is passed for
    /// patient-based documents and is null otherwise.
    /// </summary>
    private void Vorschau(System.Windows.Documents.FlowDocument dokument, string name, Patient? patient = null, bool querformat = false)
    {
        new DruckVorschauFenster(dokument, name, patient, _daten, () => Speichern(meldung: false), querformat)
        { Owner = this }.ShowDialog();
    }
    #endregion
}
