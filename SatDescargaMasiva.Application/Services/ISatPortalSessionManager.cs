/*
 * Contract that holds the current portal session: authenticate or set it, read it, invalidate it,
 * and expose its state and RFC.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface ISatPortalSessionManager
    {
        bool IsAuthenticated { get; }
        bool HasContribuyente { get; }
        string? CurrentRfc { get; }
        Task AuthenticateAsync(Contribuyente contribuyente);
        void SetSession(PortalSession session);
        Task<PortalSession> GetSessionAsync();
        void InvalidateSession();
    }
}
