/*
 * Contract that parses CFDI XML text into a CfdiDescargado or into only its CfdiMetadata, or turns
 * several documents into a list.
 */
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services
{
    public interface ICfdiParserService
    {
        CfdiDescargado Parsear(string xmlContent);
        CfdiMetadata ParsearMetadata(string xmlContent);
        List<CfdiDescargado> ParsearMultiples(IEnumerable<string> xmlContents);
    }
}
