namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Una percepción, deducción u otro pago del complemento de nómina.
/// </summary>
public class CfdiNominaDetalle
{
    public string Tipo { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty;
    public string Concepto { get; set; } = string.Empty;
    public decimal ImporteGravado { get; set; }
    public decimal ImporteExento { get; set; }
}
