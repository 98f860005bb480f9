/*
 * Builds the control-room rows for today. Berechnen drops plan entries without a carer or patient
 * and cancelled ones, then groups the rest per carer. For each carer it takes the newest live
 * phone report from today and matches it to that carer's visits. From this it chooses the status
 * text, colour, symbol and sort rank. ZuletztText and Ende supply the "last activity" wording and
 * end times. The rows come back sorted by rank, then tour, then name.
 */
using System.Windows.Media;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Eine Zeile der Leitwarte-Ansicht „Mitarbeiter unterwegs“ – eine Zeile je Person auf
/// Tour, mit dem, was gerade passiert, dem Fortschritt und dem letzten Handy-Zeichen.</summary>
public sealed class UnterwegsZeile
{
    public string Tour { get; init; } = "";
    public Brush TourPinsel { get; init; } = Brushes.Gainsboro;
    public string Mitarbeiter { get; init; } = "";
    /// <summary>Die Person der Zeile.</summary>
    public Guid MitarbeiterId { get; init; }
    /// <summary>Was <em>gerade</em> ist – mit Uhrzeit.</summary>
    public string Jetzt { get; init; } = "";
    /// <summary>Farbe der „Was jetzt gerade ist“-Zeile – nach der Lage der Person, nicht fest.</summary>
    public Brush JetztFarbe { get; init; } = HinweisFarben.Grau;
    public string Symbol { get; init; } = "";
    public string Fortschritt { get; init; } = "";
    public string Handy { get; init; } = "";
    /// <summary>Reihenfolge der Zeilen: verspätet (0), beim Patienten (1), zwischen den Einsätzen
    /// (2), noch nicht begonnen (3), Tour fertig (4).</summary>
    public int Reihenfolge { get; init; }
}

public static class UnterwegsListe
{
    /// <summary>So viele Minuten nach dem geplanten Beginn des nächsten Einsatzes gilt eine Person
    /// als verspätet.</summary>
    public const int SpaetMinuten = 30;

