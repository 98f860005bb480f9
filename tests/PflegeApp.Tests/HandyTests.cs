/*
 * Tests the phone link at three levels. HandyKrypto covers encryption, access codes, login
 * derivation and user hashing. HandyAbgleich.MeldungVerarbeiten applies decrypted reports to a
 * Datenbestand, and the tests cover duplicates and unreadable input. The server tests make full
 * round trips against a server fixture shared through the "Server" collection: CodeErstellen
 * creates a login, Ableiten turns the returned code into the phone's id, secret and key, and the
 * Handy helper posts as the phone. Each encrypted payload is tied to a key, a login id and a kind,
 * and a mismatch in any of them gives null rather than an exception.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PflegeApp.Dienste;
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>Verschlüsselung, Anmeldecode und Meldungsregeln der Handy-Anbindung.</summary>
public class HandyKryptoTests
{
    /// <summary>
    /// A new random 32-byte key for each run. The theory below slices it to get shorter or empty
    /// keys.
    /// </summary>
    private static readonly byte[] Schluessel = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The login id that the fixed payload in the next test was encrypted under. The other tests
    /// reuse it as the id a payload is bound to.
    /// </summary>
    private const string Kennung = "5376c69aa8208fed10dff144d3f547f6";

    /// <summary>
    /// A fixed key, login id, kind and payload from the phone side must decrypt to exactly this
    /// JSON, including the non-ASCII characters.
    /// </summary>
    [Fact]
    public void Meldung_aus_der_Handy_App_ist_lesbar()
        => Assert.Equal("{\"id\":\"test\",\"text\":\"Grüße aus der Handy-App ✓\"}",
            HandyKrypto.Entschluesseln(Convert.FromHexString("fba4303424185dcea1d90d0bf485c91fb24104c464e738e8c89e4be86ad04b7e"),
                Kennung, "notiz",
                "AQIDBAUGBwgJCgsMCox5PXsJdl7DI8l+lcdOyBlCM1FIwhgnguzhUgSqGefp0oJQHf4UG7lVfQQWuU322Pj55sJHPkS5a3lBtSug+6MH73o="));

    [Fact]
    public void Verschluesseln_und_Entschluesseln()
    {
        var a = HandyKrypto.Verschluesseln(Schluessel, Kennung, "paket", "Grüße ✓");
        // Encrypting the same text twice gives different results, so each call adds fresh
        // randomness. The result still decrypts to the original text.
        Assert.NotEqual(a, HandyKrypto.Verschluesseln(Schluessel, Kennung, "paket", "Grüße ✓"));
        Assert.Equal("Grüße ✓", HandyKrypto.Entschluesseln(Schluessel, Kennung, "paket", a));
    }

    /// <summary>
    /// Cases in order: text that is not Base64, a payload that is too short, null, and a genuine
    /// payload opened with the wrong kind, the wrong login id, the wrong key, or an empty key.
    /// Every case must return null and must not throw.
    /// </summary>
    [Theory]
    [InlineData("kaputt!", 32, Kennung, "paket")]
    [InlineData("AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRob", 32, Kennung, "paket")]   // 27 bytes
    [InlineData(null, 32, Kennung, "paket")]
    [InlineData("", 32, Kennung, "notiz")]            // other kind
    [InlineData("", 32, "00000000000000000000000000000000", "paket")]
    [InlineData("", 31, Kennung, "paket")]            // other key
    [InlineData("", 0, Kennung, "paket")]             // no key stored
    public void Unlesbares_gibt_null(string? daten, int schluesselLaenge, string kennung, string art)
    {
        var echt = HandyKrypto.Verschluesseln(Schluessel, Kennung, "paket", "{}");
        // Length 31 does not produce a 31-byte slice: it selects a new random 32-byte key, so the
        // key has the right length but is wrong. Length 0 gives an empty array.
        var schluessel = schluesselLaenge == 31 ? RandomNumberGenerator.GetBytes(32) : Schluessel[..schluesselLaenge];
        // An empty daten string stands for the genuine payload, so those cases differ from a valid
        // decryption only in the key, id or kind.
        Assert.Null(HandyKrypto.Entschluesseln(schluessel, kennung, art, daten == "" ? echt : daten));
    }

    [Fact]
    public void Code_Gueltigkeit()
    {
        Assert.True(HandyKrypto.IstGueltig(HandyKrypto.NeuerCode()));
        Assert.True(HandyKrypto.IstGueltig("abcd efgh jklm npqr stuv"));
        Assert.False(HandyKrypto.IstGueltig("ABCD-EFGH-IJKL-0000-STUV"));   // 0, I, O and 1 are not in the alphabet
        Assert.False(HandyKrypto.IstGueltig("ABCD-EFGH-JKLM-NPQR-STU"));    // 19 characters
    }

    [Fact]
    public void Ableitung_und_Benutzername_unabhaengig_von_der_Schreibweise()
    {
        // Derivation normalises case and separators first, so the hyphenated lower-case spelling
        // and the plain upper-case spelling give the same id, secret and key.
        var a = HandyKrypto.Ableiten("abcd-efgh-jklm-npqr-stuv");
        var b = HandyKrypto.Ableiten("ABCDEFGHJKLMNPQRSTUV");
        Assert.Equal((a.LoginId, a.LoginGeheimnis, Convert.ToHexString(a.Schluessel)), (b.LoginId, b.LoginGeheimnis, Convert.ToHexString(b.Schluessel)));
        // The login id is 16 bytes and the secret 32 bytes, both written as lower-case hex.
        Assert.Matches("^[0-9a-f]{32}$", a.LoginId);
        Assert.Matches("^[0-9a-f]{64}$", a.LoginGeheimnis);
        Assert.Equal(32, a.Schluessel.Length);
        Assert.NotEqual(a.LoginId, HandyKrypto.Ableiten(HandyKrypto.NeuerCode()).LoginId);
        // BenutzerHash ignores surrounding spaces and case, but any other character change gives a
        // different hash.
        Assert.Equal(HandyKrypto.BenutzerHash("anna"), HandyKrypto.BenutzerHash("  Anna "));
        Assert.NotEqual(HandyKrypto.BenutzerHash("anna"), HandyKrypto.BenutzerHash("anna2"));
    }

    [Fact]
    public void Nur_https_Adressen()
    {
        // Only an https address passes. Plain http, an address without a scheme, an empty string
        // and null all fail, and each failure returns a non-empty error text.
        Assert.True(HandyServer.AdresseOk("https://pflege.example/api.php", out _));
        foreach (var falsch in new[] { "http://pflege.example/api.php", "pflege.example/api.php", "", null })
        {
            Assert.False(HandyServer.AdresseOk(falsch, out var fehler));
            Assert.NotEmpty(fehler);
        }
    }
}

/// <summary>Was mit einer entschlüsselten Meldung im Datenbestand passiert.</summary>
public class HandyMeldungTests
{
    /// <summary>
    /// One employee with one phone login. Reports reach the employee through the login's
    /// MitarbeiterId.
    /// </summary>
    private static (Datenbestand, HandyZugang) Bestand()
    {
        var daten = new Datenbestand();
        var anna = new Mitarbeiter { Name = "Anna Muster" };
        daten.Mitarbeiter.Add(anna);
        var zugang = new HandyZugang { MitarbeiterId = anna.Id, LoginId = "5376c69aa8208fed10dff144d3f547f6" };
        daten.Handy.Zugaenge.Add(zugang);
        return (daten, zugang);
    }

    [Fact]
    public void Krankmeldung_kommt_einmal_ins_Buero()
    {
        var (daten, zugang) = Bestand();
        var e = new AbgleichErgebnis();
        var json = "{\"id\":\"k1\",\"von\":\"2026-03-10\",\"bis\":\"2026-03-08\",\"text\":\"Fieber\"}";
        // The same report is passed twice. The second call counts as Doppelt and stores nothing.
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "krank", json, DateTime.Now, e);
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, "krank", json, DateTime.Now, e);

        var m = Assert.Single(daten.Handy.Meldungen);
        // The report's end date lies before its start, yet the stored Bis equals Von, so the range
        // is clamped to the start day. The employee's name is copied into the report.
        Assert.Equal(("krank", "Anna Muster", new DateTime(2026, 3, 10), new DateTime(2026, 3, 10)), (m.Art, m.Mitarbeiter, m.Von, m.Bis));
        Assert.Equal((1, 1), (e.Krankmeldungen, e.Doppelt));
    }

    [Fact]
    public void Quittung_wird_einmal_zum_Leistungsnachweis()
    {
        var (daten, zugang) = Bestand();
        var patient = new Patient { Nachname = "Muster" };
        var besuch = new Besuchszeit { Uhrzeit = "08:00", Leistung = "Grundpflege", Abrechnung = "LK 1 + LK 2" };
        patient.Besuchszeiten.Add(besuch);
        daten.Patienten.Add(patient);
        // Builds a receipt for the one visit that differs only in its report id. It lists lk2 as
        // not performed and carries an image data URL as the signature.
        string Quittung(string id) => JsonSerializer.Serialize(new
        {
            v = 1, id, besuchId = besuch.Id.ToString(), patientId = patient.Id.ToString(), datum = "2026-03-10", beginn = "08:02", ende = "08:31",
            nicht = new[] { new { nr = "lk2", grund = "abgelehnt" } },
            unterschrift = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==",
        });
        var e = new AbgleichErgebnis();

        foreach (var id in new[] { "q1", "q1", "q2" })   // the same report again, then the same visit under a new id
            HandyAbgleich.MeldungVerarbeiten(daten, zugang, "quittung", Quittung(id), DateTime.Now, e);

        // Only one record of the visit is created for all three reports.
        var d = Assert.Single(daten.Durchfuehrungen);
        // LK 2 was reported as not performed, so it is removed from Abrechnung and only LK 1
        // remains. NichtErbracht keeps it as "lk2 (abgelehnt)", and the data URL sets
        // HatUnterschrift.
        Assert.Equal((new DateTime(2026, 3, 10), zugang.MitarbeiterId, "08:02", "08:31", "LK 1", "lk2 (abgelehnt)", true),
            (d.Datum, d.MitarbeiterId, d.Beginn, d.Ende, d.Abrechnung, d.NichtErbracht, d.HatUnterschrift));
        // Both the repeated q1 and the new q2 count as Doppelt. A receipt is recognised as a
        // duplicate by its report id and also by the visit it belongs to.
        Assert.Equal((1, 2), (e.Quittungen, e.Doppelt));
        // Only the first receipt adds a live entry.
        Assert.Equal("quittiert", Assert.Single(daten.Handy.Live).Was);
    }

    /// <summary>
    /// Cases: a status message, an unknown kind, JSON that is an array, and text that is not JSON.
    /// Each one is counted once as unreadable and adds no report and no live entry.
    /// </summary>
    [Theory]
    [InlineData("status", "{\"id\":\"s\",\"was\":\"pause\"}")]
    [InlineData("unbekannt", "{\"id\":\"u\"}")]
    [InlineData("notiz", "[1,2]")]
    [InlineData("notiz", "kein json")]
    public void Unlesbares_aendert_nichts_am_Bestand(string art, string json)
    {
        var (daten, zugang) = Bestand();
        var e = new AbgleichErgebnis();
        HandyAbgleich.MeldungVerarbeiten(daten, zugang, art, json, DateTime.Now, e);
        Assert.Empty(daten.Handy.Meldungen);
        Assert.Equal(1, e.Unlesbar);
        Assert.Empty(daten.Handy.Live);
    }
}

/// <summary>Büro und Handy über den Ersatz-Server.</summary>
[Collection("Server")]
public class HandyServerTests(StandInServer server)
{
    /// <summary>
    /// Points the data at a server's address and copies that server's office key. Passing an own
    /// instance keeps reports from other tests out of the result.
    /// </summary>
    private (Datenbestand Daten, Mitarbeiter Person) Bestand(StandInServer? eigener = null)
    {
        var daten = new Datenbestand();
        daten.Handy.Server = (eigener ?? server).Adresse;
        daten.Handy.BueroSchluessel = (eigener ?? server).BueroSchluessel;
        var person = new Mitarbeiter { Name = "Anna Muster" };
        daten.Mitarbeiter.Add(person);
        return (daten, person);
    }

    /// <summary>
    /// Posts as the phone. The login id and secret are always sent, each public property of the
    /// anonymous object mehr becomes one more field, and the reply must be HTTP 200.
    /// </summary>
    private async Task<JsonElement> Handy(string aktion, HandyKrypto.Ableitung a, object? mehr = null, StandInServer? eigener = null)
    {
        var inhalt = new Dictionary<string, object> { ["login_id"] = a.LoginId, ["login_geheimnis"] = a.LoginGeheimnis };
        if (mehr != null)
            foreach (var p in mehr.GetType().GetProperties()) inhalt[p.Name] = p.GetValue(mehr)!;
        var (status, antwort) = await (eigener ?? server).Post(aktion, inhalt);
        Assert.Equal(200, status);
        return antwort;
    }

    [Fact]
    public async Task Code_erstellen_gibt_dem_Handy_seinen_Plan()
    {
        var (daten, person) = Bestand();
        // The lambda is the save callback. Here it only reports success.
        var code = await HandyAbgleich.CodeErstellen(daten, person, () => true);

        var a = HandyKrypto.Ableiten(code);
        var zugang = Assert.Single(daten.Handy.Zugaenge);
        // The login stores the derived id and the Base64 form of the derived key, along with a
        // user name derived from the employee's name.
        Assert.Equal((a.LoginId, Convert.ToBase64String(a.Schluessel), "anna"), (zugang.LoginId, zugang.Schluessel, zugang.Benutzer));
        var paket = await Handy("handy_paket", a);
        // The server hands out the package encrypted under kind "paket". Once decrypted, it
        // contains the plan with the employee's name.
        var klartext = HandyKrypto.Entschluesseln(a.Schluessel, a.LoginId, "paket", paket.GetProperty("daten").GetString());
        using var plan = JsonDocument.Parse(klartext!);
        Assert.Equal("Anna Muster", plan.RootElement.GetProperty("daten").GetProperty("mitarbeiter").GetString());
    }

    [Fact]
    public async Task Abgleich_holt_Meldungen_und_bestaetigt_sie()
    {
        // Own server: reports of the other tests' logins would count as unreadable here.
        using var eigener = new StandInServer();
        var (daten, person) = Bestand(eigener);
        var a = HandyKrypto.Ableiten(await HandyAbgleich.CodeErstellen(daten, person, () => true));
        await Handy("handy_melden", a, new { art = "krank", daten = HandyKrypto.Verschluesseln(a.Schluessel, a.LoginId, "krank",
            "{\"id\":\"k1\",\"von\":\"2026-03-10\",\"bis\":\"2026-03-11\"}") }, eigener);
        // Encrypted with a random key that the office does not hold, so this report must count as
        // unreadable.
        await Handy("handy_melden", a, new { art = "notiz", daten = HandyKrypto.Verschluesseln(RandomNumberGenerator.GetBytes(32), a.LoginId, "notiz", "{}") }, eigener);
        var gespeichert = 0;

        // The counter records each save that Abgleichen makes through the callback. At least two
        // saves are expected.
        var e = await HandyAbgleich.Abgleichen(daten, () => { gespeichert++; return true; });

        Assert.Equal((1, 1), (e!.Krankmeldungen, e.Unlesbar));
        Assert.Equal("krank", Assert.Single(daten.Handy.Meldungen).Art);
        var zugang = daten.Handy.Zugaenge[0];
        // After the sync the login is marked as signed in and as present on the server, and
        // LetzterFehler is false.
        Assert.True(zugang.Angemeldet && zugang.AufServer);
        Assert.False(daten.Handy.LetzterFehler);
        Assert.True(gespeichert >= 2);
        // Both reports were confirmed, the unreadable one included.
        Assert.Equal((1, 0), await HandyServer(daten).Status());
    }

    [Fact]
    public async Task Abholen_neben_offenem_Fenster_laesst_Quittungen_liegen()
    {
        var (daten, person) = Bestand();
        var a = HandyKrypto.Ableiten(await HandyAbgleich.CodeErstellen(daten, person, () => true));
        await Handy("handy_melden", a, new { art = "quittung", daten = HandyKrypto.Verschluesseln(a.Schluessel, a.LoginId, "quittung", "{}") });

        // With nurOhneKonflikt, the receipt is counted as Zurueckgestellt and is not fetched off
        // the server, so it is still listed there for the same login.
        var e = await HandyAbgleich.Abholen(daten, () => true, nurOhneKonflikt: true);

        Assert.Equal(1, e!.Zurueckgestellt);
        Assert.Single(await HandyServer(daten).MeldungenHolen(), m => m.LoginId == a.LoginId);
    }

    [Fact]
    public async Task Sperren_und_Loeschen()
    {
        var (daten, person) = Bestand();
        var a = HandyKrypto.Ableiten(await HandyAbgleich.CodeErstellen(daten, person, () => true));
        var zugang = daten.Handy.Zugaenge[0];

        await HandyAbgleich.Sperren(daten, zugang, true, () => true);
        Assert.True(zugang.Gesperrt);
        // Once blocked, the login's package request is answered with 401.
        Assert.Equal(401, (await server.Post("handy_paket", new { login_id = a.LoginId, login_geheimnis = a.LoginGeheimnis })).Status);

        await HandyAbgleich.Entfernen(daten, zugang, () => true);
        Assert.Empty(daten.Handy.Zugaenge);
        // Deleting again: the server answers 400, which counts as already gone.
        daten.Handy.Zugaenge.Add(zugang);
        await HandyAbgleich.Entfernen(daten, zugang, () => true);
        Assert.Empty(daten.Handy.Zugaenge);
    }

    [Fact]
    public async Task Fehler_tragen_den_HTTP_Status()
    {
        var (daten, _) = Bestand();
        var s = HandyServer(daten);
        // HandyFehler carries the HTTP status. The server answers 400 for an unknown device and
        // 404 for an unknown user.
        Assert.Equal(400, (await Assert.ThrowsAsync<HandyFehler>(() => s.GeraetEntfernen("unbekannt"))).Status);
        Assert.Equal(404, (await Assert.ThrowsAsync<HandyFehler>(() => s.BenutzerSetzen("unbekannt", "x"))).Status);
        var falsch = new HandyServer(server.Adresse, "FALSCH");
        // Ping succeeds with a wrong office key, but Status fails with 401, so only Status checks
        // the key.
        await falsch.Ping();
        Assert.Equal(401, (await Assert.ThrowsAsync<HandyFehler>(() => falsch.Status())).Status);
        // With the correct key, Status succeeds on the same server.
        await s.Status();
    }

    /// <summary>
    /// Gets the office-side client through HandyAbgleich.Server for the given data set.
    /// </summary>
    private static HandyServer HandyServer(Datenbestand daten) => HandyAbgleich.Server(daten);
}
