/*
 * Contract for holding the current Contribuyente and its nullable id, with a change event, set and
 * clear calls, and an asynchronous database step.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.WPF.Services;

public interface IRfcSessionService : IContribuyenteSession
{
    Contribuyente? Contribuyente { get; }
    int? ContribuyenteId { get; }

    event Action? ContribuyenteChanged;

    void SetContribuyente(Contribuyente contribuyente);
    void Clear();
    Task EnsureRfcDatabaseAsync();
}
