using System.Net;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Sat;

/// <summary>
/// Talks to the SAT portal: CIEC login with captcha, FIEL login, CFDI search, XML and acuse
/// download. Every session gets its own HttpClient with its own cookie container.
/// </summary>
public class SatPortalScraper : ISatPortalScraper
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly FielStore _fielStore;
    private readonly string _portalUrl;

    public SatPortalScraper(IServiceScopeFactory scopeFactory, FielStore fielStore, string? portalUrl = null)
    {
        _scopeFactory = scopeFactory;
        _fielStore = fielStore;
        _portalUrl = (portalUrl ?? "https://portalcfdi.facturaelectronica.sat.gob.mx").TrimEnd('/');
    }

    public Task<PortalSession> AuthenticateAsync(Contribuyente contribuyente) => throw new NotImplementedException();
    public Task<byte[]> DownloadAcuseAsync(PortalSession session, string uuid) => throw new NotImplementedException();
    public Task<byte[]> DownloadXmlAsync(PortalSession session, string uuid) => throw new NotImplementedException();
    public Task<CiecLoginInfo> GetCiecLoginInfoAsync() => throw new NotImplementedException();
    public Task<PortalSession> CompleteCiecLoginAsync(Contribuyente contribuyente, string password, string captchaText) => throw new NotImplementedException();
    public Task<List<CfdiSearchResult>> BuscarUuidsPorPeriodoAsync(PortalSession session, DateTime fechaInicio, DateTime fechaFin, string tipo, string? tipoCfdi = null) => throw new NotImplementedException();
}
