/*
 * Turns pen strokes, a typed name or a photo file into Base64 image text, and turns such text back
 * into a displayable bitmap. Signature strokes and test names are drawn onto a white DrawingVisual
 * and passed to the shared AlsPng helper, which renders them to PNG. Photos take a separate path:
 * they are scaled down and stored as JPEG. AusBase64 is the reverse step for all three, and it
 * returns null rather than throwing on empty or unreadable text.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PflegeApp.Dienste;

/// <summary>Unterschriften als Bild speichern – und wieder anzeigen.</summary>
public static class Bilder
{
    /// <summary>
    /// Zeichnet die Striche weiß unterlegt in eine PNG-Datei (Base64, ohne Zeilenumbruch).
    /// Koordinaten bleiben wie auf dem Signierfeld – das Bild hat exakt Feldgröße.
    /// </summary>
    public static string UnterschriftAlsPng(StrokeCollection striche, double breite, double hoehe)
    {
        // An empty string stands for "no signature". A field under 10 units on either side also
        // counts as nothing to save.
        if (striche == null || striche.Count == 0 || breite < 10 || hoehe < 10)
            return "";

        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            // The white background is drawn first so the PNG is not transparent between strokes.
            // Strokes keep their field coordinates, so nothing needs shifting.
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, breite, hoehe));
            striche.Draw(ctx);
        }
        // The size is truncated to whole pixels, so 412.7 × 150.3 becomes 412 × 150. Any part of a
        // stroke beyond that edge is cut off.
        return AlsPng(visual, (int)breite, (int)hoehe);
    }

    /// <summary>Testweise: den Namen in Schreibschrift als Unterschriftsbild.</summary>
    public static string TestUnterschrift(string name)
    {
        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            // The canvas is a fixed 300 × 70 and the text starts at (10, 12), so a long name is
            // cut off at the right edge.
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, 300, 70));
            var text = new FormattedText(name ?? "",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe Script"), FontStyles.Italic,
                             FontWeights.Normal, FontStretches.Normal),
                28,
                new SolidColorBrush(Color.FromRgb(0x1A, 0x2A, 0x6C)),
                1.0);
            ctx.DrawText(text, new Point(10, 12));
        }
        return AlsPng(visual, 300, 70);
    }

    /// <summary>
    /// Lädt ein Foto (Datei-Pfad), verkleinert es auf max. <paramref name="maxKante"/> Pixel
    /// (Seitenverhältnis bleibt) und gibt JPEG als Base64 zurück – für die JSON-Datei klein genug.
    /// </summary>
    public static string FotoLaden(string pfad, int maxKante = 1200)
    {
        BitmapFrame bild;
        // OnLoad reads all pixels before the stream closes, so the frame stays usable after the
        // using block. A missing or unreadable file throws here and is not caught.
        using (var strom = File.OpenRead(pfad))
            bild = BitmapFrame.Create(strom, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

        BitmapSource zuSpeichern = bild;
        int groesser = System.Math.Max(bild.PixelWidth, bild.PixelHeight);
        // Photos are only ever shrunk, never enlarged. A 4000 × 3000 photo with maxKante 1200 gets
        // factor 0.3 and becomes 1200 × 900, while an 800 × 600 photo is kept as it is.
        if (groesser > maxKante)
        {
            double faktor = maxKante / (double)groesser;
            zuSpeichern = new TransformedBitmap(bild, new ScaleTransform(faktor, faktor));
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = 82 };
        encoder.Frames.Add(BitmapFrame.Create(zuSpeichern));
        using var mem = new MemoryStream();
        encoder.Save(mem);
        return System.Convert.ToBase64String(mem.ToArray());
    }

    /// <summary>Bild aus Base64-Text wieder anzeigbar machen.</summary>
    public static BitmapImage AusBase64(string base64)
    {
        if (string.IsNullOrEmpty(base64)) return null;
        try
        {
            byte[] daten = System.Convert.FromBase64String(base64);
            var bild = new BitmapImage();
            using (var strom = new MemoryStream(daten))
            {
                bild.BeginInit();
                // OnLoad lets the memory stream be disposed straight after EndInit. Freeze then
                // makes the image read-only and usable across threads.
                bild.CacheOption = BitmapCacheOption.OnLoad;
                bild.StreamSource = strom;
                bild.EndInit();
            }
            bild.Freeze();
            return bild;
        }
        catch
        {
            // Any decode error, whether bad Base64 or bytes that are not an image, gives null just
            // like empty input, so callers need only one check.
            return null;
        }
    }

    private static string AlsPng(System.Windows.Media.Visual bild, int breite, int hoehe)
    {
        // At 96 dpi one pixel equals one device-independent unit, so the drawn coordinates map
        // one-to-one onto pixels.
        var gerendert = new RenderTargetBitmap(breite, hoehe, 96, 96, PixelFormats.Pbgra32);
        gerendert.Render(bild);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(gerendert));
        using var mem = new MemoryStream();
        encoder.Save(mem);
        return System.Convert.ToBase64String(mem.ToArray());
    }
}
