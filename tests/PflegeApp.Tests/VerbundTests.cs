/*
 * Tests the multi-PC sync: the three-way JSON merge, the encrypted state file, shared locks,
 * retrying a failed local save, joining with an invitation code and the check that refuses another
 * group's data. VerbundTests runs without a network: every PC registers on one SpeicherVerbund, so
 * all PCs share its records and locks. VerbundServerTests shares one in-process HTTPS server
 * through the "Server" collection. There it registers PCs with the fixture's office key and then
 * drives HttpVerbundServer with the token each registration returns.
 */
using System.Security.Cryptography;
using PflegeApp.Dienste;
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>Mehrplatz: Zusammenführen, Zustandsdatei und Sperren ohne Netz.</summary>
public class VerbundTests
{
    /// <summary>
    /// Each row gives the base, own and other JSON, the expected merged text and the expected
    /// conflict paths. A path names list elements with an Id by that Id, as in "/L/1/T". Unreadable
    /// input gives a single conflict with the empty path.
    /// </summary>
    [Theory]
    // per property: both changes stay; the same value changed on both sides keeps the own one
    [InlineData("{\"A\":1,\"B\":1}", "{\"A\":2,\"B\":1}", "{\"A\":1,\"B\":3}", "{\"A\":2,\"B\":3}", new string[0])]
    [InlineData("{\"A\":1}", "{\"A\":2}", "{\"A\":3}", "{\"A\":2}", new[] { "/A" })]
    // deleted here and unchanged there stays deleted; a property new there is appended
    [InlineData("{\"L\":[{\"Id\":\"1\"},{\"Id\":\"2\"}]}", "{\"L\":[{\"Id\":\"1\"}]}", "{\"L\":[{\"Id\":\"1\"},{\"Id\":\"2\"}],\"X\":5}",
        "{\"L\":[{\"Id\":\"1\"}],\"X\":5}", new string[0])]
    // deleted here, changed there: stays deleted, reported
    [InlineData("{\"A\":1,\"B\":1}", "{\"A\":1}", "{\"A\":1,\"B\":2}", "{\"A\":1}", new[] { "/B" })]
    // lists with Id: new elements of both sides, merged inside an element, changed here vs deleted there
    [InlineData("{\"L\":[{\"Id\":\"1\",\"T\":\"a\"}]}", "{\"L\":[{\"Id\":\"1\",\"T\":\"a\"},{\"Id\":\"2\",\"T\":\"b\"}]}",
        "{\"L\":[{\"Id\":\"1\",\"T\":\"a\"},{\"Id\":\"3\",\"T\":\"c\"}]}",
        "{\"L\":[{\"Id\":\"1\",\"T\":\"a\"},{\"Id\":\"2\",\"T\":\"b\"},{\"Id\":\"3\",\"T\":\"c\"}]}", new string[0])]
    [InlineData("{\"L\":[{\"Id\":\"1\",\"T\":\"a\",\"U\":1}]}", "{\"L\":[{\"Id\":\"1\",\"T\":\"b\",\"U\":1}]}",
        "{\"L\":[{\"Id\":\"1\",\"T\":\"c\",\"U\":2}]}", "{\"L\":[{\"Id\":\"1\",\"T\":\"b\",\"U\":2}]}", new[] { "/L/1/T" })]
    [InlineData("{\"L\":[{\"Id\":\"1\",\"T\":\"a\"}]}", "{\"L\":[{\"Id\":\"1\",\"T\":\"b\"}]}", "{\"L\":[]}",
        "{\"L\":[{\"Id\":\"1\",\"T\":\"b\"}]}", new[] { "/L/1" })]
    // lists by value, also at the root: own order, the other's removals and additions
    [InlineData("{\"B\":[\"x\"]}", "{\"B\":[\"x\",\"y\"]}", "{\"B\":[\"x\",\"z\"]}", "{\"B\":[\"x\",\"y\",\"z\"]}", new string[0])]
    [InlineData("[\"a\",\"b\"]", "[\"a\",\"b\",\"c\"]", "[\"b\"]", "[\"b\",\"c\"]", new string[0])]
    // no base: own values stay, the other's additions come in, no conflicts; text is kept as written
    [InlineData(null, "{\"A\":1,\"L\":[{\"Id\":\"1\"}]}", "{\"A\":2,\"L\":[{\"Id\":\"2\"}],\"N\":\"Süd <&>\"}",
        "{\"A\":1,\"L\":[{\"Id\":\"1\"},{\"Id\":\"2\"}],\"N\":\"Süd <&>\"}", new string[0])]
    // unreadable JSON: own text, one conflict, no exception
    [InlineData("{}", "{\"A\":1}", "kein JSON", "{\"A\":1}", new[] { "" })]
    public void Zusammenfuehren_nach_den_Regeln(string? basis, string eigene, string fremde, string erwartet, string[] konflikte)
    {
        // The base may be null, and the other side's additions are then taken over without
        // conflicts.
        var z = JsonZusammenfuehren.Zusammenfuehren(basis, eigene, fremde);
        // The merged JSON is compared as exact text. The merge must therefore keep compact
        // formatting and the own property order, append the other side's new properties, and leave
        // characters such as ü, < and & unescaped.
        Assert.Equal(erwartet, z.Json);
        // The conflicts are compared as an ordered sequence, so they must come out in the expected
        // order.
        Assert.Equal(konflikte, z.Konflikte);
    }

