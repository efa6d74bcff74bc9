namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Resumen del Libro IVA por tipo de CFDI.
/// </summary>
public class ReportTypeSummary
{
    public string Tipo { get; set; } = string.Empty;
    public string Descripcion { get; set; } = string.Empty;
    public int Emitidos { get; set; }
    public int Recibidos { get; set; }
    public decimal IvaEmitido { get; set; }
    public decimal IvaRecibido { get; set; }
}
