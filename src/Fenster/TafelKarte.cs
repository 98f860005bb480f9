/*
 * Plain data for binding: each column owns its cards, each card reads its time and name from its
 * visit and patient, and computed Visibility properties drive the warning and the empty hint.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster
{
  public class TafelKarte
  {
    public Patient Patient { get; set; }
    public Besuchszeit Besuch { get; set; }

    /// <summary>
    /// Both read through Besuch and Patient on every access, so these must be set before binding or
    /// a NullReferenceException follows.
    /// </summary>
    public string Zeit => Besuch.Uhrzeit;
    public string Name => Patient.Anzeigename;
    public string Leistung { get; set; } = "";
    public string Info { get; set; } = "";
    public string Hilfe { get; set; } = "";
    public string WarnText { get; set; } = "";

    public Brush Streifen { get; set; } = Brushes.LightGray;
    public Brush Hintergrund { get; set; } = Brushes.White;

    /// <summary>
    /// A null or empty WarnText collapses the warning.
    /// </summary>
    public Visibility WarnSichtbar =>
      string.IsNullOrEmpty(WarnText) ? Visibility.Collapsed : Visibility.Visible;
  }

  public class TafelSpalte
  {
    public Tour Tour { get; set; }
    public string Kuerzel { get; set; } = "";
    public string Titel { get; set; } = "";
    public string Untertitel { get; set; } = "";
    public string Summe { get; set; } = "";
    public Brush Farbe { get; set; } = Brushes.White;
    public double Deckkraft { get; set; } = 1;
    public List<TafelKarte> Karten { get; set; } = new();

    /// <summary>
    /// Neither class raises change notifications, so fill Karten before binding.
    /// </summary>
    public Visibility LeerSichtbar =>
      Karten.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
  }
}
