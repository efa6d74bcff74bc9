/*
 * Contract keyed on a CFDI tipoDeComprobante value: map it to a type and an effect, test its
 * validity, and check a CfdiMetadata.
 */
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services
{
    public interface ICfdiTipoValidator
    {
        string DetectarTipo(string tipoDeComprobante);
        string ObtenerEfecto(string tipoDeComprobante);
        List<string> ValidarEstructura(CfdiMetadata metadata);
        bool EsTipoValido(string tipoDeComprobante);
    }
}
