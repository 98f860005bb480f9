/*
 * Decides day-off requests sent from the phone and keeps the plan and message list in step.
 * Anfrage closes older open requests for the same day as replaced, runs Pruefen, and then does one
 * of three things: it writes a manual plan entry through Setzen, it closes the message with
 * Pruefen's result, or it leaves the message open with a reason for the office. Zurueckziehen
 * removes manual wish entries, closes the matching messages, and may add an office message. Stand
 * and StatusVon turn the stored messages into a status shown per day. Everything changes
 * daten.Dienstplan and daten.Handy.Meldungen in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// Wunschfrei-Anfragen aus der Pflege-App: prüfen, eintragen, zurückziehen, anzeigen –
/// dieselben Prüfungen und dieselbe Anzeige beim Büro und im Handy-Postkasten.
/// </summary>
public static class Wunschfrei
{
    /// <summary>
    /// Ergebnisse einer erfolgreichen Anfrage. Unveränderte Worte – Dienstplanung und
    /// Pflege-App lesen und schreiben sie.
    /// </summary>
    public const string Eingetragen = "eingetragen ✓";
    /// <summary>
    /// StatusVon only checks whether a result starts with "eingetragen", so both this value and
    /// Eingetragen count as entered.
    /// </summary>
    public const string VomBueroEingetragen = "eingetragen ✓ (Büro)";
    public const string Abgelehnt = "abgelehnt";
    public const string Zurueckgezogen = "zurückgezogen";
    /// <summary>
    /// Messages closed with this result are skipped by Meldungen and Stand, so only the newest
    /// request for a day stays visible.
    /// </summary>
    public const string Ersetzt = "ersetzt";

    /// <summary>
    /// Used only to write the month name in the reason given when the monthly limit is reached.
    /// </summary>
    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Name der Schichtart, die als Wunschfrei gilt; sonst „Wunschfrei“.</summary>
    public static string SchichtName(DienstplanEinstellungen e) =>
        e?.Schichtarten?.FirstOrDefault(s => s.IstWunsch)?.Name ?? "Wunschfrei";

    /// <summary>Abgabefrist für einen Tag: der eingestellte Tag im Vormonat (höchstens dessen letzter).</summary>
    public static DateTime? Frist(DienstplanRegeln regeln, DateTime tag)
    {
        // A missing rule set, or a WunschfreiFrist of zero or less, means there is no deadline.
        if (regeln == null || regeln.WunschfreiFrist <= 0)
            return null;
        // Starting from the first of the month keeps AddMonths from shifting the day, and a day in
        // January goes back to December of the previous year.
        var vormonat = new DateTime(tag.Year, tag.Month, 1).AddMonths(-1);
        int tage = DateTime.DaysInMonth(vormonat.Year, vormonat.Month);
        // The setting is capped at the length of the previous month: a value of 31 for a day in
        // March of a non-leap year gives the 28th of February.
        return new DateTime(vormonat.Year, vormonat.Month, Math.Min(regeln.WunschfreiFrist, tage));
    }

    /// <summary>Wie oft die Person im Monat des Tages schon Wunschfrei im Plan hat.</summary>
    public static int ImMonat(Datenbestand daten, Guid person, DateTime tag)
    {
        var e = daten.Dienstplanung;
        // Counts every plan entry of the person in that month whose shift kind is a wish, whether
        // manual or automatic; a shift name that Art does not know is not counted.
        return daten.Dienstplan.Count(d =>
            d.MitarbeiterId == person
            && d.Datum.Year == tag.Year
            && d.Datum.Month == tag.Month
            && (e.Art(d.Schicht)?.IstWunsch ?? false));
    }

    /// <summary>
    /// Prüft eine Anfrage. Rückgabe: Grund, warum das Büro entscheiden muss, oder null.
    /// Bei null steht in <paramref name="eintragen"/>, ob eingetragen wird, sonst das Ergebnis in <paramref name="ergebnis"/>.
    /// </summary>
    public static string Pruefen(Datenbestand daten, Mitarbeiter person, DateTime tag, DateTime eingang,
        out bool eintragen, out string ergebnis)
    {
        // Both out values are set first, so every return path leaves them defined, with no entry
        // as the default.
        eintragen = false;
        ergebnis = "";
        tag = tag.Date;
        var plan = daten.Dienstplanung;
        var regeln = plan.Regeln;

        // Only the date of receipt is compared, so a request for today or an earlier day is
        // rejected whatever the time.
        if (tag <= eingang.Date)
        {
            ergebnis = "abgelehnt: Tag ist schon vorbei";
            return null;
        }
        if (person.IstAbwesend(tag))
        {
            ergebnis = "nicht nötig: " + person.AbwesenheitsGrund(tag);
            return null;
        }

        var eintrag = daten.Dienstplan.FirstOrDefault(d => d.MitarbeiterId == person.Id && d.Datum.Date == tag);
        var art = plan.Art(eintrag?.Schicht);
        // The day already holds a wish, so the request is reported as entered without writing
        // anything; sending it again gives the same result.
        if (art != null && art.IstWunsch)
        {
            ergebnis = Eingetragen;
            return null;
        }

        // The day only counts as free if it has no entry or has an automatic free entry; a manual
        // free entry or any shift sends the request to the office.
        bool frei = eintrag == null || (eintrag.Automatisch && art != null && art.IstFrei);
        if (!frei)
        {
            // A shift name that Art does not know, or a kind that is not a duty, gets a more
            // general reason than a real duty.
            if (art == null || !art.IstDienst)
                return "im Plan steht schon „" + eintrag.Schicht + "“";
            return "Plan steht schon – an dem Tag Dienst " + eintrag.Schicht;
        }

        var frist = Frist(regeln, tag);
        // The deadline day itself still counts: a request received on that day passes, and one
        // received a day later goes to the office.
        if (frist.HasValue && eingang.Date > frist.Value)
            return $"nach der Abgabefrist ({frist.Value:dd.MM.})";

        // A limit of zero or less turns the check off; with a limit of 2 and two wishes already in
        // the month, the third request goes to the office.
        if (regeln.WunschfreiProMonat > 0 && ImMonat(daten, person.Id, tag) >= regeln.WunschfreiProMonat)
            return $"schon {regeln.WunschfreiProMonat}× Wunschfrei im {tag.ToString("MMMM", Deutsch)}";

        // This is the only path that sets eintragen; ergebnis stays empty because Anfrage writes
        // Eingetragen itself.
        eintragen = true;
        return null;
    }

    /// <summary>Trägt den Tag als Wunschfrei in den Dienstplan ein.</summary>
    public static void Setzen(Datenbestand daten, Mitarbeiter person, DateTime tag)
    {
        // Removes every entry of the person for that day, including an automatic free one, so the
        // day is left with just the new wish.
        daten.Dienstplan.RemoveAll(d => d.MitarbeiterId == person.Id && d.Datum.Date == tag.Date);
        daten.Dienstplan.Add(new DienstEintrag
        {
            MitarbeiterId = person.Id,
            Datum = tag.Date,
            Schicht = SchichtName(daten.Dienstplanung),
            Automatisch = false,
        });
    }

    /// <summary>Nimmt eine Anfrage an, ersetzt offene zum selben Tag und prüft sie gleich.</summary>
    public static HandyMeldung Anfrage(Datenbestand daten, Mitarbeiter person, string name, DateTime tag,
        DateTime eingang, DateTime? erfasst, string text)
    {
        tag = tag.Date;
        // Open requests for the same day are closed as replaced before the new message is added,
        // so the new one never closes itself.
        foreach (var alt in Meldungen(daten, person.Id, tag).Where(x => !x.Erledigt))
            Abschliessen(alt, Ersetzt, "automatisch");

        var meldung = new HandyMeldung
        {
            Art = HandyArten.Wunschfrei,
            MitarbeiterId = person.Id,
            Mitarbeiter = name,
            Eingang = eingang,
            Erfasst = erfasst,
            Von = tag,
            Bis = tag,
            Text = text ?? "",
        };

        // If there is no reason and nothing to enter, Pruefen has already decided the request, for
        // example past day, absence or already entered.
        var grund = Pruefen(daten, person, tag, eingang, out bool eintragen, out string ergebnis);
        if (eintragen)
        {
            Setzen(daten, person, tag);
            Abschliessen(meldung, Eingetragen, "automatisch");
        }
        else if (grund == null)
        {
            Abschliessen(meldung, ergebnis, "automatisch");
        }
        else
        {
            // The message stays open with the reason, so the office can decide.
            meldung.Grund = grund;
        }

        daten.Handy.Meldungen.Add(meldung);
        return meldung;
    }

    /// <summary>
    /// Zieht den Wunsch zurück. Steht der Dienstplan für den Monat schon, bekommt das Büro
    /// eine Meldung, dass der Tag jetzt leer ist.
    /// </summary>
    public static HandyMeldung Zurueckziehen(Datenbestand daten, Mitarbeiter person, string name, DateTime tag, DateTime eingang)
    {
        tag = tag.Date;
        var e = daten.Dienstplanung;
        // Only manual wish entries are removed; automatic entries and other shifts for that day
        // stay in place.
        int entfernt = daten.Dienstplan.RemoveAll(d =>
            d.MitarbeiterId == person.Id
            && d.Datum.Date == tag
            && !d.Automatisch
            && (e.Art(d.Schicht)?.IstWunsch ?? false));

        // Closes open requests and ones that were already entered, so that Stand then shows them
        // as withdrawn.
        foreach (var m in Meldungen(daten, person.Id, tag)
                     .Where(x => !x.Erledigt || (x.Ergebnis ?? "").StartsWith("eingetragen", StringComparison.Ordinal)))
            Abschliessen(m, Zurueckgezogen, name + " (Handy)");

        // The plan counts as standing once any automatic duty entry exists in that month, for any
        // person.
        bool planSteht = daten.Dienstplan.Any(d =>
            d.Datum.Year == tag.Year
            && d.Datum.Month == tag.Month
            && d.Automatisch
            && (e.Art(d.Schicht)?.IstDienst ?? false));

        // No office message when nothing was removed, when the month has no automatic duties yet,
        // or when the day is not in the future.
        if (entfernt == 0 || !planSteht || tag <= eingang.Date)
            return null;

        var meldung = new HandyMeldung
        {
            Art = HandyArten.Wunschfrei,
            MitarbeiterId = person.Id,
            Mitarbeiter = name,
            Eingang = eingang,
            Von = tag,
            Bis = tag,
            Grund = "Wunsch zurückgezogen – der Dienstplan steht schon, der Tag ist jetzt leer (kann einspringen)",
            Zurueck = true,
        };
        daten.Handy.Meldungen.Add(meldung);
        return meldung;
    }

    /// <summary>
    /// ToList makes a snapshot, so callers can close messages while they go through the results.
    /// </summary>
    private static IEnumerable<HandyMeldung> Meldungen(Datenbestand daten, Guid person, DateTime tag) =>
        daten.Handy.Meldungen
            .Where(x => x.Art == HandyArten.Wunschfrei
                        && x.MitarbeiterId == person
                        && x.Von?.Date == tag.Date
                        && !x.Zurueck
                        && x.Ergebnis != Ersetzt)
            .ToList();

    /// <summary>
    /// The closing time comes from DateTime.Now and not from when the request was received.
    /// </summary>
    public static void Abschliessen(HandyMeldung meldung, string ergebnis, string von)
    {
        meldung.Erledigt = true;
        meldung.ErledigtAm = DateTime.Now;
        meldung.ErledigtVon = von;
        meldung.Ergebnis = ergebnis;
    }

    /// <summary>Stand der Wünsche ab heute, je Tag die jüngste Anfrage.</summary>
    public static List<WunschStand> Stand(Datenbestand daten, Mitarbeiter person, DateTime heute) =>
        daten.Handy.Meldungen
            .Where(x => x.Art == HandyArten.Wunschfrei
                        && x.MitarbeiterId == person.Id
                        && !x.Zurueck
                        && x.Von.HasValue
                        && x.Von.Value.Date >= heute.Date
                        && x.Ergebnis != Ersetzt)
            .GroupBy(x => x.Von.Value.Date)
            .Select(g => g.OrderByDescending(x => x.Eingang).First())
            .OrderBy(x => x.Von)
            .Select(x => new WunschStand
            {
                Datum = x.Von.Value.Date,
                Status = StatusVon(x),
                Text = x.Erledigt ? x.Ergebnis ?? "" : x.Grund ?? "",
            })
            .ToList();

    public static string StatusVon(HandyMeldung x)
    {
        // Open messages are checked first; after that the result prefix decides, so "abgelehnt:
        // Tag ist schon vorbei" becomes Abgelehnt and "nicht nötig: …" becomes info.
        if (!x.Erledigt)
            return "offen";
        var ergebnis = x.Ergebnis ?? "";
        if (ergebnis.StartsWith("eingetragen", StringComparison.Ordinal))
            return "eingetragen";
        if (ergebnis.StartsWith(Abgelehnt, StringComparison.Ordinal))
            return Abgelehnt;
        if (ergebnis.StartsWith(Zurueckgezogen, StringComparison.Ordinal))
            return "zurueck";
        return "info";
    }
}

/// <summary>Anzeige eines Wunschs: Tag, Status und Text.</summary>
public sealed class WunschStand
{
    /// <summary>
    /// Always holds the date only, taken from the message's Von.
    /// </summary>
    public DateTime Datum { get; set; }
    public string Status { get; set; } = "";
    public string Text { get; set; } = "";
}
