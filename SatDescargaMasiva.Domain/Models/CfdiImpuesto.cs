namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Un traslado o retención leído del XML; CfdiParserService lo mapea a la entidad CfdIImpuesto.
/// </summary>
public class CfdiImpuesto
{
    public string Impuesto { get; set; } = string.Empty;
    public string TipoFactor { get; set; } = string.Empty;
    public decimal? TasaOCuota { get; set; }
    public decimal? Base { get; set; }
    public decimal? Importe { get; set; }
}
