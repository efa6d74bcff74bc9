namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Un CFDI encontrado en la búsqueda masiva del SAT.
/// </summary>
public class CfdiSearchResult
{
    public string Uuid { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    /// <summary>
    /// FechaCancelacion stays null for results that carry no cancellation date.
    /// </summary>
    public DateTime? FechaCancelacion { get; set; }
    public string? TipoComprobante { get; set; }
}
