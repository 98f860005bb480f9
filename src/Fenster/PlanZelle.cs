/*
 * View-model classes for the roster charts: cells, staff rows, staffing rows and palette entries.
 * PlanZelle and PlanZeile build on Beobachtbar, so changes through Setze reach bound controls. A
 * staff or staffing row holds one PlanZelle per day in Tage. BesetzungZeile and PalettenEintrag
 * have plain properties, so later changes to them are not sent to the display.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

// eine Zelle der Plangrafik
public class PlanZelle : Beobachtbar
{
    /// <summary>
    /// Both texts are never null because the setters replace null with "", so the length checks in
    /// SchriftAnpassen never meet null.
    /// </summary>
    private string _text = "", _text2 = "";
    public string Text
    {
        get => _text;
        // The font size is only recalculated when Setze reports a changed value.
        set { if (Setze(ref _text, value ?? "")) SchriftAnpassen(); }
    }
    /// <summary>2. Zeile; ist sie leer, wird sie ausgeblendet.</summary>
    public string Text2
    {
        get => _text2;
        set
        {
            if (!Setze(ref _text2, value ?? "")) return;
            // Text2Sichtbar has no field of its own, so its change is announced here by hand.
            Melde(nameof(Text2Sichtbar));
            SchriftAnpassen();
        }
    }
    public Visibility Text2Sichtbar => string.IsNullOrEmpty(_text2) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Schrift an die Länge des Textes anpassen: kurze Namen groß, lange klein
    /// (mit zweiter Zeile noch etwas kleiner).</summary>
    private void SchriftAnpassen() => Schrift = _text2.Length > 0
        ? (_text.Length >= 4 ? 9.5 : 11)
        : (_text.Length >= 5 ? 9 : _text.Length == 4 ? 10 : _text.Length == 3 ? 11.5 : 12.5);
    /// <summary>
    /// 12.5 is the size an empty, single-line cell would get from SchriftAnpassen.
    /// </summary>
    private double _schrift = 12.5;
    public double Schrift { get => _schrift; set => Setze(ref _schrift, value); }

    private Brush _hintergrund = Brushes.Transparent;
    public Brush Hintergrund { get => _hintergrund; set => Setze(ref _hintergrund, value); }
    private Brush _vordergrund = Brushes.Black;
    public Brush Vordergrund { get => _vordergrund; set => Setze(ref _vordergrund, value); }
    private FontWeight _gewicht = FontWeights.Normal;
    public FontWeight Gewicht { get => _gewicht; set => Setze(ref _gewicht, value); }
    private Brush _rahmen = Brushes.Transparent;
    public Brush Rahmen { get => _rahmen; set => Setze(ref _rahmen, value); }
    private Thickness _rahmenDicke = new(0);
    public Thickness RahmenDicke { get => _rahmenDicke; set => Setze(ref _rahmenDicke, value); }
    private string? _tipp;
    public string? Tipp { get => _tipp; set => Setze(ref _tipp, value); }
}

// eine Mitarbeiter-Zeile der Grafik: Name, Stunden/Differenz + ein Block pro Tag
public class PlanZeile : Beobachtbar
{
    public Mitarbeiter? Person { get; set; }
    /// <summary>
    /// Name and Quali are read from Person but send no change notice, so a different Person should
    /// be set before the row is bound.
    /// </summary>
    public string Name => Person?.Name ?? "";
    public string Quali => Person?.QualiKurz ?? "";
    private string _stundenText = "";
    public string StundenText { get => _stundenText; set => Setze(ref _stundenText, value); }
    private string _differenzText = "";
    public string DifferenzText { get => _differenzText; set => Setze(ref _differenzText, value); }
    private Brush _differenzFarbe = Brushes.Black;
    public Brush DifferenzFarbe { get => _differenzFarbe; set => Setze(ref _differenzFarbe, value); }
    private string? _tipp;
    public string? Tipp { get => _tipp; set => Setze(ref _tipp, value); }
    /// <summary>
    /// One cell per day, filled by the code that builds the chart.
    /// </summary>
    public List<PlanZelle> Tage { get; } = new();
}

// eine Besetzungs-Zeile der Tagesgrafik: eine Schicht (nach Art) oder eine Tour
public class BesetzungZeile
{
    public string Titel { get; set; } = "";
    /// <summary>
    /// Either Schicht or Tour describes the row; Titel is the text shown.
    /// </summary>
    public Schichtart? Schicht { get; set; }
    public Tour? Tour { get; set; }
    public bool Fachkraft { get; set; }
    public List<PlanZelle> Tage { get; } = new();
}

// eine Zeile der Eintrags-Palette
public class PalettenEintrag
{
    public Schichtart? Art { get; set; }
    public string Kuerzel { get; set; } = "";
    public string Name { get; set; } = "";
    public Brush Pinsel { get; set; } = Brushes.White;
    public string Tipp { get; set; } = "";
}
