// Nachschlagewerk für den Dienstplan: welche Schicht hat wer an welchem Tag –
// und was ist aus Fehlzeiten (Krank, Urlaub …) geworden.

using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Guter Überblick für den Dienstplan: welche Schicht hat wer an welchem Tag –
/// und was ist aus Fehlzeiten (Krank, Urlaub …) geworden.
/// </summary>
public sealed class Planindex
{
    /// <summary>
    /// Index of the roster by person id and date without time, holding at most one entry per person
    /// and day; Setzen and Entfernen keep it in step with the Dienstplan list, and both hold the
    /// same entry objects.
    /// </summary>
    private readonly Dictionary<(Guid, DateTime), DienstEintrag> _eintraege = new();

    public Planindex(Datenbestand daten)
    {
        _daten = daten;
        // Missing settings are created on the shared data object itself, so later readers of
        // daten.Dienstplanung see the same instance that Einstellungen holds.
        daten.Dienstplanung ??= new DienstplanEinstellungen();
        Einstellungen = daten.Dienstplanung;
        Regeln = Einstellungen.Regeln ?? new DienstplanRegeln();
        Bundesland = Regeln.Bundesland;

        // Aufräumen: doppelte Einträge (gleicher Tag) entfernen.
        var aufgeraeumt = new List<DienstEintrag>();
        // Null entries and entries with a blank shift are skipped, so they also drop out of the
        // cleaned list. For the same person and day the later entry wins: entries at 08:00 and
        // 14:00 on one day leave only the 14:00 one, with its date cut to midnight in place.
        foreach (var eintrag in daten.Dienstplan)
        {
            if (eintrag == null || string.IsNullOrWhiteSpace(eintrag.Schicht)) continue;
            var schluessel = (eintrag.MitarbeiterId, eintrag.Datum.Date);
            if (_eintraege.TryGetValue(schluessel, out var alterEintrag))
                aufgeraeumt.Remove(alterEintrag);
            eintrag.Datum = eintrag.Datum.Date;
            _eintraege[schluessel] = eintrag;
            aufgeraeumt.Add(eintrag);
        }
        // The list is rewritten only when something was dropped; comparing counts is enough
        // because the cleaned list holds only entries taken from the original list.
        if (aufgeraeumt.Count != daten.Dienstplan.Count)
        {
            daten.Dienstplan.Clear();
            daten.Dienstplan.AddRange(aufgeraeumt);
        }
    }

    public DienstplanEinstellungen Einstellungen { get; }
    public DienstplanRegeln Regeln { get; }
    public string Bundesland { get; }
    private readonly Datenbestand _daten;
    public Datenbestand Daten => _daten;

    /// <summary>
    /// The date is cut to its day, so any time of day on the same date finds the same entry.
    /// </summary>
    public DienstEintrag? Eintrag(Guid person, DateTime tag)
        => _eintraege.GetValueOrDefault((person, tag.Date));

    /// <summary>
    /// The old entry is removed first, so a blank shift clears the day, and any other value
    /// replaces it with one trimmed entry.
    /// </summary>
    public void Setzen(Guid person, DateTime tag, string schicht, bool automatisch)
    {
        Entfernen(person, tag);
        if (string.IsNullOrWhiteSpace(schicht)) return;
        var eintrag = new DienstEintrag
        {
            MitarbeiterId = person,
            Datum = tag.Date,
            Schicht = schicht.Trim(),
            Automatisch = automatisch
        };
        _daten.Dienstplan.Add(eintrag);
        _eintraege[(person, tag.Date)] = eintrag;
    }

    public void Entfernen(Guid person, DateTime tag)
    {
        // Removing from the list relies on the index and the list holding the same object.
        if (_eintraege.Remove((person, tag.Date), out var alt))
            _daten.Dienstplan.Remove(alt);
    }

    /// <summary>Eingetragener Dienst, auch wenn die Person wegen einer Fehlzeit fehlt – für zählen, was geplant ist.</summary>
    public Schichtart? GeplanterDienst(Mitarbeiter person, DateTime tag)
    {
        // Absences are ignored here, and entries whose type is not a duty (IstDienst false) give
        // null.
        var eintrag = Eintrag(person.Id, tag);
        var art = eintrag == null ? null : Einstellungen.Art(eintrag.Schicht);
        return art != null && art.IstDienst ? art : null;
    }

    /// <summary>Dienst, den die Person an dem Tag wirklich antritt (sonst null).</summary>
    public Schichtart? Dienst(Mitarbeiter person, DateTime tag)
    {
        var geplant = GeplanterDienst(person, tag);
        // Gewünschter Dienst steht nur, wenn die Person nicht krank oder im Urlaub ist.
        return geplant != null && !person.IstAbwesend(tag) ? geplant : null;
    }

    /// <summary>Was ist für diese Person an diesem Tag eingetragen (Schicht, Urlaub, Krank …).</summary>
    public Schichtart? Art(Mitarbeiter person, DateTime tag)
    {
        // Order matters: a planned duty wins unless the person is absent; otherwise the first
        // matching absence is mapped to its type; otherwise the entered non-duty type, or null.
        var eintrag = Eintrag(person.Id, tag);
        var geplant = eintrag == null ? null : Einstellungen.Art(eintrag.Schicht);
        if (geplant != null && geplant.IstDienst && !person.IstAbwesend(tag))
            return geplant;
        var abwesenheit = person.Fehlzeiten?.FirstOrDefault(f => f.Gilt(tag));
        if (abwesenheit != null)
            return Einstellungen.AusFehlzeit(abwesenheit.Grund);
        return geplant;
    }

    /// <summary>Stunden, die für diesen Tag zählen (Dienst oder Fehlzeit).</summary>
    public double Stunden(Mitarbeiter person, DateTime tag)
    {
        // A duty actually worked gives its own hours. Otherwise a type with ZaehltStunden gives
        // TagesSoll only on a working day in the Bundesland, so a sick day on a weekday counts the
        // daily target, while the same sickness on a public holiday counts 0.
        var dienst = Dienst(person, tag);
        if (dienst != null) return dienst.Stunden;
        var art = Art(person, tag);
        if (art != null && art.ZaehltStunden && Feiertage.IstArbeitstag(tag, Bundesland))
            return Dienstplaner.TagesSoll(person);
        return 0;
    }

    public bool HatEintraege(Mitarbeiter person, DateTime von, DateTime bis)
    {
        // Both ends are inclusive and times are ignored; if von lies after bis, the loop never
        // runs and the result is false.
        for (var d = von.Date; d <= bis.Date; d = d.AddDays(1))
            if (Eintrag(person.Id, d) != null) return true;
        return false;
    }
}
