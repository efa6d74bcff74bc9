/*
 * Holds optional search criteria, each nullable so it can be left unset, plus paging settings that
 * default to page 1 with 50 items per page.
 */
namespace SatDescargaMasiva.Domain.Interfaces;

/// <summary>
/// Filtros y paginación para ICfdiRepository.SearchAsync.
/// </summary>
public class CfdiSearchFilter
{
    public int? ContribuyenteId { get; set; }
    public string? RfcEmisor { get; set; }
    public string? RfcReceptor { get; set; }
    public string? NombreReceptor { get; set; }
    public string? TipoCfdi { get; set; }
    public string? Uuid { get; set; }
    public DateTime? FechaDesde { get; set; }
    public DateTime? FechaHasta { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;
}
