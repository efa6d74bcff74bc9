using System.Net;
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Representa una sesión activa del SAT Portal Virtual para un contribuyente.
/// Implementa IDisposable para liberar el HttpClient y sus recursos.
/// </summary>
public class PortalSession : IDisposable
{
    private readonly HttpClient _httpClient;

    public Contribuyente Contribuyente { get; }
    public HttpClient HttpClient => _httpClient;
    /// <summary>
    /// The constructor never sets this, so it stays null until assigned. It is separate from any
    /// handler inside HttpClient.
    /// </summary>
    public CookieContainer CookieContainer { get; set; }
    public bool IsAuthenticated { get; set; }

    public PortalSession(Contribuyente contribuyente, HttpClient httpClient)
    {
        Contribuyente = contribuyente;
        _httpClient = httpClient;
    }

    public void Dispose()
    {
        // The session owns the client: disposing it invalidates the same HttpClient for any other
        // holder.
        _httpClient.Dispose();
    }
}
