/*
 * Exposes the current contributor's RFC, which may be null.
 */
namespace SatDescargaMasiva.Domain.Interfaces;

public interface IContribuyenteSession
{
    string? CurrentRfc { get; }
}
