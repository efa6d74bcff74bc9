/*
 * Entity for one tax line of a downloaded CFDI, either a retention or a transfer, with two display
 * properties computed on each read from the stored code, factor and rate.
 */
namespace SatDescargaMasiva.Domain.Entities;

public class CfdIImpuesto
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CfdiDescargadoId { get; set; }
    public string Tipo { get; set; } = string.Empty; // "retencion" | "traslado"
    public string Impuesto { get; set; } = string.Empty; // "002" | "003" | "001"
    public string TipoFactor { get; set; } = string.Empty; // "Tasa" | "Cuota" | "Exento"
    public decimal? TasaOCuota { get; set; }
    public decimal Base { get; set; }
    public decimal Importe { get; set; }

    // Navegación
    public CfdiDescargado? CfdiDescargado { get; set; }

    /// <summary>
    /// Each tax accepts its three-digit code, its short name or a single digit; any other non-blank
    /// value passes through unchanged, and blank or whitespace gives an empty string.
    /// </summary>
    public string ImpuestoDescripcion => Impuesto switch
    {
        "001" or "ISR" or "1" => "ISR",
        "002" or "IVA" or "2" => "IVA",
        "003" or "IEPS" or "3" => "IEPS",
        _ => string.IsNullOrWhiteSpace(Impuesto) ? string.Empty : Impuesto,
    };

    /// <summary>
    /// A Tasa rate is stored as a fraction, so 0.16 shows as "16%". A Cuota shows the raw amount,
    /// so 1.2345 shows as "1.2345", or "Cuota" when the amount is null.
    /// </summary>
    public string TasaDisplay => TipoFactor switch
    {
        "Exento" => "Exento",
        "Cuota" => TasaOCuota?.ToString("0.####") ?? "Cuota",
        _ => TasaOCuota.HasValue ? $"{TasaOCuota.Value * 100:0.##}%" : string.Empty,
    };
}
