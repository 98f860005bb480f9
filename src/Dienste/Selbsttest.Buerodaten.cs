/*
 * Runs three self-checks against the office data model: a blank reset on generated sample data,
 * per-user message read state and start pages, and the phone code derivation, office key helpers
 * and encryption. Each check builds its own data set, so none depends on state left by another.
 * Every assertion is a Pruefe call with a message stating the expected outcome. The blank-reset
 * check also writes and deletes a backup file, and it shows TourenplanFenster and stores an image
 * of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

public static partial class Selbsttest
{
    /// <summary>Der Blankostart entfernt alle Patienten und ihre Unterlagen;
    /// Mitarbeiter, Touren und (auf Wunsch) der Dienstplan bleiben.</summary>
    static void Blankostart()
    {
        // The counts are taken before the reset so the checks below can compare them with what
        // remains.
        var daten = Beispieldaten.Erzeugen();
        int mitarbeiter = daten.Mitarbeiter.Count;
        int touren = daten.Dienstplanung.Touren.Count;
        int dienste = daten.Dienstplan.Count;
        var anna = daten.Mitarbeiter[0];
        var patientA = daten.Patienten[0];
        // These additions let the reset be seen to keep phone accesses and the processed list,
        // drop the message tied to a patient and keep the one without a PatientId.
        daten.Handy.Zugaenge.Add(new HandyZugang { MitarbeiterId = anna.Id, LoginId = "selbsttestblanko01", Benutzer = "blanko" });
        daten.Handy.Verarbeitet.Add("selbsttest-blanko-alt");
        daten.Handy.Meldungen.Add(new HandyMeldung { Art = "notiz", MitarbeiterId = anna.Id, PatientId = patientA.Id, Patient = patientA.Anzeigename, Text = "zum Patienten" });
        daten.Handy.Meldungen.Add(new HandyMeldung { Art = "krank", MitarbeiterId = anna.Id, Mitarbeiter = anna.Name, Text = "offen" });

        // The sample data must start out non-empty and carry the test facility details, or the
        // later checks that these were cleared would prove nothing.
        Pruefe(!BlankoStart.Leer(daten) && BlankoStart.HatTestEinrichtung(daten),
            "Testdaten und Test-Einrichtung werden erkannt");

        // Die Bestätigung sichert vor dem Löschen erst eine gültige Datei.
        string sicherung = BlankoStart.SicherungAnlegen();
        // Length > 0 is checked first so File.Exists and IstGueltigeDatei only see a real path.
        Pruefe(sicherung.Length > 0 && File.Exists(sicherung)
               && DatenSpeicher.IstGueltigeDatei(sicherung, out _, out _),
            "Sicherung vor dem Blanko-Start ist eine gültige Datendatei");
        // The backup is removed right away so the test leaves no file behind.
        if (File.Exists(sicherung)) File.Delete(sicherung);

        // With dienstplanLeeren false the roster stays. The result's summary is indented for
        // the log by turning each line break into a break plus three spaces.
        var e = BlankoStart.Ausfuehren(daten, dienstplanLeeren: false);
        Zeile("   " + e.Zusammenfassung().Replace("\n", "\n   "));

        // e.Patienten > 0 keeps the check from passing on data that had no patients to remove.
        Pruefe(e.Patienten > 0 && daten.Patienten.Count == 0,
            $"alle Patienten entfernt ({e.Patienten})");
        Pruefe(daten.Mitarbeiter.Count == mitarbeiter &&
               daten.Dienstplanung.Touren.Count == touren,
            $"Mitarbeiter ({daten.Mitarbeiter.Count}/{mitarbeiter}) und Touren ({daten.Dienstplanung.Touren.Count}/{touren}) bleiben");
        Pruefe(daten.Dienstplan.Count == dienste, "Dienstplan bleibt, wenn nicht gewünscht");
        // All of these lists must be empty, not just shorter.
        Pruefe(daten.Durchfuehrungen.Count == 0 && daten.Rechnungen.Count == 0
            && daten.Termine.Count == 0 && daten.Nachrichten.Count == 0
            && daten.Fahrten.Count == 0 && daten.Fahrzeuge.Count == 0
            && daten.TourAenderungen.Count == 0 && daten.Zugriffsprotokoll.Count == 0,
            "Nachweise, Rechnungen, Termine, Nachrichten, Fahrtenbuch und Protokolle sind leer");
        // A count of exactly 1 means the added access is the only one, so the sample data brings
        // none of its own.
        Pruefe(daten.Handy.Zugaenge.Count == 1
            && daten.Handy.Verarbeitet.Contains("selbsttest-blanko-alt"),
            "Handy-Zugänge und die Liste verarbeiteter Meldungen bleiben");
        // Of the two messages added above, only the one with Art krank and no patient may remain.
        Pruefe(daten.Handy.Meldungen.Count == 1 &&
               daten.Handy.Meldungen[0].PatientId == Guid.Empty,
            $"nur die offene Meldung ohne Patient bleibt ({daten.Handy.Meldungen.Count})");
        // The facility name must fall back to Mein Pflegedienst and the IBAN must be empty, so
        // HatTestEinrichtung turns false.
        Pruefe(!BlankoStart.HatTestEinrichtung(daten)
            && daten.Einrichtung.Name == "Mein Pflegedienst"
            && daten.Abrechnung.Iban == "",
            "Test-Name, -Adresse und -Bankverbindung geleert");
        Pruefe(daten.Abrechnung.Katalog.Count > 0, "Leistungskatalog bleibt");
        // After the reset, Aenderungen must hold exactly one entry.
        Pruefe(BlankoStart.Leer(daten) && daten.Aenderungen.Count == 1,
            "danach leer, ein Eintrag im Änderungsprotokoll");

        // Der Tourenplan kann ohne Patienten bestehen bleiben.
        Pruefe(Tourenplaner.Plane(daten, DateTime.Today).All(x => x.Patient == null),
            "Tourenplan ohne Patienten");
        // An empty tour dictionary is passed in, yet the package must still have content while
        // anzahl reports zero.
        string inhalt = HandyAbgleich.PaketInhalt(daten, anna, DateTime.Today,
            new Dictionary<DateTime, List<TourEinsatz>>(), out int anzahl);
        Pruefe(anzahl == 0 && inhalt.Length > 0, $"Handy-Paket ohne Patienten ({anzahl})");

        // Der Dienstplan kann ohne Patienten weiterlaufen: Touren bleiben besetzbar.
        var naechsterMonat = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)
            .AddMonths(1);
        // Planning starts on day 1 of the month after today: any day in month 3 gives day 1 of
        // month 4. At least one roster entry must be added from that date on.
        Pruefe(Dienstplaner.Planen(daten, naechsterMonat, false) != null
            && daten.Dienstplan.Any(eintrag => eintrag.Datum >= naechsterMonat),
            "Dienstplan plant ohne Patienten weiter (Touren bleiben besetzbar)");

        // The window is shown at 1500 by 900, given time through Warten, stored as the image
        // fenster_tourenplan_blanko and then closed.
        var fenster = new TourenplanFenster(daten, DateTime.Today, () => { });
        Zeigen(fenster, 1500, 900);
        Warten();
        Bild(fenster, "fenster_tourenplan_blanko");
        fenster.Close();

        // A fresh sample set covers the other branch: the roster empties, and the reported Dienste
        // equals the entry count before the reset.
        var mehr = Beispieldaten.Erzeugen();
        int vorher = mehr.Dienstplan.Count;
        var e2 = BlankoStart.Ausfuehren(mehr, dienstplanLeeren: true);
        Pruefe(mehr.Dienstplan.Count == 0 && e2.Dienste == vorher
            && mehr.Mitarbeiter.Count > 0 && mehr.Dienstplanung.Touren.Count > 0,
            "Dienstplan auf Wunsch geleert, Mitarbeiter und Touren bleiben");
    }

    /// <summary>Nachrichten im Büro: wer sie noch nicht gesehen hat und wie.</summary>
    static void BueroNachrichten()
    {
        var daten = new Datenbestand();
        DatenSpeicher.Vervollstaendigen(daten);
        var anna = Guid.NewGuid();
        var ben = Guid.NewGuid();
        var cem = Guid.NewGuid();
        // The first message has no AnId and goes to everyone; the second has AnId set and is meant
        // only for its addressee.
        var anAlle = new Nachricht { VonId = anna, Von = "Anna", Text = "Teamsitzung heute 14 Uhr" };
        var fuerBen = new Nachricht { VonId = anna, Von = "Anna", AnId = ben, An = "Ben", Text = "Bitte Frau Fristtest zurückrufen" };
        daten.Nachrichten.Add(anAlle); daten.Nachrichten.Add(fuerBen);

        Pruefe(Buero.IstUngelesen(daten, anAlle, ben) && Buero.IstUngelesen(daten, fuerBen, ben),
            "Ben: beide Nachrichten neu");
        // A third user cannot see the addressed message, so only the general one counts as unread
        // for them.
        Pruefe(!Buero.Sichtbar(fuerBen, cem) && Buero.Ungelesene(daten, cem).Count == 1,
            "Cem sieht nur die Nachricht an alle");
        // Whoever sent a message never sees it as unread.
        Pruefe(!Buero.IstUngelesen(daten, anAlle, anna), "eigene Nachricht ist nie „neu“");

        // AlleGelesen returns true when it marked something. Marking for one user leaves the third
        // user's unread count at 1.
        Pruefe(Buero.AlleGelesen(daten, ben) && Buero.Ungelesene(daten, ben).Count == 0
               && Buero.Ungelesene(daten, cem).Count == 1,
            "Ben hat gelesen – für Cem bleibt sie neu");
        // A second call has nothing left to mark and returns false.
        Pruefe(!Buero.AlleGelesen(daten, ben), "zweites Mal: nichts mehr zu merken");
        // The read state goes into a single Arbeitsplaetze entry whose Id is the reader's id. No
        // entry is created for anyone else.
        Pruefe(daten.Arbeitsplaetze.Count == 1 && daten.Arbeitsplaetze[0].Id == ben,
            "gelesen steht in Bens eigenem Satz (keine Konflikte zwischen PCs)");

        Pruefe(Buero.StartseiteSetzen(daten, ben, "Tourenplanung")
               && Buero.Startseite(daten, ben) == "Tourenplanung",
            "Ben wählt die Startseite Tourenplanung");
        // A user who has chosen nothing gets either an empty string or Verwaltung.
        Pruefe(Buero.Startseite(daten, anna) is "" or "Verwaltung",
            "Anna hat (noch) die Standard-Startseite");

        // Was zwischen den PCs geht, steht in der Bestandsliste.
        var nachrichtenArt = VerbundSaetze.ArtVon("Nachrichten");
        // ArtVon looks up an exchanged kind by name. Arbeitsplaetze and Nachrichten must be
        // registered with IstListe true, while Fristen is registered with IstListe false.
        Pruefe(nachrichtenArt != null && nachrichtenArt.IstListe,
            "Nachrichten werden einzeln zwischen den PCs abgeglichen");
        Pruefe(VerbundSaetze.ArtVon("Arbeitsplaetze") is { IstListe: true }
               && VerbundSaetze.ArtVon("Fristen") is { IstListe: false },
            "Startseite/Gelesen je Benutzer und Fristen-Einstellungen werden abgeglichen");
    }

    /// <summary>Ableitung aus dem Handy-Code, Büro-Schlüssel und Verschlüsselung
    /// wie in der Handy-App.</summary>
    static void Handyeinstieg()
    {
        // The expected login id, secret and key are constants. The derived key bytes are compared
        // as lowercase hex.
        var ableitung = HandyKrypto.Ableiten(HandyTestCode);
        Pruefe(ableitung.LoginId == HandyTestKennung, "Kennung wie in der Handy-App");
        Pruefe(ableitung.LoginGeheimnis == HandyTestGeheimnis, "Anmeldegeheimnis wie in der Handy-App");
        Pruefe(Convert.ToHexString(ableitung.Schluessel).ToLowerInvariant() == HandyTestSchluessel,
            "Schlüssel wie in der Handy-App");

        string code = HandyKrypto.NeuerCode();
        // 24 characters are 5 groups of 4 code characters joined by four dashes.
        Pruefe(code.Length == 24 && HandyKrypto.IstGueltig(code), "neuer Code: 20 Zeichen in 5 Gruppen");
        Pruefe(!HandyKrypto.IstGueltig("ABCD-EFGH-IJKL-0000-STUV"), "Code mit I und 0 wird abgelehnt");
        Pruefe(HandyKrypto.NeuerCode() != code, "jeder Code ist anders");

        // The input mixes a dash and a space, and its Pruefwert must equal this fixed value.
        Pruefe(ServerEinrichtung.Pruefwert("abcd-efgh-jk 23") == "65e7d7e6819bb3cfa3e7e674e36194ae83f27ca5532de172bf27c64f1e2938a1",
            "Büro-Schlüssel-Prüfwert wie auf dem Server");
        var neu = ServerEinrichtung.NeuerSchluessel();
        // A new key must have 32 characters, come back unchanged from Normal, and contain none of
        // I, O, 0 or 1.
        Pruefe(neu.Length == 32 && ServerEinrichtung.Normal(neu) == neu && neu.IndexOfAny(new[] { 'I', 'O', '0', '1' }) < 0,
            "neuer Büro-Schlüssel: 32 eindeutige Zeichen");
        Pruefe(ServerEinrichtung.NeuerSchluessel() != neu, "jeder Büro-Schlüssel ist anders");

        // Inhalt der Einrichtungs-Datei bleibt unverändert (Selbsttest überspringt sie).
        Pruefe(ServerEinrichtung.DateiFinden() is null, "im Selbsttest wird keine Einrichtungs-Datei benutzt");

        // Decryption needs the same key, LoginId and purpose string. A different purpose, a
        // different id or text that is not a package must each make Entschluesseln return null.
        string paket = HandyKrypto.Verschluesseln(ableitung.Schluessel, ableitung.LoginId, "paket", "Grüße ✓");
        Pruefe(HandyKrypto.Entschluesseln(ableitung.Schluessel, ableitung.LoginId, "paket", paket) == "Grüße ✓",
            "ver- und entschlüsseln");
        Pruefe(HandyKrypto.Entschluesseln(ableitung.Schluessel, ableitung.LoginId, "notiz", paket) is null,
            "anderer Zweck wird abgelehnt");
        Pruefe(HandyKrypto.Entschluesseln(ableitung.Schluessel, new string('0', 32), "paket", paket) is null,
            "andere Kennung wird abgelehnt");
        Pruefe(HandyKrypto.Entschluesseln(ableitung.Schluessel, ableitung.LoginId, "paket", "kaputt!") is null,
            "Unsinn wird abgelehnt");

        // Was das Handy verschlüsselt hat: eine Meldung aus der Handy-App
        Pruefe(HandyKrypto.Entschluesseln(ableitung.Schluessel, ableitung.LoginId, "notiz", HandyTestVomHandy)
               == "{\"id\":\"test\",\"text\":\"Grüße aus der Handy-App ✓\"}",
            "Meldung aus der Handy-App (WebCrypto) ist lesbar");
        // Here the trailing api.php of the server address becomes app/.
        Pruefe(HandyAbgleich.AppAdresse("https://pflege.example/api.php") == "https://pflege.example/app/",
            "Adresse der Handy-App");
        // Gleich wie im Handy: Prüfsumme aus Groß-/Kleinschreibung ohne Leerzeichen.
        Pruefe(HandyKrypto.BenutzerHash("  Anna ") == "0fcc18ba5b9373185800dbdf724def1a0a94b35682467ad4697dbd75ff22ff3d",
            "Prüfsumme des Benutzernamens wie in der Handy-App (Groß/klein und Leerzeichen egal)");
        // The same address must be accepted over https and rejected over http.
        Pruefe(HandyServer.AdresseOk("https://pflege.example/api.php", out _) &&
               !HandyServer.AdresseOk("http://pflege.example/api.php", out _), "nur https erlaubt");
    }
}
