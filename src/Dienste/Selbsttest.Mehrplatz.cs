/*
 * Runs the multi-workstation self-test with two simulated PCs that share one in-memory server, so
 * nothing leaves the process. First it checks the JSON merge rules one by one. It then switches on
 * a first PC from a deep copy of the live data, joins a second PC with a one-time code, and
 * exchanges edits, presence, locks, the change log, deadlines and messages between them. The steps
 * share the captured locals a, b, tresorA/B and pcA/pcB, so they must run in the order written.
 * The last step captures the related windows as images.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using PflegeApp.Modelle;

// Dieser Test prüft den Programmteil: Daten, Anmeldung und Schlüssel.
// Die Anzeige schaut er sich zusätzlich im Bild an.
namespace PflegeApp.Dienste;

public static partial class Selbsttest
{
    /// <summary>
    /// Each Schritt builds on the state that earlier steps left in the captured locals. The early
    /// returns skip every later step once the PC it needs was not created.
    /// </summary>
    private static void MehrplatzTesten(Datenbestand daten)
    {
        // Das Zusammenführen der Änderungen einzeln prüfen (Regel nach Regel)
        Schritt("Mehrplatz: Zusammenführen gleichzeitiger Änderungen (Regeln)", () =>
        {
            // zwei verschiedene Felder → beide Änderungen bleiben
            var z = JsonZusammenfuehren.Zusammenfuehren("{\"A\":1,\"B\":1}", "{\"A\":2,\"B\":1}", "{\"A\":1,\"B\":3}");
            // The arguments are base, own version and other version. Base A1,B1, own A2, other B3
            // gives A2,B3 with no conflict. The comparison is an exact string match, so property
            // order matters too.
            Pruefe(z.Json == "{\"A\":2,\"B\":3}" && z.Konflikte.Count == 0, $"verschiedene Felder: beide Änderungen bleiben ({z.Json})");

            // Liste mit Kennung: Einträge beider geänderter Fassungen bleiben
            z = JsonZusammenfuehren.Zusammenfuehren(
                "{\"L\":[{\"Id\":\"1\",\"T\":\"a\"}]}",
                "{\"L\":[{\"Id\":\"1\",\"T\":\"a\"},{\"Id\":\"2\",\"T\":\"b\"}]}",
                "{\"L\":[{\"Id\":\"1\",\"T\":\"a\"},{\"Id\":\"3\",\"T\":\"c\"}]}");
            // Only presence of the ids 1, 2 and 3 is checked here, not their order in the merged
            // list.
            Pruefe(z.Json.Contains("\"2\"") && z.Json.Contains("\"3\"") && z.Json.Contains("\"1\""),
                $"Liste mit Kennung: beide neuen Einträge bleiben ({z.Json})");

            // ein gelöschter Eintrag bleibt gelöscht, ein neues Feld kommt dazu
            z = JsonZusammenfuehren.Zusammenfuehren(
                "{\"L\":[{\"Id\":\"1\"},{\"Id\":\"2\"}]}",
                "{\"L\":[{\"Id\":\"1\"}]}",
                "{\"L\":[{\"Id\":\"1\"},{\"Id\":\"2\"}],\"X\":5}");
            // The own side removed Id 2 and the other side left it unchanged, so the removal wins,
            // while the other side's new X:5 is added. The result string must match exactly.
            Pruefe(z.Json == "{\"L\":[{\"Id\":\"1\"}],\"X\":5}",
                $"gelöschter Eintrag bleibt gelöscht, neues Feld kommt dazu ({z.Json})");

            // dasselbe Feld an derselben Stelle → eigene Fassung und Meldung als Konflikt
            z = JsonZusammenfuehren.Zusammenfuehren("{\"A\":1}", "{\"A\":2}", "{\"A\":3}");
            // Base 1, own 2, other 3: both changed the same value, so the own value 2 is kept and
            // exactly one conflict is reported.
            Pruefe(z.Json == "{\"A\":2}" && z.Konflikte.Count == 1,
                $"dasselbe Feld: eigene Fassung, als Konflikt gemeldet ({z.Json})");

            // Liste ohne Kennung: eigene Reihenfolge, Neues von beiden Seiten kommt dazu
            z = JsonZusammenfuehren.Zusammenfuehren("{\"B\":[\"x\"]}", "{\"B\":[\"x\",\"y\"]}", "{\"B\":[\"x\",\"z\"]}");
            // Lists without Id are merged by value. The check only needs x, y and z present and
            // ignores their order.
            Pruefe(z.Json.Contains("\"y\"") && z.Json.Contains("\"z\"") && z.Json.Contains("\"x\""),
                $"Liste ohne Kennung: Neues von beiden bleibt ({z.Json})");
        });

        // One shared store acts as the server for both PCs.
        var speicher = new SpeicherVerbund();
        // The factory ignores the token and binds every client to that store under the given PC
        // id.
        Func<string, string, IVerbundServer> fabrik = (pcId, token) => new SpeicherVerbundServer(speicher, pcId);
        var schluessel = Sitzung.Schluessel;

        // These stay null until the step that creates them gets far enough. The early returns
        // below rely on that.
        Datenbestand? a = null, b = null;
        Tresordatei? tresorA = null, tresorB = null;
        Verbund? pcA = null, pcB = null;

        Schritt("Mehrplatz: ersten PC einschalten (alles verschlüsselt hochladen)", () =>
        {
            // A serialize/deserialize round trip gives PC A its own object graph, so the test's
            // edits never touch the live `daten`.
            a = JsonSerializer.Deserialize<Datenbestand>(JsonSerializer.Serialize(daten, DatenSpeicher.Optionen), DatenSpeicher.Optionen)!;
            DatenSpeicher.Vervollstaendigen(a);
            // ToList makes a separate user list, so adding a user to tresorA later leaves
            // Sitzung.Datei unchanged.
            tresorA = new Tresordatei { Benutzer = Sitzung.Datei.Benutzer.ToList(), NotfallSalz = Sitzung.Datei.NotfallSalz, NotfallHuelle = Sitzung.Datei.NotfallHuelle };
            var zustand = Abwarten(VerbundEinrichtung.Einschalten(a, tresorA, schluessel, "https://selbsttest.invalid/api.php", "TEST",
                "PC Nord", () => "Anna", fabrik, null));
            var anzahl = speicher.AnzahlSaetze;
            Zeile($"   {anzahl} Datensätze auf dem Server");
            // The server must hold at least one record per patient and per employee, plus five
            // more.
            Pruefe(anzahl >= a.Patienten.Count + a.Mitarbeiter.Count + 5, "alle Datensätze hochgeladen");

            // The Verbund for PC A needs the PC id, the token and the state returned by
            // Einschalten.
            pcA = new Verbund(a, tresorA, schluessel, fabrik(zustand.PcId, zustand.Token), zustand, null, () => "Anna", () => "Leitung", null);

            // der Server kann die Inhalte nicht lesen
            var roh = Abwarten(fabrik(zustand.PcId, zustand.Token).Abgleich(0, "", null, 50)).Saetze.FirstOrDefault(x => x.Art == "Patienten");
            // roh is null when no record of kind "Patienten" came back, and the check then fails.
            // A plain field name in the stored data would mean it was not encrypted.
            Pruefe(roh is not null && !roh.Daten.Contains("Nachname"), "Patientendaten liegen nur verschlüsselt auf dem Server");
            var falschLesbar = false;
            // Only a CryptographicException counts as success. A successful unpack leaves the flag
            // false, and any other exception escapes the step.
            try { Verbund.Auspacken(Tresor.NeuerSchluessel(), roh!.Art, roh.Sid, roh.Daten); }
            catch (CryptographicException) { falschLesbar = true; }
            Pruefe(falschLesbar, "mit einem anderen Schlüssel nicht lesbar");
        });

        // pcA is only set once the setup step reached the point of building it.
        if (pcA == null) return;

        Schritt("Mehrplatz: zweiten PC mit Code verbinden", () =>
        {
            var falscherCodeAbgelehnt = false;
            // A code that Einladen never produced must be refused with HandyFehler.
            try { Abwarten(VerbundEinrichtung.Anschliessen("https://selbsttest.invalid/api.php", "ABCD-EFGH-JKLM-NPQR-STUV", "PC Süd", fabrik)); }
            catch (HandyFehler) { falscherCodeAbgelehnt = true; }
            Pruefe(falscherCodeAbgelehnt, "falscher Code wird abgelehnt");

            // am ersten PC wird ein Verbindungscode für das Büro erzeugt
            var (code, ende) = Abwarten(pcA.Einladen("Selbsttest", 60));
            // The expected 24 characters match the dashed five-by-four form. Only the first four
            // characters go into the log line.
            Pruefe(code.Length == 24 && ende > DateTime.Now, $"Verbindungscode erzeugt ({code[..4]}-…)");

            // der zweite PC nutzt den Code (auch mit Kleinbuchstaben ohne Bindestriche)
            var (d2, t2, z2, beitritt) = Abwarten(VerbundEinrichtung.Anschliessen("https://selbsttest.invalid/api.php",
                code.ToLowerInvariant().Replace("-", " "), "PC Süd", fabrik));
            b = d2; tresorB = t2;
            // The key received on joining must equal the session key byte for byte.
            Pruefe(beitritt.Schluessel.SequenceEqual(schluessel), "Büro-Datenschlüssel sicher übertragen");
            Pruefe(b.Patienten.Count == a!.Patienten.Count && b.Mitarbeiter.Count == a.Mitarbeiter.Count,
                $"alle Daten geholt ({b.Patienten.Count} Patienten, {b.Mitarbeiter.Count} Mitarbeiter)");
            Pruefe(tresorB.Benutzer.Count == tresorA!.Benutzer.Count, "Benutzer (Zugänge) gelten auch am zweiten PC");
            // Opening the first user's envelope with TestPasswort on PC B must yield the same key,
            // so existing logins keep working there.
            var schluessel2 = Tresor.Oeffnen(tresorB.Benutzer[0].Salz, tresorB.Benutzer[0].Huelle, TestPasswort);
            Pruefe(schluessel2 != null && schluessel2.SequenceEqual(schluessel), "Anmelden am zweiten PC mit demselben Passwort");

            // der Code gilt nur einmal
            var einmalig = false;
            // The same code, now in its original form, is tried a second time and must be refused.
            try { Abwarten(VerbundEinrichtung.Anschliessen("https://selbsttest.invalid/api.php", code, "PC West", fabrik)); }
            catch (HandyFehler) { einmalig = true; }
            Pruefe(einmalig, "Code gilt nur einmal");

            // PC B uses another user name and role, so presence and log entries can tell the two
            // PCs apart.
            pcB = new Verbund(b, tresorB, schluessel, fabrik(z2.PcId, z2.Token), z2, null, () => "Ben", () => "Verwaltung", null);
            var vergleich0 = MehrplatzGleich(a, tresorA, b, tresorB, out var unterschiede0);
            Pruefe(vergleich0, $"beide PCs haben denselben Stand {unterschiede0}");
        });

        if (pcB == null) return;

        Schritt("Mehrplatz: gleichzeitig arbeiten – Änderungen kommen an und werden zusammengeführt", () =>
        {
            // Änderungen an beiden PCs
            var pa0 = a!.Patienten[0];
            // The patient is looked up by Id, not by position, in B's list.
            var pb0 = b!.Patienten.First(x => x.Id == pa0.Id);
            // The report count is taken before both additions, so each side must end with exactly
            // two more.
            var alteZahl = pa0.Berichte.Count;
            pa0.Telefon = "0111 111";
            pb0.Besonderheiten = "Hund im Haus (vom zweiten PC)";
            pa0.Berichte.Add(new Bericht { Verfasser = "Anna", Text = "Bericht vom ersten PC" });
            pb0.Berichte.Add(new Bericht { Verfasser = "Ben", Text = "Bericht vom zweiten PC" });
            // einen Patienten am ersten PC löschen, am zweiten einen Mitarbeiter anlegen
            var weg = a!.Patienten[^1];
            var wegId = weg.Id;
            a!.Patienten.Remove(weg);
            var neuerMitarbeiter = new Mitarbeiter { Name = "Mehrplatz, Test" };
            b!.Mitarbeiter.Add(neuerMitarbeiter);

            MehrplatzRunden(pcA!, pcB!);

            // The patients are looked up again after the rounds, so the checks read whatever
            // objects the lists hold after merging.
            var a0 = a!.Patienten.First(x => x.Id == pa0.Id);
            var b0 = b!.Patienten.First(x => x.Id == pa0.Id);
            Pruefe(a0.Telefon == "0111 111" && b0.Telefon == "0111 111", "Änderung vom ersten PC ist am zweiten");
            // pb0 still holds the value B set, and both sides must now show it.
            Pruefe(a0.Besonderheiten == pb0.Besonderheiten && b0.Besonderheiten == pb0.Besonderheiten, "Änderung vom zweiten PC ist am ersten");
            Pruefe(a0.Berichte.Count == alteZahl + 2 && b0.Berichte.Count == alteZahl + 2, "beide Berichte sind an beiden PCs");
            Pruefe(b!.Patienten.All(x => x.Id != wegId), "gelöschter Patient ist auch am zweiten PC weg");
            Pruefe(a!.Mitarbeiter.Any(x => x.Id == neuerMitarbeiter.Id), "neuer Mitarbeiter vom zweiten PC ist am ersten");
            var vergleich1 = MehrplatzGleich(a, tresorA!, b, tresorB!, out var unterschiede1);
            Pruefe(vergleich1, $"danach wieder gleicher Stand {unterschiede1}");

            // gleichzeitig dieselbe Stelle ändern - beide PCs kommen auf denselben Wert, der Konflikt steht im Protokoll
            a0.Telefon = "0222";
            b0.Telefon = "0333";
            Abwarten(pcA!.Abgleichen(true));
            Abwarten(pcB!.Abgleichen(true));
            MehrplatzRunden(pcA!, pcB!);
            var ta = a!.Patienten.First(x => x.Id == pa0.Id);
            var tb = b!.Patienten.First(x => x.Id == pa0.Id);
            // Which value wins is not checked, only that both PCs agree.
            Pruefe(ta.Telefon == tb.Telefon, $"gleiches Feld an beiden PCs: beide haben denselben Wert ({ta.Telefon} / {tb.Telefon})");
            Pruefe(a!.Aenderungen.Any(x => x.Was.Contains("gleichzeitig")) && b!.Aenderungen.Any(x => x.Was.Contains("gleichzeitig")),
                "gleichzeitige Änderung steht im Änderungsprotokoll (an beiden PCs)");

            // ein neuer Benutzer (Anmeldung) kommt an
            var neu = new Benutzer { Benutzername = "mehrplatz", Anzeigename = "Mehrplatz Test", Rolle = "Verwaltung" };
            // The session key is wrapped for the new user with that password. The user is added on
            // A only and must travel to B.
            Tresor.FuerBenutzerEinpacken(neu, "Passwort-1234", schluessel);
            tresorA!.Benutzer.Add(neu);
            MehrplatzRunden(pcA!, pcB!);
            var kommt = tresorB!.Benutzer.FirstOrDefault(x => x.Benutzername == "mehrplatz");
            // `is { } s` both rejects a failed open (null) and binds the key for the comparison.
            var zugang = kommt != null && Tresor.Oeffnen(kommt.Salz, kommt.Huelle, "Passwort-1234") is { } s && s.SequenceEqual(schluessel);
            Pruefe(zugang, "neuer Benutzer kann sich auch am zweiten PC anmelden");
        });

        Schritt("Mehrplatz: wer ist online, Handy-Abgleich nur an einem PC", () =>
        {
            // Ort reports the current view and the open patient of each PC. A syncs again after B,
            // so each has seen the other's announcement.
            pcA!.Ort = () => ("Patienten", a!.Patienten[0].Id);
            pcB!.Ort = () => ("Tourenplan", null);
            Abwarten(pcA!.Abgleichen(true));
            Abwarten(pcB!.Abgleichen(true));
            Abwarten(pcA!.Abgleichen(true)); // jetzt sehen beide den anderen

            // Ich marks a PC's own entry, so a count of 2 means itself plus exactly one other PC.
            var vonB = pcA!.Anwesende.FirstOrDefault(x => !x.Ich);
            Pruefe(pcA!.Anwesende.Count == 2 && vonB != null && vonB.Name == "Ben" && vonB.Pc == "PC Süd" && vonB.Ansicht == "Tourenplan",
                "erster PC sieht: Ben am PC Süd im Tourenplan");
            var vonA = pcB!.Anwesende.FirstOrDefault(x => !x.Ich);
            Pruefe(vonA != null && vonA.PatientId == a!.Patienten[0].Id, "zweiter PC sieht, welche Akte Anna offen hat");

            // Handy: wer den Abgleich übernimmt, sperrt ihn für die anderen PCs
            Pruefe(Abwarten(pcA!.SperreHolen("system", "handy")).Item1, "erster PC übernimmt den Handy-Abgleich");
            var (zweiterDarf, sperrer) = Abwarten(pcB!.SperreHolen("system", "handy"));
            Pruefe(!zweiterDarf && sperrer.Contains("Anna"), $"zweiter PC darf nicht gleichzeitig ({sperrer})");
            Abwarten(pcA!.SperrenFreigeben());
            // After A releases its locks, the same request from B must succeed.
            Pruefe(Abwarten(pcB!.SperreHolen("system", "handy")).Item1, "nach dem Freigeben darf der zweite PC");
        });

        Schritt("Mehrplatz: Änderungsprotokoll", () =>
        {
            // wer was wie ändert, kommt mit Benutzer und PC ins Protokoll - und erscheint an allen PCs
            var verfolgung = new Aenderungsverfolgung();
            verfolgung.Start(a!);
            var vorher = a!.Aenderungen.Count;
            a!.Patienten[0].Besonderheiten = "für das Protokoll";
            a!.Mitarbeiter.Add(new Mitarbeiter { Name = "Protokoll, Neu" });
            var neu = verfolgung.Pruefen(a!, "Anna", "PC Nord");
            var eintrag = a!.Aenderungen.Skip(vorher).FirstOrDefault(x => x.Bereich == "Patient");
            // Two entries are expected: one for the changed patient field and one for the added
            // employee.
            Pruefe(neu == 2 && eintrag != null && eintrag.Was.Contains("Besonderheiten") && eintrag.Benutzer == "Anna" && eintrag.Pc == "PC Nord",
                $"Protokoll: wer, wo, was ({neu} Einträge: {eintrag?.Name} – {eintrag?.Was})");
            // A second Pruefen with no edits in between must add nothing, so the snapshot has to
            // advance with each call.
            Pruefe(verfolgung.Pruefen(a!, "Anna", "PC Nord") == 0, "ohne Änderung kein neuer Eintrag");
            MehrplatzRunden(pcA!, pcB!);
            Pruefe(b!.Aenderungen.Any(x => x.Was.Contains("Besonderheiten") && x.Benutzer == "Anna"),
                "Protokoll ist auch am zweiten PC");

            // Das Fenster „Änderungen“ mit dem Mehrplatz-Stand auch im Bild
            var fen = new PflegeApp.Fenster.AenderungenFenster(a, null);
            // Zeigen opens the window at the given size, and Bild saves it under the given name
            // before it is closed.
            Zeigen(fen, 1180, 760);
            Bild(fen, "fenster_aenderungsprotokoll");
            fen.Close();
        });

        Schritt("Mehrplatz: Fristen entstehen an zwei PCs nur einmal, Nachrichten kommen an", () =>
        {
            var heute = DateTime.Today;
            var p0 = a!.Patienten.First(x => x.Aktiv);
            // The prescription ends four days from today, which is meant to produce a follow-up
            // deadline.
            p0.Verordnungen.Add(new Verordnung { Art = "HKP (§ 37 SGB V)", Leistung = "Mehrplatz-Fristtest",
                Von = heute.AddDays(-30), Bis = heute.AddDays(4), Arzt = "Dr. Test", Genehmigt = true });

            MehrplatzRunden(pcA!, pcB!);
            // beide starten Fristenwächter und Abgleich erneut zum selben Zeitpunkt
            Fristenwaechter.Pruefen(a!, DateTime.Now);
            Fristenwaechter.Pruefen(b!, DateTime.Now);
            Abwarten(pcA!.Abgleichen(true));
            Abwarten(pcB!.Abgleichen(true));
            MehrplatzRunden(pcA!, pcB!);
            // The expected source key joins the patient id in N form (32 hex digits, no dashes),
            // the short form from Kurz and the end date as yyyyMMdd.
            var frist = $"verordnung:{p0.Id:N}:{Fristenwaechter.Kurz("Mehrplatz-Fristtest")}:{heute.AddDays(4):yyyyMMdd}";
            Pruefe(a!.Termine.Count(t => t.Quelle == frist) == 1 && b!.Termine.Count(t => t.Quelle == frist) == 1,
                "Frist „Folgeverordnung“ gibt es an beiden PCs genau einmal");
            // No Termin Id may appear twice on either PC.
            Pruefe(a!.Termine.GroupBy(t => t.Id).All(g => g.Count() == 1) && b!.Termine.GroupBy(t => t.Id).All(g => g.Count() == 1),
                "keine doppelten Aufgaben");

            var benId = tresorA!.Benutzer[0].Id;
            // A second user is used as reader when there is one. Otherwise a fresh Guid stands for
            // a reader who has seen nothing.
            var benId2 = tresorA!.Benutzer.Count > 1 ? tresorA.Benutzer[1].Id : Guid.NewGuid();
            var n = new Nachricht { VonId = benId, Von = "Anna", VonPc = "PC Nord", Text = "Mehrplatz-Nachricht an alle" };
            a!.Nachrichten.Add(n);
            MehrplatzRunden(pcA!, pcB!);
            var amZweiten = b!.Nachrichten.FirstOrDefault(x => x.Id == n.Id);
            // The message must arrive on B and count as unread for benId2.
            Pruefe(amZweiten != null && Buero.IstUngelesen(b!, amZweiten, benId2), "Nachricht ist am zweiten PC (neu)");
            Buero.AlleGelesen(b!, benId2);
            MehrplatzRunden(pcA!, pcB!);
            // Marking all as read on B must reach A as an Arbeitsplaetze entry for benId2 that
            // lists the message id.
            Pruefe(a!.Arbeitsplaetze.Any(x => x.Id == benId2 && x.Gelesen.Contains(n.Id)), "„gelesen“ kommt beim ersten PC an");
            var vergleich2 = MehrplatzGleich(a, tresorA, b, tresorB!, out var u2);
            Pruefe(vergleich2, $"danach gleicher Stand {u2}");
        });

        Schritt("Mehrplatz-Fenster und Verbinden-Fenster", () =>
        {
            // Zustand „aus“:
            var f1 = new PflegeApp.Fenster.VerbundFenster(daten, () => true, _ => { }, () => { });
            Zeigen(f1, 980, 820);
            Bild(f1, "fenster_mehrplatz_aus");
            f1.Close();
            // Zustand „an“ (mit den zwei PCs aus dem Test davor):
            Verbund.TestAktivSetzen(pcA);
            try
            {
                Abwarten(pcA!.Abgleichen(true));
                var f2 = new PflegeApp.Fenster.VerbundFenster(a!, () => true, _ => { }, () => { });
                Zeigen(f2, 980, 820);
                // Warten runs before the capture so the window can show the state from the sync
                // just done.
                Warten();
                Bild(f2, "fenster_mehrplatz_an");
                f2.Close();
            }
            finally
            {
                Verbund.TestAktivSetzen(null);
            }

            var f3 = new PflegeApp.Fenster.AnschliessenFenster(true, "https://selbsttest.invalid/api.php");
            Zeigen(f3, 640, 640);
            Bild(f3, "fenster_mehrplatz_verbinden");
            f3.Close();
        });
    }

    // Abgleich an beiden PCs, bis alles durch ist
    private static void MehrplatzRunden(Verbund pcA, Verbund pcB)
    {
        // At most six rounds are run. The loop stops early once neither side asks for another
        // pass, uploaded anything or still has records waiting. A null result counts as idle. If
        // work remains after six rounds, the method returns silently and the checks that follow
        // catch it.
        for (var i = 0; i < 6; i++)
        {
            var r1 = Abwarten(pcA.Abgleichen(true));
            var r2 = Abwarten(pcB.Abgleichen(true));
            if (!(r1?.NochEinmal == true || r2?.NochEinmal == true
                  || (r1?.Hochgeladen ?? 0) > 0 || (r2?.Hochgeladen ?? 0) > 0
                  || pcA.Wartend > 0 || pcB.Wartend > 0)) return;
        }
    }

    /// <summary>
    /// Both sides are captured as keyed records with a hash each. A key differs when it is missing
    /// on either side or its hashes differ. For example, {x,y} against {x,z} with equal x gives "(2
    /// verschieden, z. B. y, z)". Only the first three keys are listed.
    /// </summary>
    private static bool MehrplatzGleich(Datenbestand a, Tresordatei ta, Datenbestand b, Tresordatei tb, out string unterschied)
    {
        var sa = VerbundSaetze.Erfassen(a, ta, null);
        var sb = VerbundSaetze.Erfassen(b, tb, null);
        var anders = sa.Keys.Union(sb.Keys)
            .Where(k => !sa.TryGetValue(k, out var w) || !sb.TryGetValue(k, out var o) || w.Hash != o.Hash)
            .ToList();
        unterschied = anders.Count == 0 ? "" : $"({anders.Count} verschieden, z. B. {string.Join(", ", anders.Take(3))})";
        return anders.Count == 0;
    }

    private static T Abwarten<T>(Task<T> aufgabe)
    {
        // Assigning to Task first makes the call bind to the non-generic Abwarten. Passing the
        // Task<T> directly would call this method again without end.
        Task basis = aufgabe;
        Abwarten(basis);
        // GetResult returns the value. For a faulted task it rethrows the original exception
        // rather than an AggregateException, so the catch blocks for HandyFehler can match.
        return aufgabe.GetAwaiter().GetResult();
    }

}
