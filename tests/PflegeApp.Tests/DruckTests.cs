/*
 * Tests logic behind the printouts that runs without a UI. The first test builds a data set by
 * hand and checks the gaps that the vehicle logbook reports. The second test reads the main
 * window's markup from the source tree and requires that each print button's Tag parses as an
 * AkteBereich value.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using PflegeApp.Dienste;
using PflegeApp.Druck;
using PflegeApp.Modelle;
using Xunit;

namespace PflegeApp.Tests;

/// <summary>Die Logik unter den Ausdrucken, die ohne WPF läuft.</summary>
public class DruckTests
{
    /// <summary>
    /// Builds a trip in March 2026 for the given vehicle. By default it is a Fahrtarten.Dienst trip
    /// and is not cancelled.
    /// </summary>
    private static Fahrt Fahrt(Fahrzeug auto, int tag, int start, int ende, string art = Fahrtarten.Dienst, bool storniert = false)
        => new() { FahrzeugId = auto.Id, Datum = new DateTime(2026, 3, tag), KmStart = start, KmEnde = ende, Art = art, Storniert = storniert };

    [Fact]
    public void Fahrtenbuch_Luecken_stehen_vor_der_spaeteren_Fahrt_und_ueberspringen_Stornos()
    {
        var auto = new Fahrzeug();
        var daten = new Datenbestand();
        var a = Fahrt(auto, 1, 100, 150);
        var b = Fahrt(auto, 5, 180, 200);
        var d = Fahrt(auto, 7, 260, 300);
        daten.Fahrten.AddRange([a, b, Fahrt(auto, 6, 200, 260, storniert: true), d, Fahrt(new Fahrzeug(), 6, 0, 999)]);

        // a lies before the range but still pairs with b; the cancelled trip leaves a gap of 60.
        var luecken = Fahrtenbuecher.Luecken(daten, auto, new DateTime(2026, 3, 2), new DateTime(2026, 3, 31));

        // Trace: a ends at 150 and b starts at 180, a gap of 30. The cancelled 200–260 trip is
        // skipped, so b (ends 200) pairs with d (starts 260), a gap of 60. The 0–999 trip belongs
        // to another vehicle and never counts.
        Assert.Equal([(a.Id, b.Id, 30), (b.Id, d.Id, 60)], luecken.Select(l => (l.Von.Id, l.Bis.Id, l.Km)));
    }

    [Fact]
    public void Jeder_Druckknopf_der_Akte_nennt_einen_Aktenbereich()
    {
        // The path starts from this source file's directory, found by Quelle, so the test reads
        // the markup in the source tree rather than anything in the build output.
        var xaml = File.ReadAllText(Path.Combine(Quelle(), "..", "..", "src", "MainWindow.xaml"));
        // The pattern only matches elements whose Tag attribute comes before the
        // BereichDrucken_Click handler within the same tag.
        var tags = Regex.Matches(xaml, @"Tag=""(\w+)""[^>]*Click=""BereichDrucken_Click""").Select(m => m.Groups[1].Value).ToList();

        // Without this check, a pattern that matched nothing would let Assert.All pass with an
        // empty list.
        Assert.NotEmpty(tags);
        Assert.All(tags, tag => Assert.True(Enum.TryParse<AkteBereich>(tag, out _), tag));
    }

    /// <summary>
    /// The compiler fills pfad with the full path of this source file at compile time.
    /// </summary>
    private static string Quelle([CallerFilePath] string pfad = "") => Path.GetDirectoryName(pfad)!;
}
