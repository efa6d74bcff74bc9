namespace SatDescargaMasiva.Domain.Exceptions;

/// <summary>
/// Excepción lanzada cuando la autenticación FIEL con el SAT falla,
/// con un código de razón clasificado para evitar aperturas infructuosas
/// del webview CIEC por errores transitorios (firma, reloj, HTTP).
/// </summary>
public sealed class SatAuthenticationException : InvalidOperationException
{
    /// <summary>
    /// Callers branch on Reason to tell transient failures from ones that justify opening the CIEC
    /// webview.
    /// </summary>
    public SatAuthenticationFailureReason Reason { get; }

    public SatAuthenticationException(
        SatAuthenticationFailureReason reason,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Reason = reason;
    }
}
