/*
 * Exception for a CFDI XML that cannot be parsed. It can carry the missing field name and the file
 * path. Each constructor sets only the properties it takes, so either one may be null.
 */
namespace SatDescargaMasiva.Domain.Exceptions;

/// <summary>
/// Excepción lanzada cuando un XML de CFDI no puede ser parseado.
/// </summary>
public class CfdiParseException : Exception
{
    public string? XmlFilePath { get; }
    public string? MissingField { get; }

    public CfdiParseException(string message)
        : base(message) { }

    public CfdiParseException(string message, string missingField)
        : base(message) => MissingField = missingField;

    public CfdiParseException(string message, string missingField, string xmlFilePath)
        : base(message)
    {
        MissingField = missingField;
        XmlFilePath = xmlFilePath;
    }

    /// <summary>
    /// Keeps the inner cause but leaves MissingField and XmlFilePath null.
    /// </summary>
    public CfdiParseException(string message, Exception innerException)
        : base(message, innerException) { }
}
