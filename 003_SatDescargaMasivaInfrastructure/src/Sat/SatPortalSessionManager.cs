using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Infrastructure.Sat;

/// <summary>
/// Holds the current SAT portal session and logs in through the scraper.
/// </summary>
public class SatPortalSessionManager : ISatPortalSessionManager
{
    private readonly ISatPortalScraper _scraper;
    private PortalSession? _session;

    public SatPortalSessionManager(ISatPortalScraper scraper)
    {
        _scraper = scraper;
    }

    public bool IsAuthenticated => _session?.IsAuthenticated == true;
    public bool HasContribuyente => _session != null;
    public string? CurrentRfc => _session?.Contribuyente.Rfc;

    public Task AuthenticateAsync(Contribuyente contribuyente) => throw new NotImplementedException();
    public void SetSession(PortalSession session) => _session = session;
    public Task<PortalSession> GetSessionAsync() => throw new NotImplementedException();
    public void InvalidateSession() => _session = null;
}
