/*
 * Models one line item of a CFDI: product and unit keys, quantity, unit value and amount, an
 * optional discount and tax object, and its transferred and withheld taxes kept as two separate
 * lists.
 */
namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Un concepto del CFDI con sus impuestos trasladados y retenidos.
/// </summary>
public class CfdiConcepto
{
    public string ClaveProdServ { get; set; } = string.Empty;
    public string? NoIdentificacion { get; set; }
    public string Descripcion { get; set; } = string.Empty;
    public decimal Cantidad { get; set; }
    public string ClaveUnidad { get; set; } = string.Empty;
    public string? Unidad { get; set; }
    public decimal ValorUnitario { get; set; }
    public decimal Importe { get; set; }
    public decimal? Descuento { get; set; }
    public string? ObjetoImp { get; set; }
    /// <summary>
    /// Both tax lists start empty rather than null, so callers can add to them or loop over them
    /// without a null check.
    /// </summary>
    public List<CfdiImpuesto> Traslados { get; set; } = [];
    public List<CfdiImpuesto> Retenciones { get; set; } = [];
}
