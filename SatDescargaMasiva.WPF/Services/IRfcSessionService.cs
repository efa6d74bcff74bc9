using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.WPF.Services;

public interface IRfcSessionService : IContribuyenteSession
{
    Contribuyente? Contribuyente { get; }
    /// <summary>
    /// Redeclared with new to hide the member inherited from IContribuyenteSession.
    /// </summary>
    new int? ContribuyenteId { get; }

    event Action? ContribuyenteChanged;

    void SetContribuyente(Contribuyente contribuyente);
    void Clear();
    Task EnsureRfcDatabaseAsync();
}
