/*
 * Holds results of three steps: Solicitar yields a request id, VerificarSolicitud reports status
 * and package ids, and Descargar returns package bytes. Success is derived from contents rather
 * than stored as a flag.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Resultado de la operación Solicitar.
/// </summary>
public class SolicitarResultDto
{
    public string IdSolicitud { get; set; } = string.Empty;
    public string CodEstatus { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    /// <summary>
    /// Success depends only on a non-blank id; CodEstatus and Mensaje are not consulted.
    /// </summary>
    public bool IsSuccess => !string.IsNullOrWhiteSpace(IdSolicitud);
}

/// <summary>
/// Resultado de la operación VerificarSolicitud.
/// </summary>
public class VerificarResultDto
{
    public string EstadoSolicitud { get; set; } = string.Empty;
    public int StatusCode { get; set; }
    /// <summary>
    /// StatusCode 5 means ready and 6 means error; any other value, including the default 0, leaves
    /// both false.
    /// </summary>
    public bool IsReady => StatusCode == 5;
    public bool IsError => StatusCode == 6;
    public string Codigo { get; set; } = string.Empty;
    public string CodEstatus { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty rather than null, so callers can iterate it unless someone assigns null.
    /// </summary>
    public List<string> PaquetesIds { get; set; } = new();
}

/// <summary>
/// Resultado de la operación Descargar.
/// </summary>
public class DescargarResultDto
{
    public byte[] PaqueteBytes { get; set; } = Array.Empty<byte>();
    public string Codigo { get; set; } = string.Empty;
    public string Mensaje { get; set; } = string.Empty;
    /// <summary>
    /// An empty package, the default, counts as failure whatever Codigo says.
    /// </summary>
    public bool IsSuccess => PaqueteBytes.Length > 0;
}