    /// <param name="planHeute">der Plan des Tages – die Einsätze werden je Person
    /// zusammengefasst.</param>
    public static List<UnterwegsZeile> Berechnen(Datenbestand daten,
        IEnumerable<TourEinsatz> planHeute, DateTime jetzt)
    {
        var zeilen = new List<UnterwegsZeile>();
        var heute = jetzt.Date;
        var uhrzeit = jetzt.TimeOfDay;
        // Without phone data the list is empty, so every carer takes the branches that have no
        // live report.
        var live = daten.Handy?.Live ?? new List<LiveStatus>();

        foreach (var gruppe in planHeute.Where(e => e.Mitarbeiter is not null && e.Patient is not null && e.Status != EinsatzStatus.FaelltAus)
                                        .GroupBy(e => e.Mitarbeiter!.Id))
        {
            // Sorting by start makes einsaetze[0] the carer, and naechster the earliest visit
            // still open.
            var einsaetze = gruppe.OrderBy(e => e.Beginn).ToList();
            var person = einsaetze[0].Mitarbeiter!;
            var erledigt = einsaetze.Count(e => e.IstErledigt);

            // The Tour column lists every distinct abbreviation, case-insensitively. The colour
            // comes from the first one only, and with none the row shows "–" on Gainsboro.
            var touren = einsaetze.Select(e => e.TourKuerzel ?? "").Where(t => t.Length > 0)
                                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var tour = touren.Count == 0 ? null
                : daten.Dienstplanung?.Touren.FirstOrDefault(t => string.Equals(t.Kuerzel, touren[0], StringComparison.OrdinalIgnoreCase));

            // Die jüngste Meldung, die zu heute gehört; ein älterer Stand (Person nicht am
            // Handy) zählt als keiner.
            var stand = live
                .Where(l => l.MitarbeiterId == person.Id && l.Zeit.Date == heute)
                .OrderByDescending(l => l.Zeit)
                .FirstOrDefault();
            // gemeldeterEinsatz is the visit the report refers to, found by comparing its
            // HandyAbgleich.EinsatzId with the report's. It is null when the report matches none
            // of this carer's visits today.
            var gemeldeterEinsatz = stand == null ? null
                : einsaetze.FirstOrDefault(e => HandyAbgleich.EinsatzId(e.Besuch.Id, e.Datum) == stand.EinsatzId);
            var laufenderEinsatz = stand?.Was == "start" ? gemeldeterEinsatz : null;
            // A stopped but unacknowledged visit is kept out of naechster, so it no longer counts
            // as still ahead.
            var gestoppt = stand?.Was == "stopp" && gemeldeterEinsatz != null && !gemeldeterEinsatz.IstErledigt ? gemeldeterEinsatz : null;
            var naechster = einsaetze.FirstOrDefault(e => !e.IstErledigt && e != gestoppt);
            // The last finished visit is picked by ordering on the end-time text that Ende
            // returns.
            var letzterFertig = einsaetze.Where(e => e.IstErledigt).OrderBy(Ende).LastOrDefault();

            string jetztText, symbol; Brush farbe; int reihe;
            // A "start" report wins even if it matches no visit. It is set aside only when its
            // matched visit is already done.
            if (stand?.Was == "start" && (laufenderEinsatz == null || (!laufenderEinsatz.IstErledigt && laufenderEinsatz.Status != EinsatzStatus.FaelltAus)))
            { jetztText = $"beim Patienten: {stand.Patient} seit {stand.Zeit:HH:mm} Uhr"; symbol = "\uE768"; farbe = HinweisFarben.Blau; reihe = 1; }
            else if (naechster == null && gestoppt != null)
            { jetztText = $"zuletzt {stand!.Patient} bis {stand.Zeit:HH:mm} Uhr – noch nicht quittiert, danach ist die Tour fertig"; symbol = "\uE73E"; farbe = HinweisFarben.Gruen; reihe = 2; }
            else if (naechster == null){ var ende = letzterFertig == null ? "" : Ende(letzterFertig);
                                         jetztText = "Tour fertig" + (ende.Length > 0 ? $" – letzter Einsatz bis {ende} Uhr" : ""); symbol = "\uE73E"; farbe = HinweisFarben.Dunkelgruen; reihe = 4; }
            else { var spaet = uhrzeit > naechster.Beginn + TimeSpan.FromMinutes(SpaetMinuten);
                   var weiter = $"als Nächstes {naechster.PatientName} um {naechster.Uhrzeit} Uhr";
                   var zuletzt = ZuletztText(stand, letzterFertig);
                   // With an earlier activity to show, being late gives rank 0 in orange,
                   // otherwise rank 2 in green.
                   if (zuletzt.Length > 0)       { jetztText = zuletzt + " · " + weiter; symbol = spaet ? "\uE7BA" : "\uE804"; farbe = spaet ? HinweisFarben.Orange : HinweisFarben.Gruen; reihe = spaet ? 0 : 2; }
                   else if (spaet)               { jetztText = $"noch kein Einsatz gestartet oder quittiert – geplant ab {naechster.Uhrzeit} Uhr bei {naechster.PatientName}"; symbol = "\uE7BA"; farbe = HinweisFarben.Orange; reihe = 0; }
                   else                          { jetztText = $"noch nicht begonnen – erster Einsatz {naechster.PatientName} um {naechster.Uhrzeit} Uhr"; symbol = "\uE823"; farbe = HinweisFarben.Grau; reihe = 3; } }

            // Only the first unblocked access counts. A contact from an earlier day gives empty
            // text, while no access at all gives "kein Handy-Zugang".
            var zugang = daten.Handy?.Zugaenge.FirstOrDefault(z => z.MitarbeiterId == person.Id && !z.Gesperrt);
            var handy = zugang?.Zuletzt is { } zu && zu.Date == heute ? $"Handy zuletzt {zu:HH:mm} Uhr" : (zugang is null ? "kein Handy-Zugang" : "");

            zeilen.Add(new UnterwegsZeile
            {
                Tour = touren.Count == 0 ? "–" : string.Join(", ", touren),
                TourPinsel = tour?.Pinsel ?? Brushes.Gainsboro,
                Mitarbeiter = person.Name,
                MitarbeiterId = person.Id,
                Jetzt = jetztText, JetztFarbe = farbe, Symbol = symbol,
                Fortschritt = $"{erledigt} von {einsaetze.Count} erledigt",
                Handy = handy,
                Reihenfolge = reihe
            });
        }
        return zeilen.OrderBy(z => z.Reihenfolge).ThenBy(z => z.Tour, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(z => z.Mitarbeiter).ToList();
    }

    /// <summary>„Was unterwegs zuletzt war“: der letzte erledigte Einsatz oder – wenn die
    /// Meldung neuer ist – was die Person zuletzt am Handy gemeldet hat, samt Uhrzeit.</summary>
    private static string ZuletztText(LiveStatus? stand, TourEinsatz? zuletztFertig)
    {
        // A "start" report is ignored here and only the finished visit is described.
        var fertigText = zuletztFertig is null ? "" : $"zuletzt {zuletztFertig.PatientName} bis {Ende(zuletztFertig)} Uhr";
        if (stand is null || stand.Was == "start")
            return fertigText;
        var was = stand.Was == "ausfall" ? "Ausfall gemeldet bei" : "zuletzt";
        var vonHandy = $"{was} {stand.Patient} {(stand.Was == "ausfall" ? "um" : "bis")} {stand.Zeit:HH:mm} Uhr";
        if (zuletztFertig is null)
            return vonHandy;
        // With both available, the finished visit wins only if its end time parses and the report
        // is earlier. For a visit done at 10:15, a stop at 10:05 shows the visit, but a stop at
        // 10:40 shows the phone report.
        return Zeit.Lesen(Ende(zuletztFertig), out var ende) && stand.Zeit.TimeOfDay < ende ? fertigText : vonHandy;
    }

    /// <summary>
    /// The acknowledged end time is used when it is not empty, otherwise the planned end formatted
    /// by Zeit.Text.
    /// </summary>
    private static string Ende(TourEinsatz e) => e.Erledigung?.Ende is { Length: > 0 } en ? en : Zeit.Text(e.Ende);
}
