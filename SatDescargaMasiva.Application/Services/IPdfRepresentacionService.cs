/*
 * Contract that renders a CFDI's XML, identified by uuid, into PDF bytes.
 */
namespace SatDescargaMasiva.Application.Services
{
    public interface IPdfRepresentacionService
    {
        byte[] GenerarPdf(string xmlContent, string uuid);
    }
}
