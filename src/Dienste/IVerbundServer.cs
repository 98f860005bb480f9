/*
 * Declares the asynchronous calls to the shared server. These cover registering a PC, fetching
 * changes since a given position while extending locks that are held, and writing batches of
 * records. They also cover taking and releasing locks by kind and id, inviting and joining, and
 * listing, renaming and blocking PCs. Every call returns a Task, so callers await each step before
 * relying on its result.
 */
using System.Collections.Generic;
using PflegeApp.Modelle;

namespace PflegeApp.Dienste;

/// <summary>Die Aufrufe gegen den Verbund-Server.</summary>
public interface IVerbundServer
{
    System.Threading.Tasks.Task<(string pcId, string token)> PcRegistrieren(string nameBlob);

    System.Threading.Tasks.Task<VerbundAbruf> Abgleich(long seit, string werBlob,
        IList<(string art, string sid)> sperrenVerlaengern, int max);

    System.Threading.Tasks.Task<List<VerbundErgebnis>> Schreiben(IList<VerbundAusgang> saetze);

    System.Threading.Tasks.Task<VerbundSperrErgebnis> Sperren(string art, string sid, string werBlob, int sekunden);
    System.Threading.Tasks.Task Entsperren(string art, string sid);

    System.Threading.Tasks.Task Einladen(string id, string daten, int minuten);

    System.Threading.Tasks.Task EinladungZurueck();

    System.Threading.Tasks.Task<(string daten, string pcId, string token)> Beitreten(string id, string nameBlob);

    System.Threading.Tasks.Task<List<VerbundPcRoh>> Pcs();

    System.Threading.Tasks.Task PcName(string nameBlob);

    System.Threading.Tasks.Task PcSperren(string pcId);
}