    [Fact]
    public void Zustandsdatei_nur_mit_dem_eigenen_Schluessel_lesbar()
    {
        // A fresh Guid in the file name keeps separate runs from sharing a file; the finally block
        // deletes the file.
        var datei = Path.Combine(Path.GetTempPath(), "verbund_" + Guid.NewGuid().ToString("N") + ".pflege");
        var schluessel = RandomNumberGenerator.GetBytes(32);
        try
        {
            // The state holds one base entry under "Patienten/x", whose Hash is the Pruefsumme of
            // the same Json text.
            Verbund.ZustandSchreiben(datei, schluessel, new VerbundZustand
            {
                Aktiv = true, Server = "https://server.example/api.php", Token = "t", Stand = 7,
                Basis = { ["Patienten/x"] = new VerbundBasis { Version = 7, Json = "{}", Hash = VerbundSaetze.Pruefsumme("{}") } }
            });
            var z = Verbund.ZustandLaden(schluessel, datei);
            Assert.True(z is { Aktiv: true, Stand: 7, Token: "t" });
            Assert.Equal(7, z!.Basis["Patienten/x"].Version);
            // A different random key must give null rather than throw, so a foreign state file is
            // treated as unreadable.
            Assert.Null(Verbund.ZustandLaden(RandomNumberGenerator.GetBytes(32), datei));
        }
        finally { File.Delete(datei); }
    }

    [Fact]
    public async Task Handy_Abgleich_sperrt_nur_ein_PC()
    {
        var speicher = new SpeicherVerbund();
        var schluessel = RandomNumberGenerator.GetBytes(32);
        // Each PC registers on its own, but all of them use the same SpeicherVerbund and therefore
        // see the same lock table. The first delegate is the local save, and the name returned by
        // wer shows up in the lock holder text.
        Verbund Pc(string wer, string name)
        {
            var (pcId, token) = new SpeicherVerbundServer(speicher).PcRegistrieren("").Result;
            return new Verbund(new Datenbestand(), new Tresordatei(), schluessel, new SpeicherVerbundServer(speicher, pcId),
                new VerbundZustand { PcId = pcId, Token = token, PcName = name }, () => { }, () => wer, () => "", null);
        }
        var a = Pc("Anna", "PC Nord");
        var b = Pc("Ben", "PC Süd");

        Assert.True((await a.SperreHolen("system", "handy")).Gesperrt);
        // A refused lock returns false together with the holder, written as user name followed by
        // the PC name in brackets.
        Assert.Equal((false, "Anna (PC Nord)"), await b.SperreHolen("system", "handy"));
        // After SperrenFreigeben, B can take the lock and A is refused in turn.
        await a.SperrenFreigeben();
        Assert.True((await b.SperreHolen("system", "handy")).Gesperrt);
        Assert.False((await a.SperreHolen("system", "handy")).Gesperrt);
    }

