using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SatDescargaMasiva.Application.Services;

/// <summary>Datos de la e.firma extraídos del contribuyente para firmar el SOAP.</summary>
public record FielData(
    string RfcSolicitante,
    string RfcTercero,
    string CertBase64,
    byte[] KeyRawBytes,
    byte[] KeyPasswordEncrypted);
