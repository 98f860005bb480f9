/*
 * Provides the change-notification base for observable model objects and the root object that
 * holds the program's entire data set. It also defines small record types for the facility, the
 * print log and the duty roster, plus constant lists of shift types and scheduling modes.
 * Datenbestand creates every collection and settings object in its initializers, so a new data
 * set, or one loaded from JSON that lacks a section, has no null sections. Lists bound to the UI
 * are ObservableCollection, while log-like data uses plain lists.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using PflegeApp.Modelle;

namespace PflegeApp.Modelle;

/// <summary>
/// Basisklasse für beobachtbare Modellobjekte.
/// </summary>
public abstract class Beobachtbar : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses the type's default equality. An equal value returns false and raises nothing; otherwise
    /// it assigns first and then notifies, so handlers read the new value. CallerMemberName
    /// supplies the calling property's name when called from a setter.
    /// </summary>
    protected bool Setze<T>(ref T feld, T wert, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return false;
        feld = wert;
        Melde(name);
        return true;
    }

    /// <summary>
    /// Raises nothing when no handler is attached; callers use it directly for derived properties
    /// that have no backing field.
    /// </summary>
    protected void Melde(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// Gesamter Datenbestand des Programms.
/// </summary>
public class Datenbestand
{
    public int Version { get; set; } = 5;
    public Einrichtung Einrichtung { get; set; } = new();
    public ObservableCollection<Patient> Patienten { get; set; } = new();
    public ObservableCollection<Mitarbeiter> Mitarbeiter { get; set; } = new();
    public List<TourAenderung> TourAenderungen { get; set; } = new();
    public AbrechnungsEinstellungen Abrechnung { get; set; } = new();
    /// <summary>Rechnungen, eine je Patient und Monat.</summary>
    public List<Rechnung> Rechnungen { get; set; } = new();
    public SicherungsEinstellungen Sicherung { get; set; } = new();
    public List<Grenzwert> Grenzwerte { get; set; } = Grenzwertregeln.Standard();
    /// <summary>Wer hat was gedruckt.</summary>
    public List<DruckEintrag> Druckprotokoll { get; set; } = new();
    public ObservableCollection<Fahrzeug> Fahrzeuge { get; set; } = new();
    public List<Fahrt> Fahrten { get; set; } = new();
    public List<Durchfuehrung> Durchfuehrungen { get; set; } = new();
    /// <summary>Wer an welchem Tag welchen Dienst hat.</summary>
    public List<DienstEintrag> Dienstplan { get; set; } = new();
    public DienstplanEinstellungen Dienstplanung { get; set; } = new();
    public List<ZugriffEintrag> Zugriffsprotokoll { get; set; } = new();
    public HandyEinstellungen Handy { get; set; } = new();
    public List<AenderungEintrag> Aenderungen { get; set; } = new();
    public List<Termin> Termine { get; set; } = new();
    public List<Nachricht> Nachrichten { get; set; } = new();
    public List<Arbeitsplatz> Arbeitsplaetze { get; set; } = new();
    public FristRegeln Fristen { get; set; } = new();
}

/// <summary>Angaben des Pflegedienstes für Anschreiben und Aufdruck.</summary>
public class Einrichtung
{
    public string Name { get; set; } = "Mein Pflegedienst";
    public string Strasse { get; set; } = "";
    public string PlzOrt { get; set; } = "";
    public string Telefon { get; set; } = "";
    /// <summary>Institutionskennzeichen (IK) des Pflegedienstes.</summary>
    public string Institutionskennzeichen { get; set; } = "";
}

/// <summary>Ein gedrucktes Dokument: wer, wann, was, wie lang.</summary>
public class DruckEintrag
{
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string Benutzer { get; set; } = "";
    public string Dokument { get; set; } = "";
    public string Patient { get; set; } = "";
    public int Seiten { get; set; }
}

/// <summary>Eine Änderung im Änderungsprotokoll: wer, wann, an welchem PC, was.</summary>
public class AenderungEintrag
{
    /// <summary>Der Mehrplatz-Abgleich schickt jeden Eintrag als eigenen Satz.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime Zeitpunkt { get; set; } = DateTime.Now;
    public string Benutzer { get; set; } = "";
    public string Pc { get; set; } = "";
    public string Bereich { get; set; } = "";
    public string Name { get; set; } = "";
    public string Was { get; set; } = "";
    /// <summary>Der geänderte Datensatz, wenn er eine Id hat.</summary>
    public Guid? BezugId { get; set; }
}

/// <summary>Wer wann Dienst hat.</summary>
public class DienstEintrag
{
    /// <summary>
    /// All four members are value types or strings, so the entry returned by Kopie shares nothing
    /// mutable with the original.
    /// </summary>
    public Guid MitarbeiterId { get; set; }
    public DateTime Datum { get; set; }
    public string Schicht { get; set; } = "";
    /// <summary>Ob dieser Eintrag vorgeschlagen wurde.</summary>
    public bool Automatisch { get; set; }
    /// <summary>Kopie des Eintrags.</summary>
    public DienstEintrag Kopie() => new()
    {
        MitarbeiterId = MitarbeiterId, Datum = Datum, Schicht = Schicht, Automatisch = Automatisch
    };
}

/// <summary>Schicht oder Abwesenheitsgrund.</summary>
public static class SchichtTypen
{
    public const string Dienst = "Dienst";
    public const string Abwesenheit = "Abwesenheit";
    public static readonly string[] Alle = { Dienst, Abwesenheit };
}

/// <summary>Welche Dienste im Dienstplan vorgeschlagen werden.</summary>
public static class Einsatzarten
{
    /// <summary>
    /// Alle here is a single label for one mode, while Liste holds every mode in display order.
    /// </summary>
    public const string Alle = "alle Dienste";
    public const string FruehSpaet = "Früh und Spät (keine Nacht)";
    public const string NurFrueh = "nur Früh";
    public const string NurSpaet = "nur Spät";
    public const string NurNacht = "nur Nacht (Dauernachtwache)";
    public const string NichtPlanen = "nicht automatisch planen";
    public static readonly string[] Liste =
        { Alle, FruehSpaet, NurFrueh, NurSpaet, NurNacht, NichtPlanen };
}