    [Fact]
    public async Task Fehlgeschlagenes_lokales_Speichern_wird_in_der_naechsten_Runde_nachgeholt()
    {
        var speicher = new SpeicherVerbund();
        var schluessel = RandomNumberGenerator.GetBytes(32);
        var (pcId, token) = await new SpeicherVerbundServer(speicher).PcRegistrieren("");
        // A second registration writes one employee record, packed with the shared key. This gives
        // the first sync round something to save locally.
        var (anderer, _) = await new SpeicherVerbundServer(speicher).PcRegistrieren("");
        var sid = Guid.NewGuid().ToString("N");
        await new SpeicherVerbundServer(speicher, anderer).Schreiben([new VerbundAusgang { Art = "Mitarbeiter", Sid = sid,
            Daten = Verbund.Einpacken(schluessel, "Mitarbeiter", sid, $"{{\"Id\":\"{Guid.Parse(sid)}\",\"Name\":\"Muster, Eva\"}}", "Anna") }]);
        var daten = new Datenbestand();
        int versuche = 0;
        // The save callback throws only on its first call, and versuche counts every call.
        var pc = new Verbund(daten, new Tresordatei(), schluessel, new SpeicherVerbundServer(speicher, pcId),
            new VerbundZustand { PcId = pcId, Token = token }, () => { if (++versuche == 1) throw new IOException("Datei belegt"); },
            () => "Ben", () => "", null);

        // The IO message reaches the caller as a hint of that round, not as an exception.
        Assert.Contains((await pc.Abgleichen(false))!.Hinweise, h => h.Contains("Datei belegt"));
        Assert.Empty((await pc.Abgleichen(false))!.Hinweise);
        // Two calls show that the second round saved again on its own, and the record is then
        // present.
        Assert.Equal(2, versuche);
        Assert.Equal("Muster, Eva", Assert.Single(daten.Mitarbeiter).Name);
    }

    [Fact]
    public async Task Einschalten_prueft_den_ersten_nicht_geloeschten_Satz_des_Servers()
    {
        var speicher = new SpeicherVerbund();
        var (anderer, _) = await new SpeicherVerbundServer(speicher).PcRegistrieren("");
        var fremd = new SpeicherVerbundServer(speicher, anderer);
        var fremderSchluessel = RandomNumberGenerator.GetBytes(32);
        string alt = Guid.NewGuid().ToString("N"), sid = Guid.NewGuid().ToString("N");
        // The first record is written with a key the new PC does not have and is deleted in the
        // next write (Basis 1, Geloescht). The check must skip it and try the still-present record
        // sid instead.
        await fremd.Schreiben([new VerbundAusgang { Art = "Mitarbeiter", Sid = alt,
            Daten = Verbund.Einpacken(fremderSchluessel, "Mitarbeiter", alt, "{}", "") }]);
        await fremd.Schreiben([new VerbundAusgang { Art = "Mitarbeiter", Sid = alt, Basis = 1, Geloescht = true },
            new VerbundAusgang { Art = "Mitarbeiter", Sid = sid, Daten = Verbund.Einpacken(fremderSchluessel, "Mitarbeiter", sid, "{}", "") }]);

        // The factory ignores the token and binds a SpeicherVerbundServer to the pcId it is given.
        // The fresh random key cannot open the other group's record, so Einschalten throws.
        var f = await Assert.ThrowsAsync<HandyFehler>(() => VerbundEinrichtung.Einschalten(new Datenbestand(), new Tresordatei(),
            RandomNumberGenerator.GetBytes(32), "", "Büro", "PC Ost", () => "Anna",
            (pcId, token) => new SpeicherVerbundServer(speicher, pcId), null));
        Assert.Contains("anderen Mehrplatz-Verbunds", f.Message);
    }
}

/// <summary>Mehrplatz über <see cref="HttpVerbundServer"/> gegen den Ersatz-Server.</summary>
[Collection("Server")]
public class VerbundServerTests(StandInServer server)
{
    /// <summary>
    /// Registers a new PC with the office key and returns a client that uses the token issued for
    /// that PC.
    /// </summary>
    private async Task<HttpVerbundServer> Registrieren()
        => new(server.Adresse, (await new HttpVerbundServer(server.Adresse, server.BueroSchluessel).PcRegistrieren("")).token);

