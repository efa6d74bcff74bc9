/*
 * Models one document paid by a payment complement: its identity, currency, installment number and
 * balances before and after the payment, plus DR tax totals already added up per kind of tax.
 */
namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Documento relacionado de un pago (complemento de pagos), con sus impuestos DR sumados.
/// </summary>
public class CfdiDoctoRelacionado
{
    public string IdDocumento { get; set; } = string.Empty;
    public string? Serie { get; set; }
    public string? Folio { get; set; }
    /// <summary>
    /// Starts as MXN unless a value is assigned.
    /// </summary>
    public string MonedaDR { get; set; } = "MXN";
    public decimal? EquivalenciaDR { get; set; }
    public int NumParcialidad { get; set; }
    public decimal ImpSaldoAnt { get; set; }
    public decimal ImpPagado { get; set; }
    public decimal ImpSaldoInsoluto { get; set; }
    public string? ObjetoImpDR { get; set; }
    public decimal Subtotal { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrRetenido { get; set; }
}
