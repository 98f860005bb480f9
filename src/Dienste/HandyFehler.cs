/*
 * The error of a call to the office's web server. The message is shown to users as it is; Status
 * carries the HTTP status of the answer, or 0 when no answer came.
 */
namespace PflegeApp.Dienste;

/// <summary>Fehler beim Aufruf des Servers.</summary>
public class HandyFehler : Exception
{
    /// <summary>HTTP-Status der Antwort; 0 = keine Antwort.</summary>
    public int Status { get; }

    public HandyFehler(string meldung) : base(meldung) { }
    public HandyFehler(string meldung, int status) : base(meldung) => Status = status;
    public HandyFehler(string meldung, int status, Exception inner) : base(meldung, inner) => Status = status;
}
