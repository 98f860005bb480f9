/*
 * Small questions built in code: a choice between two buttons, and one line of text with a
 * confirming button and "Abbrechen". Both open modally over their owner window. Auswahl returns
 * the index of the clicked button, or -1 when the dialog is closed; Text returns the entry, or null
 * when it is cancelled.
 */
namespace PflegeApp.Fenster;

using System.Windows;
using System.Windows.Controls;

/// <summary>Kurze Rückfragen ohne eigenes Fenster-XAML: Auswahl zwischen zwei Knöpfen, Texteingabe.</summary>
public static class Abfrage
{
    /// <summary>Zwei Knöpfe zur Wahl; liefert 0 oder 1 für den geklickten Knopf, -1 wenn geschlossen.</summary>
    public static int Auswahl(Window besitzer, string titel, string text, string knopf1, string knopf2)
    {
        int ergebnis = -1;
        var fenster = Rahmen(besitzer, titel);
        var knoepfe = Knoepfe();
        foreach (var (beschriftung, index) in new[] { (knopf1, 0), (knopf2, 1) })
        {
            var knopf = new Button { Content = beschriftung, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsDefault = index == 0 };
            knopf.Click += (s, e) => { ergebnis = index; fenster.DialogResult = true; };
            knoepfe.Children.Add(knopf);
        }
        fenster.Content = Inhalt(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 }, knoepfe);
        fenster.ShowDialog();
        return ergebnis;
    }

    /// <summary>
    /// Eine Zeile Text, vorbelegt mit vorgabe; null bei Abbrechen. Mit pflicht wird eine leere
    /// Eingabe nicht angenommen.
    /// </summary>
    public static string? Text(Window besitzer, string titel, string frage, string vorgabe, string knopfText, bool pflicht = false)
    {
        var fenster = Rahmen(besitzer, titel);
        var eingabe = new TextBox { Text = vorgabe ?? "", MinWidth = 320, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(3) };
        var ok = new Button { Content = knopfText, Padding = new Thickness(12, 4, 12, 4), IsDefault = true };
        var abbrechen = new Button { Content = "Abbrechen", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
        // A required entry keeps the confirming button disabled while the box is blank.
        if (pflicht)
        {
            ok.IsEnabled = !string.IsNullOrWhiteSpace(eingabe.Text);
            eingabe.TextChanged += (s, e) => ok.IsEnabled = !string.IsNullOrWhiteSpace(eingabe.Text);
        }
        ok.Click += (s, e) => fenster.DialogResult = true;
        var knoepfe = Knoepfe();
        knoepfe.Children.Add(ok);
        knoepfe.Children.Add(abbrechen);
        var oben = new StackPanel();
        oben.Children.Add(new TextBlock { Text = frage, TextWrapping = TextWrapping.Wrap, MaxWidth = 480 });
        oben.Children.Add(eingabe);
        fenster.Content = Inhalt(oben, knoepfe);
        fenster.Loaded += (s, e) => { eingabe.Focus(); eingabe.SelectAll(); };
        return fenster.ShowDialog() == true ? eingabe.Text.Trim() : null;
    }

    private static Window Rahmen(Window besitzer, string titel) => new()
    {
        Title = titel,
        Owner = besitzer,
        WindowStartupLocation = besitzer != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        SizeToContent = SizeToContent.WidthAndHeight,
        ResizeMode = ResizeMode.NoResize,
        ShowInTaskbar = false,
    };

    private static StackPanel Knoepfe() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 14, 0, 0),
    };

    private static StackPanel Inhalt(UIElement oben, UIElement knoepfe)
    {
        var inhalt = new StackPanel { Margin = new Thickness(16) };
        inhalt.Children.Add(oben);
        inhalt.Children.Add(knoepfe);
        return inhalt;
    }
}
