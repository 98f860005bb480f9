/*
 * Sets up the multi-PC link from both ends. Einschalten registers the PC that already holds the
 * data using the office key. It then checks that any records already on the server open with the
 * local key, and runs Verbund.Abgleichen rounds until everything is uploaded. Anschliessen redeems
 * a connection code, fills an empty Datenbestand and Tresordatei by pulling rounds until nothing
 * more arrives, and returns the result only in memory. AnschlussSpeichern must follow it to write
 * data and link state to disk, with Sitzung filled only while that write runs.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Mehrplatz-Ausbau: einen Verbund am ersten PC einrichten und weitere PCs über einen
/// Verbindungscode anschließen.</summary>
public static class VerbundEinrichtung
{
    /// <summary>Wie der Handyverkehr: ein <see cref="HttpVerbundServer"/> gegen die eingetragene
    /// Adresse.</summary>
    public static Func<string, string, IVerbundServer> HttpFabrik(string adresse)
        => (pcId, token) => new HttpVerbundServer(adresse, token);

    // ---------------------------------------------------------------- einrichten (erster PC)

    /// <summary>„Verbund einrichten" — an dem PC, an dem schon gearbeitet wird. Meldet den PC
    /// am Server an, prüft, ob dort schon Daten liegen, die sich mit dem eigenen Schlüssel öffnen
    /// lassen, und schickt dann alles verschlüsselt hoch; ab dann läuft der
    /// Hintergrundabgleich.</summary>
    public static async Task<VerbundZustand> Einschalten(Datenbestand daten, Tresordatei tresor,
        byte[] schluessel, string adresse, string bueroSchluessel, string pcName,
        Func<string> wer, Func<string, string, IVerbundServer> fabrik, IProgress<string>? fortschritt)
    {
        // Without an office key the PC cannot register, so the server from the phone section has
        // to be set up first.
        if (string.IsNullOrWhiteSpace(bueroSchluessel))
            throw new HandyFehler("Es ist noch kein Server eingerichtet. Bitte zuerst unter "
                + "„Handys" + (char)0x201C + " den Server einrichten.");
        fortschritt?.Report("Diesen PC beim Server anmelden …");
        VerbundAbruf roh;
        string pcId;
        string token;
        // Registration runs on a server object built with an empty PC id and the office key. The
        // id and token it returns build the server used for every later call, and the PC name is
        // sent as a blob packed with the local key.
        (pcId, token) = await fabrik("", bueroSchluessel).PcRegistrieren(Verbund.NameBlob(schluessel, pcName));
        var server = fabrik(pcId, token);
        // These first exchanges are used only to see whether the server already holds records, and
        // to find the first one that is not deleted, paging on past pages of deleted ones.
        roh = await server.Abgleich(0, "", null, 500);
        while (roh.Mehr && roh.Saetze.All(s => s.Geloescht))
            roh = await server.Abgleich(roh.Bis, "", null, 500);
        if (roh.Saetze.Count > 0)
        {
            // Der Server hat schon Büroinhalt. Lässt sich der erste nicht gelöschte Satz mit diesem
            // Schlüssel nicht öffnen, gehört er zu einem fremden Verbund → zu, und die eben angelegte
            // Anmeldung wird wieder gesperrt.
            var kopf = roh.Saetze.FirstOrDefault(s => !s.Geloescht) ?? roh.Saetze[0];
            // A deleted record (only when the server holds nothing else) counts as readable
            // without unpacking. Otherwise Auspacken with the local key decides, and any exception
            // is taken to mean the data belongs to another link's key.
            bool lesbar = kopf.Geloescht;
            if (!lesbar)
                try { Verbund.Auspacken(schluessel, kopf.Art, kopf.Sid, kopf.Daten); lesbar = true; }
                catch (Exception) { lesbar = false; }
            if (!lesbar)
            {
                // The registration created a moment ago is blocked again before the error is
                // thrown. A failure while blocking is swallowed so the user still sees the real
                // message.
                try { await server.PcSperren(pcId); } catch (Exception) { }
                throw new HandyFehler("Auf dem Server liegen schon Büro-Daten eines anderen "
                    + "Mehrplatz-Verbunds. Diesen PC bitte mit einem Verbindungscode anschließen "
                    + "(am anderen PC: Einstellungen → Mehrplatz → „Weiteren PC verbinden" + (char)0x201C + ").");
            }
            fortschritt?.Report("Mit den vorhandenen Büro-Daten zusammenführen …");
        }

        // From here on the new id and token are kept in the state that the Verbund works with.
        var zustand = new VerbundZustand
        {
            Aktiv = true, Server = adresse, PcId = pcId, Token = token, PcName = pcName ?? "",
            Eingeschaltet = DateTime.Now,
        };
        var verbund = new Verbund(daten, tresor, schluessel, server, zustand, null, wer, () => "", null);
        fortschritt?.Report("Alle Daten verschlüsselt hochladen …");
        // Each upload round reports whether another is needed. At most 30 rounds run, stopping
        // early on a null result or when NochEinmal is false.
        for (int i = 0; i < 30; i++)
        {
            var runde = await verbund.Abgleichen(true);
            if (runde == null || !runde.NochEinmal) break;
        }
        // If records are still waiting after the loop, one more round is tried before the state is
        // returned.
        if (verbund.Wartend > 0) await verbund.Abgleichen(true);
        return zustand;
    }

    // ---------------------------------------------------------------- anschließen (weiterer PC)

    /// <summary>„Weiteren PC verbinden" — beim Anmelden. Prüft den Code am Server, holt damit
    /// Zugang und Schlüssel und zieht dann alle Datensätze vom Server. Die Daten stehen danach nur
    /// im Speicher; gespeichert wird erst mit <see cref="AnschlussSpeichern"/>.</summary>
    public static async Task<(Datenbestand Daten, Tresordatei Tresor, VerbundZustand Zustand, VerbundBeitritt Beitritt)>
        Anschliessen(string adresse, string code, string pcName,
            Func<string, string, IVerbundServer> fabrik, IProgress<string>? fortschritt = null)
    {
        fortschritt?.Report("Code prüfen …");
        // Beitreten runs against a server object without id or token. It returns the id, token,
        // server address and key that everything after it uses.
        var beitritt = await Verbund.Beitreten(fabrik("", ""), adresse, code);
        var server = fabrik(beitritt.PcId, beitritt.Token);

        // The server address is taken from the join result, not from the address that was typed
        // in.
        var zustand = new VerbundZustand
        {
            Aktiv = true, Server = beitritt.Server, PcId = beitritt.PcId, Token = beitritt.Token,
            PcName = pcName ?? "", Eingeschaltet = DateTime.Now,
        };
        var daten = new Datenbestand();
        var tresor = new Tresordatei();
        var verbund = new Verbund(daten, tresor, beitritt.Schluessel, server, zustand, null,
            () => "", () => "", null);
        int geholt = 0;
        // Up to 100 pull rounds run. The loop stops on a null result, or on a round that fetched
        // nothing and asks for no further round. The running count only feeds the progress text.
        for (int i = 0; i < 100; i++)
        {
            fortschritt?.Report($"Daten vom Server holen … ({geholt} Datensätze)");
            var runde = await verbund.Abgleichen(false);
            if (runde == null) break;
            geholt += runde.Geholt;
            if (runde.Geholt == 0 && !runde.NochEinmal) break;
        }
        // Users arrive as the Tresor record. Without them nobody could sign in on this PC, so
        // joining fails here instead of saving an empty vault.
        if (tresor.Benutzer == null || tresor.Benutzer.Count == 0)
            throw new HandyFehler("Vom Server kamen keine Zugänge (Benutzer). Bitte am ersten PC einmal "
                + "„Speichern" + (char)0x201C + " drücken und den Code neu erzeugen.");
        DatenSpeicher.Vervollstaendigen(daten);
        // Den eigenen PC-Namen am Server eintragen.
        try { await server.PcName(Verbund.NameBlob(beitritt.Schluessel, pcName)); } catch (Exception) { }
        fortschritt?.Report($"Fertig: {daten.Patienten.Count} Patienten, {daten.Mitarbeiter.Count} Mitarbeiter geholt.");
        return (daten, tresor, zustand, beitritt);
    }

    /// <summary>Speichert die geholten Daten und den Verbund-Zustand auf diesem PC. Die dafür
    /// geöffnete Sitzung wird danach wieder geleert.</summary>
    public static void AnschlussSpeichern(Datenbestand daten, Tresordatei tresor, VerbundZustand zustand, byte[] schluessel)
    {
        // Sitzung holds the vault and key only while Speichern and ZustandSchreiben run. During
        // that time nobody is signed in and the emergency flag is off; Datei and Schluessel are
        // reset afterwards.
        Sitzung.Datei = tresor; Sitzung.Schluessel = schluessel;
        Sitzung.Angemeldet = null; Sitzung.Notfallzugang = false;
        // The store is unlocked before writing so Speichern can proceed.
        DatenSpeicher.Gesperrt = false;
        DatenSpeicher.Speichern(daten);
        Verbund.ZustandSchreiben(Verbund.ZustandDatei, schluessel, zustand);
        Sitzung.Datei = null; Sitzung.Schluessel = null;
    }
}
