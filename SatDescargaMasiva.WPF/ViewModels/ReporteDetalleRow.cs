namespace SatDescargaMasiva.WPF.ViewModels;

public class ReporteDetalleRow
{
    public string Tipo { get; set; } = "";
    public string Cantidad { get; set; } = "";
    public decimal? Total { get; set; }
    /// <summary>
    /// N2 follows the current culture without a symbol, e.g. 1234.5 gives "1,234.50" in en-US; a
    /// row without data shows 0 in the same form.
    /// </summary>
    public string TotalDisplay => (Total ?? 0m).ToString("N2");
    public bool IsBold { get; set; }
}