    [Fact]
    public async Task Schreiben_Konflikt_Abgleich_und_gesperrter_PC()
    {
        // A wrong office key is refused with HTTP 401.
        var fremd = await Assert.ThrowsAsync<HandyFehler>(() => new HttpVerbundServer(server.Adresse, "FALSCH").PcRegistrieren(""));
        Assert.Equal(401, fremd.Status);
        var a = await Registrieren();
        var (bId, bToken) = await new HttpVerbundServer(server.Adresse, server.BueroSchluessel).PcRegistrieren("");
        var b = new HttpVerbundServer(server.Adresse, bToken);
        var schluessel = RandomNumberGenerator.GetBytes(32);
        var sid = Guid.NewGuid().ToString("N");
        var daten = Verbund.Einpacken(schluessel, "Mitarbeiter", sid, "{\"Name\":\"Muster, Eva\"}", "Anna");

        // A write with Basis 0 creates the record, and the reply carries its new version.
        var erst = Assert.Single(await a.Schreiben([new VerbundAusgang { Art = "Mitarbeiter", Sid = sid, Basis = 0, Daten = daten }]));
        Assert.True(erst.Ok);
        // A second write on Basis 0 is out of date. It fails as a conflict, and the reply returns
        // the server's current version and data so the caller can merge.
        var alt = Assert.Single(await b.Schreiben([new VerbundAusgang { Art = "Mitarbeiter", Sid = sid, Basis = 0, Daten = "veraltet" }]));
        Assert.True(alt is { Ok: false, Konflikt: true });
        Assert.Equal((erst.Version, daten), (alt.Version, alt.Daten));

        // Syncing from one below the record's version returns just this record; Bis equals its
        // version and Mehr is false.
        var abruf = await b.Abgleich(erst.Version - 1, "", [], 500);
        var satz = Assert.Single(abruf.Saetze);
        Assert.Equal((sid, erst.Version, erst.Version, false), (satz.Sid, satz.Version, abruf.Bis, abruf.Mehr));
        Assert.Equal("Muster, Eva", System.Text.Json.JsonDocument.Parse(Verbund.Auspacken(schluessel, satz.Art, satz.Sid, satz.Daten).Daten!)
            .RootElement.GetProperty("Name").GetString());
        // Anwesend lists the PCs, and exactly the caller's own entry is marked Ich.
        Assert.Contains(abruf.Anwesend, p => p.Ich);

        // a blocked PC: the sync stops for good with the user message
        await a.PcSperren(bId);
        // pcB wraps the client of the PC that has just been blocked.
        var pcB = new Verbund(new Datenbestand(), new Tresordatei(), schluessel, b, new VerbundZustand { PcId = bId, Token = bToken },
            () => { }, () => "Ben", () => "", null);
        var gesperrt = await Assert.ThrowsAsync<HandyFehler>(() => pcB.Abgleichen(true));
        Assert.Equal(401, gesperrt.Status);
        Assert.True(pcB.Gesperrt);
        // Once Gesperrt is set, later rounds return null instead of calling the server again.
        Assert.Null(await pcB.Abgleichen(true));
    }

    [Fact]
    public async Task Sperre_gilt_bis_zum_Ablauf_und_nur_der_Inhaber_gibt_sie_frei()
    {
        var (a, b) = (await Registrieren(), await Registrieren());
        var sid = Guid.NewGuid().ToString("N");
        // A's lock uses a duration of 1, short enough to run out during the 1200 ms delay below.
        Assert.True((await a.Sperren("system", sid, "A", 1)).Gesperrt);
        var besetzt = await b.Sperren("system", sid, "B", 180);
        Assert.Equal((false, "A"), (besetzt.Gesperrt, besetzt.Wer));
        // Entsperren by a PC that does not hold the lock leaves A's lock in place.
        await b.Entsperren("system", sid);
        Assert.False((await b.Sperren("system", sid, "B", 180)).Gesperrt);

        await Task.Delay(1200);
        // After expiry B takes the lock, and A is now the one refused.
        Assert.True((await b.Sperren("system", sid, "B", 180)).Gesperrt);
        Assert.False((await a.Sperren("system", sid, "A", 180)).Gesperrt);
    }

