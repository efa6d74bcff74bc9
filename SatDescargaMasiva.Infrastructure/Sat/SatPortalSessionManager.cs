/*
 * Keeps one current portal session for the whole app and decides when to log in again. Callers ask
 * GetSessionAsync for a session: it returns the current one while it is authenticated, and
 * otherwise repeats the FIEL login through the scraper. A CIEC taxpayer, or no taxpayer at all,
 * produces a SessionExpired exception so the UI can show the captcha login. Replacing or clearing
 * the session disposes the old one.
 */
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Infrastructure.Sat;

/// <summary>
/// Holds the current SAT portal session and logs in through the scraper. A FIEL taxpayer is
/// logged in again on demand; a CIEC one needs the captcha dialog, so a missing CIEC session is
/// reported as expired.
/// </summary>
public class SatPortalSessionManager : ISatPortalSessionManager
{
    private readonly ISatPortalScraper _scraper;
    private readonly IServiceScopeFactory _scopeFactory;
    private PortalSession? _session;

    public SatPortalSessionManager(ISatPortalScraper scraper, IServiceScopeFactory scopeFactory)
    {
        _scraper = scraper;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// After a 401 marks the session dead, HasContribuyente stays true while IsAuthenticated turns
    /// false.
    /// </summary>
    public bool IsAuthenticated => _session?.IsAuthenticated == true;
    public bool HasContribuyente => _session != null;
    public string? CurrentRfc => _session?.Contribuyente.Rfc;

    public async Task AuthenticateAsync(Contribuyente contribuyente) =>
        SetSession(await _scraper.AuthenticateAsync(contribuyente).ConfigureAwait(false));

    public void SetSession(PortalSession session)
    {
        // Swapped atomically; the old session is disposed unless the same instance was set again,
        // which would otherwise dispose the session just stored.
        var previous = Interlocked.Exchange(ref _session, session);
        if (previous != null && !ReferenceEquals(previous, session))
            previous.Dispose();
    }

    public async Task<PortalSession> GetSessionAsync()
    {
        var session = _session;
        if (session?.IsAuthenticated == true)
            return session;

        // A dead session keeps its taxpayer for the retry; with no session at all, the RFC
        // selected in the app decides.
        var contribuyente = session?.Contribuyente ?? await SelectedContribuyenteAsync().ConfigureAwait(false);
        if (contribuyente?.MetodoAutenticacion != MetodoAutenticacion.Fiel)
            throw new SatAuthenticationException(SatAuthenticationFailureReason.SessionExpired,
                "No hay una sesión activa del portal SAT. Inicie sesión CIEC de nuevo.");

        // AuthenticateAsync stores the new session through SetSession, disposing the dead one, so
        // _session holds the fresh session here.
        await AuthenticateAsync(contribuyente).ConfigureAwait(false);
        return _session!;
    }

    public void InvalidateSession() => Interlocked.Exchange(ref _session, null)?.Dispose();

    private async Task<Contribuyente?> SelectedContribuyenteAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        // GetService rather than GetRequiredService: with no session service registered or no RFC
        // selected the result is null, and GetSessionAsync reports an expired session.
        var rfc = scope.ServiceProvider.GetService<IContribuyenteSession>()?.CurrentRfc;
        return rfc == null
            ? null
            : await scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>().GetByRfcAsync(rfc).ConfigureAwait(false);
    }
}
