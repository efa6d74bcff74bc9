using System.Net;

namespace SatDescargaMasiva.Domain.Exceptions;

/// <summary>
/// Excepción lanzada cuando el SAT responde con un código HTTP fuera
/// del rango 200-299.
/// </summary>
public sealed class SatHttpException : Exception
{
    public HttpStatusCode StatusCode { get; }

    /// <summary>
    /// The message holds only the numeric code, for example "SAT HTTP 503".
    /// </summary>
    public SatHttpException(HttpStatusCode statusCode)
        : base($"SAT HTTP {(int)statusCode}")
    {
        StatusCode = statusCode;
    }
}
