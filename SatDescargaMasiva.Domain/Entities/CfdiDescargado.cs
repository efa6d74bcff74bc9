/*
 * Entity for one downloaded CFDI, identified by Uuid, tied to a taxpayer by ContribuyenteId and
 * optionally to the download request that produced it. It holds the header amounts, the issuer and
 * receiver, the paths to the XML, acknowledgment and PDF files, the SAT status fields, and a
 * collection of tax lines. Read-only properties derive display values and flags from these stored
 * fields each time they are read.
 */
using System.ComponentModel;

namespace SatDescargaMasiva.Domain.Entities;

public class CfdiDescargado
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int ContribuyenteId { get; set; }
    /// <summary>
    /// Nullable, so a CFDI can be stored without any SolicitudDescarga.
    /// </summary>
    public Guid? SolicitudId { get; set; }
    public string Uuid { get; set; } = string.Empty;
    public string? RfcEmisor { get; set; }
    public string? NombreEmisor { get; set; }
    public string? RfcReceptor { get; set; }
    public string? NombreReceptor { get; set; }
    public decimal? Total { get; set; }
    public decimal? Subtotal { get; set; }
    public decimal? Iva { get; set; }
    public string Moneda { get; set; } = "MXN";
    public DateTime? Fecha { get; set; }
    public string? FormaPago { get; set; }
    public string? RutaXml { get; set; }
    public string? RutaAcuse { get; set; }
    public string? RutaPdf { get; set; }

    [DisplayName("Tiene XML")]
    public bool TieneXml => !string.IsNullOrEmpty(RutaXml);

    [DisplayName("Tiene Acuse")]
    public bool TieneAcuse => !string.IsNullOrEmpty(RutaAcuse);
    public string? EstadoSat { get; set; }
    public DateTime? FechaCancelacion { get; set; }
    public DateTime? UltimaVerificacion { get; set; }
    /// <summary>
    /// Defaults to the UTC time the object is created, which is separate from the CFDI's own Fecha.
    /// </summary>
    public DateTime FechaDescarga { get; set; } = DateTime.UtcNow;

    // Desglose de impuestos, metadatos CFDI y clasificación Emitido/Recibido (Libro IVA)
    public ICollection<CfdIImpuesto> Impuestos { get; set; } = new List<CfdIImpuesto>();
    public string? TipoCfdi { get; set; }
    public string? VersionCfdi { get; set; }
    public string? EfectoComprobante { get; set; }
    public string? UsoCFDI { get; set; }
    public string? MetodoPago { get; set; }
    public string? EstadoCancelacion { get; set; }
    public string? CfdiRelacionadosUuids { get; set; }
    public string? Serie { get; set; }
    public string? Folio { get; set; }
    public string? RegimenFiscalEmisor { get; set; }
    public string? RegimenFiscalReceptor { get; set; }
    public decimal? Ieps { get; set; }
    public decimal? IsrRetenido { get; set; }
    public decimal? IvaRetenido { get; set; }
    public string? Bandeja { get; set; }

    [DisplayName("Bandeja")]
    public string BandejaDisplay => Bandeja switch
    {
        "E" => "Emitido",
        "R" => "Recibido",
        _ => Bandeja ?? ""
    };

    // Navegación
    public SolicitudDescarga? Solicitud { get; set; }
}
