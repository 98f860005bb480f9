/*
 * Builds a complete fictional Datenbestand in one call, with every date and time taken as an
 * offset from today so the sample always looks current. Erzeugen fills the facility, billing,
 * staff and clients directly, then calls TeamErgaenzen, DienstplanAnlegen and FahrtenbuchAnlegen
 * in a fixed order. Visits refer to staff by Id, so staff must exist first. The roster is planned
 * before the visit records and the logbook are derived, and both derive their rows from
 * Tourenplaner.Plane over the same data set. The helpers share no state other than the
 * Datenbestand passed in and the value of today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>
/// A stateless static class: each call of Erzeugen creates and returns a new data set, so two calls
/// never share objects.
/// </summary>
public static class Beispieldaten
{
    /// <summary>Legt einen kompletten Testbestand an (alles fiktiv).</summary>
    public static Datenbestand Erzeugen()
    {
        // This is midnight of the current day. AddHours(18.5) on it gives 18:30 of that day, and
        // AddDays(-1).AddHours(7.75) gives 07:45 yesterday.
        var heute = DateTime.Today;
        // Only the facility is set in the initializer. The code below adds to Abrechnung,
        // Mitarbeiter, Patienten, Durchfuehrungen, Fahrzeuge and Fahrten directly, so the
        // Datenbestand constructor must already have created these.
        var daten = new Datenbestand
        {
            Einrichtung = new Einrichtung
            {
                Name = "Pflegedienst Sonnenschein (Testdaten)",
                Strasse = "Musterweg 1",
                PlzOrt = "12345 Musterstadt",
                Telefon = "01234 5678-0",
                Institutionskennzeichen = "460000000 (Test)"
            }
        };
        // Fills the billing section with the service catalogue before the account holder and bank
        // fields on the same object are set.
        Leistungskatalog.BeispielErgaenzen(daten.Abrechnung);
        daten.Abrechnung.Kontoinhaber = "Pflegedienst Sonnenschein (Test)";
        daten.Abrechnung.Iban = "DE89 3704 0044 0532 0130 00"; // offizielle Demo-IBAN
        daten.Abrechnung.Bank = "Testbank (Beispiel-IBAN)";

        // Mitarbeiter
        var anna = new Mitarbeiter { Name = "Anna Schmidt", Qualifikation = "Pflegefachkraft", Telefon = "0151 1000001" };
        // These four staff members are kept in variables because the visits, tour F1 and the final
        // absence selection refer to them directly. Fields left out keep the Mitarbeiter defaults.
        var ben = new Mitarbeiter { Name = "Ben Krüger", Qualifikation = "Pflegefachkraft", Telefon = "0151 1000002", Dienste = "alle Dienste" };
        var clara = new Mitarbeiter { Name = "Clara Wolf", Qualifikation = "Pflegehilfskraft", Telefon = "0151 1000003", Wochenstunden = 30 };
        var david = new Mitarbeiter { Name = "David Neumann", Qualifikation = "Hauswirtschaft", Telefon = "0151 1000004", Dienste = "nur Früh" };
        // This absence covers tomorrow and the day after. It is added before DienstplanAnlegen
        // runs, and the sick note at the end of Erzeugen excludes this person, so the two absences
        // fall on different staff.
        ben.Fehlzeiten.Add(new Fehlzeit { Von = heute.AddDays(1), Bis = heute.AddDays(2), Grund = "krank" });
        daten.Mitarbeiter.Add(anna);
        daten.Mitarbeiter.Add(ben);
        daten.Mitarbeiter.Add(clara);
        daten.Mitarbeiter.Add(david);
        // Appends 26 more staff, bringing the team to 30. It runs after the four above so its
        // phone numbers continue at 05.
        TeamErgaenzen(daten, heute);

        // Pflegekunde 1: Diabetes und Bluthochdruck, Tour-Besuche mit HKP-Leistungen
        var p1 = new Patient
        {
            Vorname = "Erika", Nachname = "Mustermann", Geburtsdatum = new DateTime(1941, 3, 12),
            Geschlecht = "weiblich", Strasse = "Musterstraße 12", Plz = "12345", Ort = "Musterstadt",
            Telefon = "01234 567801", Zugang = "Schlüsselbox am Gartentor (Code im Büro)",
            Versorgungsart = "Ambulant", Pflegegrad = 3,
            Krankenkasse = "Beispiel-Krankenkasse", Versichertennummer = "A123456780",
            Aufnahmedatum = heute.AddMonths(-14),
            HausarztName = "Dr. med. Petra Beispiel", HausarztTelefon = "01234 99887",
            Allergien = "Penicillin",
            Besonderheiten = "Hört schlecht – laut und deutlich sprechen. Katze „Minka“ nicht rauslassen."
        };
        p1.Kontakte.Add(new Kontakt { Name = "Thomas Mustermann", Beziehung = "Sohn", Telefon = "0171 1234567", Notfallkontakt = true, DarfAuskunft = true });
        p1.Diagnosen.Add(new Diagnose { Bezeichnung = "Essentielle Hypertonie", IcdCode = "I10.90", Seit = "2009" });
        p1.Diagnosen.Add(new Diagnose { Bezeichnung = "Diabetes mellitus Typ 2", IcdCode = "E11.90", Seit = "2015" });
        p1.Medikamente.Add(new Medikament { Name = "Ramipril", Staerke = "5 mg", Morgens = "1", Mittags = "0", Abends = "0", Nachts = "0" });
        p1.Medikamente.Add(new Medikament { Name = "Metformin", Staerke = "500 mg", Morgens = "1", Mittags = "0", Abends = "1", Nachts = "0", Hinweis = "zum Essen" });
        // An as-needed entry: Bedarf is true and no dose times are set.
        p1.Medikamente.Add(new Medikament { Name = "Schmerzmittel (Testeintrag)", Staerke = "–", Bedarf = true, Hinweis = "nur nach ärztlicher Anordnung" });
        // The prescription runs from 85 days ago to 5 days ahead, so it expires within the coming
        // week.
        p1.Verordnungen.Add(new Verordnung
        {
            Art = "HKP (§ 37 SGB V)", Leistung = "Medikamentengabe, Blutzuckermessung",
            Von = heute.AddDays(-85), Bis = heute.AddDays(5), Arzt = "Dr. med. Petra Beispiel", Genehmigt = true
        });
        // Each visit points to its staff member by Id and carries a tour code and billing codes.
        // No weekday flags are set here, so the defaults of Besuchszeit decide the days.
        p1.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "07:30", Leistung = "Grundpflege, Medikamente", DauerMinuten = 35, Anforderung = "Pflegefachkraft", MitarbeiterId = anna.Id, Tour = "F1", Abrechnung = "LK 2 + HKP 1" });
        p1.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "12:00", Leistung = "Medikamentengabe", DauerMinuten = 10, Anforderung = "Pflegefachkraft", MitarbeiterId = ben.Id, Tour = "M1", Kostentraeger = "Krankenkasse (HKP, SGB V)", Abrechnung = "HKP 1" });
        p1.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "18:30", Leistung = "Medikamente, Blutzucker", DauerMinuten = 15, Anforderung = "Pflegefachkraft", MitarbeiterId = anna.Id, Tour = "S1", Kostentraeger = "Krankenkasse (HKP, SGB V)", Abrechnung = "HKP 1 + HKP 2" });
        int[] blutzucker = { 128, 135, 122, 140, 131, 126, 133 };
        for (int i = 0; i < blutzucker.Length; i++)
        {
            // The timestamp is today plus (i − 7) days at 18:30. So i = 0 gives seven days ago and
            // i = 6 gives yesterday, matching the 18:30 visit. Blood pressure and pulse are the
            // same in every row.
            p1.Vitalwerte.Add(new Vitalwert
            {
                Zeitpunkt = heute.AddDays(i - blutzucker.Length).AddHours(18.5),
                Blutzucker = blutzucker[i], Systolisch = 138, Diastolisch = 82, Puls = 74
            });
        }
        // A single reading of 214 at 07:30 today, far above the previous week's range of 122 to
        // 140. The cause is given in Bemerkung.
        p1.Vitalwerte.Add(new Vitalwert { Zeitpunkt = heute.AddHours(7.5), Blutzucker = 214, Bemerkung = "Patientin hat nachts Kuchen gegessen" });
        p1.Berichte.Add(new Bericht
        {
            Zeitpunkt = heute.AddDays(-1).AddHours(7.75), Verfasser = "Pflegekraft (Test)",
            Text = "Patientin wach und orientiert. Grundpflege durchgeführt, Medikamente gegeben. Blutzucker im Zielbereich."
        });
        daten.Patienten.Add(p1);

        // Pflegekunde 2: Herzinsuffizienz, demnächst im Krankenhaus
        var p2 = new Patient
        {
            Vorname = "Hans", Nachname = "Beispiel", Geburtsdatum = new DateTime(1936, 8, 5),
            Geschlecht = "männlich", Strasse = "Lindenallee 4", Plz = "12345", Ort = "Musterstadt",
            Telefon = "01234 567802", Zugang = "2. Etage, kein Aufzug. Schlüssel im Büro (Nr. 17)",
            Versorgungsart = "Ambulant", Pflegegrad = 4,
            Krankenkasse = "Beispiel-Krankenkasse", Versichertennummer = "B987654320",
            Aufnahmedatum = heute.AddMonths(-30),
            HausarztName = "Dr. med. Karl Probe", HausarztTelefon = "01234 55443",
            Allergien = "keine bekannt",
            Besonderheiten = "Rollator. Sturzgefahr im Bad."
        };
        p2.Kontakte.Add(new Kontakt { Name = "Monika Beispiel", Beziehung = "Tochter", Telefon = "0172 7654321", Notfallkontakt = true, DarfAuskunft = true });
        p2.Diagnosen.Add(new Diagnose { Bezeichnung = "Herzinsuffizienz", IcdCode = "I50.9", Seit = "2018" });
        p2.Diagnosen.Add(new Diagnose { Bezeichnung = "Gonarthrose beidseits", IcdCode = "M17.0", Seit = "2012" });
        p2.Medikamente.Add(new Medikament { Name = "Torasemid", Staerke = "10 mg", Morgens = "1", Mittags = "0", Abends = "0", Nachts = "0", Hinweis = "täglich wiegen" });
        p2.Medikamente.Add(new Medikament { Name = "Bisoprolol", Staerke = "2,5 mg", Morgens = "1", Mittags = "0", Abends = "0", Nachts = "0" });
        p2.Verordnungen.Add(new Verordnung
        {
            Art = "HKP (§ 37 SGB V)", Leistung = "Kompressionsstrümpfe an- und ausziehen",
            Von = heute.AddDays(-20), Bis = heute.AddDays(40), Arzt = "Dr. med. Karl Probe", Genehmigt = true
        });
        p2.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "07:00", Leistung = "Grundpflege, Strümpfe anziehen", DauerMinuten = 40, Anforderung = "Pflegekraft", MitarbeiterId = clara.Id, Tour = "F2", Abrechnung = "LK 2 + HKP 3" });
        // This visit runs only on Monday and Thursday. The M2 tour created in DienstplanAnlegen
        // has Wednesday, Friday and the weekend switched off.
        p2.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "15:00", Leistung = "Hauswirtschaft", DauerMinuten = 60, Anforderung = "beliebig", MitarbeiterId = david.Id, Tour = "M2", Mo = true, Di = false, Mi = false, Do = true, Fr = false, Sa = false, So = false, Abrechnung = "LK 11" });
        p2.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "19:30", Leistung = "Strümpfe ausziehen", DauerMinuten = 15, Anforderung = "Pflegekraft", MitarbeiterId = clara.Id, Tour = "S1", Kostentraeger = "Krankenkasse (HKP, SGB V)", Abrechnung = "HKP 3" });
        double[] gewicht = { 78.0, 78.1, 78.3, 78.4, 79.2, 80.0, 80.8 };
        for (int i = 0; i < gewicht.Length; i++)
        {
            // The offset i − 7 + 1 makes the series end today: i = 0 is six days ago and i = 6 is
            // today at 07:12 (7.2 hours). The weight rises from 78.0 to 80.8 kg, with 0.8 kg in
            // the last step alone.
            p2.Vitalwerte.Add(new Vitalwert
            {
                Zeitpunkt = heute.AddDays(i - gewicht.Length + 1).AddHours(7.2),
                Gewicht = gewicht[i], Systolisch = 132, Diastolisch = 78, Puls = 70
            });
        }
        // The stay runs from tomorrow to four days ahead. It therefore covers the care plan's next
        // evaluation date, which is set below to three days ahead.
        p2.Abwesenheiten.Add(new Abwesenheit { Von = heute.AddDays(1), Bis = heute.AddDays(4), Grund = "Krankenhaus", Hinweis = "Geplante Aufnahme Klinikum Musterstadt" });
        // Written at 19:30 yesterday, the time of the evening visit that removes the stockings.
        p2.Berichte.Add(new Bericht
        {
            Zeitpunkt = heute.AddDays(-1).AddHours(19.5), Verfasser = "Pflegekraft (Test)",
            Text = "Beine leicht geschwollen, Gewicht +1 kg. Tochter informiert. Morgen Krankenhausaufnahme."
        });
        daten.Patienten.Add(p2);

        // Pflegekunde 3: Demenz, Betreuung über den Entlastungsbetrag
        var p3 = new Patient
        {
            Vorname = "Gertrud", Nachname = "Testfrau", Geburtsdatum = new DateTime(1932, 11, 22),
            Geschlecht = "weiblich", Strasse = "Am Markt 3", Plz = "12346", Ort = "Beispieldorf",
            Telefon = "01235 112233", Zugang = "Klingeln, Patientin öffnet selbst (dauert etwas)",
            Versorgungsart = "Ambulant", Pflegegrad = 2,
            Krankenkasse = "Muster-Kasse", Versichertennummer = "C112233440",
            Aufnahmedatum = heute.AddMonths(-6),
            HausarztName = "Dr. med. Petra Beispiel", HausarztTelefon = "01234 99887"
        };
        // This is the only contact added without Notfallkontakt or DarfAuskunft set.
        p3.Kontakte.Add(new Kontakt { Name = "Frau Nachbarin (Test)", Beziehung = "Nachbarin", Telefon = "01235 445566" });
        p3.Diagnosen.Add(new Diagnose { Bezeichnung = "Demenz, nicht näher bezeichnet", IcdCode = "F03", Seit = "2023" });
        p3.Medikamente.Add(new Medikament { Name = "Testmedikament A", Staerke = "10 mg", Morgens = "1", Mittags = "0", Abends = "0", Nachts = "0" });
        // Its validity ran from 95 days ago to 3 days ago, so as of today this prescription has
        // ended.
        p3.Verordnungen.Add(new Verordnung
        {
            Art = "HKP (§ 37 SGB V)", Leistung = "Medikamentengabe",
            Von = heute.AddDays(-95), Bis = heute.AddDays(-3), Arzt = "Dr. med. Petra Beispiel", Genehmigt = true
        });
        p3.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "07:30", Leistung = "Medikamentengabe, Augentropfen", DauerMinuten = 15, Anforderung = "Pflegefachkraft", MitarbeiterId = ben.Id, Tour = "F3", Kostentraeger = "Krankenkasse (HKP, SGB V)", Abrechnung = "HKP 1" });
        // This visit is on Tuesday only and is billed against the Entlastungsbetrag with code ENT,
        // not against the health insurer.
        p3.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "14:00", Leistung = "Betreuung, Spaziergang", DauerMinuten = 90, Anforderung = "beliebig", MitarbeiterId = david.Id, Tour = "M2", Kostentraeger = "Entlastungsbetrag (§ 45b SGB XI)", Abrechnung = "ENT", Mo = false, Di = true, Mi = false, Do = false, Fr = false, Sa = false, So = false });
        p3.Berichte.Add(new Bericht
        {
            Zeitpunkt = heute.AddDays(-2).AddHours(7.75), Verfasser = "Pflegekraft (Test)",
            Text = "Patientin freundlich, etwas verwirrt. Medikament eingenommen."
        });
        // A second report, written exactly one day after the first at 07:45.
        p3.Berichte.Add(new Bericht
        {
            Zeitpunkt = heute.AddDays(-1).AddHours(7.75), Verfasser = "Pflegekraft (Test)",
            Text = "Patientin berichtet, sie sei nachts im Bad gestürzt. Keine sichtbaren Verletzungen, Hüfte schmerzt leicht beim Gehen."
        });
        daten.Patienten.Add(p3);

        // Pflegekunde 4: Tagespflegegast, Mo/Mi/Fr mit dem Fahrdienst
        var p4 = new Patient
        {
            Vorname = "Walter", Nachname = "Probe", Geburtsdatum = heute.AddYears(-85),
            Geschlecht = "männlich", Strasse = "Bahnhofstraße 20", Plz = "12345", Ort = "Musterstadt",
            Telefon = "01234 567804", Versorgungsart = "Tagespflege", Pflegegrad = 3,
            Krankenkasse = "Beispiel-Krankenkasse", Versichertennummer = "D445566770",
            Aufnahmedatum = heute.AddMonths(-3),
            HausarztName = "Dr. med. Karl Probe", HausarztTelefon = "01234 55443",
            Allergien = "keine bekannt", Besonderheiten = "Isst gern Kuchen. Diabetes beachten."
        };
        p4.Kontakte.Add(new Kontakt { Name = "Sabine Probe", Beziehung = "Tochter", Telefon = "0173 2468024", Notfallkontakt = true, DarfAuskunft = true });
        p4.Diagnosen.Add(new Diagnose { Bezeichnung = "Folgen eines Hirninfarktes", IcdCode = "I69.3", Seit = "2021" });
        // Neither day-care visit sets a Tour. Both run on Monday, Wednesday and Friday only, and
        // both are assigned to the staff member in david.
        p4.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "08:00", Leistung = "Abholung Fahrdienst", DauerMinuten = 20, Anforderung = "beliebig", MitarbeiterId = david.Id, Mo = true, Di = false, Mi = true, Do = false, Fr = true, Sa = false, So = false, Abrechnung = "TP + TPF + TPV" });
        p4.Besuchszeiten.Add(new Besuchszeit { Uhrzeit = "16:00", Leistung = "Heimfahrt Fahrdienst", DauerMinuten = 20, Anforderung = "beliebig", MitarbeiterId = david.Id, Mo = true, Di = false, Mi = true, Do = false, Fr = true, Sa = false, So = false, Abrechnung = "TPF" });
        // The absence runs from 6 to 12 days ahead, after the first visits of the coming week.
        p4.Abwesenheiten.Add(new Abwesenheit { Von = heute.AddDays(6), Bis = heute.AddDays(12), Grund = "Urlaub / verreist", Hinweis = "Bei der Tochter" });
        // The birth date is exactly 85 years before today, so this client turns 85 today.
        daten.Patienten.Add(p4);

        // Pflegekunde 5: stationäre Langzeitpflege im Pflegeheim
        var p5 = new Patient
        {
            Vorname = "Ingrid", Nachname = "Muster", Geburtsdatum = new DateTime(1938, 1, 30),
            Geschlecht = "weiblich", Strasse = "Haus Abendrot, Wohnbereich 2", Plz = "12345", Ort = "Musterstadt",
            Zugang = "Zimmer 14", Versorgungsart = "Stationär", Pflegegrad = 4,
            Krankenkasse = "Muster-Kasse", Versichertennummer = "E998877660",
            Aufnahmedatum = heute.AddMonths(-20),
            HausarztName = "Dr. med. Karl Probe", HausarztTelefon = "01234 55443",
            Allergien = "Pflasterallergie", Besonderheiten = "Rechtliche Betreuung für Gesundheitssorge."
        };
        p5.Kontakte.Add(new Kontakt { Name = "Herr Betreuer (Test)", Beziehung = "Rechtlicher Betreuer", Telefon = "01234 000111", Notfallkontakt = true, DarfAuskunft = true });
        p5.Diagnosen.Add(new Diagnose { Bezeichnung = "Osteoporose", IcdCode = "M81.0", Seit = "2016" });
        p5.Berichte.Add(new Bericht
        {
            Zeitpunkt = heute.AddHours(8), Verfasser = "Pflegekraft (Test)",
            Text = "Gut geschlafen, Frühstück vollständig gegessen."
        });
        // The vital signs share the 08:00 timestamp of the report above.
        p5.Vitalwerte.Add(new Vitalwert { Zeitpunkt = heute.AddHours(8), Systolisch = 128, Diastolisch = 76, Puls = 68, Temperatur = 36.7, Schmerz = 2 });
        daten.Patienten.Add(p5);

        // Pflegekunde 6: 24-h-Pflege im Haushalt mit Betreuungskraft im Haus
        var p6 = new Patient
        {
            Vorname = "Karl-Heinz", Nachname = "Demo", Geburtsdatum = new DateTime(1944, 6, 2),
            Geschlecht = "männlich", Strasse = "Waldweg 7", Plz = "12347", Ort = "Probehausen",
            Telefon = "01236 778899", Zugang = "Betreuungskraft wohnt im Haus", Versorgungsart = "24-Stunden-Pflege",
            Pflegegrad = 5, Krankenkasse = "Beispiel-Krankenkasse", Aufnahmedatum = heute.AddMonths(-9),
            HausarztName = "Dr. med. Petra Beispiel", HausarztTelefon = "01234 99887",
            Allergien = "keine bekannt"
        };
        p6.Kontakte.Add(new Kontakt { Name = "Helga Demo", Beziehung = "Ehefrau", Telefon = "01236 778899", Notfallkontakt = true, DarfAuskunft = true });
        p6.Diagnosen.Add(new Diagnose { Bezeichnung = "Morbus Parkinson", IcdCode = "G20.90", Seit = "2017" });
        // No visits, prescriptions or insurance number are added for this client.
        daten.Patienten.Add(p6);

        // Pflegekunde 7: aktuell nicht mehr versorgt
        var p7 = new Patient
        {
            Vorname = "Friedrich", Nachname = "Alt", Geburtsdatum = new DateTime(1930, 4, 18),
            Geschlecht = "männlich", Strasse = "Kirchgasse 1", Plz = "12345", Ort = "Musterstadt",
            Versorgungsart = "Ambulant", Pflegegrad = 2,
            Krankenkasse = "Muster-Kasse", Versichertennummer = "F121212120",
            Aufnahmedatum = heute.AddYears(-3),
            Aktiv = false,
            Besonderheiten = "Versorgung beendet (Umzug ins Pflegeheim)."
        };
        // Aktiv is false and no visits are attached, so this client appears only as a past record.
        daten.Patienten.Add(p7);

        // Pflegeplanung (das „Herz“): Eingangsfrage, Themenfelder, Maßnahmen mit Tageszeit
        p1.Pflegeplanung = new Pflegeplanung
        {
            Erstellt = heute.AddMonths(-3),
            ErstelltVon = "Pflegefachkraft (Test)",
            LetzteEvaluation = heute.AddMonths(-1),
            NaechsteEvaluation = heute.AddMonths(2),
            Eingangsfrage = "„Ich möchte so lange wie möglich in meiner Wohnung bleiben und meine Katze behalten.“",
            Feld1 = "Orientiert, schwerhörig. Laut und deutlich sprechen, Blickkontakt.",
            Feld2 = "Geht mit Rollator in der Wohnung, draußen nur mit Begleitung.",
            Feld3 = "Diabetes und Bluthochdruck. Blutzucker abends, Medikamente dreimal täglich durch den Pflegedienst.",
            Feld4 = "Wäscht Oberkörper selbst, Hilfe bei Rücken, Beinen und Füßen.",
            Feld5 = "Sohn kommt zweimal pro Woche. Nachbarin schaut täglich vorbei.",
            Feld6 = "Einkauf durch den Sohn, Wäsche über Wäschedienst."
        };
        // Risiken is indexed without being filled here, so the Pflegeplanung constructor must
        // already have created at least two entries; index 1 is the second. The evaluations lie
        // one month back and two months ahead.
        p1.Pflegeplanung.Risiken[1].Ja = true;
        p1.Pflegeplanung.Risiken[1].Begruendung = "Themenfeld 2: Rollator, Schwindel morgens";
        p1.Pflegeplanung.Massnahmen.Add(new Massnahme { Tageszeit = "morgens", Beschreibung = "Unterstützung bei der Körperpflege (Rücken, Beine, Füße)", Haeufigkeit = "täglich" });
        p1.Pflegeplanung.Massnahmen.Add(new Massnahme { Tageszeit = "morgens, mittags, abends", Beschreibung = "Medikamente geben", Haeufigkeit = "täglich" });
        p1.Pflegeplanung.Massnahmen.Add(new Massnahme { Tageszeit = "abends", Beschreibung = "Blutzucker messen und dokumentieren", Haeufigkeit = "täglich" });

        // The next evaluation is three days ahead, inside the hospital stay recorded above for the
        // same client.
        p2.Pflegeplanung = new Pflegeplanung
        {
            Erstellt = heute.AddMonths(-6),
            ErstelltVon = "Pflegefachkraft (Test)",
            LetzteEvaluation = heute.AddMonths(-3),
            NaechsteEvaluation = heute.AddDays(3),
            Eingangsfrage = "„Hauptsache, die Beine werden nicht wieder so dick.“",
            Feld2 = "Rollator, unsicherer Gang. Bad mit Haltegriffen.",
            Feld3 = "Herzschwäche: tägliches Wiegen, Kompressionsstrümpfe."
        };
        p2.Pflegeplanung.Risiken[1].Ja = true;
        // Unlike the first care plan, this risk is also flagged for a further assessment.
        p2.Pflegeplanung.Risiken[1].WeitereEinschaetzung = true;
        p2.Pflegeplanung.Risiken[1].Begruendung = "Sturzgefahr im Bad";
        p2.Pflegeplanung.Massnahmen.Add(new Massnahme { Tageszeit = "morgens", Beschreibung = "Wiegen, Kompressionsstrümpfe anziehen", Haeufigkeit = "täglich" });

        // Wunddokumentation: Kreuzbeinwunde bei der Heimbewohnerin (Test)
        var wundePatient = new Wunde { Lokalisation = "Kreuzbein", Art = "Dekubitus", Entstanden = heute.AddDays(-12), Status = "offen" };
        // The two entries are seven days apart. The size grows from 1.5 × 1.0 × 0.1 cm to 2.0 ×
        // 1.5 × 0.2 cm, and the later entry notes a changed positioning plan.
        wundePatient.Eintraege.Add(new WundEintrag { Datum = heute.AddDays(-12).AddHours(9), LaengeCm = 1.5, BreiteCm = 1.0, TiefeCm = 0.1, Wundgrund = "gerötet, Haut intakt", Exsudat = "keins", Verband = "Schaumverband" });
        wundePatient.Eintraege.Add(new WundEintrag { Datum = heute.AddDays(-5).AddHours(9), LaengeCm = 2.0, BreiteCm = 1.5, TiefeCm = 0.2, Wundgrund = "oberflächlich offen", Exsudat = "wenig", Verband = "Schaumverband", Bemerkung = "Lagerungsplan angepasst" });
        p5.Wunden.Add(wundePatient);

        // Dienstplanung (das „Herz“): Touren, benannter Plan mit Tagen/Nächten und Festschichten.
        DienstplanAnlegen(daten, heute, anna);

        // Abgeschlossener vergangener Monat: jede geplante Leistung als LAUFENDER NACHWEIS,
        // so wie ihn Pflegedienste tagebuchmäßig führen: Beginn, Ende, Unterschrift der durchführenden Kraft.
        var unterschriftZuPatient = new Dictionary<Guid, string>();
        // This counts the days from the first of the previous month up to today. If today is the
        // 15th and the previous month had 28 days, the count is 14 + 28 = 42, so the loop covers
        // the whole previous month and the current month up to yesterday. On the 1st it covers
        // exactly the previous month.
        int vormonatTage = (heute - new DateTime(heute.Year, heute.Month, 1).AddMonths(-1)).Days;
        // t counts down, so the rows are added in date order from the oldest day. The roster
        // already exists at this point because DienstplanAnlegen ran above.
        for (int t = vormonatTage; t >= 1; t--)
        {
            var tag = heute.AddDays(-t);
            // The tours are planned per day from the finished data set, including the absences
            // added so far.
            var touren = Tourenplaner.Plane(daten, tag);
            foreach (var geplant in touren)
            {
                // Unstaffed and cancelled assignments produce no record.
                if (geplant.Mitarbeiter == null || geplant.Status == EinsatzStatus.FaelltAus) continue;
                // One signature string is created per client on first use and reused for all of
                // that client's rows, keyed by patient Id.
                if (!unterschriftZuPatient.TryGetValue(geplant.Patient.Id, out var unterschrift))
                {
                    unterschrift = Bilder.TestUnterschrift(geplant.Patient.VollerName);
                    unterschriftZuPatient[geplant.Patient.Id] = unterschrift;
                }
                // Roughly every sixth combination stays unsigned. For example, t = 10 with a start
                // at 08:xx gives 18 % 6 = 0, so Unterschrift is left as an empty string.
                bool nochOffen = (t + geplant.Beginn.Hours) % 6 == 0; // vereinzelt noch nicht unterschrieben
                // The record copies the planned start and end. Erfasst is the day plus the planned
                // end, so each row counts as entered when the visit finished.
                daten.Durchfuehrungen.Add(new Durchfuehrung
                {
                    Datum = tag,
                    PatientId = geplant.Patient.Id,
                    BesuchId = geplant.Besuch.Id,
                    MitarbeiterId = geplant.Mitarbeiter.Id,
                    Mitarbeiter = geplant.Mitarbeiter.Name,
                    Leistung = geplant.Leistung,
                    Kostentraeger = geplant.Kostentraeger,
                    Abrechnung = geplant.Besuch.Abrechnung,
                    Beginn = geplant.Uhrzeit,
                    Ende = Zeit.Text(geplant.Ende),
                    Unterschrift = nochOffen ? "" : unterschrift,
                    Erfasst = tag.Add(geplant.Ende),
                    ErfasstVon = geplant.Mitarbeiter.Name
                });
            }
        }

        // Fahrtenbuch (§ 4 KraftStTDV): Dienstfahrten mit den eigenen Dienstfahrzeugen,
        // vollständige belegende Angaben, eine stornierte und eine nachträglich korrigierte Fahrt (Test)
        FahrtenbuchAnlegen(daten, heute);

        // Ausfall morgen: eine weitere Fachkraft mit Dienst (bevorzugt Tourdienst) meldet sich krank
        var index = new Planindex(daten);
        // The candidates are qualified staff other than those in ben and anna who have a duty
        // tomorrow in the roster index. OrderByDescending on the bool puts tour duties first, and
        // the name breaks ties.
        var ausfallMorgen = daten.Mitarbeiter
            .Where(m => m.IstFachkraft && m != ben && m != anna && index.Dienst(m, heute.AddDays(1)) != null)
            .OrderByDescending(m => index.Dienst(m, heute.AddDays(1)).IstTour)
            .ThenBy(m => m.Name)
            .FirstOrDefault();
        // If no candidate qualifies, nothing is added. The absence is added after
        // Dienstplaner.Planen ran in DienstplanAnlegen, so that planning run did not take it into
        // account.
        ausfallMorgen?.Fehlzeiten.Add(new Fehlzeit
        {
            Von = heute.AddDays(1), Bis = heute.AddDays(2), Grund = "krank (Kind krank)"
        });
        // The returned set has 30 staff, 7 clients, a three-month roster, visit records and
        // logbook entries.
        return daten;
    }

    /// <summary>
    /// Fahrtenbuch (Test): je Tour ein eigenes Dienstfahrzeug, die Kilometerstände laufen fortlaufend über
    /// die letzten zwei Wochen. Enthalten: je eine vergessene (belegend unvollständige) Fahrt, eine
    /// ordnungsgemäß stornierte und eine nachträglich korrigierte Fahrt – mit lückenlosem Änderungsverlauf.
    /// </summary>
    private static void FahrtenbuchAnlegen(Datenbestand daten, DateTime heute)
    {
        // There are five vehicles, one each for tours F1, F2, F3, M1 and S1. Tour M2 has no
        // vehicle, so its visits produce no trips.
        Fahrzeug[] fahrzeuge =
        {
            new() { Kennzeichen = "MS-PS 101", Bezeichnung = "VW Up, weiß", Tour = "F1", KmStand = 48210 },
            new() { Kennzeichen = "MS-PS 102", Bezeichnung = "Opel Corsa, weiß", Tour = "F2", KmStand = 61377 },
            new() { Kennzeichen = "MS-PS 103", Bezeichnung = "Renault Clio, blau", Tour = "F3", KmStand = 23950 },
            new() { Kennzeichen = "MS-PS 104", Bezeichnung = "Fiat Panda, weiß", Tour = "M1", KmStand = 87402 },
            new() { Kennzeichen = "MS-PS 105", Bezeichnung = "VW Polo, silber", Tour = "S1", KmStand = 35118 }
        };
        // KmStand is only the starting odometer reading. The running reading is kept separately in
        // stand.
        foreach (var a in fahrzeuge) daten.Fahrzeuge.Add(a);
        // This maps vehicle Id to current odometer reading. Each trip starts here, and the reading
        // is moved to the trip's KmEnde afterwards.
        var stand = fahrzeuge.ToDictionary(a => a.Id, a => a.KmStand);
        // Each flag makes its special case happen exactly once, on the first matching day that has
        // trips.
        bool vergessenGetan = false, storniertGetan = false, korrigiertGetan = false;
        // This covers the last 14 days up to yesterday, oldest first, so odometer readings rise
        // day by day.
        for (int t = 14; t >= 1; t--)
        {
            var tag = heute.AddDays(-t);
            // The tours are planned again per day, so trips follow the same assignments as the
            // visit records.
            var touren = Tourenplaner.Plane(daten, tag);
            for (int a = 0; a < fahrzeuge.Length; a++)
            {
                var auto = fahrzeuge[a];
                // This keeps the day's staffed, non-cancelled assignments whose tour code matches
                // the vehicle's tour, ignoring case, sorted by start time.
                var einsaetze = touren
                    .Where(e => e.Mitarbeiter != null && e.Patient != null && e.Status != EinsatzStatus.FaelltAus
                                && string.Equals(e.TourKuerzel, auto.Tour, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(e => e.Beginn)
                    .ToList();
                // The continue comes before the special cases, so a special case waits for the
                // next day on which its vehicle has assignments.
                if (einsaetze.Count == 0) continue;  // an diesem Tag keine Einsätze auf der Tour
                // The driver is the staff member with the most assignments on this tour that day.
                // OrderByDescending is a stable sort, so on a tie the person whose group appeared
                // first in start order wins.
                var fahrer = einsaetze.GroupBy(e => e.Mitarbeiter!)
                    .OrderByDescending(g => g.Count()).First().Key;
                // Only the driver's own assignments count toward times, kilometres and
                // destinations.
                einsaetze = einsaetze.Where(e => e.Mitarbeiter == fahrer).ToList();
                // Departure is 15 minutes before the first start, and return is 10 minutes after
                // the latest end.
                var abfahrt = einsaetze.First().Beginn - TimeSpan.FromMinutes(15); // vorbereiten, einsteigen
                var rueckkehr = einsaetze.Max(e => e.Ende) + TimeSpan.FromMinutes(10); // Parken, Nacharbeiten
                // The distance is a base of 9 km, plus 4 km per assignment, plus a spread of 0 to
                // 8 km. For t = 14, a = 0 and three assignments: 9 + 12 + 98 % 9 = 9 + 12 + 8 = 29
                // km.
                int km = 9 + einsaetze.Count * 4 + (t * 7 + a * 3) % 9;
                var start = stand[auto.Id];
                // besondere Fälle (Test)
                if (a == 1 && t <= 5 && !vergessenGetan)
                {
                    // The trip starts 23 km above the previous KmEnde, leaving a gap in the
                    // odometer sequence. Because stand is updated from KmEnde below, later trips
                    // continue from the raised value.
                    start += 23;  // 23 km seit der letzten Eintragung fehlen
                    vergessenGetan = true;           // Fahrt vergessen → Angaben unvollständig → Nacherfassung
                }
                // The trip is entered five minutes after return, by the driver. Quelle is "PC"
                // when (t + a) is divisible by 4, for example t = 4 with a = 0, and "Handy"
                // otherwise.
                var fahrt = new PflegeApp.Modelle.Fahrt
                {
                    FahrzeugId = auto.Id,
                    Datum = tag, Beginn = Zeit.Text(abfahrt), Ende = Zeit.Text(rueckkehr),
                    MitarbeiterId = fahrer.Id, Fahrer = fahrer.Name,
                    KmStart = start, KmEnde = start + km,
                    Art = "Dienstfahrt", Tour = auto.Tour,
                    Zweck = Fahrtenbuecher.ZweckVorschlag("Dienstfahrt", auto.Tour),
                    Ziele = Fahrtenbuecher.ZieleText(einsaetze),
                    Quelle = (t + a) % 4 == 0 ? "PC" : "Handy",
                    Erfasst = tag.Add(rueckkehr).AddMinutes(5),
                    ErfasstVon = fahrer.Name
                };
                // This applies to the F1 vehicle on its first trip day within the last three days.
                // A cancelled duplicate is stored next to the real trip.
                if (a == 0 && t <= 3 && !storniertGetan)
                {
                    storniertGetan = true;           // falsch erfasst → ordnungsgemäß storniert
                    // The copy gets its own Id so that it and the real trip are two separate
                    // entries.
                    var falsch = Fahrtenbuecher.Kopie(fahrt);
                    falsch.Id = Guid.NewGuid();
                    // The wrong reading is ten times the distance. With KmStart 48500 and km 25,
                    // the copy ends at 48750 and the real trip at 48525.
                    falsch.KmEnde = fahrt.KmStart + km * 10;
                    Fahrtenbuecher.Stornieren(falsch, "km Ende vertippt, neu eingetragen", "Anna Schmidt");
                    // StorniertAm is overwritten with a time 20 minutes after return. The last
                    // Verlauf entry is then replaced to match, which requires Stornieren to have
                    // added at least one entry, since [^1] throws on an empty list.
                    falsch.StorniertAm = tag.Add(rueckkehr).AddMinutes(20);
                    falsch.Verlauf[^1] = falsch.StorniertAm.Value.ToString("dd.MM.yyyy HH:mm") + " Anna Schmidt: storniert – km Ende vertippt, neu eingetragen";
                    // The cancelled copy is added before the real trip, and stand takes the real
                    // trip's KmEnde, so the wrong reading never carries over.
                    daten.Fahrten.Add(falsch);
                }
                // This applies to the F3 vehicle on its first trip day within the last two days.
                // Only a history line is added; the trip's Ende already holds the corrected time.
                if (a == 2 && t <= 2 && !korrigiertGetan)
                {
                    korrigiertGetan = true;          // nachträgliche Änderung → Verlauf
                    // The change is logged 40 minutes after return, as a change from 30 minutes
                    // before return to the return time.
                    fahrt.Verlauf.Add($"{tag.Add(rueckkehr).AddMinutes(40):dd.MM.yyyy HH:mm} {fahrer.Name}: Ende „{Zeit.Text(rueckkehr - TimeSpan.FromMinutes(30))}“ → „{Zeit.Text(rueckkehr)}“");
                }
                daten.Fahrten.Add(fahrt);
                // The next day's trip for this vehicle starts where this one ended.
                stand[auto.Id] = fahrt.KmEnde;
            }
        }
    }

    /// <summary>Weiteres fiktives Team bis 30 Mitarbeiter; alle mit plausiblen Wunschdienst-Vorgaben für die Planung.</summary>
    private static void TeamErgaenzen(Datenbestand daten, DateTime heute)
    {
        // (Name, Qualifikation, Std/Woche, Dienste-Vorgabe)
        (string Name, string Quali, double Stunden, string Dienste)[] team =
        {
            ("Elif Yilmaz", "Pflegefachkraft", 38.5, "alle Dienste"),
            ("Frank Becker", "Pflegefachkraft", 38.5, "nur Nacht (Dauernachtwache)"),
            ("Greta Hoffmann", "Pflegefachkraft", 30, "Früh und Spät (keine Nacht)"),
            ("Hakan Demir", "Pflegefachkraft", 38.5, "alle Dienste"),
            ("Ines Weber", "Pflegefachkraft", 25, "nur Früh"),
            ("Jonas Richter", "Pflegefachkraft", 38.5, "alle Dienste"),
            ("Katrin Lange", "Pflegefachkraft", 30, "Früh und Spät (keine Nacht)"),
            ("Lars Schäfer", "Pflegefachkraft", 38.5, "Früh und Spät (keine Nacht)"),
            ("Maria Kowalski", "Pflegefachkraft", 38.5, "nur Nacht (Dauernachtwache)"),
            ("Nina Bauer", "Pflegefachkraft", 20, "Früh und Spät (keine Nacht)"),
            ("Olga Petrova", "Pflegehilfskraft", 38.5, "alle Dienste"),
            ("Paul Zimmermann", "Pflegehilfskraft", 30, "Früh und Spät (keine Nacht)"),
            ("Rita Krause", "Pflegehilfskraft", 38.5, "nur Nacht (Dauernachtwache)"),
            ("Sven Hartmann", "Pflegehilfskraft", 20, "nur Spät"),
            ("Tanja Schulz", "Pflegehilfskraft", 30, "Früh und Spät (keine Nacht)"),
            ("Ulrike Braun", "Pflegehilfskraft", 38.5, "Früh und Spät (keine Nacht)"),
            ("Viktor Lehmann", "Pflegehilfskraft", 38.5, "alle Dienste"),
            ("Wiebke Jansen", "Pflegehilfskraft", 25, "nur Früh"),
            ("Yusuf Aydin", "Pflegehilfskraft", 38.5, "alle Dienste"),
            ("Zoe Fischer", "Pflegehilfskraft", 15, "Früh und Spät (keine Nacht)"),
            ("Mehmet Kaya", "Pflegehilfskraft", 30, "alle Dienste"),
            ("Sabine Vogel", "Pflegehilfskraft", 38.5, "Früh und Spät (keine Nacht)"),
            ("Tim Berger", "Pflegehilfskraft", 20, "Früh und Spät (keine Nacht)"),
            ("Heike Roth", "Betreuungskraft", 30, "nur Früh"),
            ("Uwe Graf", "Betreuungskraft", 20, "Früh und Spät (keine Nacht)"),
            ("Lena Franke", "Hauswirtschaft", 25, "nur Früh")
        };
        // Numbering starts at 5 because the four staff created in Erzeugen use 01 to 04. The
        // format gives "0151 1000005" for the first added person and "0151 1000030" for the 26th.
        int telNr = 5;
        foreach (var (name, quali, stunden, dienste) in team)
        {
            // Only these added staff get Urlaubstage = 30; the first four keep the Mitarbeiter
            // default.
            daten.Mitarbeiter.Add(new Mitarbeiter
            {
                Name = name, Qualifikation = quali, Wochenstunden = stunden,
                Dienste = dienste, Urlaubstage = 30, Telefon = $"0151 10000{telNr++:00}"
            });
        }
        // First throws if a name is missing, so the names used below must match the array above
        // exactly.
        Mitarbeiter Person(string name) => daten.Mitarbeiter.First(o => o.Name == name);
        // This holiday runs from 5 to 16 days ahead, within the planned next month.
        Person("Greta Hoffmann").Fehlzeiten.Add(new Fehlzeit { Von = heute.AddDays(5), Bis = heute.AddDays(16), Grund = "Urlaub" });
        // This absence lies fully in the past, from 10 to 3 days ago, so it affects the days
        // covered by the visit records and the logbook.
        Person("Ulrike Braun").Fehlzeiten.Add(new Fehlzeit { Von = heute.AddDays(-10), Bis = heute.AddDays(-3), Grund = "Urlaub" });
        Person("Hakan Demir").Fehlzeiten.Add(new Fehlzeit { Von = heute.AddDays(20), Bis = heute.AddDays(27), Grund = "Urlaub" });
        // Von and Bis are the same day, giving a single-day training absence eight days ahead.
        Person("Paul Zimmermann").Fehlzeiten.Add(new Fehlzeit { Von = heute.AddDays(8), Bis = heute.AddDays(8), Grund = "Fortbildung Wundmanagement" });
    }

    /// <summary>Dienstplan (fiktiv): Schichten mit Tagen/Nächten, Touren, benannter Plan für drei Monate.</summary>
    private static void DienstplanAnlegen(Datenbestand daten, DateTime heute, Mitarbeiter anna)
    {
        // All changes below go to the data set's own planning object, not to a copy.
        var plan = daten.Dienstplanung;
        // This is called before the Bedarf lookups. Those use First, which throws unless
        // plan.Bedarf already holds one entry per shift name for each Fachkraft value.
        plan.Ergaenzen();
        void Bedarf(string schicht, int werktag, int wochenende, int fkWerktag, int fkWochenende)
        {
            // The non-skilled entry receives the total and the skilled entry receives the skilled
            // share. For Früh this means 5 on weekdays and 4 at weekends, of which 1 each is
            // skilled.
            plan.Bedarf.First(g => g.Schicht == schicht && !g.Fachkraft).Alle(werktag, wochenende);
            plan.Bedarf.First(g => g.Schicht == schicht && g.Fachkraft).Alle(fkWerktag, fkWochenende);
        }
        // Bedarf je Schicht: Werktag, Wochenende, davon Fachkräfte Werktag, Wochenende
        Bedarf("Früh", 5, 4, 1, 1);
        Bedarf("Spät", 4, 3, 1, 1);
        Bedarf("Nacht", 2, 2, 1, 1);

        // This creates a tour with no break, adds it to the plan and returns it so the caller can
        // set more fields.
        Tour NeueTour(string kuerzel, string bezeichnung, string beginn, string ende, int pause)
        {
            var tour = new Tour { Kuerzel = kuerzel, Bezeichnung = bezeichnung, Beginn = beginn, Ende = ende, PauseMinuten = pause };
            plan.Touren.Add(tour);
            return tour;
        }
        // Tour F1 gets the staff member in anna as its regular driver. This is the same person who
        // gets a fixed early shift below and signs the cancellation in the logbook.
        NeueTour("F1", "Frühtour Nord", "06:30", "12:30", 0).StammMitarbeiterId = anna.Id;
        NeueTour("F2", "Frühtour Süd", "06:30", "12:30", 0);
        NeueTour("F3", "Frühtour Mitte", "06:30", "12:00", 0);
        NeueTour("M1", "Mittagstour", "11:00", "15:00", 0);
        // M2 keeps only Monday, Tuesday and Thursday, matching the client visits assigned to it.
        var m2 = NeueTour("M2", "Mittag Betreuung/Hauswirtschaft", "13:30", "17:00", 0);
        m2.Mi = false;
        m2.Fr = false;
        m2.Sa = false;
        m2.So = false;
        NeueTour("S1", "Spättour", "16:00", "21:30", 0);
        // Colours are assigned once all six tours exist.
        PflegeApp.Modelle.Tour.FarbenVerteilen(plan.Touren);

        // This runs after all tours and their weekdays are set, and before the Planindex is built
        // below.
        plan.TourenNeu();

        // Planindex erst nach den Touren anlegen
        var index = new Planindex(daten);
        // Each fixed entry is written for one person on the day that many days after today. Setzen
        // receives false as its last argument.
        void Fest(string name, int plusTage, string schicht)
        {
            var mitarbeiter = daten.Mitarbeiter.First(m => m.Name == name);
            // First throws if no staff member has this name.
            index.Setzen(mitarbeiter.Id, heute.AddDays(plusTage), schicht, false);
        }

        // Wunschfrei und Festschichten einmalig setzen, damit sie nicht flattern
        Fest("Elif Yilmaz", 9, "Wunschfrei");
        // This falls on the same day as the entry above, so two free-day requests overlap on day
        // 9.
        Fest("Olga Petrova", 9, "Wunschfrei");
        Fest("Lars Schäfer", 12, "Wunschfrei");
        Fest("Sabine Vogel", 19, "Wunschfrei");
        Fest("Jonas Richter", 24, "Wunschfrei");

        // Die Stammkraft der Tour F1 hat in drei Tagen fest Frühdienst
        Fest(anna.Name, 3, "Früh");

        // This fixed entry uses the combined shift name M1S1 on day 2.
        Fest("Katrin Lange", 2, "M1S1");  // geteilter Dienst (M1 und S1)

        // Plan für Vormonat, laufenden und nächsten Monat
        var ersterDesMonats = Dienstplaner.Monatsanfang(heute);
        // This plans the previous, current and next month, starting from the first of the current
        // month. The fixed entries above are already in place when planning runs.
        foreach (int n in new[] { -1, 0, 1 })
        {
            // The last argument is false for all three months.
            Dienstplaner.Planen(daten, ersterDesMonats.AddMonths(n), false);
        }

    }
}
