/*
 * Contract that turns one metadata XML string into CfdiDescargado entries tied to the given
 * contribuyente and solicitud.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface IMetadataParserService
    {
        List<CfdiDescargado> ParsearMetadata(string xmlContent, int contribuyenteId, Guid solicitudId);
    }
}
