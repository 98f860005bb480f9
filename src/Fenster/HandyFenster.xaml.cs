/*
 * Edits the phone sync settings inside the shared Datenbestand, manages each employee's phone
 * login through HandyAbgleich, starts a sync, and turns phone reports into entries in the staff,
 * patient and roster data. Every action changes _daten in memory and then calls the save delegate
 * passed in by the owner. Geaendert tells the owner afterwards whether anything changed. _laden
 * keeps the change handlers quiet while the constructor fills the controls. _beschaeftigt disables
 * the buttons and blocks closing while a server call is awaited. The _code fields keep the last
 * created login code so its slip can still be printed after the selection moves.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>Einstellungen der App für Mitarbeiter-Handys – der Abgleich mit dem Server.</summary>
public partial class HandyFenster : Window
{
    /// <summary>
    /// The shared data set; every change made here is written directly into it.
    /// </summary>
    private readonly Datenbestand _daten;
    /// <summary>
    /// Save callback supplied by the owner; its result is never checked here.
    /// </summary>
    private readonly Func<bool> _speichern;
    /// <summary>
    /// True only while the constructor fills the controls, because setting ItemsSource,
    /// SelectedIndex and IsChecked raises the Changed handlers, which must not write back or set
    /// Geaendert.
    /// </summary>
    private bool _laden;
    /// <summary>
    /// Set through Beschaeftigt while an awaited server call runs; it disables all buttons and
    /// cancels closing.
    /// </summary>
    private bool _beschaeftigt;

    // Anmeldecode, der gerade angezeigt wird
    private string? _code, _codeName, _codeBenutzer;

    /// <summary>
    /// Read by the owner after the window closes; set by settings changes, login actions, syncs
    /// that report changes, and finished reports.
    /// </summary>
    public bool Geaendert { get; private set; }

    public HandyFenster(Datenbestand daten, Func<bool> speichern)
    {
        InitializeComponent();
        _daten = daten;
        // A missing save callback is replaced by one that does nothing, so later calls need no
        // null check.
        _speichern = speichern ?? (() => true);
        _laden = true;

        var h = _daten.Handy;
        ServerFeld.Text = h.Server;
        SchluesselFeld.Password = h.BueroSchluessel ?? "";

        // Entry i shows i+1 days, so the index is days minus one; a stored value of 0 selects
        // entry 0 and 9 selects entry 6 because of the clamp.
        TageAuswahl.ItemsSource = Enumerable.Range(1, 7).Select(t => t == 1 ? "1 Tag (nur heute)" : $"{t} Tage").ToList();
        TageAuswahl.SelectedIndex = Math.Clamp(h.TageVoraus, 1, 7) - 1;

        MinutenAuswahl.ItemsSource = new[] { "5 Minuten", "10 Minuten", "15 Minuten", "30 Minuten", "60 Minuten" };
        // A stored minute value that is not in the list, such as 20, gives -1 and falls back to
        // entry 1, which is 10 minutes.
        int mi = Array.IndexOf([5, 10, 15, 30, 60], h.Minuten);
        MinutenAuswahl.SelectedIndex = mi >= 0 ? mi : 1;

        AutomatischBox.IsChecked = h.Automatisch;
        MedikamenteBox.IsChecked = h.Medikamente;
        AkteBox.IsChecked = h.Akte;

        // Loading ends before the status texts are set, because those texts raise no handlers.
        _laden = false;
        VerbindungText.Text = h.IstEingerichtet ? ""
            : "Noch nicht eingerichtet: Büro-Schlüssel eintragen und „Verbindung prüfen“ klicken.";
        VerbindungText.Foreground = HinweisFarben.Orange;

        PersonenAktualisieren();
        MeldungenAktualisieren();
        LetztenAbgleichZeigen();
    }

    // ---- Personenliste ----

    private void PersonenAktualisieren(Guid? auswahl = null)
    {
        // The selection is kept by Id because each refresh creates new HandyZeile objects, so the
        // old SelectedItem would never match; Guid.Empty leaves no row selected.
        var gewaehlt = auswahl ?? (PersonenListe.SelectedItem as HandyZeile)?.Person.Id ?? Guid.Empty;
        // Keeps named employees who are active or still hold a login, lists login holders first
        // and then sorts by name; ZugangVon is asked up to three times per person.
        var zeilen = _daten.Mitarbeiter
            .Where(m => !string.IsNullOrWhiteSpace(m.Name)
                        && (m.Aktiv || HandyAbgleich.ZugangVon(_daten, m) != null))   // ausgeschiedene mit Zugang nicht verschwinden
            .OrderBy(m => HandyAbgleich.ZugangVon(_daten, m) == null ? 1 : 0)          // mit Zugang ganz oben
            .ThenBy(m => m.Name)
            .Select(m => new HandyZeile { Person = m, Zugang = HandyAbgleich.ZugangVon(_daten, m) })
            .ToList();
        PersonenListe.ItemsSource = zeilen;
        // If the remembered person is no longer in the list, FirstOrDefault gives null and the
        // selection is cleared.
        PersonenListe.SelectedItem = zeilen.FirstOrDefault(z => z.Person.Id == gewaehlt);
        KnoepfeAktualisieren();
    }

    // ---- Meldungsliste ----

    private void MeldungenAktualisieren()
    {
        // When the box is unchecked only open reports are listed; otherwise open reports come
        // first, and each group is sorted newest first.
        bool alle = ErledigteBox.IsChecked == true;
        var liste = _daten.Handy.Meldungen
            .Where(m => alle || !m.Erledigt)
            .OrderBy(m => m.Erledigt ? 1 : 0)
            .ThenByDescending(m => m.Eingang)
            .ToList();
        MeldungsListe.ItemsSource = liste;
        KeineMeldungText.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        KnoepfeAktualisieren();
    }

    private void LetztenAbgleichZeigen()
    {
        var h = _daten.Handy;
        // Without a recorded sync, the line stays grey and the last result is not shown.
        if (!h.LetzterAbgleich.HasValue)
        {
            LetzterText.Text = "Noch kein Abgleich.";
            LetzterText.Foreground = HinweisFarben.Grau;
            return;
        }
        LetzterText.Text = $"Letzter Abgleich: {h.LetzterAbgleich:dd.MM.yyyy HH:mm} Uhr – {h.LetztesErgebnis}";
        LetzterText.Foreground = h.LetzterFehler ? HinweisFarben.Rot : HinweisFarben.Dunkelgruen;
    }

    /// <summary>
    /// Rebuilds every button state from the two selected rows and the busy flag; call it after any
    /// change to selection, data or busy state.
    /// </summary>
    private void KnoepfeAktualisieren()
    {
        var zeile = PersonenListe.SelectedItem as HandyZeile;
        bool frei = !_beschaeftigt;
        // A code can be created only for an active person, including one who already has a login,
        // where it replaces the old one; blocking and deleting need an existing login.
        CodeKnopf.IsEnabled = frei && zeile != null && zeile.Person.Aktiv;
        SperrenKnopf.IsEnabled = frei && zeile?.Zugang != null;
        // For a blocked login the button stays enabled as "Entsperren", but its click only
        // explains that unblocking is not possible.
        SperrenKnopf.Content = zeile?.Zugang?.Gesperrt == true ? "Entsperren" : "Sperren";
        LoeschenKnopf.IsEnabled = frei && zeile?.Zugang != null;
        AbgleichKnopf.IsEnabled = frei;
        PruefenKnopf.IsEnabled = frei;

        var meldung = MeldungsListe.SelectedItem as HandyMeldung;
        // The pattern is false for null, so with nothing selected all report buttons are off; each
        // action button also needs the matching Art and, where stated, a patient or a Zurueck
        // value of false.
        bool offen = meldung is { Erledigt: false };
        KrankKnopf.IsEnabled = offen && meldung?.Art == "krank";
        BerichtKnopf.IsEnabled = offen && meldung?.Art == "notiz" && meldung.PatientId != Guid.Empty;
        AbwesenheitKnopf.IsEnabled = offen && meldung?.Art == "ausfall" && meldung.PatientId != Guid.Empty;
        WunschKnopf.IsEnabled = offen && meldung?.Art == "wunschfrei" && meldung.Zurueck == false;
        WunschAblehnenKnopf.IsEnabled = offen && meldung?.Art == "wunschfrei" && meldung.Zurueck == false;
        ErledigtKnopf.IsEnabled = offen;
    }

    /// <summary>
    /// Mouse.OverrideCursor sets the wait cursor for the whole application and null restores it; a
    /// null text leaves the status line unchanged.
    /// </summary>
    private void Beschaeftigt(bool ja, string? text = null)
    {
        _beschaeftigt = ja;
        Mouse.OverrideCursor = ja ? Cursors.Wait : null;
        if (text != null) StatusText.Text = text;
        KnoepfeAktualisieren();
    }

    private void Fehler(string titel, Exception ex)
    {
        // HandyFehler messages are shown as they are, while other exceptions get a prefix; the
        // message goes to both the status line and a message box.
        var meldung = ex is HandyFehler ? ex.Message : "Unerwarteter Fehler: " + ex.Message;
        StatusText.Text = titel + ": " + meldung;
        MessageBox.Show(this, meldung, titel, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    // ---- Einstellungen ----

    private void EinstellungenUebernehmen()
    {
        // Copies the server and key fields into the settings. Call it before any server use so
        // that what was typed counts, even if the field never lost focus.
        var h = _daten.Handy;
        var srv = (ServerFeld.Text ?? "").Trim();
        // An empty or blank address falls back to the default server address.
        h.Server = srv.Length == 0 ? HandyEinstellungen.StandardServer : srv;
        h.BueroSchluessel = (SchluesselFeld.Password ?? "").Trim();
    }

    private void Server_LostFocus(object sender, RoutedEventArgs e)
    {
        // PasswordChanged stores the key on every keystroke, while the server address is stored
        // only when its field loses focus.
        if (_laden) return;
        EinstellungenUebernehmen();
    }

    private void Schluessel_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_laden) return;
        EinstellungenUebernehmen();
    }

    /// <summary>
    /// A single handler for every combo box and check box, so it reads all of them again each time.
    /// </summary>
    private void Einstellung_Changed(object sender, RoutedEventArgs e)
    {
        if (_laden) return;
        var h = _daten.Handy;
        // With no day selected (index -1) this stores 1 day.
        h.TageVoraus = Math.Max(0, TageAuswahl.SelectedIndex) + 1;
        h.Automatisch = AutomatischBox.IsChecked == true;
        h.Medikamente = MedikamenteBox.IsChecked == true;
        h.Akte = AkteBox.IsChecked == true;
        int[] schritte = { 5, 10, 15, 30, 60 };
        // The index is clamped, so an empty minute selection stores 5 minutes.
        h.Minuten = schritte[Math.Clamp(MinutenAuswahl.SelectedIndex, 0, schritte.Length - 1)];
        Geaendert = true;
    }

    private async void VerbindungPruefen_Click(object sender, RoutedEventArgs e)
    {
        // The address is checked locally before any network traffic; an invalid address shows its
        // reason and never starts the busy state.
        EinstellungenUebernehmen();
        if (!HandyServer.AdresseOk(_daten.Handy.Server, out string melde))
        {
            VerbindungText.Text = melde;
            VerbindungText.Foreground = HinweisFarben.Rot;
            return;
        }

        Beschaeftigt(true, "Verbindung wird geprüft …");
        try
        {
            var server = HandyAbgleich.Server(_daten);
            // The ping works without the key, so a reachable server can be confirmed before the
            // key is entered.
            await server.Ping();                               // erst einmal prüfen, ob der Server antwortet
            if (string.IsNullOrWhiteSpace(_daten.Handy.BueroSchluessel))
            {
                VerbindungText.Text = "Server erreichbar ✓ – jetzt noch den Büro-Schlüssel eintragen.";
                VerbindungText.Foreground = HinweisFarben.Orange;
            }
            else
            {
                // The status call needs the key; a wrong key throws and lands in the catch.
                // Settings are saved only after this check succeeds.
                var (zugaenge, offen) = await server.Status();
                VerbindungText.Text = $"Verbunden ✓  Büro-Schlüssel stimmt. Auf dem Server: {zugaenge} Handy-Zugänge, {offen} neue Meldungen.";
                VerbindungText.Foreground = HinweisFarben.Dunkelgruen;
                _speichern();
            }
            StatusText.Text = "";
        }
        catch (Exception ex)
        {
            // Connection errors go to the connection line only, not to a message box.
            VerbindungText.Text = ex is HandyFehler ? ex.Message : "Fehler: " + ex.Message;
            VerbindungText.Foreground = HinweisFarben.Rot;
            StatusText.Text = "";
        }
        finally { Beschaeftigt(false); }
    }

    // ---- Personen: Code, Sperren, Löschen ----

    private void PersonenListe_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => KnoepfeAktualisieren();

    private void PersonenListe_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click creates a code only for people without a login, so a login is never
        // replaced by double-click.
        if (CodeKnopf.IsEnabled && PersonenListe.SelectedItem is HandyZeile { Zugang: null })
            CodeErstellen_Click(sender, e);
    }

    /// <summary>
    /// Takes the current field values and lets a server action go ahead only when the settings
    /// count as set up; otherwise it explains the problem and puts the focus on the key field.
    /// </summary>
    private bool BereitFuerServer()
    {
        EinstellungenUebernehmen();
        if (_daten.Handy.IstEingerichtet) return true;
        MessageBox.Show(this, "Bitte zuerst oben den Büro-Schlüssel eintragen und „Verbindung prüfen“ klicken.",
            "Handy-App", MessageBoxButton.OK, MessageBoxImage.Information);
        SchluesselFeld.Focus();
        return false;
    }

    private async void CodeErstellen_Click(object sender, RoutedEventArgs e)
    {
        if (PersonenListe.SelectedItem is not HandyZeile zeile || !BereitFuerServer()) return;

        // An existing login is replaced by a new code, so the user must confirm first.
        if (zeile.Zugang != null)
        {
            var r = MessageBox.Show(this,
                zeile.Person.Name + " hat schon einen Zugang (" + zeile.Status + ").\n\n" +
                "Ein neuer Code meldet das bisherige Handy ab und löscht das eigene Passwort (z. B. bei vergessenem Passwort oder verlorenem Handy). Der Benutzername bleibt gleich. Weiter?",
                "Neuer Anmeldecode", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
        }

        Beschaeftigt(true, "Anmeldecode wird erstellt …");
        try
        {
            var code = await HandyAbgleich.CodeErstellen(_daten, zeile.Person, _speichern);
            _code = code;
            _codeName = zeile.Person.Name;
            // The user name is read from the login as it stands in _daten after CodeErstellen,
            // then kept with the code and name for printing the slip.
            _codeBenutzer = HandyAbgleich.ZugangVon(_daten, zeile.Person)?.Benutzer ?? "";
            CodeTitel.Text = "Anmeldecode für " + zeile.Person.Name + ":";
            CodeText.Text = code;
            CodeBenutzer.Text = string.IsNullOrEmpty(_codeBenutzer) ? "" : "Benutzername: " + _codeBenutzer;
            CodeRahmen.Visibility = Visibility.Visible;
            StatusText.Text = "Zugang für " + zeile.Person.Name + " angelegt.";
            Geaendert = true;
            // Refreshing with the person's Id keeps that row selected in the rebuilt list.
            PersonenAktualisieren(zeile.Person.Id);
            CodeRahmen.BringIntoView();
        }
        catch (Exception ex)
        {
            Fehler("Anmeldecode", ex);
            // The list is rebuilt on failure too, so it shows whatever _daten holds afterwards.
            PersonenAktualisieren(zeile.Person.Id);
        }
        finally { Beschaeftigt(false); }
    }

    private void ZettelDrucken_Click(object sender, RoutedEventArgs e)
    {
        // Uses the stored code fields, not the current selection, so a different selected row does
        // not change the slip; _codeName is always set together with _code.
        if (string.IsNullOrEmpty(_code)) return;
        var vorlage = Vorlagen.Anmeldezettel(_codeName!, _code, HandyAbgleich.AppAdresse(_daten.Handy.Server),
            _daten.Einrichtung?.Name ?? "", _codeBenutzer ?? "");
        new DruckVorschauFenster(vorlage, "Anmeldezettel Handy-App", null, _daten, () => _speichern(), false) { Owner = this }.ShowDialog();
    }

    private void CodeAusblenden_Click(object sender, RoutedEventArgs e)
    {
        _code = _codeName = null;
        CodeText.Text = "";
        CodeRahmen.Visibility = Visibility.Collapsed;
    }

    private async void Sperren_Click(object sender, RoutedEventArgs e)
    {
        // A login that is already blocked is never unblocked here; the user is told to create a
        // new code instead.
        if (PersonenListe.SelectedItem is not HandyZeile zeile || zeile.Zugang == null || !BereitFuerServer()) return;

        if (zeile.Zugang.Gesperrt)
        {
            MessageBox.Show(this, "Ein gesperrtes Handy lässt sich aus Sicherheitsgründen nicht wieder freischalten.\n\n" +
                                  "Bitte für " + zeile.Person.Name + " einfach einen neuen Anmeldecode erstellen.",
                "Entsperren", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var r = MessageBox.Show(this,
            "Handy von " + zeile.Person.Name + " sperren?\n\n" +
            "Das Handy bekommt dann keine Daten mehr und kann nichts mehr senden. " +
            "Die Daten, die schon darauf sind, löscht die App beim nächsten Kontakt mit dem Server.",
            "Sperren", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        Beschaeftigt(true, "Wird gesperrt …");
        try
        {
            // The true argument blocks the login; the row is rebuilt in finally whether or not the
            // call succeeded.
            await HandyAbgleich.Sperren(_daten, zeile.Zugang, true, _speichern);
            StatusText.Text = "Handy von " + zeile.Person.Name + " ist gesperrt.";
            Geaendert = true;
        }
        catch (Exception ex) { Fehler("Sperren", ex); }
        finally { Beschaeftigt(false); PersonenAktualisieren(zeile.Person.Id); }
    }

    private async void Loeschen_Click(object sender, RoutedEventArgs e)
    {
        if (PersonenListe.SelectedItem is not HandyZeile zeile || zeile.Zugang == null || !BereitFuerServer()) return;

        var r = MessageBox.Show(this,
            "Handy-Zugang von " + zeile.Person.Name + " ganz löschen?\n\n" +
            "Das Handy wird abgemeldet, alles für diese Person wird vom Server gelöscht. " +
            "Noch nicht abgeholte Meldungen dieser Person gehen dabei verloren – vorher am besten „Jetzt abgleichen“.",
            "Zugang löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;

        Beschaeftigt(true, "Wird gelöscht …");
        try
        {
            // Deletes the login on the server side through HandyAbgleich; the list is refreshed in
            // finally either way.
            await HandyAbgleich.Entfernen(_daten, zeile.Zugang, _speichern);
            StatusText.Text = "Zugang von " + zeile.Person.Name + " gelöscht.";
            Geaendert = true;
        }
        catch (Exception ex) { Fehler("Zugang löschen", ex); }
        finally { Beschaeftigt(false); PersonenAktualisieren(zeile.Person.Id); }
    }

    // ---- Abgleich ----

    private async void Abgleichen_Click(object sender, RoutedEventArgs e)
    {
        // A sync that is already running is refused with only a status text, before the busy state
        // starts.
        if (!BereitFuerServer()) return;
        if (HandyAbgleich.Laeuft)
        {
            StatusText.Text = "Es läuft gerade schon ein Abgleich – bitte einen Moment warten.";
            return;
        }
        Beschaeftigt(true, "Abgleich läuft …");
        try
        {
            // A null result leaves the status line as it is; hints returned by the sync are added
            // one per line.
            var er = await HandyAbgleich.Abgleichen(_daten, _speichern);
            if (er != null)
            {
                StatusText.Text = "Abgleich fertig: " + er.Text + (er.Hinweise.Count > 0 ? "\n" + string.Join("\n", er.Hinweise) : "");
                if (er.Geaendert) Geaendert = true;
            }
        }
        catch (Exception ex) { Fehler("Abgleich", ex); }
        finally { Beschaeftigt(false); PersonenAktualisieren(); MeldungenAktualisieren(); LetztenAbgleichZeigen(); }
    }

    // ---- Meldungen bearbeiten ----

    private void MeldungsListe_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => KnoepfeAktualisieren();

    private void Erledigte_Changed(object sender, RoutedEventArgs e) => MeldungenAktualisieren();

    /// <summary>
    /// Marks a report as done with the current time, the session user and a result text, saves, and
    /// rebuilds the list; with done reports hidden, the row disappears and the selection clears.
    /// </summary>
    private void Abschliessen(HandyMeldung meldung, string ergebnis)
    {
        meldung.Erledigt = true;
        meldung.ErledigtAm = DateTime.Now;
        meldung.ErledigtVon = Sitzung.Name;
        meldung.Ergebnis = ergebnis;
        Geaendert = true;
        _speichern();
        MeldungenAktualisieren();
    }

    private void KrankEintragen_Click(object sender, RoutedEventArgs e)
    {
        if (MeldungsListe.SelectedItem is not HandyMeldung meldung || meldung.Erledigt || meldung.Art != "krank") return;
        var m = _daten.Mitarbeiter.FirstOrDefault(x => x.Id == meldung.MitarbeiterId);
        if (m == null)
        {
            MessageBox.Show(this, "Diesen Mitarbeiter gibt es nicht mehr.", "Krankmeldung", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // A missing start date becomes today and a missing end becomes the start; an end before
        // the start becomes a single day.
        var von = (meldung.Von ?? DateTime.Today).Date;
        var bis = (meldung.Bis ?? von).Date;
        if (bis < von) bis = von;
        string wann = von == bis ? "am " + von.ToString("dd.MM.yyyy") : "vom " + von.ToString("dd.MM.yyyy") + " bis " + bis.ToString("dd.MM.yyyy");

        var r = MessageBox.Show(this,
            m.Name + " " + wann + " als krank eintragen?\n\n" +
            "Der Tourenplan gibt die Einsätze dann an Kollegen. Im Dienstplan siehst du die Lücken – und unter „Einspringen“, wer übernehmen kann.",
            "Krankmeldung eintragen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        // Nothing is added if one existing sick period already covers the whole range; a partial
        // overlap still adds a new period.
        bool schon = m.Fehlzeiten.Any(f => f.Grund == "krank" && f.Von.Date <= von && f.Bis.Date >= bis);
        if (!schon)
            m.Fehlzeiten.Add(new Fehlzeit { Von = von, Bis = bis, Grund = "krank" });

        Sitzung.Protokoll(_daten, $"Krankmeldung vom Handy eingetragen: {m.Name} {wann}", "");
        Abschliessen(meldung, "als krank eingetragen");
        StatusText.Text = $"{m.Name} ist {wann} krank eingetragen. Beim nächsten Abgleich bekommen die Kollegen die neuen Touren.";
    }

    private void InBericht_Click(object sender, RoutedEventArgs e)
    {
        if (MeldungsListe.SelectedItem is not HandyMeldung meldung || meldung.Erledigt || meldung.Art != "notiz") return;
        var p = _daten.Patienten.FirstOrDefault(x => x.Id == meldung.PatientId);
        if (p == null)
        {
            MessageBox.Show(this, "Diesen Patienten gibt es nicht mehr.", "Pflegebericht", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Inserted at index 0; the time is the phone's Erfasst value when present, otherwise the
        // time the report arrived.
        p.Berichte.Insert(0, new Bericht
        {
            Zeitpunkt = meldung.Erfasst ?? meldung.Eingang,
            Verfasser = meldung.Mitarbeiter + " (Handy)",
            Text = meldung.Text
        });
        Sitzung.Protokoll(_daten, "Notiz vom Handy in den Pflegebericht übernommen", p.Anzeigename);
        Abschliessen(meldung, "im Pflegebericht");
        StatusText.Text = "Notiz steht jetzt im Pflegebericht von " + p.Anzeigename + ".";
    }

    private void AlsAbwesenheit_Click(object sender, RoutedEventArgs e)
    {
        if (MeldungsListe.SelectedItem is not HandyMeldung meldung || meldung.Erledigt || meldung.Art != "ausfall") return;
        var p = _daten.Patienten.FirstOrDefault(x => x.Id == meldung.PatientId);
        if (p == null)
        {
            MessageBox.Show(this, "Diesen Patienten gibt es nicht mehr.", "Abwesenheit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dates are handled the same way as for sick reports: a missing start becomes today, a
        // missing end the start, and a reversed range a single day.
        var von = (meldung.Von ?? DateTime.Today).Date;
        var bis = (meldung.Bis ?? von).Date;
        if (bis < von) bis = von;
        // The reason is "Krankenhaus" if the text contains that word in any letter case, otherwise
        // "Sonstiges".
        string grund = (meldung.Text ?? "").IndexOf("Krankenhaus", StringComparison.OrdinalIgnoreCase) >= 0 ? "Krankenhaus" : "Sonstiges";
        string wann = von == bis ? "am " + von.ToString("dd.MM.yyyy") : "vom " + von.ToString("dd.MM.yyyy") + " bis " + bis.ToString("dd.MM.yyyy");

        var r = MessageBox.Show(this,
            p.Anzeigename + " " + wann + " als abwesend eintragen (Grund: " + grund + ")?\n\n" +
            "Der Tourenplan lässt die Einsätze in dieser Zeit weg, die Handys bekommen die neuen Touren beim nächsten Abgleich. " +
            "Das Ende kannst du später in der Akte unter „Abwesenheiten“ ändern.",
            "Abwesenheit eintragen", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        p.Abwesenheiten.Add(new Abwesenheit
        {
            Von = von,
            Bis = bis,
            Grund = grund,
            Hinweis = Kuerzen("vom Handy (" + meldung.Mitarbeiter + "): " + meldung.Text, 300)
        });
        Sitzung.Protokoll(_daten, "Abwesenheit vom Handy eingetragen: " + wann, p.Anzeigename);
        Abschliessen(meldung, "als Abwesenheit eingetragen");
        StatusText.Text = $"{p.Anzeigename} ist {wann} als abwesend eingetragen. Beim nächsten Abgleich bekommen die Handys die neuen Touren.";
    }

    /// <summary>
    /// Returns an empty string for empty text and otherwise at most the first laenge characters; a
    /// 350-character text with laenge 300 keeps characters 0 to 299.
    /// </summary>
    private static string Kuerzen(string text, int laenge) =>
        string.IsNullOrEmpty(text) ? "" : text.Length <= laenge ? text : text[..laenge];

    /// <summary>
    /// Shared check for both day-off buttons. It returns false without a message for a wrong Art, a
    /// done report, a Zurueck report or a missing date, and shows a message only when the employee
    /// no longer exists. The out values are filled even when it returns false.
    /// </summary>
    private bool WunschWaehlen(out HandyMeldung? meldung, out Mitarbeiter? person, out DateTime tag)
    {
        meldung = MeldungsListe.SelectedItem as HandyMeldung;
        person = null;
        tag = DateTime.Today;
        if (meldung == null || meldung.Erledigt || meldung.Art != "wunschfrei" || meldung.Zurueck || meldung.Von == null) return false;
        var id = meldung.MitarbeiterId;
        person = _daten.Mitarbeiter.FirstOrDefault(m => m.Id == id);
        tag = meldung.Von.Value.Date;
        if (person != null) return true;
        MessageBox.Show(this, "Diesen Mitarbeiter gibt es nicht mehr.", "Wunschfrei", MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    private void WunschEintragen_Click(object sender, RoutedEventArgs e)
    {
        if (!WunschWaehlen(out var meldung, out var m, out var tag)) return;
        // Looks up an existing roster entry for that person on that day; only a shift whose type
        // counts as a duty adds the warning that it will be removed.
        var vorhanden = _daten.Dienstplan.FirstOrDefault(d => d.MitarbeiterId == m!.Id && d.Datum.Date == tag);
        var bestehendeArt = _daten.Dienstplanung.Art(vorhanden?.Schicht);
        string mehr = bestehendeArt != null && bestehendeArt.IstDienst
            ? $"\n\nAn dem Tag steht der Dienst {vorhanden!.Schicht} im Plan. Er wird entfernt – im Dienstplan entsteht eine Lücke. Unter „Einspringen“ im Dienstplan siehst du, wer übernehmen kann."
            : "";
        var r = MessageBox.Show(this,
            $"{m!.Name} am {tag:dddd, dd.MM.yyyy} Wunschfrei eintragen?" + mehr,
            "Wunschfrei", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        // The roster change is made by Wunschfrei.Setzen; this window only writes the log entry
        // and closes the report.
        Wunschfrei.Setzen(_daten, m, tag);
        Sitzung.Protokoll(_daten, $"Wunschfrei vom Handy eingetragen: {m.Name} {tag:dd.MM.yyyy}", "");
        Abschliessen(meldung!, "eingetragen ✓ (Büro)");
        StatusText.Text = $"Wunschfrei für {m.Name} am {tag:dd.MM.} eingetragen. Beim nächsten Abgleich sieht es {m.Name} auf dem Handy.";
    }

    private void WunschAblehnen_Click(object sender, RoutedEventArgs e)
    {
        // Rejecting changes no roster data; it only logs the decision and closes the report as
        // "abgelehnt".
        if (!WunschWaehlen(out var meldung, out var m, out var tag)) return;
        var r = MessageBox.Show(this,
            $"Wunschfrei von {m!.Name} am {tag:dddd, dd.MM.yyyy} ablehnen?\n\n" +
            "Auf dem Handy steht dann „abgelehnt“ – sag am besten kurz Bescheid, warum.",
            "Wunschfrei", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (r != MessageBoxResult.Yes) return;

        Sitzung.Protokoll(_daten, $"Wunschfrei vom Handy abgelehnt: {m.Name} {tag:dd.MM.yyyy}", "");
        Abschliessen(meldung!, "abgelehnt");
        StatusText.Text = $"Wunsch von {m.Name} für den {tag:dd.MM.} abgelehnt.";
    }

    private void Erledigt_Click(object sender, RoutedEventArgs e)
    {
        // Closes any open report without changing other data; already done reports are ignored.
        if (MeldungsListe.SelectedItem is not HandyMeldung meldung || meldung.Erledigt) return;
        Abschliessen(meldung, "erledigt");
    }

    private void Schliessen_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // While a server call is awaited, the handler would carry on after it finishes, so the
        // window stays open.
        if (_beschaeftigt)
        {
            e.Cancel = true;                 // mittendrin nicht einfach zumachen
            StatusText.Text = "Bitte warten, bis der Vorgang fertig ist.";
            return;
        }
        // The fields are taken over and saved on close, so a typed key or address is kept even
        // without checking the connection.
        EinstellungenUebernehmen();
        _speichern();
    }
}
