/*
 * Entity for one bulk download request to SAT, covering one taxpayer and a date range. It tracks
 * the request kind, the local and SAT status, the SAT request id, the error text and the
 * downloaded package ids, and it links to the CFDIs the request produced. A new instance starts
 * with Estado "pendiente" and TipoSolicitudSat "CFDI".
 */
namespace SatDescargaMasiva.Domain.Entities;

public class SolicitudDescarga
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ContribuyenteId { get; set; }
    public string Tipo { get; set; } = string.Empty; // emitidos | recibidos | metadata
    public string TipoSolicitudSat { get; set; } = "CFDI"; // CFDI | Metadata
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public string? IdSolicitudSat { get; set; }
    public string Estado { get; set; } = "pendiente";
    public string? MensajeError { get; set; }
    public bool EsDiferido { get; set; }
    public DateTime Creado { get; set; } = DateTime.UtcNow;
    public DateTime? UltimaVerificacion { get; set; }
    public string? EstadoSat { get; set; }
    public string? CodigoEstadoSat { get; set; }
    /// <summary>
    /// All package ids sit in one comma-separated string, so a caller must split it to get each id.
    /// </summary>
    public string? PaquetesIds { get; set; } // IDs de paquetes separados por coma

    /// <summary>
    /// Shows fixed text when no SAT request id is stored, whether the id is null or empty.
    /// </summary>
    public string IdSolicitudSatDisplay =>
        !string.IsNullOrEmpty(IdSolicitudSat)
            ? IdSolicitudSat
            : "Solicitud con contraseña";

    public ICollection<CfdiDescargado> CfdIs { get; set; } = new List<CfdiDescargado>();
}
