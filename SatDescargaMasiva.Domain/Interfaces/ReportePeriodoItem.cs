namespace SatDescargaMasiva.Domain.Interfaces;

/// <summary>
/// Totales de un periodo (mes, trimestre o año) de ReportePeriodo.
/// </summary>
public class ReportePeriodoItem
{
    public int Anio { get; set; }
    public int Mes { get; set; }
    public int Cantidad { get; set; }
    public decimal Total { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Iva { get; set; }
}