    [Fact]
    public async Task Anschliessen_mit_Code_holt_die_Daten_und_der_Code_gilt_nur_einmal()
    {
        var a = await Registrieren();
        var schluessel = RandomNumberGenerator.GetBytes(32);
        var ma = Guid.NewGuid();
        var tresor = "{\"Benutzer\":[{\"Benutzername\":\"anna\",\"Rolle\":\"Leitung\"}]}";
        // Writes the vault under Art "Tresor" with Sid "_" and one employee, both packed with the
        // group key.
        await a.Schreiben([
            new VerbundAusgang { Art = "Tresor", Sid = "_", Daten = Verbund.Einpacken(schluessel, "Tresor", "_", tresor, "Anna") },
            new VerbundAusgang { Art = "Mitarbeiter", Sid = ma.ToString("N"),
                Daten = Verbund.Einpacken(schluessel, "Mitarbeiter", ma.ToString("N"), $"{{\"Id\":\"{ma}\",\"Name\":\"Muster, Eva\"}}", "Anna") }]);
        var pcA = new Verbund(new Datenbestand(), new Tresordatei(), schluessel, a, new VerbundZustand { Server = server.Adresse },
            () => { }, () => "Anna", () => "Leitung", null);
        // The invitation code carries the facility name, which the joining PC gets back in
        // beitritt.
        var (code, _) = await pcA.Einladen("Pflegedienst Sonne", 60);

        // The code is passed in lower case with its dashes turned into spaces, so Anschliessen has
        // to normalise what is typed.
        var (daten, neuerTresor, zustand, beitritt) = await VerbundEinrichtung.Anschliessen(server.Adresse,
            code.ToLowerInvariant().Replace("-", " "), "PC Süd", VerbundEinrichtung.HttpFabrik(server.Adresse));

        // The joining PC receives the same group key, and the following asserts check the data,
        // the vault and an active state.
        Assert.Equal(schluessel, beitritt.Schluessel);
        Assert.Equal("Pflegedienst Sonne", beitritt.Einrichtung);
        Assert.Contains(daten.Mitarbeiter, m => m.Id == ma && m.Name == "Muster, Eva");
        Assert.Equal("anna", Assert.Single(neuerTresor.Benutzer).Benutzername);
        Assert.True(zustand is { Aktiv: true, PcName: "PC Süd" } && zustand.Stand > 0 && zustand.Token != "");
        // Using the same code a second time fails with 404.
        var nochmal = await Assert.ThrowsAsync<HandyFehler>(() => VerbundEinrichtung.Anschliessen(server.Adresse, code, "PC West",
            VerbundEinrichtung.HttpFabrik(server.Adresse)));
        Assert.Equal(404, nochmal.Status);
    }

    [Fact]
    public async Task Einschalten_lehnt_fremde_Bueroedaten_ab_und_sperrt_die_eigene_Anmeldung()
    {
        var a = await Registrieren();
        var sid = Guid.NewGuid().ToString("N");
        await a.Schreiben([new VerbundAusgang { Art = "Mitarbeiter", Sid = sid,
            Daten = Verbund.Einpacken(RandomNumberGenerator.GetBytes(32), "Mitarbeiter", sid, "{}", "") }]);
        // Counts the blocked PCs before the attempt. A refused Einschalten has to block the PC it
        // has just registered, so the count must rise by exactly one.
        var gesperrtVorher = (await a.Pcs()).Count(p => !p.Aktiv);

        var f = await Assert.ThrowsAsync<HandyFehler>(() => VerbundEinrichtung.Einschalten(new Datenbestand(), new Tresordatei(),
            RandomNumberGenerator.GetBytes(32), server.Adresse, server.BueroSchluessel, "PC Ost", () => "Anna",
            VerbundEinrichtung.HttpFabrik(server.Adresse), null));

        Assert.Contains("anderen Mehrplatz-Verbunds", f.Message);
        Assert.Equal(gesperrtVorher + 1, (await a.Pcs()).Count(p => !p.Aktiv));
    }
}
