/*
 * Drives the shared multi-PC mode through the static Verbund.Aktiv instance. When it is null, the
 * "off" panel offers switching on or joining with a code. Otherwise the "on" panel shows the sync
 * status, who is online, the PC table and the rename field. Long handlers save local data through
 * the injected _speichern, lock the window with Beschaeftigt around their awaits, and end by
 * rebuilding the panels with Anzeigen. A four-second DispatcherTimer refreshes only the online
 * list, and starting or stopping the background sync is left to the owner through _starten and
 * _anhalten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>
/// Mehrplatz-Büro einschalten/anschließen, Codes erzeugen, PCs verwalten
/// (Name ändern, sperren, Änderungs-Protokoll).
/// NeuStarten=true, wenn der PC an ein anderes Büro angeschlossen wurde.
/// </summary>
public partial class VerbundFenster : Window
{
    private readonly Datenbestand _daten;
    /// <summary>
    /// Save callback supplied by the owner; its bool result is ignored everywhere in this window.
    /// </summary>
    private readonly Func<bool> _speichern;
    /// <summary>
    /// Receives the freshly created VerbundZustand right after it has been written to disk in
    /// Einschalten_Click.
    /// </summary>
    private readonly Action<VerbundZustand> _starten;
    private readonly Action _anhalten;
    private readonly System.Windows.Threading.DispatcherTimer _uhr;
    /// <summary>
    /// Re-entry guard checked by Einschalten, JetztAbgleichen and Einladen; the other handlers rely
    /// on IsEnabled=false from Beschaeftigt to block clicks.
    /// </summary>
    private bool _beschaeftigt;

    /// <summary>
    /// Set only after a successful join in Anschliessen_Click, just before a new process is
    /// started; the owner reads it after the window has closed.
    /// </summary>
    public bool NeuStarten { get; private set; }

    public VerbundFenster(Datenbestand daten, Func<bool> speichern, Action<VerbundZustand> starten, Action anhalten)
    {
        InitializeComponent();
        _daten = daten;
        _speichern = speichern;
        _starten = starten;
        _anhalten = anhalten;
        // Prefill only; Einschalten_Click falls back to the machine name again if the field is
        // left blank.
        PcNameFeld.Text = Environment.MachineName;
        Anzeigen();
        // The tick calls OnlineAnzeigen, not Anzeigen, so the status box and the PC table change
        // only after an action or a refresh click.
        _uhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        _uhr.Tick += (_, _) => OnlineAnzeigen();
        _uhr.Start();
        // Stopping on Closed keeps the timer from firing against a window that is gone.
        Closed += (_, _) => _uhr.Stop();
        // The PC table needs a server round trip, so it is loaded asynchronously once the window
        // is shown, and only when the shared mode is on.
        Loaded += async (_, _) => { if (Verbund.Aktiv != null) await PcsLaden(); };
    }

    /// <summary>
    /// A null text is shown as empty; the colour comes from the window's resources "Rot" or
    /// "TextGrau".
    /// </summary>
    private void Status(string text, bool fehler = false)
    {
        StatusText.Text = text ?? "";
        StatusText.Foreground = (Brush)FindResource(fehler ? "Rot" : "TextGrau");
    }

    /// <summary>
    /// Disabling the whole window also disables the close button until the awaited call has
    /// finished.
    /// </summary>
    private void Beschaeftigt(bool ja)
    {
        _beschaeftigt = ja;
        Fortschritt.Visibility = ja ? Visibility.Visible : Visibility.Collapsed;
        IsEnabled = !ja;
    }

    /// <summary>
    /// Rebuilds both panels from Verbund.Aktiv. The switch-on, invite and block buttons are enabled
    /// only for Sitzung.IstLeitung, and the server line depends on whether a BueroSchluessel is set
    /// under the mobile settings.
    /// </summary>
    private void Anzeigen()
    {
        Verbund? v = Verbund.Aktiv;
        bool aktiv = v != null;
        AusBereich.Visibility = aktiv ? Visibility.Collapsed : Visibility.Visible;
        AnBereich.Visibility = aktiv ? Visibility.Visible : Visibility.Collapsed;
        bool leitung = Sitzung.IstLeitung;
        EinschaltenKnopf.IsEnabled = leitung;
        EinladenKnopf.IsEnabled = leitung;
        SperrenKnopf.IsEnabled = leitung;
        HandyEinstellungen h = _daten.Handy;
        ServerText.Text = string.IsNullOrWhiteSpace(h.BueroSchluessel)
            ? "Es ist noch kein Server eingerichtet. Bitte zuerst unter „Handys“ den Server "
              + "einrichten (dieselbe Adresse gilt für den Mehrplatz)."
            : "Server: " + h.Server + (leitung ? "" : " · Einschalten darf nur die Leitung.");

        // In the off state the on-panel fields keep whatever they last showed.
        if (!aktiv) return;
        VerbundZustand z = v!.Zustand;
        UmbenennenFeld.Text = z.PcName;
        // A blocked PC takes precedence over a connection error in the headline.
        ZustandText.Text = v.Gesperrt
            ? "Dieser PC ist nicht mehr angemeldet (gesperrt?)."
            : v.Fehler != null ? "Mehrplatz ist eingeschaltet – im Moment keine Verbindung."
              : "Mehrplatz ist eingeschaltet.";
        // Either warning case gets the orange border with a light orange background; otherwise the
        // border is green on light green.
        bool warnung = v.Fehler != null || v.Gesperrt;
        ZustandRahmen.Background = new SolidColorBrush(warnung
            ? System.Windows.Media.Color.FromRgb(253, 243, 231)
            : System.Windows.Media.Color.FromRgb(232, 245, 238));
        ZustandRahmen.BorderBrush = (Brush)FindResource(warnung ? "Orange" : "Gruen");
        string letztes = v.LetzterErfolg.HasValue
            ? $"zuletzt abgeglichen um {v.LetzterErfolg.Value:HH:mm:ss} Uhr"
            : "noch nicht abgeglichen";
        // Example: PcName "Empfang", last success at 14:03:12, two waiting changes and no error
        // gives "Dieser PC: Empfang · Server: … · zuletzt abgeglichen um 14:03:12 Uhr · 2
        // Änderung(en) anderer warten, bis dieses Fenster zu ist".
        ZustandDetail.Text = $"Dieser PC: {z.PcName} · Server: {z.Server} · {letztes}" +
            (v.Wartend > 0 ? $" · {v.Wartend} Änderung(en) anderer warten, bis dieses Fenster zu ist" : "") +
            (v.Fehler != null ? " · " + v.Fehler : "");
        OnlineAnzeigen();
    }

    private void OnlineAnzeigen()
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null) return;
        // Sorting descending on the bool puts this PC first, and the rest follow by name. Example:
        // Name "Anna", Pc "Empfang", Ich true gives the header "Anna · Empfang (dieser PC)". Blank
        // role or view parts are dropped from the second line, so "Pflege" alone shows with no
        // separator.
        OnlineListe.ItemsSource = v.Anwesende
            .OrderByDescending(p => p.Ich).ThenBy(p => p.Name)
            .Select(p => new
            {
                Kopf = (string.IsNullOrWhiteSpace(p.Name) ? "(noch nicht angemeldet)" : p.Name)
                    + (string.IsNullOrWhiteSpace(p.Pc) ? "" : " · " + p.Pc)
                    + (p.Ich ? " (dieser PC)" : ""),
                Zeile2 = string.Join(" · ", new[] { p.Rolle, AnsichtText(p) }
                    .Where(t => !string.IsNullOrWhiteSpace(t))),
            })
            .ToList();
    }

    private string AnsichtText(VerbundPerson p)
    {
        // The patient's display name is looked up in the local data. If the id is not found there,
        // the code falls back to the plain Ansicht text, or to an empty string that OnlineAnzeigen
        // filters out.
        if (p.PatientId.HasValue)
        {
            Patient? akte = _daten.Patienten.FirstOrDefault(x => x.Id == p.PatientId.Value);
            if (akte != null) return "hat die Akte " + akte.Anzeigename + " offen";
        }
        return string.IsNullOrWhiteSpace(p.Ansicht) ? "" : "ist in: " + p.Ansicht;
    }

    private async void Einschalten_Click(object sender, RoutedEventArgs e)
    {
        if (_beschaeftigt) return;
        HandyEinstellungen h = _daten.Handy;
        if (string.IsNullOrWhiteSpace(h.BueroSchluessel))
        {
            Status("Bitte zuerst unter „Handys“ den Server einrichten.", true);
            return;
        }
        // A blank field falls back to the machine name; any other input is trimmed.
        string pcName = string.IsNullOrWhiteSpace(PcNameFeld.Text)
            ? Environment.MachineName : PcNameFeld.Text.Trim();
        if (MessageBox.Show(this,
            "Jetzt alle Daten verschlüsselt auf den Server laden und den Mehrplatz einschalten?\n\n" +
            "Danach können weitere PCs mit einem Code dazukommen. Das kann bei vielen Daten ein " +
            "paar Minuten dauern.",
            "Mehrplatz einschalten", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return;

        // Saving first means Einschalten works on the current local data.
        _speichern?.Invoke();
        Beschaeftigt(true);
        // Progress<T> created on the UI thread posts each report back to it, so Status can safely
        // update the text block.
        var fortschritt = new Progress<string>(t => Status(t));
        try
        {
            VerbundZustand z = await VerbundEinrichtung.Einschalten(
                _daten, Sitzung.Datei, Sitzung.Schluessel, h.Server, h.BueroSchluessel, pcName,
                wer: () => Sitzung.Name,
                VerbundEinrichtung.HttpFabrik(h.Server), fortschritt);
            // The new state is persisted with the session key before the owner starts the sync
            // with it.
            Verbund.ZustandSchreiben(Verbund.ZustandDatei, Sitzung.Schluessel, z);
            _starten?.Invoke(z);
            Status("Mehrplatz ist eingeschaltet. Jetzt am nächsten PC den Code eingeben.");
        }
        catch (Exception ex) { Status(ex.Message, true); }
        finally { Beschaeftigt(false); }
        // Runs after finally even on failure, so the panels always match whatever Verbund.Aktiv is
        // now.
        Anzeigen();
        if (Verbund.Aktiv != null) await PcsLaden();
    }

    private void Anschliessen_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "Die Daten auf diesem PC werden durch die gemeinsamen Büro-Daten ersetzt " +
            "(eine Kopie bleibt im Datenordner).\n\nWeiter?",
            "Mit Büro verbinden", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Joining has no leadership check; the dialog gets true and the currently configured
        // server.
        var fenster = new AnschliessenFenster(true, _daten.Handy.Server) { Owner = this };
        if (fenster.ShowDialog() != true) return;

        // After the join succeeds, DatenSpeicher.Gesperrt is set and Verbund.Anhalten runs before
        // the restart message appears.
        DatenSpeicher.Gesperrt = true;
        Verbund.Anhalten();
        MessageBox.Show(this, fenster.Ergebnis
            + "\n\nDie PflegeApp startet jetzt neu. Bitte mit dem eigenen Benutzernamen anmelden.",
            "Verbunden", MessageBoxButton.OK, MessageBoxImage.Information);
        NeuStarten = true;
        // Starts a new instance of the current executable; any failure to launch is ignored, and
        // NeuStarten is already true either way.
        try
        {
            string? exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe)) System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch (Exception) { }
        Close();
    }

    private async void JetztAbgleichen_Click(object sender, RoutedEventArgs e)
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null || _beschaeftigt) return;
        _speichern?.Invoke();
        Beschaeftigt(true);
        try
        {
            // A null result is reported as a sync that is already running.
            VerbundRunde? ergebnis = await v.Abgleichen(true);
            // Example: 3 uploaded, 5 fetched and nothing waiting gives "Abgeglichen: 3
            // hochgeladen, 5 geholt."
            Status(ergebnis == null
                ? "Der Abgleich läuft gerade schon – gleich noch einmal versuchen."
                : $"Abgeglichen: {ergebnis.Hochgeladen} hochgeladen, {ergebnis.Geholt} geholt" +
                  (v.Wartend > 0 ? $", {v.Wartend} werden nach dem Schließen dieses Fensters übernommen." : "."));
        }
        catch (Exception ex) { Status(ex.Message, true); }
        finally { Beschaeftigt(false); }
        Anzeigen();
    }

    private async void Einladen_Click(object sender, RoutedEventArgs e)
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null || _beschaeftigt) return;
        Beschaeftigt(true);
        try
        {
            (string code, DateTime bis) = await v.Einladen(_daten.Einrichtung?.Name ?? "", 60);
            CodeText.Text = code;
            CodeHinweis.Text = $"Gilt bis {bis:HH:mm} Uhr und nur einmal. Am neuen PC eingeben. " +
                "Den Code bitte nicht per E-Mail schicken – ablesen oder abtippen " +
                "(wer den Code hat, bekommt alle Daten).";
            // The box stays visible until the code is withdrawn; a new code simply overwrites the
            // text.
            CodeRahmen.Visibility = Visibility.Visible;
            Status("Code erzeugt.");
        }
        catch (Exception ex) { Status(ex.Message, true); }
        finally { Beschaeftigt(false); }
    }

    private async void EinladungZurueck_Click(object sender, RoutedEventArgs e)
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null) return;
        try
        {
            // There is no busy guard here, and the box is hidden only if the server call succeeds.
            await v.EinladungZurueck();
            CodeRahmen.Visibility = Visibility.Collapsed;
            Status("Der Code gilt nicht mehr.");
        }
        catch (Exception ex) { Status(ex.Message, true); }
    }

    private async void PcsLaden_Click(object sender, RoutedEventArgs e) => await PcsLaden();

    private async Task PcsLaden()
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null) return;
        try
        {
            var liste = await v.PcsLesen();
            // Online state is found by matching each PcId against the current presence list.
            var online = new HashSet<string>(v.Anwesende.Select(p => p.PcId));
            // A blocked PC shows "gesperrt" even when it is online, and an active offline PC shows
            // an empty state. Missing dates become empty cells, and this PC's row gets " – dieser
            // PC" appended to its name.
            PcTabelle.ItemsSource = liste
                .Select(x => new PcZeile
                {
                    PcId = x.Pc.PcId,
                    Name = (string.IsNullOrWhiteSpace(x.Name) ? "(ohne Namen)" : x.Name)
                           + (x.Pc.Ich ? " – dieser PC" : ""),
                    Zuletzt = x.Pc.Zuletzt?.ToString("dd.MM.yyyy HH:mm") ?? "",
                    Angelegt = x.Pc.Angelegt?.ToString("dd.MM.yyyy") ?? "",
                    Zustand = !x.Pc.Aktiv ? "gesperrt" : online.Contains(x.Pc.PcId) ? "online" : "",
                    Ich = x.Pc.Ich,
                    Aktiv = x.Pc.Aktiv
                })
                .ToList();
        }
        catch (Exception ex) { Status(ex.Message, true); }
    }

    private async void PcSperren_Click(object sender, RoutedEventArgs e)
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null || PcTabelle.SelectedItem is not PcZeile zeile) return;
        // This PC's own row is refused with a hint, and an already blocked row is ignored
        // silently.
        if (zeile.Ich)
        {
            Status("Das ist dieser PC. Zum Ausschalten unten „Mehrplatz auf diesem PC ausschalten“ nehmen.", true);
            return;
        }
        if (!zeile.Aktiv) return;
        if (MessageBox.Show(this,
            $"PC „{zeile.Name}“ sperren? Er bekommt danach keine Daten mehr und kann nichts mehr ändern.",
            "PC sperren", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The audit entry and the table reload happen only after the server has accepted the
            // block.
            await v.PcSperren(zeile.PcId);
            Sitzung.Protokoll(_daten, "Mehrplatz: PC gesperrt – " + zeile.Name);
            Status($"„{zeile.Name}“ ist gesperrt.");
            await PcsLaden();
        }
        catch (Exception ex) { Status(ex.Message, true); }
    }

    private async void Umbenennen_Click(object sender, RoutedEventArgs e)
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null || string.IsNullOrWhiteSpace(UmbenennenFeld.Text)) return;
        try
        {
            // The table is reloaded first, then Anzeigen refreshes the name field and status line
            // from the current Verbund state.
            await v.PcUmbenennen(UmbenennenFeld.Text.Trim());
            Status("Name geändert.");
            await PcsLaden();
            Anzeigen();
        }
        catch (Exception ex) { Status(ex.Message, true); }
    }

    private void Protokoll_Click(object sender, RoutedEventArgs e)
    {
        new AenderungenFenster(_daten) { Owner = this }.ShowDialog();
    }

    private async void Ausschalten_Click(object sender, RoutedEventArgs e)
    {
        Verbund? v = Verbund.Aktiv;
        if (v == null) return;
        if (MessageBox.Show(this,
            "Mehrplatz auf diesem PC ausschalten?\n\n" +
            "Die Daten bleiben auf diesem PC, aber er bekommt keine Änderungen der anderen " +
            "mehr und schickt keine mehr. Später wieder dazukommen: mit einem neuen Code (die " +
            "Daten werden dann ersetzt).",
            "Mehrplatz ausschalten", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        // Order matters here: save, one last sync whose errors are swallowed, then
        // SperrenFreigeben. The steps after the try run only if SperrenFreigeben completes.
        Beschaeftigt(true);
        try
        {
            _speichern?.Invoke();
            try { await v.Abgleichen(true); } catch (Exception) { }   // letzte eigene Änderungen raus
            await v.SperrenFreigeben();
        }
        finally { Beschaeftigt(false); }
        // The owner stops the sync before the stored state is deleted and the switch-off is
        // logged.
        _anhalten?.Invoke();
        Verbund.ZustandLoeschen();
        Sitzung.Protokoll(_daten, "Mehrplatz auf diesem PC ausgeschaltet");
        Status("Mehrplatz ist auf diesem PC aus.");
        Anzeigen();
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Eine Zeile der PC-Tabelle (bewusst nicht dynamic).</summary>
    public sealed class PcZeile
    {
        /// <summary>
        /// PcId is what PcSperren_Click sends to the server. Ich and Aktiv are not shown as columns
        /// but decide whether a row may be blocked.
        /// </summary>
        public string PcId { get; set; } = "";
        public string Name { get; set; } = "";
        public string Zuletzt { get; set; } = "";
        public string Angelegt { get; set; } = "";
        public string Zustand { get; set; } = "";
        public bool Ich { get; set; }
        public bool Aktiv { get; set; }
    }
}
