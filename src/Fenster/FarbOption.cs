/*
 * Pairs a colour name with a hex value and exposes a brush built from that hex through
 * Schichtart.PinselAus, for colour choices.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>Ein Farbpunkt im Auswahlfeld, mit Namen.</summary>
public class FarbOption
{
    public string Name { get; set; } = "";
    public string Hex { get; set; } = "#FFFFFF";
    public Brush Pinsel => Schichtart.PinselAus(Hex);
}
