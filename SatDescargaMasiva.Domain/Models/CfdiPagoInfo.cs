namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Información del complemento de pago (CFDI tipo P).
/// </summary>
public class CfdiPagoInfo
{
    public decimal? MontoTotalPagos { get; set; }
    public List<CfdiPago> Pagos { get; set; } = [];
}

/// <summary>
/// Un pago individual dentro del complemento de pago.
/// </summary>
public class CfdiPago
{
    public DateTime? FechaPago { get; set; }
    public string FormaDePagoP { get; set; } = string.Empty;
    /// <summary>
    /// MonedaP starts as "MXN", so a payment whose XML omits the currency still reads as pesos.
    /// </summary>
    public string? MonedaP { get; set; } = "MXN";
    public string? TipoCambioP { get; set; }
    /// <summary>
    /// Monto is non-nullable, so a missing amount shows up as 0 instead of null.
    /// </summary>
    public decimal Monto { get; set; }
    public string? NumOperacion { get; set; }
    public string? RfcEmisorCtaBen { get; set; }
    public string? CtaBeneficiario { get; set; }
    public string? RfcEmisorCtaOrd { get; set; }
    public string? CtaOrdenante { get; set; }
    public List<CfdiDoctoRelacionado> DoctosRelacionados { get; set; } = [];
}
