/*
 * A plain data holder whose text properties start empty and whose brushes start transparent and
 * gray, so an unset row never yields null text or colours.
 */
using System.Windows;

namespace PflegeApp.Fenster
{
    public class TourLeistenEintrag
    {
        public string Kurz { get; set; } = "";
        public string Name { get; set; } = "";
        public string Hinweis { get; set; } = "";
        public string Anzahl { get; set; } = "";
        public System.Windows.Media.Brush Farbe { get; set; } = System.Windows.Media.Brushes.Transparent;
        public System.Windows.Media.Brush HinweisFarbe { get; set; } = System.Windows.Media.Brushes.Gray;

        /// <summary>
        /// These three stay null until set, unlike the properties above.
        /// </summary>
        public string? Schluessel { get; set; }
        public string? Tipp { get; set; }
        public PflegeApp.Modelle.Mitarbeiter? Fahrer { get; set; }
    }
}
