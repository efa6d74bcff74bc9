/*
 * Talks to the SAT bulk-download SOAP services for three steps: submitting a download request,
 * checking its status, and fetching a package. One of the SetFiel overloads must run first. It
 * stores the requester RFCs, the base64 certificate, its issuer and serial number, and the private
 * key in instance fields that every operation reads. Each operation throws if any of those four
 * signing values is still null. Each operation then builds a dictionary of values, has
 * SatSoapSigner turn it into a signed envelope, sends it through the availability policy with a
 * WRAP token, and parses the reply XML into a DTO. Parsers match elements by local name, so
 * namespace prefixes do not matter, and two of them fall back to an HTML-encoded legacy XML
 * payload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Sat;

/// <summary>
/// Holds FIEL state set by SetFiel, so an instance works with one set of credentials at a time, and
/// each later SetFiel call overwrites it.
/// </summary>
public class SatSoapClient : ISatDownloadService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SatSoapClient> _logger;
    /// <summary>
    /// Every SOAP call is routed through this policy under a per-endpoint key; when none is
    /// injected, a default SatAvailabilityPolicy is created.
    /// </summary>
    private readonly ISatAvailabilityPolicy _availabilityPolicy;

    /// <summary>
    /// Filled by SetFiel; the three operations refuse to run while the key, certificate, issuer or
    /// serial is still null.
    /// </summary>
    private string? _certBase64;
    private AsymmetricKeyParameter? _privateKey;
    private string? _rfcSolicitante;
    private string? _rfcTercero;
    private string? _issuerName;
    private string? _serialNumber;

    private const string DesNs = "http://DescargaMasivaTerceros.sat.gob.mx";
    /// <summary>
    /// Used only when the constructor receives null for the matching endpoint argument.
    /// </summary>
    private const string DefaultSolicitudEndpoint = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/SolicitaDescargaService.svc";
    private const string DefaultVerificacionEndpoint = "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/VerificaSolicitudDescargaService.svc";
    private const string DefaultDescargaEndpoint = "https://cfdidescargamasiva.clouda.sat.gob.mx/DescargaMasivaService.svc";
    
    // SOAP Actions según documentación oficial SAT
    private const string SoapActionSolicitarEmitidos = "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaEmitidos";
    /// <summary>
    /// Chosen by SolicitarDescargaAsync from tipoSolicitud and sent as the SOAPAction header.
    /// </summary>
    private const string SoapActionSolicitarRecibidos = "http://DescargaMasivaTerceros.sat.gob.mx/ISolicitaDescargaService/SolicitaDescargaRecibidos";
    private const string SoapActionVerificar = "http://DescargaMasivaTerceros.sat.gob.mx/IVerificaSolicitudDescargaService/VerificaSolicitudDescarga";
    private const string SoapActionDescargar = "http://DescargaMasivaTerceros.sat.gob.mx/IDescargaMasivaTercerosService/Descargar";

    /// <summary>
    /// Fixed at construction; each operation posts to exactly one of these three addresses.
    /// </summary>
    private readonly string _solicitudEndpoint;
    private readonly string _verificacionEndpoint;
    private readonly string _descargaEndpoint;

    /// <summary>
    /// httpClient and logger are required and throw ArgumentNullException when null; the endpoints
    /// and the policy are optional and fall back to defaults.
    /// </summary>
    public SatSoapClient(
        HttpClient httpClient, 
        ILogger<SatSoapClient> logger,
        string? solicitudEndpoint = null,
        string? verificacionEndpoint = null,
        string? descargaEndpoint = null,
        ISatAvailabilityPolicy? availabilityPolicy = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _availabilityPolicy = availabilityPolicy ?? new SatAvailabilityPolicy();
        _solicitudEndpoint = solicitudEndpoint ?? DefaultSolicitudEndpoint;
        _verificacionEndpoint = verificacionEndpoint ?? DefaultVerificacionEndpoint;
        _descargaEndpoint = descargaEndpoint ?? DefaultDescargaEndpoint;
    }

    /// <summary>
    /// Stores already-parsed credentials as given, without validation; passing null for the key,
    /// certificate, issuer or serial makes the later operations throw their "FIEL not configured"
    /// error.
    /// </summary>
    public void SetFiel(string rfcSolicitante, string rfcTercero, string certBase64, AsymmetricKeyParameter privateKey, string issuerName, string serialNumber)
    {
        _rfcSolicitante = rfcSolicitante;
        _rfcTercero = rfcTercero;
        _certBase64 = certBase64;
        _privateKey = privateKey;
        _issuerName = issuerName;
        _serialNumber = serialNumber;
    }

    /// <summary>
    /// Builds the same state from stored FIEL data. It decrypts the key password via FielStore,
    /// parses the certificate for issuer and serial, then decrypts the private key with that
    /// password. The method is unsafe only so the password can be pinned and wiped.
    /// </summary>
    public unsafe void SetFiel(FielData fiel)
    {
        _rfcSolicitante = fiel.RfcSolicitante;
        _rfcTercero = fiel.RfcTercero;
        _certBase64 = fiel.CertBase64;
        var fielStore = new FielStore();
        string password;
        // The SecureString returned by Unprotect is disposed as soon as its contents are copied
        // into a managed string.
        using (var secure = fielStore.Unprotect(fiel.KeyPasswordEncrypted))
        {
            password = MarshalSecureString(secure);
        }
        try
        {
            // Parse X509 certificate to extract issuer name and serial number
            var certBytes = Convert.FromBase64String(fiel.CertBase64);
            // Issuer DN and serial come from the DER certificate bytes; the serial is stored as
            // the decimal text of its BigInteger.
            var certParser = new X509CertificateParser();
            var x509Cert = certParser.ReadCertificate(certBytes);
            _issuerName = x509Cert.IssuerDN.ToString();
            _serialNumber = x509Cert.SerialNumber.ToString();

            // If the certificate or key fails to parse, the RFC and certificate fields assigned
            // above keep their new values while _privateKey keeps its previous one.
            _privateKey = ParsePrivateKey(fiel.KeyRawBytes, password);
        }
        finally
        {
            // Runs whether parsing succeeds or throws. It overwrites each character of the
            // password string in place with '\0' through a pinned pointer.
            fixed (char* ptr = password.AsSpan())
            {
                for (var i = 0; i < password.Length; i++)
                {
                    ptr[i] = '\0';
                }
            }
        }
    }

    /// <summary>
    /// Supplies the password to PemReader when the PEM block is encrypted; each call returns a new
    /// char array.
    /// </summary>
    private sealed class PasswordFinder : IPasswordFinder
    {
        private readonly string _password;

        public PasswordFinder(string password)
        {
            _password = password;
        }

        public char[] GetPassword() => _password.ToCharArray();
    }

    /// <summary>
    /// Accepts two key encodings. Text that starts with five '-' characters, as a PEM armor line
    /// does, goes through PemReader. Anything else is treated as binary encrypted key data for
    /// PrivateKeyFactory.DecryptKey.
    /// </summary>
    private static AsymmetricKeyParameter ParsePrivateKey(byte[] keyBytes, string password)
    {
        // Input shorter than five bytes cannot be PEM and goes down the binary path.
        var isPem = keyBytes.Length >= 5 &&
                    keyBytes[0] == (byte)'-' &&
                    keyBytes[1] == (byte)'-' &&
                    keyBytes[2] == (byte)'-' &&
                    keyBytes[3] == (byte)'-' &&
                    keyBytes[4] == (byte)'-';

        if (isPem)
        {
            var pemText = Encoding.UTF8.GetString(keyBytes);
            using var reader = new StringReader(pemText);
            var pemReader = new PemReader(reader, new PasswordFinder(password));
            // Both a key pair and a lone key parameter are accepted. Null or any other object,
            // such as a certificate, falls to the default case and throws.
            var pemObject = pemReader.ReadObject();

            switch (pemObject)
            {
                case AsymmetricCipherKeyPair keyPair:
                    return keyPair.Private;
                case AsymmetricKeyParameter privateKey:
                    return privateKey;
                default:
                    throw new InvalidOperationException("El archivo .key no contiene una llave privada válida.");
            }
        }

        try
        {
            // Binary path: a wrong password surfaces as InvalidCipherTextException and is rethrown
            // with a readable message; other parse errors propagate unchanged.
            return PrivateKeyFactory.DecryptKey(password.ToCharArray(), keyBytes);
        }
        catch (InvalidCipherTextException)
        {
            throw new InvalidOperationException("La contraseña de la llave privada no es válida.");
        }
    }

    /// <summary>
    /// Copies the SecureString into unmanaged BSTR memory and reads it back as a managed string.
    /// </summary>
    private static string MarshalSecureString(SecureString secureString)
    {
        var pointer = Marshal.SecureStringToBSTR(secureString);
        try
        {
            // A null result becomes an InvalidOperationException instead of a null password.
            return Marshal.PtrToStringBSTR(pointer) ?? throw new InvalidOperationException("Error al descifrar la contraseña de la FIEL.");
        }
        finally
        {
            // ZeroFreeBSTR clears the unmanaged copy even when reading it throws.
            Marshal.ZeroFreeBSTR(pointer);
        }
    }

    /// <summary>
    /// Submits a download request and returns SAT's IdSolicitud with status. Example: tipoSolicitud
    /// "Recibidas" with tipoSolicitudSat "CFDI" signs RfcSolicitante, TipoSolicitud, FechaInicial,
    /// FechaFinal, TipoComprobante=I, EstadoComprobante=Vigente and RfcReceptor, then posts to the
    /// request endpoint with the received-invoices action.
    /// </summary>
    public async Task<SolicitarResultDto> SolicitarDescargaAsync(
        string token,
        string rfcSolicitante,
        string rfcTercero,
        string fechaInicial,
        string fechaFinal,
        string tipoSolicitud,
        string tipoSolicitudSat,
        int tipoComplemento = 0)
    {
        if (_privateKey == null || _certBase64 == null || _issuerName == null || _serialNumber == null)
        {
            throw new InvalidOperationException("FIEL not configured. Call SetFiel first.");
        }

        // Any value other than "Emitidas" (case-insensitive) selects the received-invoices
        // operation.
        var isEmitidos = tipoSolicitud.Equals("Emitidas", StringComparison.OrdinalIgnoreCase);
        // Likewise, only "Metadata" selects the metadata shape; every other value gets the
        // invoice-type and state filters below.
        var isMetadata = tipoSolicitudSat.Equals("Metadata", StringComparison.OrdinalIgnoreCase);

        var operationName = isEmitidos ? "SolicitaDescargaEmitidos" : "SolicitaDescargaRecibidos";
        var soapAction = isEmitidos
            ? SoapActionSolicitarEmitidos
            : SoapActionSolicitarRecibidos;

        // RfcSolicitante and the issuer or receiver RFC come from SetFiel state, not from the
        // rfcSolicitante argument.
        var elementsToSign = new Dictionary<string, string>
        {
            ["RfcSolicitante"] = _rfcSolicitante!,
            ["TipoSolicitud"] = tipoSolicitudSat,
            ["FechaInicial"] = fechaInicial,
            ["FechaFinal"] = fechaFinal
        };

        if (isMetadata)
        {
            // For metadata, only the requester's RFC is added, as issuer when requesting issued
            // invoices and as receiver otherwise.
            elementsToSign[isEmitidos ? "RfcEmisor" : "RfcReceptor"] = _rfcSolicitante!;
        }
        else
        {
            elementsToSign["TipoComprobante"] = "I";
            // Issued requests ask for every invoice state; received requests ask only for current
            // ones.
            elementsToSign["EstadoComprobante"] = isEmitidos ? "Todos" : "Vigente";
            elementsToSign[isEmitidos ? "RfcEmisor" : "RfcReceptor"] = _rfcSolicitante!;
        }

        // Zero or a negative value leaves the complement filter out; for example, 5 adds
        // TipoComplemento="5".
        if (tipoComplemento > 0)
        {
            elementsToSign["TipoComplemento"] = tipoComplemento.ToString();
        }

        // The operation name and the element name "solicitud" are passed together with the values,
        // the certificate, the issuer, the serial and the key.
        var soapXml = SatSoapSigner.BuildOperationEnvelope(
            operationName,
            "solicitud",
            elementsToSign,
            _certBase64!,
            _issuerName!,
            _serialNumber!,
            _privateKey!);

        // Submission passes allowTransientRetry: false, while verification and download pass true.
        // Each call uses its own endpointKey with the availability policy.
        var response = await SendSoapRequestAsync(soapXml, soapAction, token, _solicitudEndpoint, endpointKey: "sat-request-soap", allowTransientRetry: false);
        // A reply without a Result element yields an empty IdSolicitud instead of an exception, so
        // callers must check it.
        return ParseSolicitarResponse(response);
    }

    /// <summary>
    /// Checks the status of an earlier request and returns the mapped state, a status code and any
    /// package IDs.
    /// </summary>
    public async Task<VerificarResultDto> VerificarSolicitudAsync(
        string token,
        string rfcSolicitante,
        string rfcTercero,
        string idSolicitud)
    {
        if (_privateKey == null || _certBase64 == null || _issuerName == null || _serialNumber == null)
        {
            throw new InvalidOperationException("FIEL not configured. Call SetFiel first.");
        }

        var elementsToSign = new Dictionary<string, string>
        {
            ["IdSolicitud"] = idSolicitud,
            ["RfcSolicitante"] = _rfcSolicitante!
        };

        AppLogger.Debug($"VerificarSolicitud: Enviando solicitud para IdSolicitud={idSolicitud}");

        var soapXml = SatSoapSigner.BuildOperationEnvelope(
            "VerificaSolicitudDescarga",
            "solicitud",
            elementsToSign,
            _certBase64!,
            _issuerName!,
            _serialNumber!,
            _privateKey!);

        // Goes to the verification endpoint with transient retry allowed.
        var response = await SendSoapRequestAsync(soapXml, SoapActionVerificar, token, _verificacionEndpoint, endpointKey: "sat-verification-soap", allowTransientRetry: true);

        AppLogger.Debug($"Verificar raw response: {response}");
        // The parsed result reports a state text, a numeric StatusCode and package IDs;
        // ParseVerificarResponse explains the mapping.
        var result = ParseVerificarResponse(response);
        AppLogger.Debug($"VerificarSolicitud: Respuesta - EstadoSolicitud={result.EstadoSolicitud}, IsReady={result.IsReady}, IsError={result.IsError}");
        return result;
    }

    /// <summary>
    /// Fetches one package and returns its decoded bytes. The reply shape is chosen by
    /// tipoSolicitudSat, the same value that picked the request shape.
    /// </summary>
    public async Task<DescargarResultDto> DescargarPaqueteAsync(
        string token,
        string rfcSolicitante,
        string rfcTercero,
        string idSolicitud,
        string paquete,
        string tipoSolicitudSat)
    {
        if (_privateKey == null || _certBase64 == null || _issuerName == null || _serialNumber == null)
        {
            throw new InvalidOperationException("FIEL not configured. Call SetFiel first.");
        }

        var elementsToSign = new Dictionary<string, string>
        {
            ["IdPaquete"] = paquete,
            ["RfcSolicitante"] = _rfcSolicitante!
        };

        // The download uses a different operation and element name than the other two calls, but
        // it signs the same pair of the ID plus RfcSolicitante.
        var soapXml = SatSoapSigner.BuildOperationEnvelope(
            "PeticionDescargaMasivaTercerosEntrada",
            "peticionDescarga",
            elementsToSign,
            _certBase64!,
            _issuerName!,
            _serialNumber!,
            _privateKey!);

        var response = await SendSoapRequestAsync(soapXml, SoapActionDescargar, token, _descargaEndpoint, endpointKey: "sat-package-download-soap", allowTransientRetry: true);
        AppLogger.Debug($"Descargar raw response: {response}");
        // Only "Metadata" (case-insensitive) selects the metadata parser; every other value uses
        // the general one.
        var result = tipoSolicitudSat.Equals("Metadata", StringComparison.OrdinalIgnoreCase)
            ? ParseDescargarMetadataResponse(response)
            : ParseDescargarResponse(response);
        AppLogger.Debug($"Descargar parsed: Codigo={result.Codigo}, Mensaje={result.Mensaje}, PaqueteBytes={result.PaqueteBytes.Length}");

        // Both parsers can return Codigo 300 for an empty package. Here that code, or any message
        // that mentions "Token" in any case, is raised as a SatDownloadException instead of being
        // returned.
        if (result.Codigo == "300" || (result.Mensaje?.Contains("Token", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            throw new SatDownloadException($"Token inválido al descargar paquete {paquete}: {result.Mensaje}");
        }

        return result;
    }

    /// <summary>
    /// The send is wrapped in a delegate that the policy invokes under endpointKey; the argument
    /// the policy passes to the delegate is ignored.
    /// </summary>
    private async Task<string> SendSoapRequestAsync(string soapXml, string soapAction, string token, string endpointUrl, string endpointKey, bool allowTransientRetry = true)
    {
        return await _availabilityPolicy.ExecuteAsync(
            endpointKey,
            _ => SendSoapRequestCoreAsync(soapXml, soapAction, token, endpointUrl),
            allowTransientRetry).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts one envelope and returns the raw reply text. Transport failures, non-success HTTP
    /// statuses and SOAP faults are all turned into SatDownloadException.
    /// </summary>
    private async Task<string> SendSoapRequestCoreAsync(string soapXml, string soapAction, string token, string endpointUrl)
    {
        // A fresh request message is built on each invocation, because HttpClient does not send
        // the same HttpRequestMessage twice.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpointUrl);
        // The token goes in WRAP form; for example, the token abc becomes WRAP access_token="abc".
        request.Headers.Add("Authorization", $"WRAP access_token=\"{token}\"");
        request.Headers.Add("SOAPAction", soapAction);
        // The body is sent as UTF-8 text/xml, the media type that goes with a SOAPAction header.
        request.Content = new StringContent(soapXml, Encoding.UTF8, "text/xml");

        HttpResponseMessage response;
        try
        {
            // No cancellation token is passed, so an OperationCanceledException here comes from
            // HttpClient's timeout and is reported as a timeout.
            response = await _httpClient.SendAsync(request);
        }
        catch (OperationCanceledException ex)
        {
            AppLogger.Error($"Timeout al conectar con el servicio SAT: {endpointUrl}");
            throw new SatDownloadException(
                "La solicitud al SAT tardó demasiado. El servidor SAT podría estar saturado. Intente nuevamente más tarde.",
                ex);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogError(ex, "Error de conexión al servicio SAT en {Endpoint}", endpointUrl);
            throw new SatDownloadException(
                "Error de conexión al servicio SAT. Verifique su conexión a internet.",
                ex);
        }

        // The body is read before the status check so that error replies can be logged and quoted.
        var responseContent = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // AppLogger receives the full body. The ILogger entry and the exception message carry
            // at most 300 characters plus "...".
            AppLogger.Warning($"SAT HTTP {(int)response.StatusCode} from {endpointUrl}: {responseContent}");
            var truncatedResponse = TruncateResponse(responseContent);
            _logger.LogWarning(
                "SAT service returned HTTP {StatusCode} from {Endpoint}: {Response}",
                (int)response.StatusCode,
                endpointUrl,
                truncatedResponse);

            // The HTTP status travels in the inner SatHttpException so that callers can inspect
            // it.
            throw new SatDownloadException(
                $"El servicio SAT respondió con error HTTP {(int)response.StatusCode}. Detalle: {truncatedResponse}",
                new SatHttpException(response.StatusCode));
        }

        // Faults are detected by substring on the raw text, so only faults with the s: or soap:
        // prefix are caught here.
        if (responseContent.Contains("s:Fault") || responseContent.Contains("soap:Fault"))
        {
            var faultDetail = ExtractFaultDetail(responseContent);
            AppLogger.Warning($"SAT SOAP fault from {endpointUrl}: {faultDetail}");
            _logger.LogWarning("SAT SOAP fault from {Endpoint}: {Fault}", endpointUrl, faultDetail);
            throw new SatDownloadException($"Error del servicio SAT: {faultDetail}");
        }

        // Reaching this point means HTTP success and no detected fault; interpreting the content
        // is left to the parsers.
        return responseContent;
    }

    /// <summary>
    /// Reads the first element in document order whose local name ends in "Result", such as
    /// SolicitaDescargaEmitidosResult. Its IdSolicitud, CodEstatus and Mensaje attributes each
    /// default to empty. Malformed XML throws from XDocument.Parse.
    /// </summary>
    private static SolicitarResultDto ParseSolicitarResponse(string responseXml)
    {
        var doc = XDocument.Parse(responseXml);
        var resultElement = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.EndsWith("Result"));

        if (resultElement == null)
        {
            // The CodEstatus and Mensaje text here mark a missing Result element; the method
            // returns this instead of throwing.
            return new SolicitarResultDto
            {
                IdSolicitud = string.Empty,
                CodEstatus = "SolicitaResult no encontrado",
                Mensaje = "La respuesta SAT no contiene un elemento Result"
            };
        }

        var idSolicitud = resultElement.Attribute("IdSolicitud")?.Value ?? string.Empty;
        var codEstatus = resultElement.Attribute("CodEstatus")?.Value ?? string.Empty;
        var mensaje = resultElement.Attribute("Mensaje")?.Value ?? string.Empty;

        return new SolicitarResultDto
        {
            IdSolicitud = idSolicitud,
            CodEstatus = codEstatus,
            Mensaje = mensaje
        };
    }

    /// <summary>
    /// Produces a status DTO in one of three ways: the legacy encoded payload, the EstadoSolicitud
    /// attribute of the Result element (numeric or text), or an Error fallback with status 6.
    /// </summary>
    private static VerificarResultDto ParseVerificarResponse(string responseXml)
    {
        var doc = XDocument.Parse(responseXml);
        var resultElement = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName.EndsWith("Result"));

        // A result without EstadoSolicitud may be the legacy reply, whose VerificaResult element
        // holds the encoded XML; with neither, the method falls through to the "NoData" error.
        if (string.IsNullOrWhiteSpace(resultElement?.Attribute("EstadoSolicitud")?.Value))
        {
            var legacyResult = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "VerificaResult")?.Value;

            if (!string.IsNullOrWhiteSpace(legacyResult))
            {
                return ParseVerificaResultLegacy(legacyResult);
            }
        }

        // Read again because the legacy branch above can be skipped even when the attribute is
        // missing.
        var estado = resultElement?.Attribute("EstadoSolicitud")?.Value;

        if (!string.IsNullOrWhiteSpace(estado))
        {
            // resultElement cannot be null here, since estado was read from it.
            var codEstatus = resultElement!.Attribute("CodEstatus")?.Value ?? string.Empty;
            var mensaje = resultElement!.Attribute("Mensaje")?.Value ?? string.Empty;
            var codigoEstado = resultElement!.Attribute("CodigoEstadoSolicitud")?.Value ?? string.Empty;

            // Each package usually comes in its own IdsPaquetes element; all of them are read.
            var packageIds = string.Join(",", resultElement.Elements()
                .Where(e => e.Name.LocalName == "IdsPaquetes").Select(e => e.Value));

            // Package IDs may also be separated by commas, semicolons or spaces. For example,
            // "A,B; C" becomes [A, B, C].
            var paquetes = packageIds.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            // Numeric states are mapped to text and a status code. Other text goes through
            // MapEstadoToStatusCode and keeps its own wording.
            if (int.TryParse(estado, out var parsedEstado))
            {
                // For example, "3" gives ("Terminado", 5); "0" with CodEstatus 5004 or a "No se
                // encontro" message gives ("Vencida", 6); "9" gives ("Desconocido (9)", 0).
                var (mappedEstado, mappedStatus) = parsedEstado switch
                {
                    0 => (codEstatus == "5004" || mensaje.Contains("No se encontro", StringComparison.OrdinalIgnoreCase)
                        ? ("Vencida", 6)
                        : ("No iniciada", 2)),
                    1 => ("Aceptada", 3),
                    2 => ("En proceso", 4),
                    3 => ("Terminado", 5),
                    4 => ("Error", 6),
                    5 => ("Rechazado", 6),
                    6 => ("Vencida", 6),
                    _ => ($"Desconocido ({parsedEstado})", 0)
                };

                return new VerificarResultDto
                {
                    EstadoSolicitud = mappedEstado,
                    StatusCode = mappedStatus,
                    Codigo = codigoEstado,
                    CodEstatus = codEstatus,
                    Mensaje = mensaje,
                    PaquetesIds = paquetes
                };
            }

            // For example, estado "Terminado" keeps that text and gets StatusCode 5.
            return new VerificarResultDto
            {
                EstadoSolicitud = estado,
                StatusCode = MapEstadoToStatusCode(estado),
                Codigo = codigoEstado,
                CodEstatus = codEstatus,
                Mensaje = mensaje,
                PaquetesIds = paquetes
            };
        }

        // No state and no legacy payload: the server's CodEstatus and Mensaje are kept when
        // present; otherwise "NoData" and a default message are used.
        var fallbackCodEstatus = resultElement?.Attribute("CodEstatus")?.Value ?? "NoData";
        var fallbackMensaje = resultElement?.Attribute("Mensaje")?.Value ?? "La respuesta SAT no contiene datos de verificación";

        return new VerificarResultDto
        {
            EstadoSolicitud = "Error",
            StatusCode = 6,
            Codigo = fallbackCodEstatus,
            CodEstatus = fallbackCodEstatus,
            Mensaje = fallbackMensaje
        };
    }

    /// <summary>
    /// Handles the older reply, whose status arrives as entity-encoded XML text inside
    /// VerificaResult.
    /// </summary>
    private static VerificarResultDto ParseVerificaResultLegacy(string verificaResultEncoded)
    {
        try
        {
            // Entities such as &lt;Estado&gt; are decoded back to markup before the text can be
            // parsed.
            var decoded = WebUtility.HtmlDecode(verificaResultEncoded);
            var doc = XDocument.Parse(decoded);

            var estado = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Estado")?.Value ?? string.Empty;
            var codigo = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Codigo")?.Value ?? string.Empty;
            var mensaje = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Mensaje")?.Value ?? string.Empty;

            // Every Paquete element becomes an ID after trimming; blank ones are dropped.
            var paquetes = doc.Descendants()
                .Where(e => e.Name.LocalName == "Paquete")
                .Select(e => e.Value.Trim())
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .ToList();

            // CodEstatus is not filled in on this path, and the state text goes through the text
            // mapping only.
            return new VerificarResultDto
            {
                EstadoSolicitud = estado,
                StatusCode = MapEstadoToStatusCode(estado),
                Codigo = codigo,
                Mensaje = mensaje,
                PaquetesIds = paquetes
            };
        }
        catch (Exception ex)
        {
            // Any decode or parse failure becomes an Error result with status 6 instead of
            // propagating.
            return new VerificarResultDto
            {
                EstadoSolicitud = "Error",
                StatusCode = 6,
                Codigo = "ParseError",
                Mensaje = $"Error al decodificar respuesta SAT: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Decodes the package for non-metadata downloads. Code and message come from the attributes of
    /// the "respuesta" element. The order of tries is: a filled Paquete, an empty Paquete with code
    /// 300, the legacy PeticionDescargaResult payload, and finally ParseError.
    /// </summary>
    private static DescargarResultDto ParseDescargarResponse(string responseXml)
    {
        var doc = XDocument.Parse(responseXml);
        var paqueteElement = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Paquete");

        if (paqueteElement != null)
        {
            var codigo = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "respuesta")?.Attribute("CodEstatus")?.Value ?? string.Empty;
            var mensaje = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "respuesta")?.Attribute("Mensaje")?.Value ?? string.Empty;
            // Trimming removes the whitespace and line breaks around the base64 text before
            // decoding.
            var base64Content = paqueteElement.Value?.Trim();

            if (!string.IsNullOrWhiteSpace(base64Content))
            {
                try
                {
                    var zipBytes = Convert.FromBase64String(base64Content);

                    return new DescargarResultDto
                    {
                        PaqueteBytes = zipBytes,
                        Codigo = codigo,
                        Mensaje = mensaje
                    };
                }
                catch (FormatException ex)
                {
                    return new DescargarResultDto
                    {
                        Codigo = "Base64Error",
                        Mensaje = $"Los datos del paquete no están en formato Base64 válido: {ex.Message}"
                    };
                }
            }
            else if (codigo == "300")
            {
                // An empty package with code 300 is reported as a token problem;
                // DescargarPaqueteAsync turns this into an exception.
                return new DescargarResultDto
                {
                    Codigo = codigo,
                    Mensaje = string.IsNullOrWhiteSpace(mensaje) ? "Token inválido" : mensaje,
                    PaqueteBytes = Array.Empty<byte>()
                };
            }
        }

        // Reached when there is no Paquete element, or an empty one with a code other than 300.
        var legacyResult = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "PeticionDescargaResult")?.Value;

        if (!string.IsNullOrWhiteSpace(legacyResult))
        {
            return ParseDescargaResultLegacy(legacyResult);
        }

        return new DescargarResultDto
        {
            Codigo = "ParseError",
            Mensaje = "No se encontró el elemento Paquete en la respuesta del SAT"
        };
    }

    /// <summary>
    /// Metadata variant of the download parser. It has no legacy fallback and reports success with
    /// its own code.
    /// </summary>
    private static DescargarResultDto ParseDescargarMetadataResponse(string xmlContent)
    {
        var doc = XDocument.Parse(xmlContent);
        var codigo = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "respuesta")?.Attribute("CodEstatus")?.Value ?? string.Empty;
        var mensaje = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "respuesta")?.Attribute("Mensaje")?.Value ?? string.Empty;

        var paqueteElement = doc.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == "Paquete");

        if (paqueteElement == null)
        {
            // A missing Paquete gives code "500" when the server sent no code, and a default
            // message when it sent none.
            return new DescargarResultDto
            {
                Codigo = string.IsNullOrWhiteSpace(codigo) ? "500" : codigo,
                Mensaje = string.IsNullOrWhiteSpace(mensaje) ? "No se encontró el elemento Paquete en la respuesta Metadata." : mensaje,
                PaqueteBytes = Array.Empty<byte>()
            };
        }

        var base64Content = paqueteElement.Value?.Trim();
        if (string.IsNullOrWhiteSpace(base64Content))
        {
            if (codigo == "300")
            {
                return new DescargarResultDto
                {
                    Codigo = codigo,
                    Mensaje = string.IsNullOrWhiteSpace(mensaje) ? "Token inválido" : mensaje,
                    PaqueteBytes = Array.Empty<byte>()
                };
            }

            // An empty package with any other code is returned as is with zero bytes, and no error
            // code is added.
            return new DescargarResultDto
            {
                Codigo = codigo,
                Mensaje = mensaje,
                PaqueteBytes = Array.Empty<byte>()
            };
        }

        try
        {
            // On success, the server's code and message are replaced by "0" and a fixed message.
            var zipBytes = Convert.FromBase64String(base64Content);
            return new DescargarResultDto
            {
                PaqueteBytes = zipBytes,
                Codigo = "0",
                Mensaje = "Metadata obtenida correctamente"
            };
        }
        catch (FormatException ex)
        {
            return new DescargarResultDto
            {
                Codigo = "Base64Error",
                Mensaje = $"Los datos del paquete Metadata no están en formato Base64 válido: {ex.Message}",
                PaqueteBytes = Array.Empty<byte>()
            };
        }
    }

    /// <summary>
    /// Handles the older download reply, whose Codigo, Mensaje and Paquete arrive as entity-encoded
    /// XML inside PeticionDescargaResult.
    /// </summary>
    private static DescargarResultDto ParseDescargaResultLegacy(string encodedResult)
    {
        try
        {
            var decoded = WebUtility.HtmlDecode(encodedResult);
            var doc = XDocument.Parse(decoded);

            var codigo = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Codigo")?.Value ?? string.Empty;
            var mensaje = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Mensaje")?.Value ?? string.Empty;
            var base64Content = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Paquete")?.Value;

            if (string.IsNullOrWhiteSpace(base64Content))
            {
                // With no package, the decoded code and message are returned and PaqueteBytes is
                // not set.
                return new DescargarResultDto { Codigo = codigo, Mensaje = mensaje };
            }

            try
            {
                var zipBytes = Convert.FromBase64String(base64Content.Trim());
                return new DescargarResultDto
                {
                    PaqueteBytes = zipBytes,
                    Codigo = codigo,
                    Mensaje = mensaje
                };
            }
            catch (FormatException ex)
            {
                // A bad base64 body is reported inside the result; the outer catch only sees
                // decode and XML failures.
                return new DescargarResultDto
                {
                    Codigo = "Base64Error",
                    Mensaje = $"Los datos del paquete no están en formato Base64 válido: {ex.Message}"
                };
            }
        }
        catch (Exception ex)
        {
            return new DescargarResultDto
            {
                Codigo = "ParseError",
                Mensaje = $"Error al decodificar respuesta de descarga SAT: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Maps state text to a status code after trimming and lowercasing. For example, " En Proceso "
    /// gives 4, "aceptación" and "aceptacion" both give 3, and null or unlisted text gives 0.
    /// </summary>
    private static int MapEstadoToStatusCode(string estado)
    {
        var estadoLower = estado?.Trim().ToLowerInvariant() ?? "";
        return estadoLower switch
        {
            "terminado" => 5,
            "en proceso" => 4,
            "aceptación" or "aceptacion" => 3,
            "error" => 6,
            _ => 0
        };
    }

    /// <summary>
    /// Prefers the fault text from faultstring or Reason over the detail element, and returns fixed
    /// text when neither exists or the XML cannot be parsed.
    /// </summary>
    private static string ExtractFaultDetail(string responseXml)
    {
        try
        {
            var doc = XDocument.Parse(responseXml);
            var faultText = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "faultstring" || e.Name.LocalName == "Reason")?.Value;
            var detailText = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "detail" || e.Name.LocalName == "Detail")?.Value;
            
            return faultText ?? detailText ?? "Error SOAP desconocido";
        }
        catch
        {
            return "Error al parsear respuesta SOAP";
        }
    }

    /// <summary>
    /// Caps text for logs and messages. For example, a 500-character body becomes its first 300
    /// characters plus "...", which is 303 characters; shorter text is returned unchanged.
    /// </summary>
    private static string TruncateResponse(string response, int maxLength = 300)
    {
        if (response.Length > maxLength)
            return response[..maxLength] + "...";
        return response;
    }
}
