/*
 * Classifies a CFDI type code as one of five single-letter codes, maps it to its effect name, and
 * checks the required fields for each type. ValidarEstructura dispatches on metadata.Tipo to one
 * private rule method per code. Each rule method appends Spanish error messages to a shared list
 * instead of throwing, so several failures can be reported in one call. All lookups are exact and
 * case-sensitive, so "i" counts as unknown.
 */
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Application.Services;

public class CfdiTipoValidator : ICfdiTipoValidator
{
    /// <summary>
    /// Only these five codes count as valid; DetectarTipo and EsTipoValido both read this set.
    /// </summary>
    private static readonly HashSet<string> TiposValidos = new() { "I", "E", "P", "N", "T" };

    private static readonly Dictionary<string, string> Efectos = new()
    {
        ["I"] = "Ingreso",
        ["E"] = "Egreso",
        ["P"] = "Pago",
        ["N"] = "Nómina",
        ["T"] = "Traslado"
    };

    /// <summary>
    /// Returns the code unchanged when it is valid, otherwise the label "Desconocido"; for example,
    /// "X" gives "Desconocido".
    /// </summary>
    public string DetectarTipo(string tipoDeComprobante)
    {
        if (!TiposValidos.Contains(tipoDeComprobante))
            return "Desconocido";
        return tipoDeComprobante;
    }

    public string ObtenerEfecto(string tipoDeComprobante)
    {
        // Null is turned into an empty string because Dictionary lookups throw on a null key; the
        // empty key then misses and yields "Desconocido".
        return Efectos.GetValueOrDefault(tipoDeComprobante ?? string.Empty, "Desconocido");
    }

    public bool EsTipoValido(string tipoDeComprobante)
    {
        return TiposValidos.Contains(tipoDeComprobante);
    }

    public List<string> ValidarEstructura(CfdiMetadata metadata)
    {
        var errores = new List<string>();

        // Dispatches on metadata.Tipo, not on a passed-in code; any other value, including null,
        // matches no case and returns an empty list.
        switch (metadata.Tipo)
        {
            case "I":
                ValidarIngreso(metadata, errores);
                break;
            case "E":
                ValidarEgreso(metadata, errores);
                break;
            case "P":
                ValidarPago(metadata, errores);
                break;
            case "N":
                ValidarNomina(metadata, errores);
                break;
            case "T":
                ValidarTraslado(metadata, errores);
                break;
        }

        return errores;
    }

    private static void ValidarIngreso(CfdiMetadata metadata, List<string> errores)
    {
        if (string.IsNullOrWhiteSpace(metadata.RfcEmisor))
            errores.Add("Emisor (RFC) es requerido para CFDI de Ingreso");
        if (string.IsNullOrWhiteSpace(metadata.RfcReceptor))
            errores.Add("Receptor (RFC) es requerido para CFDI de Ingreso");
        if (string.IsNullOrWhiteSpace(metadata.UsoCFDI))
            errores.Add("UsoCFDI es requerido para CFDI de Ingreso");
        if (metadata.Conceptos.Count == 0)
            errores.Add("Al menos un Concepto es requerido para CFDI de Ingreso");
        if (string.IsNullOrWhiteSpace(metadata.MetodoPago))
            errores.Add("MetodoPago es requerido para CFDI de Ingreso");
    }

    private static void ValidarEgreso(CfdiMetadata metadata, List<string> errores)
    {
        // Egreso is the only type here that requires related CFDIs.
        if (metadata.Relaciones.Count == 0)
            errores.Add("CfdiRelacionados es requerido para CFDI de Egreso (nota de crédito/débito)");
        if (string.IsNullOrWhiteSpace(metadata.RfcEmisor))
            errores.Add("Emisor (RFC) es requerido para CFDI de Egreso");
        if (string.IsNullOrWhiteSpace(metadata.RfcReceptor))
            errores.Add("Receptor (RFC) es requerido para CFDI de Egreso");
        if (metadata.Conceptos.Count == 0)
            errores.Add("Al menos un Concepto es requerido para CFDI de Egreso");
        // A null Total passes and only a positive value fails; for example, 100 adds the error
        // while 0 or -50 do not.
        if (metadata.Total > 0 && metadata.Total.HasValue)
            errores.Add("Total debe ser <= 0 para CFDI de Egreso (nota de crédito)");
    }

    private static void ValidarPago(CfdiMetadata metadata, List<string> errores)
    {
        if (metadata.PagoInfo == null)
        {
            errores.Add("Complemento/Pagos es requerido para CFDI de Pago");
            // Stops here so the Pagos count below is never read from a null PagoInfo.
            return;
        }
        if (metadata.PagoInfo.Pagos.Count == 0)
            errores.Add("Al menos un elemento Pago es requerido en el complemento de Pagos");
    }

    private static void ValidarNomina(CfdiMetadata metadata, List<string> errores)
    {
        // Unlike ValidarPago, a missing NominaInfo does not end the checks, so the remaining
        // errors are still collected.
        if (metadata.NominaInfo == null)
            errores.Add("Complemento/Nomina es requerido para CFDI de Nómina");
        if (string.IsNullOrWhiteSpace(metadata.RfcEmisor))
            errores.Add("Emisor (RFC) es requerido para CFDI de Nómina");
        if (string.IsNullOrWhiteSpace(metadata.RfcReceptor))
            errores.Add("Receptor (RFC) es requerido para CFDI de Nómina");
        // This is an exact, case-sensitive match, so a null Moneda and "mxn" both add this error.
        if (metadata.Moneda != "MXN")
            errores.Add("Moneda debe ser MXN para CFDI de Nómina");
        if (metadata.Conceptos.Count == 0)
            errores.Add("Al menos un Concepto es requerido para CFDI de Nómina");
    }

    private static void ValidarTraslado(CfdiMetadata metadata, List<string> errores)
    {
        if (string.IsNullOrWhiteSpace(metadata.RfcEmisor))
            errores.Add("Emisor (RFC) es requerido para CFDI de Traslado");
        if (string.IsNullOrWhiteSpace(metadata.RfcReceptor))
            errores.Add("Receptor (RFC) es requerido para CFDI de Traslado");
        if (metadata.Conceptos.Count == 0)
            errores.Add("Al menos un Concepto es requerido para CFDI de Traslado");
    }
}
