/*
 * Distinguishes the two authentication methods, FIEL and CIEC.
 */
namespace SatDescargaMasiva.Domain.Models;

public enum MetodoAutenticacion
{
    Fiel,
    Ciec
}
