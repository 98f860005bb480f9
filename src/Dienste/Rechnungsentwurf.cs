/*
 * Holds one patient's monthly invoice draft: the caller fills the settable sums, problem list and
 * flags, and the read-only properties then derive each payer's share, the total, the display texts
 * and the status whenever they are read. Nothing is stored on derivation, so the values always
 * reflect the current fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    // Die Vorberechnung zur Monatsrechnung: die Summen je Kasse und der Zuzahlung und der Eigenanteil.
    // Getrennt nach Zahlungsweg: Pflegekasse, Krankenkasse und Patient.
    public class Rechnungsentwurf
    {
        public Patient Patient { get; set; }
        public DateTime Monat { get; set; }
        public decimal SummePflege { get; set; }
        public decimal SummePflegeFrei { get; set; }
        public decimal SummeEntlastung { get; set; }
        public decimal SummeKrankenkasse { get; set; }
        public decimal SummePrivat { get; set; }
        public decimal Hoechstbetrag { get; set; }
        public decimal KassePflege { get; set; }
        public decimal KasseEntlastung { get; set; }
        public decimal EigenanteilPflege { get; set; }
        public decimal EigenanteilEntlastung { get; set; }

        public decimal Zuzahlung { get; set; }
        public int ZuzahlungTage { get; set; }

        public List<Rechnung> Rechnungen { get; set; } = new List<Rechnung>();

        public int Verordnungen { get; set; }

        public decimal BetragPflegekasse
        {
            // The care fund's share is its capped part KassePflege, the whole of SummePflegeFrei
            // and KasseEntlastung; for example, 800 + 50 + 125 = 975.
            get { return KassePflege + SummePflegeFrei + KasseEntlastung; }
        }

        public decimal BetragKrankenkasse
        {
            // Zuzahlung is taken off the insurer here and added to the patient in BetragPatient,
            // so it moves between payers without changing their combined amount; for example, 300
            // − 20 = 280.
            get { return SummeKrankenkasse - Zuzahlung; }
        }

        public decimal BetragPatient
        {
            get { return EigenanteilPflege + EigenanteilEntlastung + Zuzahlung + SummePrivat; }
        }

        public decimal Gesamt
        {
            // Sums only Positionen, independently of the per-payer sums above; an empty list gives
            // 0.
            get { return Positionen.Sum(delegate(RechnungsPosition p) { return p.Betrag; }); }
        }

        public List<RechnungsPosition> Positionen { get; set; } = new List<RechnungsPosition>();
        public List<string> Probleme { get; set; } = new List<string>();

        // schon zu einer Rechnung in dem Monat verarbeitet
        public bool SchonErstellt { get; set; }

        public bool NichtMoeglich { get; set; }

        public string PatientName
        {
            get { return Patient?.Anzeigename ?? ""; }
        }

        public string Pflegegrad
        {
            get
            {
                // A missing patient or a care level of zero or less shows a dash instead of "PG
                // 0".
                if (Patient == null || Patient.Pflegegrad <= 0) return "–";
                return "PG " + Patient.Pflegegrad;
            }
        }

        public string GesamtText
        {
            get { return Geld.Text(Gesamt); }
        }

        public string PflegekasseText
        {
            get { return Geld.Text(BetragPflegekasse); }
        }

        public string KrankenkasseText
        {
            get { return Geld.Text(BetragKrankenkasse); }
        }

        public string PatientText
        {
            get { return Geld.Text(BetragPatient); }
        }

        public string Status
        {
            get
            {
                // The checks run in order of priority, so a draft already created but with open
                // problems still reads "erstellt".
                if (NichtMoeglich) return "nicht möglich";
                if (SchonErstellt) return "erstellt";
                if (Probleme.Count > 0) return "bitte prüfen";
                return "bereit";
            }
        }
    }
}
