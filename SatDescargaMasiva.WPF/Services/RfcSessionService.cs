/*
 * Holds the taxpayer chosen for the current session and exposes its id and RFC. It notifies
 * listeners when a taxpayer is set and asks the connection factory to prepare that RFC's database.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.WPF.Services;

public class RfcSessionService : IRfcSessionService
{
    private readonly IDbConnectionFactory _connectionFactory;

    public RfcSessionService(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public Contribuyente? Contribuyente { get; private set; }
    public int? ContribuyenteId => Contribuyente?.Id;
    public string? CurrentRfc => Contribuyente?.Rfc;
    public event Action? ContribuyenteChanged;

    public void SetContribuyente(Contribuyente contribuyente)
    {
        Contribuyente = contribuyente;
        ContribuyenteChanged?.Invoke();
    }

    public async Task EnsureRfcDatabaseAsync()
    {
        // With no taxpayer selected, or a null RFC, nothing is prepared.
        if (CurrentRfc is not { } rfc)
            return;

        await _connectionFactory.EnsureRfcDatabaseAsync(rfc);
    }

    public void Clear()
    {
        // Clearing does not raise ContribuyenteChanged.
        Contribuyente = null;
    }
}
