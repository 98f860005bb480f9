/*
 * Turns a month's recorded visits into priced items and splits them between the care fund, the
 * relief allowance, the health fund and the patient. It then builds up to three invoices per
 * patient. The per-patient Berechnen drives the work: it asks Positionen for the items of each
 * record, totals them by payer, caps the care-fund share, applies the allowance, calls
 * ZuzahlungBerechnen for the co-payment and finally RechnungenBauen. The resulting draft holds
 * amounts and problem messages but no invoice numbers. Only Ausstellen numbers and dates the
 * draft's invoices, adds them to the shared data set and advances the settings' next number, while
 * Stornieren flags an issued invoice so the month counts as open again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    /// <summary>
    /// Rechnet aus den Durchführungen und dem Leistungskatalog die Rechnung einer Pflegestelle für einen Monat aus und
    /// baut Rechnungen daraus – für die Pflegekasse, für die Krankenkasse (häusliche Krankenpflege) und für den Patienten.
    ///
    /// Reihenfolge der Verteilung:
    ///   (1) Die Pflegekasse zahlt Pflegeleistungen bis zu ihrem Höchstbetrag (nach Pflegegrad und Versorgungsart,
    ///       anteilig nach dem Sachleistungsanteil des Patienten); der Entlastungsbetrag (§ 45b) deckt zuerst die
    ///       Entlastungsleistungen, bei Pflegegrad 1 auch Pflegeleistungen.
    ///   (2) Die Krankenkasse zahlt die häusliche Krankenpflege abzüglich der gesetzlichen Zuzahlung des Versicherten
    ///       (Prozentsatz für die ersten Tage im Kalenderjahr und die Verordnungsgebühr).
    ///   (3) Was danach offen bleibt, stellt die Pflegestelle dem Patienten in Rechnung: den Eigenanteil an Pflege- und
    ///       Entlastungsleistungen, die Privatleistungen und eine etwaige Zuzahlung.
    /// </summary>
    public static class Rechnungsrechner
    {
        /// <summary>Rechnungen aller Patienten, die diesen Monat Leistungen hatten (auch die schon geschriebenen werden gezeigt).</summary>
        public static List<Rechnungsentwurf> Berechnen(Datenbestand daten, DateTime monat)
        {
            // Both bounds are whole days and the filters compare Datum.Date, so a record at any
            // time on the last day of the month still counts.
            DateTime erster = new DateTime(monat.Year, monat.Month, 1);
            DateTime letzter = erster.AddMonths(1).AddDays(-1);
            List<Rechnungsentwurf> ergebnis = new List<Rechnungsentwurf>();
            // Patients come out sorted by last name, then first name. Only those with at least one
            // record in the month get a draft, and each draft is computed by the per-patient
            // overload.
            foreach (Patient patient in daten.Patienten.OrderBy(p => p.Nachname).ThenBy(p => p.Vorname))
            {
                if (daten.Durchfuehrungen.Any(d => d.PatientId == patient.Id && d.Datum.Date >= erster && d.Datum.Date <= letzter))
                    ergebnis.Add(Berechnen(daten, patient, erster));
            }
            return ergebnis;
        }

        /// <summary>
        /// Any day of the month may be passed and is normalised to the first. A draft is always
        /// returned; when billing is impossible, NichtMoeglich and a message are set and the method
        /// returns before any item is built.
        /// </summary>
        public static Rechnungsentwurf Berechnen(Datenbestand daten, Patient patient, DateTime monat)
        {
            AbrechnungsEinstellungen einst = daten.Abrechnung;
            DateTime erster = new DateTime(monat.Year, monat.Month, 1);
            DateTime letzter = erster.AddMonths(1).AddDays(-1);
            Rechnungsentwurf entwurf = new Rechnungsentwurf { Patient = patient, Monat = erster };
            // Only invoices that are not cancelled mark the month as done, so after Stornieren a
            // new calculation shows it as open again.
            entwurf.SchonErstellt = daten.Rechnungen.Any(r => r.PatientId == patient.Id && r.Monat == erster && !r.Storniert);

            if (patient.Versorgungsart == "Stationär")
            {
                entwurf.NichtMoeglich = true;
                entwurf.Probleme.Add("Stationäre Pflege: Die Heimabrechnung (Heimentgelt) ist noch nicht eingebaut.");
                return entwurf;
            }
            // Counts only active catalog entries, so a catalog made up only of inactive entries is
            // treated the same as an empty one.
            if (einst.Katalog.Count(l => l.Aktiv) == 0)
            {
                entwurf.NichtMoeglich = true;
                entwurf.Probleme.Add("Der Leistungskatalog ist leer (Abrechnung → Leistungen und Preise).");
                return entwurf;
            }

            // Positionen aus den Leistungsnachweisen
            foreach (Durchfuehrung d in daten.Durchfuehrungen
                .Where(x => x.PatientId == patient.Id && x.Datum.Date >= erster && x.Datum.Date <= letzter)
                .OrderBy(x => x.Datum).ThenBy(x => x.Beginn).ToList())
                entwurf.Positionen.AddRange(Positionen(daten, patient, d, entwurf.Probleme));

            // Each item lands in exactly one total, chosen by its payer text. Any payer other than
            // the three named ones, including the private fallback that Position assigns, is
            // summed as private. Care items flagged OhneHoechstbetrag go to a separate total that
            // the cap below does not touch.
            foreach (RechnungsPosition p in entwurf.Positionen)
            {
                if (p.Kostentraeger == "Pflegekasse (SGB XI)")
                {
                    if (p.OhneHoechstbetrag) entwurf.SummePflegeFrei += p.Betrag; else entwurf.SummePflege += p.Betrag;
                }
                else if (p.Kostentraeger == "Entlastungsbetrag (§ 45b SGB XI)") entwurf.SummeEntlastung += p.Betrag;
                else if (p.Kostentraeger == "Krankenkasse (HKP, SGB V)") entwurf.SummeKrankenkasse += p.Betrag;
                else entwurf.SummePrivat += p.Betrag;
            }

            // (1) Pflegekasse
            bool tagespflege = patient.Versorgungsart == "Tagespflege";
            // The cap is scaled by the patient's share of benefits in kind and rounded to cents,
            // e.g. a cap of 1000.00 at 60 % gives 600.00. The care fund then pays the smaller of
            // this cap and the care total, and the excess becomes the patient's share.
            entwurf.Hoechstbetrag = Math.Round(einst.Hoechstbetrag(patient.Pflegegrad, tagespflege) * patient.SachleistungProzent / 100m, 2);
            if ((entwurf.SummePflege > 0 || entwurf.SummePflegeFrei > 0) && patient.Pflegegrad == 0)
                entwurf.Probleme.Add("Leistungen der Pflegekasse, aber kein Pflegegrad eingetragen – alles geht an den Patienten.");
            entwurf.KassePflege = Math.Min(entwurf.SummePflege, entwurf.Hoechstbetrag);
            entwurf.EigenanteilPflege = entwurf.SummePflege - entwurf.KassePflege;
            // The uncapped total is moved into the patient's share and then zeroed, so later steps
            // that read SummePflegeFrei, such as the care-fund invoice, no longer show it.
            if (entwurf.SummePflegeFrei > 0 && patient.Pflegegrad == 0)
            {
                // ohne Pflegegrad erstattet die Kasse gar nichts – alles an den Patienten
                entwurf.EigenanteilPflege += entwurf.SummePflegeFrei;
                entwurf.SummePflegeFrei = 0;
            }
            // der Entlastungsbetrag (§ 45b) deckt zuerst die Entlastungsleistungen, bei
            // Pflegegrad 1 – wenn der Versicherte die Nutzung nicht ausgeschlossen hat – auch Pflegeleistungen
            decimal entlastung = patient.EntlastungsbetragNutzen && patient.Pflegegrad >= 1 ? einst.Entlastungsbetrag : 0;
            // The allowance first covers relief items. With an allowance of 100.00 and relief
            // items of 40.00, the fund takes 40.00, 60.00 of the allowance remains and the patient
            // owes nothing for relief.
            entwurf.KasseEntlastung = Math.Min(entwurf.SummeEntlastung, entlastung);
            entlastung -= entwurf.KasseEntlastung;
            entwurf.EigenanteilEntlastung = entwurf.SummeEntlastung - entwurf.KasseEntlastung;
            // At care grade 1 the leftover allowance also reduces the patient's care share: in the
            // example above, a care share of 80.00 drops to 20.00 and KasseEntlastung grows from
            // 40.00 to 100.00.
            if (patient.Pflegegrad == 1 && entlastung > 0 && entwurf.EigenanteilPflege > 0)
            {
                decimal rest = Math.Min(entlastung, entwurf.EigenanteilPflege);
                entwurf.KasseEntlastung += rest;
                entwurf.EigenanteilPflege -= rest;
            }
            // This only adds a message; with the flag off, the allowance above was already zero,
            // so the patient pays all relief items.
            if (entwurf.SummeEntlastung > 0 && !patient.EntlastungsbetragNutzen)
                entwurf.Probleme.Add("Entlastungsleistungen erbracht, aber „Entlastungsbetrag nutzen“ ist beim Patienten ausgeschaltet – alles geht an den Patienten.");

            // (2) Krankenkasse und Zuzahlung
            if (entwurf.SummeKrankenkasse > 0)
                ZuzahlungBerechnen(daten, patient, entwurf, erster, letzter);

            // Insurer name and number are only required when an insurer is actually billed, while
            // the institution code is required for every draft.
            if ((entwurf.BetragPflegekasse > 0 || entwurf.BetragKrankenkasse > 0))
            {
                if (string.IsNullOrWhiteSpace(patient.Krankenkasse)) entwurf.Probleme.Add("Kranken-/Pflegekasse fehlt.");
                if (string.IsNullOrWhiteSpace(patient.Versichertennummer)) entwurf.Probleme.Add("Versichertennummer fehlt.");
            }
            if (string.IsNullOrWhiteSpace(daten.Einrichtung.Institutionskennzeichen))
                entwurf.Probleme.Add("IK-Nummer der Einrichtung fehlt (Einstellungen).");

            // The invoices are built last because they read the final totals and the co-payment.
            entwurf.Rechnungen = RechnungenBauen(daten, patient, entwurf);
            return entwurf;
        }

        /// <summary>
        /// Die Abrechnungspositionen einer Durchführung: je Nummer der Abrechnung eine Position – entweder einzeln
        /// oder nach Zeit. Bei ambulanter und 24-Stunden-Pflege kommen die im Katalog als automatisch markierten
        /// Leistungen dazu, wenn ihr Kostenträger schon im Besuch vorkommt.
        /// </summary>
        public static List<RechnungsPosition> Positionen(Datenbestand daten, Patient patient, Durchfuehrung leistung, List<string> probleme)
        {
            // Callers pass a problem list to collect messages. ZuzahlungBerechnen passes null,
            // which is why every message is added with ?. and nothing is reported while earlier
            // months are scanned.
            AbrechnungsEinstellungen einst = daten.Abrechnung;
            List<RechnungsPosition> ergebnis = new List<RechnungsPosition>();
            // Label for messages: day and month of the record followed by its start time.
            string zeit = $"{leistung.Datum:dd.MM.} {leistung.Beginn}";
            Besuchszeit besuch = patient.Besuchszeiten.FirstOrDefault(b => b.Id == leistung.BesuchId);
            bool nichtErbracht = !string.IsNullOrWhiteSpace(leistung.NichtErbracht);
            // Die im Nachweis eingetragene Abrechnungsnummer hat Vorrang. Bei einer Absage zählt nur die im Nachweis
            // eingetragene Nummer – eine Absage an sich wird nicht abgerechnet.
            List<string> nummern = Leistungskatalog.Nummern(!nichtErbracht && string.IsNullOrWhiteSpace(leistung.Abrechnung)
                ? besuch?.Abrechnung
                : leistung.Abrechnung);
            // A cancelled record without a number is skipped without a message, whereas a
            // carried-out one without a number is reported.
            if (nummern.Count == 0 && nichtErbracht) return ergebnis;
            if (nummern.Count == 0)
            {
                probleme?.Add(zeit + " " + leistung.Leistung + ": keine Abrechnungs-Nr. – bei den Besuchszeiten eintragen.");
                return ergebnis;
            }
            // The duration is computed once and used for every item of the record, including the
            // automatic ones.
            int minuten = Minuten(leistung, besuch);
            foreach (string nummer in nummern)
            {
                // An unknown number is reported and skipped, so the record's other numbers are
                // still billed.
                KatalogLeistung ka = Leistungskatalog.Finden(einst, nummer);
                if (ka == null)
                {
                    probleme?.Add(zeit + ": Abrechnungs-Nr. „" + nummer + "“ steht nicht im Leistungskatalog.");
                    continue;
                }
                // An hourly item without a duration is still added, so it appears in the draft
                // alongside the message.
                if (ka.Art == "pro Stunde (€)" && minuten <= 0)
                    probleme?.Add(zeit + ": „" + ka.Kuerzel + "“ wird nach Zeit berechnet, aber die Dauer fehlt.");
                ergebnis.Add(Position(ka, einst.Punktwert, minuten, leistung.Datum));
            }

            // Automatische Leistungen kommen bei ambulanter und 24-Stunden-Pflege hinzu, wenn ihr Kostenträger
            // schon unter den Positionen des Besuchs ist.
            if ((patient.Versorgungsart == "Ambulant" || patient.Versorgungsart == "24-Stunden-Pflege") && ergebnis.Count > 0)
            {
                // nur Leistungen, deren Schlüssel noch nicht unter den Positionen steht
                HashSet<string> vorhandeneSchluessel = new HashSet<string>(ergebnis.Select(p => Leistungskatalog.Schluessel(p.Kuerzel)));
                // The triggers are the payers already present among this record's items. An
                // automatic entry reacts to its AutomatischBei payer if one is set, otherwise to
                // its own payer, and is skipped when an item with the same key already exists, so
                // it is never added twice for one record.
                HashSet<string> kostentraeger = new HashSet<string>(ergebnis.Select(p => p.Kostentraeger));
                foreach (KatalogLeistung l in einst.Katalog.Where(l => l.Aktiv && l.Automatisch))
                {
                    string traeger = string.IsNullOrWhiteSpace(l.AutomatischBei) ? l.Kostentraeger : l.AutomatischBei;
                    if (kostentraeger.Contains(traeger) && !vorhandeneSchluessel.Contains(Leistungskatalog.Schluessel(l.Kuerzel)))
                        ergebnis.Add(Position(l, einst.Punktwert, minuten, leistung.Datum));
                }
            }
            return ergebnis;
        }

        /// <summary>
        /// For hourly entries the quantity is hours rounded to two decimals and the unit price is
        /// the catalog value, e.g. 45 minutes give 0.75 Std. Every other entry is one piece priced
        /// at the computed amount. A payer not in the known list is replaced by the private one.
        /// </summary>
        private static RechnungsPosition Position(KatalogLeistung katalog, decimal punktwert, int minuten, DateTime datum)
        {
            bool zeitabhaengig = katalog.Art == "pro Stunde (€)";
            decimal betrag = Leistungskatalog.Preis(katalog, punktwert, minuten);
            return new RechnungsPosition
            {
                Datum = datum.Date,
                Kuerzel = katalog.Kuerzel,
                Bezeichnung = katalog.Bezeichnung,
                Menge = zeitabhaengig ? Math.Round(minuten / 60m, 2) : 1,
                Einheit = zeitabhaengig ? "Std." : "×",
                Einzelpreis = zeitabhaengig ? katalog.Wert : betrag,
                Betrag = betrag,
                Kostentraeger = Listen.Kostentraeger.Contains(katalog.Kostentraeger) ? katalog.Kostentraeger : "Selbstzahler / privat",
                OhneHoechstbetrag = katalog.OhneHoechstbetrag
            };
        }

        /// <summary>
        /// The record's actual times win if both parse and the end lies after the start, e.g. 08:00
        /// to 08:45 gives 45. Otherwise, including a span across midnight, the planned visit's
        /// duration is used, or 0 when there is no visit.
        /// </summary>
        private static int Minuten(Durchfuehrung leistung, Besuchszeit besuch)
        {
            if (Zeit.Lesen(leistung.Beginn, out TimeSpan von) && Zeit.Lesen(leistung.Ende, out TimeSpan bis) && bis > von)
                return (int)Math.Round((bis - von).TotalMinutes);
            return besuch?.DauerMinuten ?? 0;
        }

        /// <summary>
        /// Die gesetzliche Zuzahlung zur häuslichen Krankenpflege. Gezählt werden die Tage mit Leistungen der Krankenkasse,
        /// die von der Zahl der Zuzahlungstage im Kalenderjahr noch übrig sind (die Tage vor diesem Monat werden abgezogen).
        /// Je Verordnung, die in diesem Monat beginnt, kommt die Verordnungsgebühr dazu.
        /// </summary>
        private static void ZuzahlungBerechnen(Datenbestand daten, Patient patient, Rechnungsentwurf entwurf, DateTime erster, DateTime letzter)
        {
            // When the patient is exempt or under 18, the method returns early and leaves
            // Zuzahlung and the related counts untouched.
            AbrechnungsEinstellungen einst = daten.Abrechnung;
            if (patient.ZuzahlungBefreit) return;
            // Kinder und Jugendliche unter 18 zahlen nicht;
            // ohne eingetragenes Alter wird die Zuzahlung berechnet
            if (patient.Alter.HasValue && patient.Alter.Value < 18) return;

            // Earlier co-payment days of the year are rebuilt from the stored records from January
            // up to the day before this month. Each calendar day counts once, however many visits
            // it had.
            DateTime jahresbeginn = new DateTime(erster.Year, 1, 1);
            HashSet<DateTime> zuzahlungstage = new HashSet<DateTime>();
            foreach (Durchfuehrung d in daten.Durchfuehrungen
                .Where(x => x.PatientId == patient.Id && x.Datum.Date >= jahresbeginn && x.Datum.Date < erster))
            {
                // Tage des Jahres vor diesem Monat, an denen Leistungen der Krankenkasse anfielen
                if (Positionen(daten, patient, d, null).Any(p => p.Kostentraeger == "Krankenkasse (HKP, SGB V)"))
                    zuzahlungstage.Add(d.Datum.Date);
            }
            // Clamped at zero, so a year already over the limit yields no co-payment days.
            int tageUebrig = Math.Max(0, einst.ZuzahlungTage - zuzahlungstage.Count);
            // Days of this month that have health-fund items, in date order, so the earliest days
            // are the ones charged.
            var tage = entwurf.Positionen.Where(p => p.Kostentraeger == "Krankenkasse (HKP, SGB V)" && p.Datum.HasValue)
                .GroupBy(p => p.Datum.Value.Date).OrderBy(g => g.Key).ToList();
            decimal zuZahlen = 0;
            // With a limit of 28 and 20 earlier days, only the first 8 days of this month are
            // charged. Each is charged at the configured percentage of that day's health-fund
            // total, e.g. 10 % of 30.00 adds 3.00.
            foreach (var tag in tage.Take(tageUebrig))
                zuZahlen += tag.Sum(p => p.Betrag) * einst.ZuzahlungProzent / 100m;
            entwurf.ZuzahlungTage = Math.Min(tageUebrig, tage.Count);
            // Only prescriptions starting within this month count, and only when their kind
            // contains HKP or 37; a missing kind counts as empty text.
            entwurf.Verordnungen = patient.Verordnungen.Count(v => v.Von.HasValue && v.Von.Value.Date >= erster && v.Von.Value.Date <= letzter
                && ((v.Art ?? "").Contains("HKP") || (v.Art ?? "").Contains("37")));
            decimal gebuehr = entwurf.Verordnungen * einst.Verordnungsgebuehr;
            // The percentage part is rounded to cents, halves away from zero, before the
            // per-prescription fee is added.
            decimal gesamt = Math.Round(zuZahlen, 2, MidpointRounding.AwayFromZero) + gebuehr;
            // die Zuzahlung ist höchstens die geleistete Krankenkassenleistung
            entwurf.Zuzahlung = Math.Min(gesamt, entwurf.SummeKrankenkasse);
        }

        /// <summary>
        /// Baut die Rechnungen – eine an die Pflegekasse, eine an die Krankenkasse (häusliche Krankenpflege), eine an den
        /// Patienten/Selbstzahler.
        /// </summary>
        private static List<Rechnung> RechnungenBauen(Datenbestand daten, Patient p, Rechnungsentwurf entwurf)
        {
            // Up to three invoices are built in a fixed order: care fund, health fund, patient.
            // Each is built only when its items or its amount are present.
            List<Rechnung> ergebnis = new List<Rechnung>();
            // The placeholder keeps the recipient line readable when no insurer is entered; the
            // draft already carries a problem message for that case.
            string kasse = string.IsNullOrWhiteSpace(p.Krankenkasse) ? "(Kasse fehlt)" : p.Krankenkasse.Trim();

            // Pflegekasse
            List<RechnungsPosition> posPflege = entwurf.Positionen.Where(x => x.Kostentraeger == "Pflegekasse (SGB XI)" || x.Kostentraeger == "Entlastungsbetrag (§ 45b SGB XI)").ToList();
            // The care-fund invoice carries both care and relief items. It is skipped when the
            // fund pays nothing, even if such items exist.
            if (posPflege.Count > 0 && entwurf.BetragPflegekasse > 0)
            {
                Rechnung r = Neu(p, entwurf, "Pflegekasse", "Pflegekasse bei der " + kasse, "");
                r.Positionen = posPflege;
                if (entwurf.SummePflege > 0)
                {
                    r.Summen.Add(Summe("Pflegesachleistungen (" + (p.Versorgungsart == "Tagespflege" ? "§ 41" : "§ 36") + " SGB XI)", entwurf.SummePflege));
                    // Explanation line without an amount, showing the cap and, below 100 %, the
                    // share by which it was scaled.
                    r.Summen.Add(Erklaerung("Höchstbetrag " + p.PflegegradText + (p.SachleistungProzent < 100 ? $", davon {p.SachleistungProzent} % (Kombinationsleistung)" : "") + ": " + Geld.Text(entwurf.Hoechstbetrag)));
                    if (entwurf.SummePflege > entwurf.KassePflege)
                        r.Summen.Add(Summe("abzüglich Betrag über dem Höchstbetrag", -(entwurf.SummePflege - entwurf.KassePflege)));
                }
                if (entwurf.SummePflegeFrei > 0)
                    r.Summen.Add(Summe("Leistungen außerhalb des Sachleistungsbetrags (z. B. Beratungsbesuch)", entwurf.SummePflegeFrei));
                if (entwurf.KasseEntlastung > 0)
                {
                    r.Summen.Add(Summe("Entlastungsbetrag (§ 45b SGB XI)", entwurf.KasseEntlastung));
                    if (p.Pflegegrad == 1 && entwurf.SummePflege > 0)
                        r.Summen.Add(Erklaerung("Bei Pflegegrad 1 wird der Entlastungsbetrag auch für Pflegeleistungen verwendet."));
                }
                if (entwurf.EigenanteilEntlastung > 0)
                    r.Summen.Add(Erklaerung("Entlastungsleistungen über dem Entlastungsbetrag zahlt der Versicherte selbst: " + Geld.Text(entwurf.EigenanteilEntlastung)));
                r.Summen.Add(Ergebnis(entwurf.BetragPflegekasse, "Rechnungsbetrag"));
                r.Betrag = entwurf.BetragPflegekasse;
                ergebnis.Add(r);
            }

            // Krankenkasse
            List<RechnungsPosition> posKasse = entwurf.Positionen.Where(x => x.Kostentraeger == "Krankenkasse (HKP, SGB V)").ToList();
            // Unlike the care-fund invoice, this one is made whenever health-fund items exist,
            // whatever the amount.
            if (posKasse.Count > 0)
            {
                Rechnung r = Neu(p, entwurf, "Krankenkasse", kasse, "");
                r.Positionen = posKasse;
                r.Summen.Add(Summe("Häusliche Krankenpflege (§ 37 SGB V)", entwurf.SummeKrankenkasse));
                if (entwurf.Zuzahlung > 0)
                    r.Summen.Add(Summe($"abzüglich Zuzahlung des Versicherten (§ 61 SGB V): {entwurf.ZuzahlungTage} Tag(e) × {daten.Abrechnung.ZuzahlungProzent:0.#} %" + (entwurf.Verordnungen > 0 ? $" + {entwurf.Verordnungen} Verordnung(en)" : ""), -entwurf.Zuzahlung));
                else if (p.ZuzahlungBefreit)
                    r.Summen.Add(Erklaerung("Der Versicherte ist von der Zuzahlung befreit."));
                r.Summen.Add(Ergebnis(entwurf.BetragKrankenkasse, "Rechnungsbetrag"));
                r.Betrag = entwurf.BetragKrankenkasse;
                ergebnis.Add(r);
            }

            // Patient
            if (entwurf.BetragPatient > 0)
            {
                // Without a RechnungAn text, the invoice goes to the patient's own name, with
                // street and postcode plus town as the address lines and empty lines dropped.
                string adresse = string.IsNullOrWhiteSpace(p.RechnungAn) ? string.Join("\n", new[] { p.Strasse, (p.Plz + " " + p.Ort).Trim() }.Where(t => !string.IsNullOrWhiteSpace(t))) : "";
                string name = string.IsNullOrWhiteSpace(p.RechnungAn) ? p.VollerName : "";
                if (!string.IsNullOrWhiteSpace(p.RechnungAn))
                {
                    // A RechnungAn text overrides this: its first line becomes the name and its
                    // remaining non-empty lines the address. Carriage returns are removed first,
                    // so both line-ending styles split the same way.
                    string[] zeilen = p.RechnungAn.Replace("\r", "").Split('\n');
                    name = zeilen[0].Trim();
                    adresse = string.Join("\n", zeilen.Skip(1).Select(z => z.Trim()).Where(z => z.Length > 0));
                }
                Rechnung r = Neu(p, entwurf, "Patient / Selbstzahler", name, adresse);
                // The patient sees every item of the month in a new list, and the fund shares are
                // subtracted from the grand total to reach the patient's amount.
                r.Positionen = entwurf.Positionen.ToList(); // alle Leistungen aufgelistet
                r.Summen.Add(Summe("Summe aller Leistungen im Monat", entwurf.Gesamt));
                if (entwurf.BetragPflegekasse > 0) r.Summen.Add(Summe("abzüglich Anteil der Pflegekasse", -entwurf.BetragPflegekasse));
                if (entwurf.BetragKrankenkasse > 0) r.Summen.Add(Summe("abzüglich Anteil der Krankenkasse", -entwurf.BetragKrankenkasse));
                r.Summen.Add(Ergebnis(entwurf.BetragPatient, "Ihr Anteil (Rechnungsbetrag)"));
                if (entwurf.EigenanteilPflege > 0) r.Summen.Add(Erklaerung("darin: Pflegeleistungen über dem Betrag der Pflegekasse " + Geld.Text(entwurf.EigenanteilPflege)));
                if (entwurf.EigenanteilEntlastung > 0) r.Summen.Add(Erklaerung("darin: Entlastungsleistungen über dem Entlastungsbetrag " + Geld.Text(entwurf.EigenanteilEntlastung)));
                if (entwurf.Zuzahlung > 0) r.Summen.Add(Erklaerung("darin: gesetzliche Zuzahlung zur häuslichen Krankenpflege " + Geld.Text(entwurf.Zuzahlung)));
                if (entwurf.SummePrivat > 0) r.Summen.Add(Erklaerung("darin: Privatleistungen und Investitionskosten " + Geld.Text(entwurf.SummePrivat)));
                r.Betrag = entwurf.BetragPatient;
                ergebnis.Add(r);
            }
            return ergebnis;
        }

        /// <summary>Neues Rechnung-Objekt mit den Stammdaten (noch ohne Nummer, Datum und Fälligkeit – die vergibt <see cref="Ausstellen"/>).</summary>
        private static Rechnung Neu(Patient p, Rechnungsentwurf entwurf, string empfaenger, string name, string adresse)
        {
            // Copies the patient's master data into the invoice as text; a missing birth date or
            // insurance number becomes an empty string.
            return new Rechnung
            {
                Monat = entwurf.Monat,
                PatientId = p.Id,
                PatientName = p.VollerName,
                PatientGeburtsdatum = p.Geburtsdatum?.ToString("dd.MM.yyyy") ?? "",
                Versichertennummer = p.Versichertennummer ?? "",
                Pflegegrad = p.PflegegradText,
                Empfaenger = empfaenger,
                EmpfaengerName = name,
                EmpfaengerAdresse = adresse
            };
        }

        /// <summary>
        /// Builders for summary lines: a plain amount line, an explanation line without an amount,
        /// and the bold final line.
        /// </summary>
        private static RechnungsSumme Summe(string text, decimal betrag) { return new RechnungsSumme { Text = text, Betrag = betrag }; }
        private static RechnungsSumme Erklaerung(string text) { return new RechnungsSumme { Text = text, Erklaerung = true }; }
        private static RechnungsSumme Ergebnis(decimal betrag, string text = "Rechnungsbetrag") { return new RechnungsSumme { Text = text, Betrag = betrag, Fett = true }; }

        /// <summary>
        /// Schreibt die Rechnung(en) des Entwurfs: vergibt Rechnungsnummer und Datum, zählt die Nummer hoch und legt
        /// die Rechnungen in <paramref name="daten"/>. Gibt die geschriebenen Rechnungen zurück – <c>null</c>, wenn für
        /// diesen Patienten im Monat schon eine Rechnung steht.
        /// </summary>
        public static List<Rechnung> Ausstellen(Datenbestand daten, Rechnungsentwurf entwurf, string benutzer)
        {
            // An empty list means nothing could be issued, while null means a valid invoice for
            // this patient and month already exists, so callers can tell the two cases apart.
            if (entwurf.NichtMoeglich || entwurf.Rechnungen.Count == 0) return new List<Rechnung>();
            if (daten.Rechnungen.Any(r => r.PatientId == entwurf.Patient.Id && r.Monat == entwurf.Monat && !r.Storniert)) return null;

            AbrechnungsEinstellungen einst = daten.Abrechnung;
            List<Rechnung> ausgestellt = new List<Rechnung>();
            foreach (Rechnung r in entwurf.Rechnungen)
            {
                // Numbering starts at the stored next number but never below 1, skips any number
                // already used in the data set, and then stores the following number. For example,
                // a stored 7 with 7 taken gives 8 and stores 9.
                int nummer = Math.Max(1, einst.NaechsteNummer);
                while (daten.Rechnungen.Any(x => x.Nummer == Nummer(einst, nummer))) nummer++;
                r.Nummer = Nummer(einst, nummer);
                einst.NaechsteNummer = nummer + 1;
                r.Datum = DateTime.Today;
                // The due date is today plus the payment term; a negative term is treated as zero.
                r.Faellig = DateTime.Today.AddDays(Math.Max(0, einst.ZahlungszielTage));
                r.ErstelltVon = benutzer ?? "";
                // Adding each invoice before the next pass lets the uniqueness check see numbers
                // just issued within the same draft.
                daten.Rechnungen.Add(r);
                ausgestellt.Add(r);
            }
            // Marks the draft the same way Berechnen would now report this patient and month.
            entwurf.SchonErstellt = true;
            return ausgestellt;
        }

        /// <summary>
        /// Combines the prefix, the current year and a number padded to four digits; larger numbers
        /// simply get more digits. The year comes from today, not from the billed month.
        /// </summary>
        private static string Nummer(AbrechnungsEinstellungen e, int nummer) => $"{e.RechnungsPraefix}{DateTime.Today:yyyy}-{nummer:0000}";

        /// <summary>Storniert eine geschriebene Rechnung – sie bleibt gespeichert, gilt aber als storniert.</summary>
        public static void Stornieren(Rechnung rechnung, string grund)
        {
            // Nothing is removed; the flag alone frees the month, so Berechnen and Ausstellen
            // treat it as open again.
            rechnung.Storniert = true;
            rechnung.StorniertAm = DateTime.Now;
            rechnung.StornoGrund = grund ?? "";
        }

        /// <summary>Hinweise, die die Berechnung nicht übernimmt – für den Anwender zeigen.</summary>
        public static readonly string[] Hinweise =
        {
            "Nicht verbrauchte Entlastungsbeträge aus Vormonaten und der Umwandlungsanspruch (§ 45a SGB XI) werden nicht berücksichtigt.",
            "Der Entlastungsbetrag deckt bei Pflegegrad 2 bis 5 nur Leistungen mit dem Kostenträger „Entlastungsbetrag“, bei Pflegegrad 1 auch den Rest der Pflegeleistungen.",
            "Zuzahlung zur häuslichen Krankenpflege: 10 % für die ersten 28 Tage im Kalenderjahr (gezählt aus den Leistungsnachweisen in diesem Programm) und die Gebühr je Verordnung, die in diesem Monat beginnt.",
            "Stationäre Pflege (Heimentgelt) ist noch nicht eingebaut.",
            "Die elektronische Abrechnung mit den Kassen (Datenträgeraustausch) ist noch nicht eingebaut – die Rechnungen werden gedruckt bzw. als PDF gespeichert."
        };
    }
}
