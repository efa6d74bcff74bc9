/*
 * Holds one report row's type, count text, optional total and bold flag for display.
 */
namespace SatDescargaMasiva.WPF.ViewModels;

public class ReporteDetalleRow
{
    public string Tipo { get; set; } = "";
    public string Cantidad { get; set; } = "";
    public decimal? Total { get; set; }
    /// <summary>
    /// A null total shows literal "$0.00"; otherwise N2 gives two decimals with culture separators,
    /// e.g. 1234.5 → "1,234.50".
    /// </summary>
    public string TotalDisplay => Total.HasValue ? Total.Value.ToString("N2") : "$0.00";
    public bool IsBold { get; set; }
}
