namespace SatDescargaMasiva.Domain.Exceptions;

/// <summary>
/// Excepción lanzada cuando un certificado FIEL está vencido o próximo a vencer.
/// </summary>
public class FielExpiredException : Exception
{
    /// <summary>
    /// Per the summary, this is thrown both for an already expired certificate and for one close to
    /// expiring.
    /// </summary>
    public FielExpiredException(string message)
        : base(message) { }

    public FielExpiredException(string message, Exception innerException)
        : base(message, innerException) { }
}
