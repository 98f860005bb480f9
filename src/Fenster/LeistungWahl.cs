/*
 * Wraps a catalogue entry as a selectable row for a visit day. Code, name and payer are read
 * through from Leistung and are empty when it is null, while order, price text and plan text are
 * set from outside.
 */
using System.Windows;
using System.Windows.Controls;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Fenster;

/// <summary>Eine Leistung, die an einem Besuchstag gewählt werden kann.</summary>
public class LeistungWahl : Beobachtbar
{
	public KatalogLeistung Leistung { get; set; }
	public string Kuerzel => Leistung?.Kuerzel ?? "";
	public string Bezeichnung => Leistung?.Bezeichnung ?? "";
	public string Kostentraeger => Leistung?.Kostentraeger ?? "";
	public int Reihenfolge { get; set; }
	public string PreisText { get; set; } = "";
	public string PlanText { get; set; } = "";

	private bool _gewaehlt;
	public bool Gewaehlt { get => _gewaehlt; set => Setze(ref _gewaehlt, value); }
}
