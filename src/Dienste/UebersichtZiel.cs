/*
 * Lists seven overview targets as enum values numbered zero to six.
 */
namespace PflegeApp.Dienste;

public enum UebersichtZiel
{
    TourenplanHeute = 0,
    TourenplanMorgen = 1,
    Hinweise = 2,
    Patienten = 3,
    Mitarbeiter = 4,
    Abrechnung = 5,
    Dienstplan = 6,
}
