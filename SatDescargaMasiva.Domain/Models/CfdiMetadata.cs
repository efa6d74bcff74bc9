/*
 * Mutable container for the data parsed from one CFDI XML: the header amounts and codes, the
 * issuer and receiver, the stamp UUID, the concepts, relations, transferred and withheld taxes,
 * the complement names, and payment or payroll info. It also holds SAT status fields that are set
 * separately from the XML. Tipo, Version, EfectoComprobante, Uuid and every list start empty. The
 * other strings have no initializer and start as null, so readers must handle null even though the
 * type is not marked nullable.
 */
namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Todos los datos de un CFDI (v3.3 y v4.0) extraídos de un XML.
/// </summary>
public class CfdiMetadata
{
    // ── Comprobante ─────────────────────────────────────────────────────
    public string Tipo { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string EfectoComprobante { get; set; } = string.Empty;
    public string UsoCFDI { get; set; }
    public string MetodoPago { get; set; }
    public string Serie { get; set; }
    public string Folio { get; set; }
    public string Moneda { get; set; }
    /// <summary>
    /// The amounts are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public decimal? Subtotal { get; set; }
    public decimal? Total { get; set; }
    public decimal? Iva { get; set; }
    public decimal? Ieps { get; set; }
    public decimal? IsrRetenido { get; set; }
    public decimal? IvaRetenido { get; set; }
    public string FormaPago { get; set; }
    public string LugarExpedicion { get; set; }
    public DateTime? Fecha { get; set; }
    public string Exportacion { get; set; }
    /// <summary>
    /// TipoCambio and Descuento are kept as raw text rather than decimals, so any numeric use needs
    /// its own parsing.
    /// </summary>
    public string TipoCambio { get; set; }

    // ── Emisor ──────────────────────────────────────────────────────────
    public string RfcEmisor { get; set; }
    public string NombreEmisor { get; set; }
    public string RegimenFiscalEmisor { get; set; }

    // ── Receptor ────────────────────────────────────────────────────────
    public string RfcReceptor { get; set; }
    public string NombreReceptor { get; set; }
    public string RegimenFiscalReceptor { get; set; }

    // ── Complemento timbre fiscal ────────────────────────────────────────
    public string Uuid { get; set; } = string.Empty;

    // ── Conceptos ────────────────────────────────────────────────────────
    public List<CfdiConcepto> Conceptos { get; set; } = [];

    // ── Relaciones ───────────────────────────────────────────────────────
    public List<CfdiRelacionado> Relaciones { get; set; } = [];

    // ── Impuestos ────────────────────────────────────────────────────────
    public List<CfdiImpuesto> Traslados { get; set; } = [];
    public List<CfdiImpuesto> Retenciones { get; set; } = [];
    public string Descuento { get; set; }

    // ── Complementos ────────────────────────────────────────────────────
    public List<string> Complementos { get; set; } = [];
    /// <summary>
    /// Null by default, so code reading payments must check for a missing complement.
    /// </summary>
    public CfdiPagoInfo? PagoInfo { get; set; }
    public CfdiNominaInfo? NominaInfo { get; set; }

    // ── Estados dinámicos del SAT (para Verificación) ──────────────────
    public DateTime? FechaCancelacion { get; set; }
    public string? EstadoSat { get; set; }
    public string? EstadoCancelacion { get; set; }
}

/// <summary>
/// Relación entre CFDIs (CfdiRelacionados).
/// </summary>
public class CfdiRelacionado
{
    /// <summary>
    /// Both fields start empty rather than null.
    /// </summary>
    public string TipoRelacion { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
}
