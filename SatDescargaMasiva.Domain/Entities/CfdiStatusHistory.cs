/*
 * Records one SAT status change for a CFDI, keyed by taxpayer and Uuid. It keeps the previous and
 * new status, the UTC time of the change and how the change was detected.
 */
namespace SatDescargaMasiva.Domain.Entities;

public class CfdiStatusHistory
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ContribuyenteId { get; set; }
    public string Uuid { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an entry can have no earlier status.
    /// </summary>
    public string? EstadoAnterior { get; set; }
    public string EstadoNuevo { get; set; }
    public DateTime FechaCambio { get; set; } = DateTime.UtcNow;
    public string? MetodoDeteccion { get; set; } // "consulta_sat", "cfdi_nuevo"
    public Contribuyente? Contribuyente { get; set; }
}
