/*
 * Lays out printable invoices and the price list as WPF flow documents by appending blocks to a
 * FlowDocument in reading order. RechnungTeil writes one invoice: the sender line, an address and
 * invoice-data table, the title, a position table, the sums, and then the payment and notes
 * paragraphs. Positions are grouped, and their days are condensed by Tage. Numeric columns are
 * right-aligned by Rechtsbuendig after Tabelle has built the table. Preisliste starts its own
 * document from the catalogue settings, with one section per cost carrier in Listen.Kostentraeger
 * order, followed by the monthly insurance amounts.
 */
using System.Windows;
using System.Windows.Documents;
using PflegeApp.Dienste;
using PflegeApp.Modelle;

namespace PflegeApp.Druck;

public static partial class Vorlagen
{
    /// <summary>
    /// Appends one invoice to doc. When entwurf is set, the number and date become dashes and the
    /// payment request is left out. When neueSeite is set, the invoice starts on a new page, so
    /// several invoices can share one document.
    /// </summary>
    private static void RechnungTeil(FlowDocument doc, Rechnung r, Einrichtung e, AbrechnungsEinstellungen a, bool entwurf, bool neueSeite)
    {
        doc.Blocks.Add(new Paragraph(new Run(Verbinde(e.Name, e.Strasse, e.PlzOrt)))
        {
            // The page break sits on the sender line because it is the first block this method
            // adds.
            FontSize = 9.5, Foreground = Grau, Margin = new Thickness(0, 0, 0, 4), BreakPageBefore = neueSeite,
        });

        // Anschrift links, Rechnungsdaten rechts.
        var tabelle = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 18) };
        // The address column is slightly wider than the invoice-data column, at a ratio of 1.15 to
        // 1.0.
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(1.15, GridUnitType.Star) });
        tabelle.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        var gruppe = new TableRowGroup();
        var zeile = new TableRow();

        var anschrift = new Paragraph { Margin = new Thickness(0), LineHeight = 19 };
        anschrift.Inlines.Add(new Run(Oder(r.EmpfaengerName)) { FontWeight = FontWeights.SemiBold });
        // Carriage returns are removed before splitting, so CRLF and LF addresses both work. Blank
        // lines are dropped and each line is trimmed, so a null address leaves only the recipient
        // name.
        foreach (var teil in (r.EmpfaengerAdresse ?? "").Replace("\r", "").Split('\n').Where(z => !string.IsNullOrWhiteSpace(z)))
        {
            anschrift.Inlines.Add(new LineBreak());
            anschrift.Inlines.Add(new Run(teil.Trim()));
        }
        // This is an exact string comparison, so every recipient other than the literal self-payer
        // value gets the department line.
        if (r.Empfaenger != "Patient / Selbstzahler")
        {
            anschrift.Inlines.Add(new LineBreak());
            anschrift.Inlines.Add(new Run("Abrechnungsstelle / Leistungsabteilung") { Foreground = Grau, FontSize = 11.5 });
        }
        zeile.Cells.Add(new TableCell(anschrift) { Padding = new Thickness(0, 0, 12, 0) });

        var daten = new Table { CellSpacing = 0 };
        daten.Columns.Add(new TableColumn { Width = new GridLength(1.0, GridUnitType.Star) });
        daten.Columns.Add(new TableColumn { Width = new GridLength(1.35, GridUnitType.Star) });
        var datenGruppe = new TableRowGroup();
        // This local function closes over datenGruppe, and each call appends one label/value row.
        // Oder is applied only to the value.
        void Datenzeile(string bezeichnung, string wert)
        {
            var dz = new TableRow();
            dz.Cells.Add(new TableCell(new Paragraph(new Run(bezeichnung)) { Margin = new Thickness(0), Foreground = Grau, FontSize = 11.5 }) { Padding = new Thickness(0, 1, 6, 1) });
            dz.Cells.Add(new TableCell(new Paragraph(new Run(Oder(wert))) { Margin = new Thickness(0), FontSize = 11.5 }) { Padding = new Thickness(0, 1, 0, 1) });
            datenGruppe.Rows.Add(dz);
        }
        Datenzeile("Rechnungs-Nr.", entwurf ? "– (Entwurf)" : r.Nummer);
        Datenzeile("Rechnungsdatum", entwurf ? "–" : r.Datum.ToString("dd.MM.yyyy"));
        // The period runs from Monat to the day before the same day one month later. For example,
        // 01.02.2025 gives 01.02.2025 – 28.02.2025, and 15.02.2025 gives 15.02.2025 – 14.03.2025.
        Datenzeile("Leistungszeitraum", $"{r.Monat:dd.MM.yyyy} – {r.Monat.AddMonths(1).AddDays(-1):dd.MM.yyyy}");
        Datenzeile("IK Pflegedienst", e.Institutionskennzeichen);
        Datenzeile("Versicherte/r", r.PatientName);
        Datenzeile("geboren am", r.PatientGeburtsdatum);
        Datenzeile("Versichertennr.", r.Versichertennummer);
        Datenzeile("Pflegegrad", r.Pflegegrad);
        daten.RowGroups.Add(datenGruppe);
        zeile.Cells.Add(new TableCell(daten));

        gruppe.Rows.Add(zeile);
        tabelle.RowGroups.Add(gruppe);
        doc.Blocks.Add(tabelle);

        var art = entwurf ? "Rechnungsentwurf" : "Rechnung";
        // Self-payer invoices get no legal suffix in the title.
        if (r.Empfaenger == "Pflegekasse") art += " – Pflegeversicherung (SGB XI)";
        else if (r.Empfaenger == "Krankenkasse") art += " – Häusliche Krankenpflege (SGB V)";
        doc.Blocks.Add(Titel(art, entwurf ? "Noch nicht ausgestellt – nicht versenden" : ""));
        if (r.Storniert)
        {
            doc.Blocks.Add(Absatz($"STORNIERT am {r.StorniertAm:dd.MM.yyyy} – diese Rechnung ist ungültig. {r.StornoGrund}", Rot, 15, true));
        }

        // The cost-carrier column is added only on self-payer invoices, and the header and width
        // arrays must match it in length.
        var mitKostentraeger = r.Empfaenger == "Patient / Selbstzahler";
        // Positions merge into one row only when code, label, unit price, unit and carrier are all
        // equal, so a price change within the month gives two rows. Rows are sorted by carrier
        // rank, then by code ignoring case.
        var geordnet = r.Positionen
            .GroupBy(p => (p.Kuerzel, p.Bezeichnung, p.Einzelpreis, p.Einheit, p.Kostentraeger))
            .OrderBy(g => KostentraegerReihenfolge(g.Key.Kostentraeger))
            .ThenBy(g => g.Key.Kuerzel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        string[] kopf = mitKostentraeger
            ? ["Nr.", "Leistung", "Tage", "Menge", "Preis", "Betrag", "Kostenträger"]
            : ["Nr.", "Leistung", "Tage", "Menge", "Preis", "Betrag"];
        double[] breiten = mitKostentraeger ? [0.9, 2.4, 2.2, 0.9, 1.1, 1.2, 1.6] : [0.9, 2.8, 2.6, 0.9, 1.1, 1.2];
        var zeilen = geordnet.Select(g =>
        {
            var menge = g.Sum(p => p.Menge);
            // The unit "×" marks a plain count: it shows only the number, and the price gets no
            // "/unit". The format 0.## drops trailing zeros, so 3.00 prints as 3.
            var mengeText = g.Key.Einheit == "×" ? menge.ToString("0.##") : $"{menge:0.##} {g.Key.Einheit}";
            var liste = new List<string>
            {
                g.Key.Kuerzel,
                g.Key.Bezeichnung,
                Tage(g.Select(p => p.Datum)),
                mengeText,
                Geld.Text(g.Key.Einzelpreis) + (g.Key.Einheit == "×" ? "" : "/" + g.Key.Einheit),
                Geld.Text(g.Sum(p => p.Betrag)),
            };
            if (mitKostentraeger) liste.Add(KostentraegerKurz(g.Key.Kostentraeger));
            return liste.ToArray();
        }).ToList();
        var positionen = Tabelle(kopf, breiten, zeilen, 3);
        // Right-aligns quantity, price and amount (indices 3–5); the carrier column stays
        // left-aligned.
        Rechtsbuendig(positionen, 3, 4, 5);
        positionen.FontSize = 11.5;
        doc.Blocks.Add(positionen);

        // Summenblock
        var summen = new Table { CellSpacing = 0, Margin = new Thickness(0, 4, 0, 12) };
        summen.Columns.Add(new TableColumn { Width = new GridLength(4.2, GridUnitType.Star) });
        summen.Columns.Add(new TableColumn { Width = new GridLength(1.2, GridUnitType.Star) });
        var sGruppe = new TableRowGroup();
        // Rows marked Erklaerung are left-aligned grey text with an empty amount cell. Rows marked
        // Fett are bold, with a top rule on both cells.
        foreach (var s in r.Summen)
        {
            var srZeile = new TableRow();
            srZeile.Cells.Add(new TableCell(new Paragraph(new Run(s.Text))
                {
                    Margin = new Thickness(0),
                    TextAlignment = s.Erklaerung ? TextAlignment.Left : TextAlignment.Right,
                    FontWeight = s.Fett ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = s.Erklaerung ? Grau : Schwarz,
                    FontSize = s.Erklaerung ? 11 : (s.Fett ? 14 : 12.5),
                })
                { Padding = new Thickness(0, 3, 10, 3), BorderBrush = Schwarz, BorderThickness = s.Fett ? new Thickness(0, 1.5, 0, 0) : new Thickness(0) });
            srZeile.Cells.Add(new TableCell(new Paragraph(new Run(s.Erklaerung ? "" : Geld.Text(s.Betrag)))
                {
                    Margin = new Thickness(0), TextAlignment = TextAlignment.Right,
                    FontWeight = s.Fett ? FontWeights.Bold : FontWeights.Normal, FontSize = s.Fett ? 14 : 12.5,
                })
                { Padding = new Thickness(0, 3, 4, 3), BorderBrush = Schwarz, BorderThickness = s.Fett ? new Thickness(0, 1.5, 0, 0) : new Thickness(0) });
            sGruppe.Rows.Add(srZeile);
        }
        summen.RowGroups.Add(sGruppe);
        doc.Blocks.Add(summen);

        // Only issued, non-cancelled invoices with a positive amount ask for payment, so
        // zero-amount invoices get no transfer request.
        if (!entwurf && !r.Storniert && r.Betrag > 0)
        {
            // A blank IBAN gives a placeholder text instead of bank details, and a blank BIC is
            // left out.
            var konto = string.IsNullOrWhiteSpace(a.Iban)
                ? "auf unser Konto (Bankverbindung bitte in den Einstellungen eintragen)"
                : "auf das Konto " + Verbinde(a.Kontoinhaber, $"IBAN {a.Iban}", string.IsNullOrWhiteSpace(a.Bic) ? "" : $"BIC {a.Bic}", a.Bank);
            // The payment reference is the invoice number; insurer invoices also carry the insured
            // person's number.
            doc.Blocks.Add(Absatz($"Bitte überweisen Sie {Geld.Text(r.Betrag)} bis zum {r.Faellig:dd.MM.yyyy} {konto}. " +
                                  $"Verwendungszweck: {r.Nummer}" +
                                  (r.Empfaenger == "Patient / Selbstzahler" ? "" : $", Versichertennr. {Oder(r.Versichertennummer)}") + ".", null, 12, false));
        }
        // The note about signed service records appears on every insurer invoice, including drafts
        // and cancelled ones.
        if (r.Empfaenger != "Patient / Selbstzahler")
        {
            doc.Blocks.Add(Absatz("Die Leistungsnachweise mit den Unterschriften der/des Versicherten liegen vor und können angefordert werden.", Grau, 11, false));
        }
        if (!string.IsNullOrWhiteSpace(a.Steuerhinweis))
        {
            doc.Blocks.Add(Absatz(a.Steuerhinweis, Grau, 11, false));
        }
        // The paid note is suppressed on cancelled invoices even when BezahltAm is set.
        if (r.BezahltAm.HasValue && !r.Storniert)
        {
            doc.Blocks.Add(Absatz($"Bezahlt am {r.BezahltAm:dd.MM.yyyy} – vielen Dank.", Primaer, 12, true));
        }
    }

    /// <summary>Die Tage, an denen eine Leistung erbracht wurde – zusammengefasst, z.&#160;B. „9., 12.–16., 23.".</summary>
    private static string Tage(IEnumerable<DateTime?> daten)
    {
        // Null dates are ignored, and only the day of the month is kept, so the same day in
        // different months collapses into one entry. Days are de-duplicated and sorted.
        var tage = daten
            .Where(d => d.HasValue)
            .Select(d => d!.Value.Day)
            .Distinct()
            .OrderBy(t => t)
            .ToList();
        if (tage.Count == 0) return "";
        // Aufeinanderfolgende Tage zu Bereichen verbinden.
        var teile = new List<string>();
        var anfang = tage[0];
        var ende = tage[0];
        // The loop runs one step past the last index, so the final range is written when i equals
        // Count. For example, days 9, 12, 13, 14, 15, 16, 23 give "9., 12.–16., 23.", while two
        // neighbouring days 3 and 4 give "3., 4." rather than a range.
        for (int i = 1; i <= tage.Count; i++)
        {
            if (i < tage.Count && tage[i] == ende + 1) { ende = tage[i]; continue; }
            teile.Add(anfang == ende ? $"{anfang}." : ende == anfang + 1 ? $"{anfang}., {ende}." : $"{anfang}.–{ende}.");
            if (i < tage.Count) { anfang = tage[i]; ende = tage[i]; }
        }
        return string.Join(", ", teile);
    }

    private static int KostentraegerReihenfolge(string kostentraeger)
    {
        // Carriers missing from Listen.Kostentraeger rank 99 and sort after all listed ones.
        var stelle = Array.IndexOf(Listen.Kostentraeger, kostentraeger);
        return stelle < 0 ? 99 : stelle;
    }

    /// <summary>
    /// Maps the full carrier labels to short names; any other value, including an empty one, prints
    /// as "privat".
    /// </summary>
    private static string KostentraegerKurz(string kostentraeger) => kostentraeger switch
    {
        "Pflegekasse (SGB XI)" => "Pflegekasse",
        "Krankenkasse (HKP, SGB V)" => "Krankenkasse",
        "Entlastungsbetrag (§ 45b SGB XI)" => "Entlastungsbetrag",
        _ => "privat",
    };

    /// <summary>
    /// Sets right alignment on every block in the given columns of every row, header included. Rows
    /// with fewer cells than a given index are skipped for that index.
    /// </summary>
    private static void Rechtsbuendig(Table tabelle, params int[] spalten)
    {
        foreach (var gruppe in tabelle.RowGroups)
        foreach (var zeile in gruppe.Rows)
        {
            foreach (var spalte in spalten)
            {
                if (spalte >= zeile.Cells.Count) continue;
                foreach (Block absatz in zeile.Cells[spalte].Blocks)
                {
                    absatz.TextAlignment = TextAlignment.Right;
                }
            }
        }
    }

    public static FlowDocument Preisliste(AbrechnungsEinstellungen a, Einrichtung einrichtung)
    {
        var doc = Neu();
        doc.Blocks.Add(Titel("Preisliste", $"{einrichtung.Name} · Stand {DateTime.Today:dd.MM.yyyy}"));
        // Sample services are keyed by Leistungskatalog.Schluessel of their code. ToDictionary
        // throws if two samples share a key.
        var beispiel = Leistungskatalog.Beispiel().ToDictionary(l => Leistungskatalog.Schluessel(l.Kuerzel));
        // A single catalogue entry matching a sample by key, value and Art is enough to print the
        // warning.
        var hatBeispielpreise = a.Katalog.Any(l =>
            beispiel.TryGetValue(Leistungskatalog.Schluessel(l.Kuerzel), out var b) &&
            b.Wert == l.Wert && b.Art == l.Art);
        if (hatBeispielpreise)
        {
            doc.Blocks.Add(Absatz("Achtung: Enthält erfundene Beispielpreise – nicht verwenden, bevor die echten Preise eingetragen sind.", Rot, 12, true));
        }
        // Sections follow the order of Listen.Kostentraeger. Inactive services and services whose
        // carrier is not listed are left out, and carriers without services get no heading.
        foreach (var kostentraeger in Listen.Kostentraeger)
        {
            var leistungen = a.Katalog
                .Where(l => l.Aktiv && l.Kostentraeger == kostentraeger)
                .OrderBy(l => l.Kuerzel, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (leistungen.Count == 0) continue;
            doc.Blocks.Add(Ueberschrift(kostentraeger));
            // Point-based services show their point count under Berechnung, and other types show
            // their Art text. The hint column combines the automatic-per-visit flag and the
            // outside-maximum flag.
            var tabelle = Tabelle(["Nr.", "Leistung", "Berechnung", "Preis", "Hinweis"], [0.9, 3.2, 1.6, 1.3, 2.2],
                leistungen.Select(l => new[]
                {
                    l.Kuerzel, l.Bezeichnung, l.Art == "Punkte" ? $"{l.Wert:0.##} Punkte" : l.Art, PreisText(l, a.Punktwert),
                    Verbinde(l.Automatisch ? "automatisch je Einsatz" + (string.IsNullOrWhiteSpace(l.AutomatischBei) ? "" : " (bei " + KostentraegerKurz(l.AutomatischBei) + ")") : "",
                             l.OhneHoechstbetrag ? "außerhalb Höchstbetrag" : ""),
                }).ToList(), 3);
            Rechtsbuendig(tabelle, 3);
            doc.Blocks.Add(tabelle);
        }
        doc.Blocks.Add(Ueberschrift("Beträge der Pflegeversicherung (je Monat)"));
        // One row per benefit type, with one column each for care grades 2 to 5.
        var beitraege = Tabelle(["", "PG 2", "PG 3", "PG 4", "PG 5"], [2.4, 1, 1, 1, 1],
        [
            ["Pflegesachleistung § 36 SGB XI", Geld.Text(a.SachleistungPg2), Geld.Text(a.SachleistungPg3), Geld.Text(a.SachleistungPg4), Geld.Text(a.SachleistungPg5)],
            ["Tagespflege § 41 SGB XI", Geld.Text(a.TagespflegePg2), Geld.Text(a.TagespflegePg3), Geld.Text(a.TagespflegePg4), Geld.Text(a.TagespflegePg5)],
        ], 3);
        Rechtsbuendig(beitraege, 1, 2, 3, 4);
        doc.Blocks.Add(beitraege);
        doc.Blocks.Add(Felder(
        [
            ("Entlastungsbetrag § 45b", Geld.Text(a.Entlastungsbetrag) + " je Monat"),
            ("Punktwert", $"{a.Punktwert:0.0000} € je Punkt"),
            ("Zuzahlung HKP", $"{a.ZuzahlungProzent:0.##} % für höchstens {a.ZuzahlungTage} Tage im Jahr + {Geld.Text(a.Verordnungsgebuehr)} je Verordnung"),
            ("Stand der Beträge", a.BetraegeStand),
        ]));
        return doc;
    }

    /// <summary>
    /// Point-based prices are computed through Leistungskatalog.Preis with the point value, hourly
    /// rates get "/ Std." appended, and all other types show Wert as it is.
    /// </summary>
    private static string PreisText(KatalogLeistung l, decimal punktwert) => l.Art switch
    {
        "Punkte" => Geld.Text(Leistungskatalog.Preis(l, punktwert, 0)),
        "pro Stunde (€)" => Geld.Text(l.Wert) + " / Std.",
        _ => Geld.Text(l.Wert),
    };
}
