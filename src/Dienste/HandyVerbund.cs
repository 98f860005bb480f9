/*
 * Plain data classes for the link server's traffic. They cover fetched records with version and
 * deletion flag, PCs present, locks, a fetch result with its records, outgoing records, per-record
 * results, lock results and registered PCs. None of them holds logic; the code above only reads
 * Saetze of a fetch result and Art, Sid, Geloescht and Daten of its first record.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Ein Satz, wie ihn der Server liefert; die Daten sind verschlüsselt.</summary>
public class VerbundSatzRoh
{
    public string Art { get; set; } = "";
    public string Sid { get; set; } = "";
    public long Version { get; set; }
    /// <summary>
    /// Einschalten treats a first record with this flag set as readable without trying to unpack
    /// Daten.
    /// </summary>
    public bool Geloescht { get; set; }
    /// <summary>
    /// Encrypted content, which Verbund.Auspacken opens using the key together with Art and Sid.
    /// </summary>
    public string Daten { get; set; } = "";
    public DateTime? Geaendert { get; set; }
    public string Von { get; set; } = "";
    public string? Klartext { get; set; }
    public bool Unlesbar { get; set; }
}
public class VerbundAnwesendRoh
{
    public string PcId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Wer { get; set; } = "";
    public DateTime? Zuletzt { get; set; }
    public bool Ich { get; set; }
}
public class VerbundSperreRoh
{
    public string Art { get; set; } = "";
    public string Sid { get; set; } = "";
    public string PcId { get; set; } = "";
    public string Wer { get; set; } = "";
    public DateTime? Bis { get; set; }
    public bool Ich { get; set; }
}
public class VerbundAbruf
{
    public long Hoechste { get; set; }
    public bool Mehr { get; set; }
    /// <summary>
    /// Einschalten checks whether this list is empty and probes its first record that is not deleted.
    /// </summary>
    public List<VerbundSatzRoh> Saetze { get; set; } = new();
    public List<VerbundAnwesendRoh> Anwesend { get; set; } = new();
    public List<VerbundSperreRoh> Sperren { get; set; } = new();
    public long Bis { get; set; }
}
public class VerbundAusgang
{
    public string Art { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Daten { get; set; } = "";
    public bool Geloescht { get; set; }
    public long Basis { get; set; }
}
public class VerbundErgebnis
{
    public bool Ok { get; set; }
    public bool Konflikt { get; set; }
    public long Version { get; set; }
    public bool Geloescht { get; set; }
    public string Art { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Daten { get; set; } = "";
    public string Fehler { get; set; } = "";
    public VerbundErgebnis() { }
}
public class VerbundSperrErgebnis
{
    public bool Gesperrt { get; set; }
    public string PcId { get; set; } = "";
    public string Wer { get; set; } = "";
}
public class VerbundPcRoh
{
    public string PcId { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Aktiv { get; set; }
    public string Wer { get; set; } = "";
    public DateTime? Angelegt { get; set; }
    public DateTime? Zuletzt { get; set; }
    public bool Ich { get; set; }
}

/// <summary>Der Mehrplatz-Zustand dieses PCs; steht in verbund.pflege, nicht im Datenbestand.</summary>
public class VerbundZustand
{
    public bool Aktiv { get; set; }
    /// <summary>https-Adresse des Servers.</summary>
    public string Server { get; set; } = "";
    public string PcId { get; set; } = "";
    public string Token { get; set; } = "";
    public string PcName { get; set; } = "";
    /// <summary>Die höchste schon abgeholte Server-Version.</summary>
    public long Stand { get; set; }
    public DateTime? Eingeschaltet { get; set; }
    public DateTime? LetzterAbgleich { get; set; }
    /// <summary>Der zuletzt mit dem Server abgestimmte Stand je Satz, Schlüssel „Art/Sid".</summary>
    public Dictionary<string, VerbundBasis> Basis { get; set; } = new();
}

/// <summary>Ein Satz, wie er zuletzt mit dem Server abgestimmt war.</summary>
public class VerbundBasis
{
    public long Version { get; set; }
    /// <summary>Der Satz als JSON; null bei einer Löschung.</summary>
    public string? Json { get; set; }
    public string Hash { get; set; } = "";
    public bool Geloescht { get; set; }
}

/// <summary>Wer gerade an welchem PC angemeldet ist; wird in jeder Runde neu gebaut.</summary>
public class VerbundPerson
{
    public string PcId { get; set; } = "";
    public string Pc { get; set; } = "";
    public string Name { get; set; } = "";
    public string Rolle { get; set; } = "";
    public string Ansicht { get; set; } = "";
    public Guid? PatientId { get; set; }
    public DateTime? Zuletzt { get; set; }
    public bool Ich { get; set; }

    /// <summary>„Name (PC)", ohne PC nur der Name.</summary>
    public string Anzeige => string.IsNullOrWhiteSpace(Pc) ? Name : $"{Name} ({Pc})";
}
