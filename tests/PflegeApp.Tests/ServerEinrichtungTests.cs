/*
 * Tests the setup that reads a file holding a setup address and a code, runs the setup against an
 * in-process StandInServer and stores a new office key. Each test writes that file into the test
 * output folder and deletes it again in a finally block, so a test that fails cannot leave it
 * behind for the next one. The tests pin the hash Pruefwert computes, the full setup with key
 * replacement and a code that works only once, and the early stop on an incomplete file.
 */
using System.IO;
using PflegeApp.Dienste;
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>Die Server-Einrichtung aus server_einrichten.txt gegen den Ersatz-Server.</summary>
public class ServerEinrichtungTests
{
    // DateiFinden looks first in the program folder, which is the test output folder here.
    private static readonly string Datei = Path.Combine(AppContext.BaseDirectory, ServerEinrichtung.DateiName);

    [Fact]
    public void Pruefwert_normalisiert_wie_der_Server()
        => Assert.Equal("65e7d7e6819bb3cfa3e7e674e36194ae83f27ca5532de172bf27c64f1e2938a1",
            ServerEinrichtung.Pruefwert("abcd-efgh-jk 23"));

    [Fact]
    public async Task Einrichtung_ersetzt_den_Bueroschluessel_und_verbraucht_den_Code()
    {
        // Own server: the setup replaces the office key that the shared instance hands out.
        using var server = new StandInServer();
        // The setup file holds one key=value pair per line, with the keys adresse and code.
        var inhalt = $"adresse={server.EinrichtungsAdresse}\ncode={server.Einrichtungscode}\n";
        File.WriteAllText(Datei, inhalt);
        try
        {
            var daten = new Datenbestand();
            daten.Handy.Server = server.Adresse;
            daten.Handy.BueroSchluessel = server.BueroSchluessel;
            var gespeichert = 0;

            // The callback stands for saving the data: it counts each call and returns true to
            // report success.
            var text = await ServerEinrichtung.Ausfuehren(daten, () => { gespeichert++; return true; });

            Assert.Contains("eingerichtet", text);
            Assert.Contains("alte Büro-Schlüssel gilt nicht mehr", text);
            Assert.Equal(1, gespeichert);
            Assert.False(File.Exists(Datei));
            var neu = daten.Handy.BueroSchluessel;
            Assert.NotEqual(server.BueroSchluessel, neu);
            // The new key must pass PcRegistrieren without an exception, while the old key is now
            // answered with HTTP 401.
            await new HttpVerbundServer(server.Adresse, neu).PcRegistrieren("");
            var alt = await Assert.ThrowsAsync<HandyFehler>(() => new HttpVerbundServer(server.Adresse, server.BueroSchluessel).PcRegistrieren(""));
            Assert.Equal(401, alt.Status);

            // "fertig" was sent: the same code no longer works, and nothing changes here.
            File.WriteAllText(Datei, inhalt);
            // The server answers a second run with the same code with 404, and the office key
            // stays as it was.
            var erneut = await Assert.ThrowsAsync<HandyFehler>(() => ServerEinrichtung.Ausfuehren(daten, () => true));
            Assert.Equal(404, erneut.Status);
            Assert.Equal(neu, daten.Handy.BueroSchluessel);
        }
        finally { File.Delete(Datei); }
    }

    [Theory]
    [InlineData("adresse=http://localhost/einrichten.php\ncode=ABCDEFGHJKLMNPQRST")]
    [InlineData("adresse=https://localhost/einrichten.php\ncode=ABCDEFGHJKLMNPQ")]
    public async Task Unvollstaendige_Datei_bricht_vor_jeder_Anfrage_ab(string inhalt)
    {
        File.WriteAllText(Datei, inhalt);
        try
        {
            var daten = new Datenbestand();
            // Status 0 means the error was raised before any HTTP status existed; the empty key
            // and the file still on disk show that nothing was stored or consumed.
            var f = await Assert.ThrowsAsync<HandyFehler>(() => ServerEinrichtung.Ausfuehren(daten, () => true));
            Assert.Equal(0, f.Status);
            Assert.Equal("", daten.Handy.BueroSchluessel);
            Assert.True(File.Exists(Datei));
        }
        finally { File.Delete(Datei); }
    }
}
