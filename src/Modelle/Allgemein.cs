/*
 * Holds the plain records for staff, absences, internal notes, per-workstation settings, start
 * pages and deadline rules, written to JSON with System.Text.Json; computed display members carry
 * JsonIgnore so only the stored fields are saved and read back. Mitarbeiter decides whether it may
 * take a shift by matching its Dienste text against a fixed set of phrases and asking the passed
 * Schichtart for IstDienst, Lage and IstNacht. Its absence checks walk Fehlzeiten and hand the
 * date test to Fehlzeit.Gilt. Nachricht treats a null AnId as addressed to everyone, and
 * Startseiten maps stored values to labels, falling back to its first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PflegeApp.Modelle;

/// <summary>
/// Eine Mitarbeiterin / ein Mitarbeiter aus dem Pflegedienst.
/// </summary>
public class Mitarbeiter
{
    /// <summary>
    /// A new Guid is made on construction; when a saved record is read back, the stored Id is
    /// assigned over it, so Guids kept elsewhere for this person still match.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Qualifikation is compared as exact text in QualiKurz, IstPflegekraft, IstFachkraft and
    /// Erfuellt, so any other spelling gets an empty short form and fails every care check. In
    /// Erfuellt, any requirement other than "Pflegefachkraft" or "Pflegekraft", including an empty
    /// one, is met by everyone.
    /// </summary>
    public string Qualifikation { get; set; } = "Pflegefachkraft";
    public string Telefon { get; set; } = "";
    public bool Aktiv { get; set; } = true;

    /// <summary>Sollstunden pro Woche.</summary>
    public double Wochenstunden { get; set; } = 38.5;

    /// <summary>
    /// Welche Dienste dieser Mitarbeiter übernehmen darf (siehe <see cref="Darf"/>).
    /// </summary>
    public string Dienste { get; set; } = "Früh und Spät (keine Nacht)";

    /// <summary>
    /// Ist diese Person ein Springer?
    /// </summary>
    public bool Springer { get; set; }

    /// <summary>
    /// Wie viele Urlaubstage diese Person im Jahr hat.
    /// </summary>
    public int Urlaubstage { get; set; } = 30;

    /// <summary>Fehlzeiten (z. B. Krankmeldung, Urlaub) dieser Person.</summary>
    public System.Collections.ObjectModel.ObservableCollection<Fehlzeit> Fehlzeiten { get; set; } = [];

    /// <summary>
    /// Name plus Qualifikation in Klammern.
    /// </summary>
    [JsonIgnore]
    public string Anzeige =>
        string.IsNullOrWhiteSpace(Qualifikation) ? Name : $"{Name} ({Qualifikation})";

    /// <summary>
    /// Die Kurzform der Qualifikation.
    /// </summary>
    [JsonIgnore]
    public string QualiKurz => Qualifikation switch
    {
        "Pflegefachkraft" => "PFK",
        "Pflegehilfskraft" => "PHK",
        "Betreuungskraft" => "BK",
        "Hauswirtschaft" => "HW",
        _ => "",
    };

    /// <summary>Pflegefachkraft oder Pflegehilfskraft.</summary>
    [JsonIgnore]
    public bool IstPflegekraft => Qualifikation is "Pflegefachkraft" or "Pflegehilfskraft";

    /// <summary>Nur Pflegefachkräfte (nicht Pflegehilfskraft).</summary>
    [JsonIgnore]
    public bool IstFachkraft => Qualifikation == "Pflegefachkraft";

    /// <summary>
    /// Passt diese Person zu einem bestimmten Dienst?
    /// </summary>
    public bool Darf(Schichtart schicht)
    {
        // A null shift, or one that is not a duty, is refused before Dienste is even read.
        if (schicht is null || !schicht.IstDienst)
        {
            return false;
        }

        // Dienste is matched as exact text and a null falls back to the default phrase. Example:
        // Dienste "nur Früh" with a shift whose Lage is "Spät" gives false, while "alle Dienste"
        // accepts night shifts too.
        return (Dienste ?? "Früh und Spät (keine Nacht)") switch
        {
            "alle Dienste" => true,
            "nur Früh" => schicht.Lage == "Früh",
            "nur Spät" => schicht.Lage == "Spät",
            "nur Nacht (Dauernachtwache)" => schicht.IstNacht,
            // Wer nur von Hand eingeteilt wird, erscheint in keinem Vorschlag.
            "nicht automatisch planen" => false,
            // „Früh und Spät (keine Nacht)" ist der Standard – auch für eine
            // leere oder unbekannte Angabe.
            _ => !schicht.IstNacht,
        };
    }

    /// <summary>Ist diese Person an einem Tag krankgemeldet/abwesend?</summary>
    public bool IstAbwesend(DateTime tag) =>
        Fehlzeiten is not null && Fehlzeiten.Any(f => f.Gilt(tag));

    /// <summary>Grund der Abwesenheit, falls eine vorliegt ("" sonst).</summary>
    public string AbwesenheitsGrund(DateTime tag) =>
        Fehlzeiten?.FirstOrDefault(f => f.Gilt(tag))?.Grund ?? "";

    /// <summary>Genügt diese Person einer (abstrakten) Anforderung wie "Pflegefachkraft"?</summary>
    public bool Erfuellt(string anforderung) => anforderung switch
    {
        "Pflegefachkraft" => Qualifikation == "Pflegefachkraft",
        // „Pflegekraft": jede Pflegefachkraft wie Pflegehilfskraft.
        "Pflegekraft" => Qualifikation == "Pflegefachkraft" || Qualifikation == "Pflegehilfskraft",
        _ => true,
    };
}

/// <summary>Eine Fehlzeit von – bis einschließlich, mit ihrem Grund.</summary>
public class Fehlzeit
{
    /// <summary>
    /// Gilt compares only the date parts and includes both ends: with Von on the 3rd and Bis on the
    /// 5th, the 5th at 23:00 still counts. If Bis lies before Von, no day matches.
    /// </summary>
    public DateTime Von { get; set; } = DateTime.Today;
    public DateTime Bis { get; set; } = DateTime.Today;
    /// <summary>
    /// AbwesenheitsGrund returns the Grund of the first matching Fehlzeit in list order, so with
    /// overlapping entries the earlier-listed reason wins. A null Fehlzeiten list counts as
    /// present, with reason "".
    /// </summary>
    public string Grund { get; set; } = "krank";

    /// <summary>Fällt der Tag in diese Fehlzeit?</summary>
    public bool Gilt(DateTime tag) => tag.Date >= Von.Date && tag.Date <= Bis.Date;
}

/// <summary>
/// Eine Zeile in einer Auswahlliste von Mitarbeitern.
/// </summary>
public class MitarbeiterAuswahl
{
    /// <summary>Der Mitarbeiter dieser Zeile, oder null für eine Zeile ohne Mitarbeiter.</summary>
    public Mitarbeiter? Mitarbeiter { get; set; }

    /// <summary>
    /// Text is set on its own and is not derived from Mitarbeiter, so a row whose Mitarbeiter is
    /// null still shows a label.
    /// </summary>
    public string Text { get; set; } = "";
}

/// <summary>
/// Eine Zeile in einer Auswahlliste von Monaten.
/// </summary>
public class MonatAuswahl
{
    /// <summary>Der Erste des Monats.</summary>
    public DateTime Erster { get; set; }

    /// <summary>Angezeigter Text, z. B. "März 2026".</summary>
    public string Text { get; set; } = "";
}

/// <summary>Ein interner Hinweis.</summary>
public class Nachricht
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Zeit defaults to local time at construction.
    /// </summary>
    public DateTime Zeit { get; set; } = DateTime.Now;

    /// <summary>Wer den Hinweis verfasst hat – lesbarer Name.</summary>
    public string Von { get; set; } = "";
    /// <summary>Und an welchem Rechner.</summary>
    public string VonPc { get; set; } = "";
    /// <summary>
    /// The author is kept three ways: readable name in Von, machine in VonPc and the optional Guid
    /// here.
    /// </summary>
    public Guid? VonId { get; set; }

    /// <summary>
    /// An wen sich der Hinweis richtet. Leer = an alle, besetzt = nur
    /// an den genannten Mitarbeiter.
    /// </summary>
    public Guid? AnId { get; set; }
    /// <summary>
    /// AnText shows An only when AnId is set; if An is then blank, the text reads "an ?".
    /// </summary>
    public string An { get; set; } = "";

    public string Text { get; set; } = "";
    public bool Wichtig { get; set; }

    /// <summary>Der Patient, an dem der Hinweis hängt, falls einer.</summary>
    public Guid? PatientId { get; set; }

    /// <summary>An alle gerichtet.</summary>
    [JsonIgnore]
    public bool AnAlle => AnId is null;

    /// <summary>„an alle" oder „an Name" – für die Anzeige.</summary>
    [JsonIgnore]
    public string AnText => AnAlle ? "an alle" : $"an {(string.IsNullOrWhiteSpace(An) ? "?" : An)}";
}

/// <summary>
/// Was auf diesem Rechner gemerkt wird.
/// </summary>
public class Arbeitsplatz
{
    /// <summary>
    /// Unlike the other records, Id gets no generated default, so a new Arbeitsplatz holds
    /// Guid.Empty until a value is assigned.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// A plain List does not stop the same Guid from being added twice.
    /// </summary>
    public List<Guid> Gelesen { get; set; } = [];

    /// <summary>
    /// Welche Maske beim Programmstart von selbst aufgeht. Leer = alles
    /// (siehe <see cref="Startseiten"/>).
    /// </summary>
    public string Startseite { get; set; } = "";
}

/// <summary>
/// Die wählbaren Startseiten mit ihrem Anzeigetext.
/// </summary>
public static class Startseiten
{
    /// <summary>Leer = alles.</summary>
    public const string Alles = "";

    /// <summary>
    /// Each constant is both the stored value and, for Tourenplanung and Abrechnung, its own
    /// display text in Alle.
    /// </summary>
    public const string Tourenplanung = "Tourenplanung";
    public const string Abrechnung = "Abrechnung";
    public const string Verwaltung = "Verwaltung";

    /// <summary>
    /// The first entry is the fallback label in Text, so it has to stay first.
    /// </summary>
    public static readonly (string Wert, string Anzeige)[] Alle =
    [
        (Alles, "Alles (Leitung / PDL)"),
        (Tourenplanung, Tourenplanung),
        (Abrechnung, Abrechnung),
        (Verwaltung, "Verwaltung und Fristen"),
    ];

    /// <summary>
    /// A null value is treated as "". Every real entry has a non-null Anzeige, so the pattern fails
    /// only when FirstOrDefault returns the default tuple because nothing matched. In that case the
    /// first label is used, e.g. Text("Pflege") gives "Alles (Leitung / PDL)".
    /// </summary>
    public static string Text(string wert) =>
        (Alle.FirstOrDefault(a => a.Wert == (wert ?? ""))
            is { Anzeige: not null } gefunden ? gefunden.Anzeige : Alle[0].Anzeige);
}

/// <summary>
/// Welche Fristen nachverfolgt werden, wer jeweils zuständig ist und wie weit
/// vorher der Hinweis erscheint.
/// </summary>
public class FristRegeln
{
    /// <summary>Welche Arten von Fristen überhaupt nachverfolgt werden.</summary>
    public bool Verordnungen { get; set; } = true;
    public bool Genehmigungen { get; set; } = true;

    /// <summary>Beratungsbesuche nach § 37.3 SGB XI.</summary>
    public bool Beratungsbesuche { get; set; } = true;

    /// <summary>Evaluationstermine laut Pflegeplanung.</summary>
    public bool Evaluationen { get; set; } = true;

    /// <summary>Wer für die jeweilige Art zuständig ist (Mitarbeiter-Id), falls jemand.</summary>
    public Guid? VerordnungenZustaendig { get; set; }
    /// <summary>
    /// Each Zustaendig Guid belongs to the flag of the same name; null means nobody is responsible
    /// for that kind.
    /// </summary>
    public Guid? GenehmigungenZustaendig { get; set; }
    public Guid? BeratungsbesucheZustaendig { get; set; }
    public Guid? EvaluationenZustaendig { get; set; }

    /// <summary>Wie viele Tage vorher der Hinweis erscheint.</summary>
    public int VorlaufTage { get; set; } = 14;
}
