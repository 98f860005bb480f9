/*
 * Runs a fixed series of rule checks over one patient and collects every resulting Hinweis in a
 * single list, in the order the checks are called. Vital-sign and weight checks share one
 * date-filtered, time-sorted reading list built once in Pruefe. Each check looks only at the
 * latest reading and its earlier history. Report and documentation-gap checks read the patient's
 * Berichte directly. Thresholds are looked up by key through Grenzwertregeln.Wert, so which rules
 * fire depends on the supplied Grenzwert list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste
{
    /// <summary>
    /// Prüft Patientendaten nach einfachen Regeln (Grenzwerte, Verlauf, Dokumentation).
    /// </summary>
    /// <remarks>
    /// Ersetzt keine ärztliche Bewertung – die Hinweise weisen auf mögliche Auffälligkeiten hin.
    /// </remarks>
    public static class VerlaufsPruefer
    {
        // "Aktuell" ist, was nicht länger als eine Woche zurückliegt.
        private const int AktuellTage = 7;

        // Ohne ausreichend viele frühere Messwerte gibt es keinen Maßstab.
        private const int MindestMessungen = 5;

        /// <summary>Prüft einen Patienten und gibt die Hinweise zurück.</summary>
        public static List<Hinweis> Pruefe(Patient patient, DateTime heute, IList<Grenzwert> grenzwerte)
        {
            // Dropping the time of day makes every window below start at midnight, and lets the
            // filter below keep readings taken at any time on the same calendar day.
            heute = heute.Date;
            var liste = new List<Hinweis>();

            // Alle Messwerte in zeitlicher Reihenfolge.
            var werte = patient.Vitalwerte.Where(v => v != null && v.Zeitpunkt < heute.AddDays(1))
                                          .OrderBy(v => v.Zeitpunkt).ToList();

            // Each call reads one nullable field through the lambda. Readings without that field
            // are ignored for that measure only. The last flag enables the personal-trend check,
            // so temperature and pain get only limit checks.
            PruefeMesswert(patient, werte, heute, grenzwerte, liste, "Blutdruck (systolisch)", "mmHg",
                v => v.Systolisch, "RRsysMin", "RRsysMax", true);
            PruefeMesswert(patient, werte, heute, grenzwerte, liste, "Puls", "/min",
                v => v.Puls, "PulsMin", "PulsMax", true);
            PruefeMesswert(patient, werte, heute, grenzwerte, liste, "Blutzucker", "mg/dl",
                v => v.Blutzucker, "BzMin", "BzMax", true);
            PruefeMesswert(patient, werte, heute, grenzwerte, liste, "Temperatur", "°C",
                v => v.Temperatur, "TempMin", "TempMax", false);
            // Pain has no lower limit, so a null minimum key skips the minimum branch entirely.
            PruefeMesswert(patient, werte, heute, grenzwerte, liste, "Schmerz", "",
                v => v.Schmerz, null, "SchmerzMax", false);

            // These three checks run after the vital-sign checks, so their hints always follow the
            // vital-sign hints in the returned list.
            PruefeGewicht(patient, werte, heute, grenzwerte, liste);
            PruefeBerichte(patient, heute, liste);
            PruefeDokumentationsluecke(patient, heute, grenzwerte, liste);

            return liste;
        }

        // Letzten vorhandenen Wert prüfen: Grenzwerte und, wenn genug frühere Werte da sind, Verlauf.
        private static void PruefeMesswert(Patient patient, List<Vitalwert> werte, DateTime heute,
            IList<Grenzwert> grenzwerte, List<Hinweis> liste, string name, string einheit,
            Func<Vitalwert, double?> lesen, string minSchluessel, string maxSchluessel, bool mitVerlauf)
        {
            // Because werte is already sorted by time, the last entry of this filtered list is the
            // newest reading that has a value for this measure.
            var messungen = werte.Where(v => lesen(v).HasValue).ToList();
            if (messungen.Count == 0) return;
            var letzter = messungen[messungen.Count - 1];
            // The staleness cutoff is inclusive. With heute on the 10th, a reading from the 3rd is
            // still checked, while one from the 2nd produces no hint at all.
            if (letzter.Zeitpunkt.Date < heute.AddDays(-AktuellTage)) return; // nicht aktuell
            double jetzt = lesen(letzter).Value;
            string zeit = letzter.Zeitpunkt.ToString("dd.MM. HH:mm");
            string zahl = Zahl(jetzt) + Einheit(einheit);

            // The maximum is tested before the minimum, and each hit returns immediately. A
            // measure therefore yields at most one hint, and an out-of-range value never also gets
            // a trend hint.
            if (maxSchluessel != null)
            {
                double max = Grenzwertregeln.Wert(grenzwerte, maxSchluessel);
                if (jetzt > max)
                {
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig, name + " zu hoch: " + zahl,
                        $"Gemessen am {zeit}. Grenzwert: {Zahl(max)}{Einheit(einheit)}. Ärztliche Rücksprache prüfen.", letzter.Zeitpunkt, Pruefer.ReiterVitalwerte));
                    return;
                }
            }
            if (minSchluessel != null)
            {
                double min = Grenzwertregeln.Wert(grenzwerte, minSchluessel);
                if (jetzt < min)
                {
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig, name + " zu niedrig: " + zahl,
                        $"Gemessen am {zeit}. Grenzwert: {Zahl(min)}{Einheit(einheit)}. Ärztliche Rücksprache prüfen.", letzter.Zeitpunkt, Pruefer.ReiterVitalwerte));
                    return;
                }
            }

            if (!mitVerlauf) return;

            // Abweichung vom persönlichen Verlauf: Vergleich mit vorhandenen Werten der letzten 60 Tage.
            List<double> frueher = messungen.Take(messungen.Count - 1)
                .Where(v => v.Zeitpunkt >= letzter.Zeitpunkt.AddDays(-60))
                .Select(v => lesen(v).Value)
                .ToList();
            // The baseline uses only readings from the 60 days before the latest reading,
            // excluding that reading itself. Fewer than five such values gives no trend result.
            if (frueher.Count < MindestMessungen) return;
            double mittel = frueher.Average();
            // This guard prevents division by zero or a negative mean in the percentage below.
            if (mittel <= 0) return;
            // The result is a relative deviation from the mean in percent. With a mean of 120 and
            // a current value of 150, it is 25. With AbweichungProzent at 20, a hint is raised.
            double abweichung = Math.Abs(jetzt - mittel) / mittel * 100.0;
            double grenzeProzent = Grenzwertregeln.Wert(grenzwerte, "AbweichungProzent");
            // A limit of zero or less switches the trend check off.
            if (grenzeProzent <= 0 || abweichung < grenzeProzent) return;

            string richtung = jetzt > mittel ? "höher" : "niedriger";
            liste.Add(Neu(patient, Dringlichkeit.Wichtig, name + " ungewöhnlich für diesen Patienten: " + zahl,
                $"Sonst im Schnitt {Zahl(mittel)}{Einheit(einheit)} ({frueher.Count} Messungen) – jetzt {abweichung:0} % {richtung}. " +
                $"Gemessen am {zeit}. Bitte nachmessen und ggf. Rücksprache halten.", letzter.Zeitpunkt, Pruefer.ReiterVitalwerte));
        }

        private static void PruefeGewicht(Patient patient, List<Vitalwert> werte, DateTime heute,
            IList<Grenzwert> grenzwerte, List<Hinweis> liste)
        {
            // Non-positive weights are treated as missing. At least two weights are needed so
            // there is something to compare against.
            var gewichte = werte.Where(v => v.Gewicht.HasValue && v.Gewicht > 0).ToList();
            if (gewichte.Count < 2) return;
            var letzter = gewichte[gewichte.Count - 1];
            if (letzter.Zeitpunkt.Date < heute.AddDays(-AktuellTage)) return;
            double jetzt = letzter.Gewicht.Value;
            string zeit = letzter.Zeitpunkt.ToString("dd.MM. HH:mm");

            // Schnelle Zunahme: Vergleich mit dem niedrigsten Wert im Zunahme-Zeitraum.
            double plusKg = Grenzwertregeln.Wert(grenzwerte, "GewichtPlusKg");
            int plusTage = (int)Grenzwertregeln.Wert(grenzwerte, "GewichtPlusTage");
            // Both weight windows are measured back from the latest weight's timestamp, not from
            // heute. The day count is truncated to a whole number.
            var frueherPlus = gewichte.Where(v => v != letzter && v.Zeitpunkt >= letzter.Zeitpunkt.AddDays(-plusTage)).ToList();
            if (plusKg > 0 && frueherPlus.Count > 0)
            {
                // The gain is measured against the lowest weight in the window. With a minimum of
                // 70 kg, a current weight of 72.5 kg and GewichtPlusKg at 2, diff is 2.5 and a
                // hint is raised.
                double min = frueherPlus.Min(v => v.Gewicht.Value);
                double diff = jetzt - min;
                if (diff >= plusKg)
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig,
                        $"Gewicht steigt: +{diff:0.0} kg in {plusTage} Tagen",
                        $"Jetzt {Zahl(jetzt)} kg (am {zeit}), vorher {Zahl(min)} kg. " +
                        "Schnelle Zunahme kann z. B. auf Wassereinlagerungen hinweisen – ärztliche Rücksprache prüfen.", letzter.Zeitpunkt, Pruefer.ReiterVitalwerte));
            }

            // Gewichtsabnahme: prozentuale Abnahme seit einem früheren Wert im Zeitraum.
            double minusProzent = Grenzwertregeln.Wert(grenzwerte, "GewichtMinusProzent");
            int minusTage = (int)Grenzwertregeln.Wert(grenzwerte, "GewichtMinusTage");
            var frueherMinus = gewichte.Where(v => v != letzter && v.Zeitpunkt >= letzter.Zeitpunkt.AddDays(-minusTage)).ToList();
            if (minusProzent > 0 && frueherMinus.Count > 0)
            {
                // The loss is measured against the highest weight in the window. From 60 kg down
                // to 56.4 kg gives 6 %, which triggers a hint if GewichtMinusProzent is 5 or less.
                double max = frueherMinus.Max(v => v.Gewicht.Value);
                double proz = (max - jetzt) / max * 100.0;
                if (proz >= minusProzent)
                    liste.Add(Neu(patient, Dringlichkeit.Wichtig,
                        $"Gewicht sinkt: −{proz:0.0} % in {minusTage} Tagen",
                        $"Von {Zahl(max)} kg auf {Zahl(jetzt)} kg (am {zeit}). " +
                        "Ernährung und Trinkmenge prüfen, ggf. Arzt informieren.", letzter.Zeitpunkt, Pruefer.ReiterVitalwerte));
            }
        }

        private static void PruefeBerichte(Patient patient, DateTime heute, List<Hinweis> liste)
        {
            // Reports from midnight three days before heute onward are considered. They are sorted
            // newest first so that FirstOrDefault below returns the most recent match.
            var berichte = patient.Berichte.Where(b => b != null && b.Zeitpunkt >= heute.AddDays(-3))
                                          .OrderByDescending(b => b.Zeitpunkt).ToList();
            if (berichte.Count == 0) return;
            foreach (var regel in Stichwoerter)
            {
                // Jede Regel nur für den neuesten Fund melden.
                var fund = berichte.FirstOrDefault(b => regel.Woerter.Any(w => (b.Text ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
                // Report and documentation hints carry ReiterBerichte, while vital-sign and weight
                // hints carry ReiterVitalwerte.
                if (fund != null)
                    liste.Add(Neu(patient, regel.Stufe, regel.Titel,
                        $"Eintrag vom {fund.Zeitpunkt:dd.MM. HH:mm}: {regel.Hinweis}", fund.Zeitpunkt, Pruefer.ReiterBerichte));
            }
        }

        private static void PruefeDokumentationsluecke(Patient patient, DateTime heute,
            IList<Grenzwert> grenzwerte, List<Hinweis> liste)
        {
            // A non-positive BerichtLueckeTage disables the gap check.
            int tage = (int)Grenzwertregeln.Wert(grenzwerte, "BerichtLueckeTage");
            if (tage <= 0) return;
            // Tagespflege ist nur wochentags geöffnet: Lücken am Wochenende wären Fehlalarm.
            if (patient.Versorgungsart == "Tagespflege") return;
            // Wer gerade abwesend ist (unbefristet), wird nicht als Lücke gemeldet.
            if (patient.Abwesenheiten.Any(a => a.GiltAmTag(heute) && !a.ZeitBis.HasValue)) return;
            DateTime? letzter = patient.Berichte.Where(b => b != null).Max(b => (DateTime?)b.Zeitpunkt);
            // Without any report, the admission date is the reference, so a new patient is flagged
            // only once the allowed gap has passed.
            DateTime bezug = (letzter ?? patient.Aufnahmedatum).Date;
            // With the last report on the 1st and heute on the 5th, abstand is 4. With tage at 3 a
            // hint is raised, but at 4 or more it is not.
            int abstand = (heute - bezug).Days;
            if (abstand <= tage) return;
            string titel = letzter.HasValue ? $"Seit {abstand} Tagen kein Pflegebericht" : "Noch kein Pflegebericht";
            string text = letzter.HasValue
                ? $"Letzter Eintrag am {letzter.Value:dd.MM.yyyy}. Lückenlose Dokumentation ist bei Prüfungen wichtig."
                : "Für diesen Patienten gibt es noch keinen Eintrag.";
            // The hint has no date because a gap has no single point in time.
            liste.Add(Neu(patient, Dringlichkeit.Wichtig, titel, text, null, Pruefer.ReiterBerichte));
        }

        /// <summary>
        /// Each rule lists its keywords, title, advice text and urgency. The array order sets the
        /// order of report hints in the output.
        /// </summary>
        private static readonly (string[] Woerter, string Titel, string Hinweis, Dringlichkeit Stufe)[] Stichwoerter =
            {
                (new[] { "gestürzt", "hingefallen", "sturzereignis", "gestolpert" }, "Sturz im Pflegebericht erwähnt",
                 "Sturzprotokoll ausfüllen und Arzt bzw. Angehörige informieren, falls noch nicht geschehen.", Dringlichkeit.Wichtig),
                (new[] { "druckstelle", "dekubitus" }, "Druckstelle im Pflegebericht erwähnt",
                 "Wunddokumentation anlegen und Lagerung prüfen.", Dringlichkeit.Wichtig),
                (new[] { "atemnot", "luftnot" }, "Atemnot im Pflegebericht erwähnt",
                 "Zustand beobachten und ärztliche Rücksprache prüfen.", Dringlichkeit.Wichtig),
                (new[] { "verweigert" }, "Verweigerung im Pflegebericht erwähnt",
                 "Zum Beispiel Medikamente oder Essen. Bei Wiederholung Arzt bzw. Angehörige informieren.", Dringlichkeit.Info),
            };

        // Ein Hinweis wird dem Patienten zugeordnet.
        private static Hinweis Neu(Patient patient, Dringlichkeit stufe, string titel, string text, DateTime? datum, int bereich)
        {
            return new Hinweis { Stufe = stufe, Titel = titel, Text = text, Patient = patient, Datum = datum, Bereich = bereich };
        }

        // Zahlen ohne unnötige Nachkommastellen: 140 statt 140,0
        private static string Zahl(double wert)
        {
            // This rounds to at most one decimal place using the current culture's separator. For
            // example, 140.0 becomes "140" and 37.46 becomes "37.5".
            return wert.ToString("0.#");
        }

        // Einheit mit führendem Leerzeichen, nur wenn es eine gibt.
        private static string Einheit(string einheit)
        {
            // An empty unit, as for pain, leaves no trailing space after the number.
            return string.IsNullOrEmpty(einheit) ? "" : " " + einheit;
        }
    }
}
