/*
 * Holds view data for the driver staffing grid. BesetzungZelle describes one tour on one day and
 * shift, with its assigned drivers, warnings and requirement. BesetzungKandidat describes one
 * staff member offered for a cell and turns the role, possibility and double-duty flags into a
 * display line, a symbol and a colour.
 */
namespace PflegeApp.Dienste;

/// <summary>
/// Eine Zelle der Besetzungsansicht: Tour, Tag, Schicht, die bereits eingeteilten Fahrer
/// und die Bedarfsanforderung.
/// </summary>
public sealed class BesetzungZelle
{
    public PflegeApp.Modelle.Tour Tour { get; init; } = null!;
    public DateTime Tag { get; init; }
    public bool Faehrt { get; init; }
    /// <summary>
    /// A cell is open only when the tour runs that day and no driver is assigned; a tour that does
    /// not run is never open.
    /// </summary>
    public bool Offen => Faehrt && Fahrer.Count == 0;
    public List<PflegeApp.Modelle.Mitarbeiter> Fahrer { get; } = [];
    public string Schicht { get; set; } = "";
    public List<string> Warnungen { get; } = [];
    public string Anforderung { get; set; } = "beliebig";
}

public sealed class BesetzungKandidat
{
    public PflegeApp.Modelle.Mitarbeiter Person { get; init; } = null!;
    public BesetzungRolle Rolle { get; init; }
    public string Text { get; set; } = "";
    public bool Moeglich { get; set; }
    public bool MitHinweis { get; set; }
    public bool Doppeldienst { get; set; }
    public string NeueSchicht { get; set; } = "";
    public bool ImDienstOhneTour { get; set; }

    public string RolleText => Rolle switch
    {
        BesetzungRolle.Stamm => "★ Stammfahrer",
        BesetzungRolle.Partner => "Tourenpartner",
        BesetzungRolle.Springer => "Springer",
        _ => ""
    };

    /// <summary>
    /// Stamm, Partner and Springer add their label after a dot while other roles add nothing, and
    /// Doppeldienst appends the new shift.
    /// </summary>
    public string Zeile1 => Person?.Name + " (" + Person?.QualiKurz + ")"
        + (RolleText.Length > 0 ? " · " + RolleText : "")
        + (Doppeldienst ? " · Doppeldienst " + NeueSchicht : "");

    /// <summary>
    /// A candidate who is not possible always shows ✗ in grey whatever the other flags; a possible
    /// one with a note or double duty shows ! in orange, otherwise ✓ in green.
    /// </summary>
    public string Symbol => Moeglich ? (MitHinweis || Doppeldienst ? "!" : "✓") : "✗";
    public System.Windows.Media.Brush Farbe => Moeglich
        ? (MitHinweis || Doppeldienst ? PflegeApp.Modelle.HinweisFarben.Orange : PflegeApp.Modelle.HinweisFarben.Gruen)
        : PflegeApp.Modelle.HinweisFarben.Grau;
}
