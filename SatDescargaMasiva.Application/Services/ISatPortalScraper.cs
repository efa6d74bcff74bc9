/*
 * A PortalSession comes either from AuthenticateAsync or from the CIEC flow, in which
 * GetCiecLoginInfoAsync is followed by CompleteCiecLoginAsync with the password and captcha text.
 * The session then serves acuse and XML downloads by uuid and UUID searches over a period.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services
{
    public interface ISatPortalScraper
    {
        Task<PortalSession> AuthenticateAsync(Contribuyente contribuyente);
        Task<byte[]> DownloadAcuseAsync(PortalSession session, string uuid);
        Task<byte[]> DownloadXmlAsync(PortalSession session, string uuid);

        Task<CiecLoginInfo> GetCiecLoginInfoAsync();
        Task<PortalSession> CompleteCiecLoginAsync(Contribuyente contribuyente, string password, string captchaText);
        Task<List<CfdiSearchResult>> BuscarUuidsPorPeriodoAsync(PortalSession session, DateTime fechaInicio, DateTime fechaFin, string tipo, string? tipoCfdi = null);
    }
}
