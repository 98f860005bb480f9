/*
 * Opens driving directions in the browser, either to one address or along a whole tour, by
 * building a maps directions URL and handing it to the shell. OeffneZiel and OeffneRoute check and
 * assemble the link, and both end in Oeffnen. Before starting the browser, Oeffnen asks for
 * data-protection consent and remembers it in the static _bestaetigt flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PflegeApp.Dienste;

// Navigation über Google-Maps-Links im Browser (ohne API); höchstens
// MaxZwischenstopps Zwischenstopps je Link.
public static class Navigation
{
    /// <summary>
    /// Counts only the stops between origin and destination.
    /// </summary>
    private const int MaxZwischenstopps = 9; // Zwischenstopps je Link
    /// <summary>
    /// Static, so consent holds for the whole process; declining leaves it false and the prompt
    /// returns next time.
    /// </summary>
    private static bool _bestaetigt;

    public static void OeffneZiel(Window besitzer, string adresse)
    {
        if (string.IsNullOrWhiteSpace(adresse))
        {
            MessageBox.Show(besitzer, "Für diesen Patienten ist keine Adresse eingetragen.", "Navigation",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Escaping keeps spaces, commas and umlauts of the address intact in the query.
        Oeffnen(besitzer, "https://www.google.com/maps/dir/?api=1&travelmode=driving&destination=" + Uri.EscapeDataString(adresse));
    }

    // start null heißt: die erste Adresse startet direkt.
    public static void OeffneRoute(Window besitzer, string? start, IEnumerable<string> adressen)
    {
        var liste = new List<string>();
        foreach (var adresse in adressen.Where(a => !string.IsNullOrWhiteSpace(a)))
            if (liste.Count == 0 || liste[^1] != adresse) liste.Add(adresse);
        if (liste.Count == 0)
        {
            MessageBox.Show(besitzer, "Diese Tour hat keine Adressen.", "Route", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var konkretStart = !string.IsNullOrWhiteSpace(start);
        var origin = konkretStart ? start! : liste[0];
        var destination = liste[^1];
        // Ohne eigenen Start ist die erste Adresse der Start; die letzte ist immer das Ziel.
        var zwischenstopps = (konkretStart ? liste : liste.Skip(1)).Take(Math.Max(0, (konkretStart ? liste.Count : liste.Count - 1) - 1)).ToList();
        if (zwischenstopps.Count > MaxZwischenstopps)
        {
            MessageBox.Show(besitzer, $"Google Maps kann höchstens {MaxZwischenstopps} Zwischenstopps in einem Link öffnen. Es werden nur die ersten angezeigt.",
                "Route", MessageBoxButton.OK, MessageBoxImage.Information);
            // The destination stays the last address, so only stops from the middle are dropped.
            zwischenstopps = zwischenstopps.Take(MaxZwischenstopps).ToList();
        }
        var link = "https://www.google.com/maps/dir/?api=1&travelmode=driving"
                   + "&origin=" + Uri.EscapeDataString(origin)
                   + "&destination=" + Uri.EscapeDataString(destination);
        if (zwischenstopps.Count > 0)
            link += "&waypoints=" + string.Join("%7C", zwischenstopps.Select(stopp => Uri.EscapeDataString(stopp))); // | trennt die Punkte
        Oeffnen(besitzer, link);
    }

    private static void Oeffnen(Window besitzer, string link)
    {
        if (!_bestaetigt)
        {
            var antwort = MessageBox.Show(besitzer,
                "Für die Navigation werden die Adressen an Google Maps im Browser übertragen.\n\n" +
                "Mit echten Patientendaten nur nutzen, wenn das mit dem Datenschutz geklärt ist.\n\nFortfahren?",
                "Datenschutz-Hinweis", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (antwort != MessageBoxResult.Yes) return;
            _bestaetigt = true;
        }
        // With UseShellExecute the system opens the URL in the default browser; a failure is shown
        // and not rethrown.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            MessageBox.Show(besitzer, "Der Browser konnte nicht geöffnet werden:\n" + ex.Message,
                "Navigation", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
