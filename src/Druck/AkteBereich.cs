/*
 * Names the printable sections of a patient record, with Alles at zero and eleven single sections
 * after it.
 */
namespace PflegeApp.Druck;

/// <summary>Welcher Bereich der Patientenakte gedruckt wird.</summary>
public enum AkteBereich
{
    Alles = 0,
    Stammdaten = 1,
    Kontakte = 2,
    Diagnosen = 3,
    Medikamente = 4,
    Vitalwerte = 5,
    Verordnungen = 6,
    Besuchszeiten = 7,
    Abwesenheiten = 8,
    Berichte = 9,
    Pflegeplanung = 10,
    Wunden = 11,
}
