/*
 * Declares four staffing roles numbered from zero, with Keine last.
 */
namespace PflegeApp.Dienste;

public enum BesetzungRolle
{
    Stamm = 0,
    Partner = 1,
    Springer = 2,
    Keine = 3,
}
