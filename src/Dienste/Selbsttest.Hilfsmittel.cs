/*
 * Drives the app's windows and print pages without user input and writes everything it finds into
 * one shared text report. Steps run through Schritt, which stores the current step name in
 * _schritt and watches _fehler, so Pruefe, Fehler and the binding trace listener all tag their
 * lines with the step that is running. Windows are shown off-screen by Zeigen and drawn to PNG by
 * Bild, and print pages go through SeiteSpeichern. Both of these end in PngSpeichern, which
 * numbers the files in call order inside _ausgabe. Helpers create test staff, tours and demand
 * rows and serialize admin calls to JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PflegeApp.Fenster;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Der Selbsttest fährt die Oberfläche durch, ohne dass jemand klickt.
/// 
/// Warum es ihn gibt: XAML-Bindungsfehler werden nicht als Ausnahme gelöst.
/// WPF meldet sie nur in der Debug-Ausgabe, die beim Betrieb niemand liest.
/// Solche Fehler zieht dieser Test heraus, weil er den Ablauf nimmt und jeden
/// Fehlerbericht sammelt. Die Fenster werden außerhalb des Schirms gezeigt.
/// </summary>
public static partial class Selbsttest
{
    // A4 bei 96 dpi und die Seitenränder der Ausdrucke.
    private static readonly Size A4 = new(793.70, 1122.5);
    /// <summary>
    /// Margins follow Thickness order (left, top, right, bottom) in device-independent units of
    /// 1/96 inch.
    /// </summary>
    private static readonly Thickness Seitenrand = new(72, 100, 60, 80);

    /// <summary>
    /// Every routine appends to this shared report through Zeile with CRLF line ends, so the order
    /// of the report equals the order of the calls.
    /// </summary>
    private static readonly StringBuilder Bericht = new();
    /// <summary>
    /// Holds each distinct binding error text already reported, so a message that WPF emits again
    /// and again is shown and counted once for the whole run, not once per step.
    /// </summary>
    private static readonly HashSet<string> BekannteBindungsfehler = [];
    /// <summary>
    /// Fehler and the listener stamp this label on their lines; it is set at the start of each step
    /// and keeps the last name after that step ends.
    /// </summary>
    private static string _schritt = "";
    /// <summary>
    /// Only ever grows; Schritt compares it before and after a step to choose between OK and
    /// FEHLER.
    /// </summary>
    private static int _fehler;
    /// <summary>
    /// Gives the PNG files a two-digit prefix in creation order, e.g. the third image named X
    /// becomes 03_X.png; past 99 the prefix simply widens to three digits.
    /// </summary>
    private static int _bildNummer;
    /// <summary>
    /// The folder that PngSpeichern writes every image into.
    /// </summary>
    private static string _ausgabe = "";

    /// <summary>
    /// Wartet auf eine Aufgabe, ohne die Oberfläche der UI zu verlieren.
    /// 
    /// Ruft man das einfache .GetAwaiter().GetResult() im WPF-Kontext auf,
    /// parkt die Fortsetzung der Aufgabe an einem Dispatcher-Kontext, der erst
    /// freikommt, wenn diese Methode zurückkehrt – die Aufgabe blockiert sich
    /// dann selbst. Hier pumpt der Dispatcher, während auf die Aufgabe
    /// gewartet wird: Ihre Fortsetzung darf auf der UI weiterlaufen, der
    /// Aufruf kehrt hier zurück, sobald alles fertig ist.
    /// </summary>
    private static void Abwarten(Task aufgabe)
    {
        // A task that has already finished skips the nested loop and goes straight to GetResult.
        if (!aufgabe.IsCompleted)
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            var rahmen = new System.Windows.Threading.DispatcherFrame();
            // The continuation runs on the thread pool and only posts a request back to the UI
            // dispatcher. Ending the frame from there lets PushFrame return on the UI thread
            // whether the task succeeded, failed or was cancelled.
            aufgabe.ContinueWith(
                _ => dispatcher.BeginInvoke(
                    () =>
                    {
                        rahmen.Continue = false;
                        return;
                    }),
                System.Threading.Tasks.TaskScheduler.Default);
            // Deckel: Ein verloren gehender Abschluss darf den Selbsttest
            // nicht unbestimmt halten – nach zwei Minuten endet das Warten.
            var wache = new System.Windows.Threading.DispatcherTimer(
                System.TimeSpan.FromMinutes(2),
                System.Windows.Threading.DispatcherPriority.Normal,
                (_, _) => { rahmen.Continue = false; },
                dispatcher);
            // Runs a nested message loop that keeps handling input, rendering and the task's own
            // UI continuations until either the task or the timer sets Continue to false.
            System.Windows.Threading.Dispatcher.PushFrame(rahmen);
            // Stopping the timer keeps it from firing again once the wait is over.
            wache.Stop();
        }
        // Surfaces the task's outcome: a failed task rethrows here, so the surrounding Schritt
        // records the exception.
        aufgabe.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Der erste Knopf im visuellen Baum, in Tiefensuche.
    /// </summary>
    private static Button? ErsterKnopf(DependencyObject? wurzel) => DienstplanFenster.Finde<Button>(wurzel);

    /// <summary>
    /// Ein Schritt fängt seine Fehler selbst: ein geworfener Schritt reißt
    /// sonst den ganzen Ablauf ab.
    /// </summary>
    private static void Schritt(string name, Action aktion)
    {
        // Setting the name first makes every report line written during aktion carry this step's
        // name, binding errors from the listener included.
        _schritt = name;
        var fehlerVorher = _fehler;
        Zeile("▶ " + name);
        try
        {
            aktion();
        }
        catch (Exception ex)
        {
            // The exception is reported and swallowed, so the following steps still run.
            Fehler(name, ex);
        }
        // A step fails if anything raised _fehler during it: a caught exception, a failed Pruefe
        // or an image error in Bild. Binding errors raise a separate counter and don't mark the
        // step as FEHLER.
        Zeile(_fehler == fehlerVorher ? "   OK" : "   >>> FEHLER in diesem Schritt");
    }

    private static void Pruefe(bool bedingung, string was)
    {
        if (!bedingung)
        {
            _fehler++;
            Zeile("   FEHLER: Prüfung nicht erfüllt: " + was);
        }
    }

    private static void Fehler(string wo, Exception ex)
    {
        _fehler++;
        Zeile($"   FEHLER [{wo} / {_schritt}]:");
        // Every line of the exception text is indented by three spaces so it stays under the
        // step's heading. Only LF is replaced, so the CR of a CRLF pair stays in place.
        Zeile("   " + ex.ToString().Replace("\n", "\n   "));
    }

    private static void Zeile(string text) => Bericht.Append(text).Append("\r\n");

    /// <summary>
    /// Receives WPF trace output. Write calls build a message up in pieces and WriteLine completes
    /// it, so one binding error becomes one report line.
    /// </summary>
    private sealed class BindungsLauscher : System.Diagnostics.TraceListener
    {
        private readonly StringBuilder _teil = new();

        public override void Write(string? message) => _teil.Append(message);

        public override void WriteLine(string? message)
        {
            _teil.Append(message);
            var zeile = _teil.ToString();
            _teil.Clear();
            // HashSet.Add returns false for a text already seen, so a repeated message ends here
            // and is not counted.
            if (!BekannteBindungsfehler.Add(zeile))
            {
                return;
            }
            _bindungsfehler++;
            Zeile("   BINDUNGSFEHLER [" + _schritt + "]: " + zeile);
        }
    }

    // --- Bilder von Fenstern und Seiten ---

    private static void Warten()
    {
        // Each pass returns only after the dispatcher has worked off everything queued above
        // ContextIdle, such as layout, rendering and data binding. The second pass catches work
        // that the first one queued.
        for (var n = 0; n < 2; n++)
        {
            var rahmen = new System.Windows.Threading.DispatcherFrame();
            System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.ContextIdle,
                new Action(() => rahmen.Continue = false));
            System.Windows.Threading.Dispatcher.PushFrame(rahmen);
        }
    }

    /// <summary>
    /// Ein Fenster für den Bildabzug: außerhalb des Schirms, ohne Aktivierung
    /// und ohne Eintrag in der Taskleiste. Größe und Lage vor dem Anzeigen.
    /// </summary>
    private static void Zeigen(Window fenster, double breite, double hoehe)
    {
        fenster.WindowStartupLocation = WindowStartupLocation.Manual;
        fenster.WindowState = WindowState.Normal;
        // Far negative coordinates keep the window off every monitor while it is still really
        // shown and rendered.
        fenster.Left = -20000;
        fenster.Top = -20000;
        fenster.ShowActivated = false;
        fenster.ShowInTaskbar = false;
        // A size of zero or less keeps the window's own Width or Height.
        if (breite > 0) fenster.Width = breite;
        if (hoehe > 0) fenster.Height = hoehe;
        fenster.Show();
        // Die Bindungen laufen mit niedrigerer Priorität als der Anzeigelauf;
        // wer sofort die Ansicht liest, sähe sonst den Zustand davor.
        Warten();
    }

    /// <summary>
    /// Das Fenster wird über einen VisualBrush auf eine Bitmap gezeichnet,
    /// auf dem Hintergrund des Fensters (ohne ihn auf Weiß).
    /// </summary>
    private static void Bild(Window fenster, string name)
    {
        try
        {
            // Forcing layout first gives the content valid ActualWidth and ActualHeight before it
            // is measured.
            fenster.UpdateLayout();
            if (fenster.Content is not FrameworkElement inhalt
                || inhalt.ActualWidth < 1 || inhalt.ActualHeight < 1)
            {
                Zeile("   (kein Bild: Fenster hat keine Größe)");
                return;
            }
            var breite = inhalt.ActualWidth;
            var hoehe = inhalt.ActualHeight;
            var zeichnung = new DrawingVisual();
            using (var ctx = zeichnung.RenderOpen())
            {
                var flaeche = new Rect(0, 0, breite, hoehe);
                // Drawn first as an opaque backing, so transparent parts of the content show the
                // window background, or white if the window has none.
                ctx.DrawRectangle(fenster.Background ?? System.Windows.Media.Brushes.White,
                                  null, flaeche);
                // The brush maps the content 1:1 from its top-left corner. The absolute Viewbox
                // equals the target rectangle and Stretch.None, so nothing is scaled.
                ctx.DrawRectangle(
                    new VisualBrush(inhalt)
                    {
                        Stretch = Stretch.None,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Top,
                        ViewboxUnits = BrushMappingMode.Absolute,
                        Viewbox = flaeche,
                    },
                    null, flaeche);
            }
            // Sizes are rounded up, e.g. 800.4 by 600 becomes an 801 by 600 bitmap. At 96 dpi one
            // pixel equals one WPF unit.
            var abzug = new RenderTargetBitmap(
                (int)System.Math.Ceiling(breite), (int)System.Math.Ceiling(hoehe),
                96, 96, PixelFormats.Pbgra32);
            abzug.Render(zeichnung);
            PngSpeichern(abzug, name);
        }
        catch (Exception ex)
        {
            // A failed image counts as an error of the current step but doesn't stop the step.
            Fehler("Bild " + name, ex);
        }
    }

    /// <summary>
    /// Die Druckseite mit ihrem vollen Inhalt als Bild, auf weißem Grund.
    /// </summary>
    private static void SeiteSpeichern(DocumentPage seite, string name)
    {
        var zeichnung = new DrawingVisual();
        using (var ctx = zeichnung.RenderOpen())
        {
            // The white rectangle is rendered into the bitmap first, and the page visual is
            // rendered over it afterwards, giving the page an opaque white ground.
            ctx.DrawRectangle(System.Windows.Media.Brushes.White, null, new Rect(seite.Size));
        }
        var abzug = new RenderTargetBitmap(
            (int)System.Math.Ceiling(seite.Size.Width),
            (int)System.Math.Ceiling(seite.Size.Height),
            96, 96, PixelFormats.Pbgra32);
        abzug.Render(zeichnung);
        abzug.Render(seite.Visual);
        PngSpeichern(abzug, name);
    }

    private static void PngSpeichern(BitmapSource bild, string name)
    {
        // Every character other than a letter, digit, underscore or hyphen becomes an underscore,
        // e.g. "Tour A/B" turns into "Tour_A_B".
        var sicher = new string(name.Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_').ToArray());
        // The counter is incremented before formatting, so the first image gets the prefix 01.
        var datei = Path.Combine(_ausgabe, $"{++_bildNummer:00}_{sicher}.png");
        var enkodierer = new PngBitmapEncoder();
        enkodierer.Frames.Add(BitmapFrame.Create(bild));
        // File.Create overwrites an existing file of the same name.
        using var stream = File.Create(datei);
        enkodierer.Save(stream);
    }

    // --- Anlegen ---

    /// <summary>
    /// Eine ambulante Mitarbeiterin, fortlaufend benannt, mit 30 Urlaubstagen.
    /// </summary>
    private static Mitarbeiter MitarbeiterinAnlegen(
        string quali, double stunden,
        ICollection<Mitarbeiter> leute, ICollection<Mitarbeiter> bestand,
        bool springer = false)
    {
        // The number comes from the count of leute before the add, e.g. with two already present
        // the new one is "Ambulant 03"; a list that isn't empty at the start shifts the numbering.
        var neu = new Mitarbeiter
        {
            Name = $"Ambulant {leute.Count + 1:00}",
            Qualifikation = quali,
            Wochenstunden = stunden,
            Dienste = "Früh und Spät (keine Nacht)",
            Springer = springer,
            Urlaubstage = 30,
        };
        // Added to both collections: leute gathers the staff this test creates, and bestand is the
        // stock they join.
        leute.Add(neu);
        bestand.Add(neu);
        return neu;
    }

    /// <summary>Eine Tour mit Kürzel, Zeitfenster und Anforderung.</summary>
    private static void TourAnlegen(
        string kuerzel, string beginn, string ende, string anforderung,
        ICollection<Tour> touren, ICollection<Tour> bestand)
    {
        var tour = new Tour
        {
            Kuerzel = kuerzel,
            Bezeichnung = "Tour " + kuerzel,
            Beginn = beginn,
            Ende = ende,
            Anforderung = anforderung,
        };
        // As with staff, the tour goes into both the test's own list and the stock.
        touren.Add(tour);
        bestand.Add(tour);
    }

    // --- Aufrufe als JSON ---

    /// <summary>Die Verwaltungsaufrufe mit dem Datumsformat des Servers.</summary>
    internal static string VerwaltungsAufruf(string id, string aktion, params System.DateTime[] tage) =>
        JsonSerializer.Serialize(new
        {
            v = 1,
            id,
            aktion,
            tage = tage.Select(t => t.ToString("yyyy-MM-dd")).ToArray(),
            text = "Geburtstag",
        });

    /// <summary>Ein beliebiger Inhalt als JSON.</summary>
    internal static string AlsJson(object inhalt) => JsonSerializer.Serialize(inhalt);

    /// <summary>
    /// Setzt den Bedarf einer Schicht für Werktag und Wochenende, getrennt
    /// nach Zeilen ohne und mit Fachkraft.
    /// </summary>
    private static void BedarfSetzen(
        string schicht, int werktag, int wochenende,
        int fkWerktag, int fkWochenende, IEnumerable<BedarfZeile> bedarf)
    {
        // First throws if no row matches, so a plain row and a specialist row for the shift must
        // both exist beforehand. For example, BedarfSetzen("Früh", 3, 2, 1, 1, …) passes 3 and 2
        // to the plain row and 1 and 1 to the specialist row.
        bedarf.First(b => b.Schicht == schicht && !b.Fachkraft)
            .Alle(werktag, wochenende);
        bedarf.First(b => b.Schicht == schicht && b.Fachkraft)
            .Alle(fkWerktag, fkWochenende);
    }
}
