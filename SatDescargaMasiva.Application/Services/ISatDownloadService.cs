/*
 * Contract for SAT bulk-download calls. SetFiel supplies the FIEL data. Each call then takes a
 * token and the requesting and third-party RFCs, and either submits a request for a date range,
 * verifies it, or fetches one package.
 */
namespace SatDescargaMasiva.Application.Services
{
    public interface ISatDownloadService
    {
        void SetFiel(FielData fiel);
        Task<SolicitarResultDto> SolicitarDescargaAsync(string token, string rfcSolicitante, string rfcTercero, string fechaInicial, string fechaFinal, string tipoSolicitud, string tipoSolicitudSat, int tipoComplemento = 0);
        Task<VerificarResultDto> VerificarSolicitudAsync(string token, string rfcSolicitante, string rfcTercero, string idSolicitud);
        Task<DescargarResultDto> DescargarPaqueteAsync(string token, string rfcSolicitante, string rfcTercero, string idSolicitud, string paquete, string tipoSolicitudSat);
    }
}
