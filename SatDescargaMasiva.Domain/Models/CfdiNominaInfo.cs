/*
 * Holds a CFDI's payroll complement data as plain settable properties with no logic of its own.
 * Header totals and employee and job fields sit beside three lists of CfdiNominaDetalle items.
 */
namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Información del complemento de nómina (Nomina 1.2).
/// </summary>
public class CfdiNominaInfo
{
    /// <summary>
    /// Version and TipoNomina start as empty strings rather than null, so they read as empty until
    /// assigned.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public string TipoNomina { get; set; } = string.Empty;
    public DateTime? FechaPago { get; set; }
    public DateTime? FechaInicialPago { get; set; }
    public DateTime? FechaFinalPago { get; set; }
    /// <summary>
    /// NumDiasPagados is a decimal, so fractional day counts such as 7.5 fit.
    /// </summary>
    public decimal? NumDiasPagados { get; set; }
    public decimal? TotalPercepciones { get; set; }
    public decimal? TotalDeducciones { get; set; }
    public decimal? TotalOtrosPagos { get; set; }

    // Datos del empleado (receptor)
    public string? CurpEmisor { get; set; }
    public string? NumSeguridadSocial { get; set; }
    public string? NumEmpleado { get; set; }
    public string? CurpReceptor { get; set; }

    // Datos laborales
    public string? TipoContrato { get; set; }
    public string? TipoJornada { get; set; }
    public string? TipoRegimen { get; set; }
    public string? PeriodicidadPago { get; set; }
    public string? Puesto { get; set; }
    public string? Departamento { get; set; }
    public string? RiesgoPuesto { get; set; }
    /// <summary>
    /// Salary amounts are nullable decimals, so null (no value set) stays distinct from zero.
    /// </summary>
    public decimal? SalarioBaseCotApor { get; set; }
    public decimal? SalarioDiarioIntegrado { get; set; }
    public string? ClaveEntFed { get; set; }
    /// <summary>
    /// Antiguedad and FechaInicioRelLaboral stay as raw text rather than parsed durations or dates.
    /// </summary>
    public string? Antiguedad { get; set; }
    public string? FechaInicioRelLaboral { get; set; }
    public string? RegistroPatronal { get; set; }

    // Detalle
    public List<CfdiNominaDetalle> Percepciones { get; set; } = [];
    /// <summary>
    /// Each detail list starts empty, so callers can add items or iterate without a null check.
    /// </summary>
    public List<CfdiNominaDetalle> Deducciones { get; set; } = [];
    public List<CfdiNominaDetalle> OtrosPagos { get; set; } = [];
}
