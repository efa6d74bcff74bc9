/*
 * Exception for a failed SAT package download that can carry the SAT request id. The constructors
 * without idSolicitud leave IdSolicitud null.
 */
namespace SatDescargaMasiva.Domain.Exceptions;

/// <summary>
/// Excepción lanzada cuando falla la descarga de paquetes del SAT.
/// </summary>
public class SatDownloadException : Exception
{
    public string? IdSolicitud { get; }

    public SatDownloadException(string message)
        : base(message) { }

    public SatDownloadException(string message, string idSolicitud)
        : base(message) => IdSolicitud = idSolicitud;

    public SatDownloadException(string message, Exception innerException)
        : base(message, innerException) { }

    /// <summary>
    /// The only overload that keeps both the request id and the underlying cause.
    /// </summary>
    public SatDownloadException(string message, string idSolicitud, Exception innerException)
        : base(message, innerException) => IdSolicitud = idSolicitud;
}
