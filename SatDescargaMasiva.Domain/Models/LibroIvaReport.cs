/*
 * Models for the monthly VAT book report. They cover per-RFC summary rows for transferred and
 * creditable VAT, per-CFDI detail rows, payment complement detail rows, a breakdown by rate and a
 * totals summary. LibroIvaReport gathers all of them for one year and month. The types hold data
 * only: the computed members derive flags, labels and a difference from the stored fields on each
 * read, and they keep no state of their own.
 */
namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Fila del Libro IVA: una por RFC (trasladado o acreditable).
/// </summary>
public class LibroIvaRow
{
    public string Rfc { get; set; } = string.Empty;
    public string RfcDisplay { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;
    public string TipoCfdi { get; set; } = string.Empty;
    public int Cantidad { get; set; }
    public decimal Subtotal { get; set; }
    public decimal Iva { get; set; }
    public decimal IvaRetenido { get; set; }
    /// <summary>
    /// Exact, case-sensitive match: "PPD" gives true, while "ppd" or "PUE" give false.
    /// </summary>
    public bool EsPpd => MetodoPago == "PPD";
    /// <summary>
    /// "P" marks a payment complement CFDI.
    /// </summary>
    public bool EsComplemento => TipoCfdi == "P";
}

/// <summary>
/// Detalle de un CFDI individual para el reporte "Ver CFDIs incluidos al IVA".
/// </summary>
public class LibroIvaDetalleRow
{
    public string Rfc { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public string MetodoPago { get; set; } = string.Empty;
    public string TipoCfdi { get; set; } = string.Empty;
    public decimal Subtotal { get; set; }
    public decimal Iva { get; set; }
    public decimal IvaRetenido { get; set; }
    public string? CfdiRelacionadosUuids { get; set; }
    public DateTime Fecha { get; set; }
    public string Bandeja { get; set; } = string.Empty;
    public bool EsComplemento => TipoCfdi == "P";
}

/// <summary>
/// Fila del detalle de complementos de pago (tipo P) para el Libro IVA.
/// </summary>
public class ComplementoPagoDetalleRow
{
    public string Rfc { get; set; } = string.Empty;
    public string Uuid { get; set; } = string.Empty;
    public string IdDocumento { get; set; } = string.Empty;
    public DateTime? FechaPago { get; set; }
    public decimal Subtotal { get; set; }
    public decimal IvaTrasladado { get; set; }
    public decimal IvaRetenido { get; set; }
    public decimal IsrRetenido { get; set; }
    public decimal ImportePagado { get; set; }
    public decimal MontoPago { get; set; }
}

/// <summary>
/// Resumen del Libro IVA.
/// </summary>
public class LibroIvaResumen
{
    public decimal TotalTrasladado { get; set; }
    public decimal TotalAcreditable { get; set; }
    /// <summary>
    /// Recomputed on each read, e.g. 1600 transferred minus 1000 creditable gives 600. The result
    /// is negative when creditable VAT is larger.
    /// </summary>
    public decimal Diferencia => TotalTrasladado - TotalAcreditable;
    public int TotalCfdIs { get; set; }
    public decimal TotalIvaRetenidoTrasladado { get; set; }
    public decimal TotalIvaRetenidoAcreditable { get; set; }
    public int TotalPpdPendientes { get; set; }
    public decimal TotalIvaPpdPendiente { get; set; }
}

/// <summary>
/// Fila del desglose de IVA por tasa, agrupada por Bandeja + Tipo + Impuesto + TasaOCuota.
/// </summary>
public class DesglosePorTasaRow
{
    public string Bandeja { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Impuesto { get; set; } = string.Empty;
    public decimal? TasaOCuota { get; set; }
    public string TipoFactor { get; set; } = string.Empty;
    public decimal BaseAcumulada { get; set; }
    public decimal ImporteAcumulado { get; set; }
    public int CantidadCfdis { get; set; }

    /// <summary>
    /// Uses the same rules as CfdIImpuesto.TasaDisplay: a Tasa of 0.08 gives "8%", a Cuota of 0.5
    /// gives "0.5", and a null rate under Tasa gives an empty string.
    /// </summary>
    public string TasaDisplay
    {
        get
        {
            return TipoFactor switch
            {
                "Exento" => "Exento",
                "Cuota" => TasaOCuota?.ToString("0.####") ?? "Cuota",
                _ => TasaOCuota.HasValue ? $"{TasaOCuota.Value * 100:0.##}%" : string.Empty
            };
        }
    }

    /// <summary>
    /// Uses feminine plural labels, unlike the labels in CfdiDescargado and ReporteItem. Unknown
    /// codes pass through.
    /// </summary>
    public string BandejaDisplay => Bandeja switch
    {
        "E" => "Emitidas",
        "R" => "Recibidas",
        _ => Bandeja
    };
}

/// <summary>
/// Reporte completo del Libro IVA.
/// </summary>
public class LibroIvaReport
{
    public int Anio { get; set; }
    public int Mes { get; set; }
    /// <summary>
    /// These rows are the summaries, and DetalleTrasladado and DetalleAcreditable hold the
    /// individual CFDIs behind them.
    /// </summary>
    public List<LibroIvaRow> TrasladadoRows { get; set; } = [];
    public List<LibroIvaRow> AcreditableRows { get; set; } = [];
    public List<LibroIvaDetalleRow> DetalleTrasladado { get; set; } = [];
    public List<LibroIvaDetalleRow> DetalleAcreditable { get; set; } = [];
    /// <summary>
    /// PPD pending rows come as a summary list and a matching detail list, kept apart from the
    /// trasladado and acreditable lists.
    /// </summary>
    public List<LibroIvaRow> PpdPendientesRows { get; set; } = [];
    public List<LibroIvaDetalleRow> DetallePpdPendientes { get; set; } = [];
    public List<ComplementoPagoDetalleRow> ComplementosPago { get; set; } = [];
    public List<DesglosePorTasaRow> DesglosePorTasa { get; set; } = [];
    public LibroIvaResumen Resumen { get; set; } = new();
    public List<ReportTypeSummary> TiposIncluidos { get; set; } = [];
    public string? Notas { get; set; }
    public string? DesgloseNota { get; set; }
}
