/*
 * Report models: a period report that wraps a list of ReportePeriodoItem, and a summary item with
 * a count and tax totals for one inbox and CFDI type.
 */
namespace SatDescargaMasiva.Domain.Interfaces;

public class ReportePeriodo
{
    public List<ReportePeriodoItem> Periodos { get; set; } = [];
}

public class ReporteItem
{
    public string Bandeja { get; set; } = "";
    public string TipoCfdi { get; set; } = "";
    public int Cantidad { get; set; }
    public decimal? Total { get; set; }
    public decimal? Iva { get; set; }
    public decimal? IvaRetenido { get; set; }
    public decimal? Ieps { get; set; }
    public decimal? IsrRetenido { get; set; }

    /// <summary>
    /// Here E means Emitidos, while in TipoDisplay the same letter means Egresos. Unknown codes
    /// pass through unchanged.
    /// </summary>
    public string BandejaDisplay => Bandeja switch
    {
        "E" => "Emitidos",
        "R" => "Recibidos",
        _ => Bandeja
    };

    public string TipoDisplay => TipoCfdi switch
    {
        "I" => "Ingresos",
        "E" => "Egresos",
        "P" => "Pagos",
        "T" => "Traslados",
        "N" => "Nómina",
        _ => TipoCfdi
    };
}
