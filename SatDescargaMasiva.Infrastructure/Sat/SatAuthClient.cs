/*
 * Obtains a SAT authentication token for a taxpayer by signing a WS-Security SOAP "Autentica"
 * request with the taxpayer's FIEL certificate and private key and posting it to the
 * authentication endpoint. ObtenerTokenAsync first rejects CIEC taxpayers and checks a per-RFC
 * token cache. On a miss it prepares the central FIEL, loads the certificate and key and checks
 * the certificate's validity dates. It then builds and signs the envelope, sends it through the
 * availability policy and caches the returned token. TokenCache holds tokens keyed by RFC and
 * serves one only while it is at most four minutes old.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Interfaces;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Sat;

/// <summary>
/// Implements ISatAuthService by building, signing and sending the request itself; the only state
/// shared between calls is the token cache and the injected collaborators.
/// </summary>
public class SatAuthClient : ISatAuthService, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _authEndpoint;
    /// <summary>
    /// One cache per client instance, so tokens are shared only among callers that use the same
    /// SatAuthClient.
    /// </summary>
    private readonly TokenCache _tokenCache = new();
    /// <summary>
    /// Central FIEL preparation runs only when both this repository and the encryption service
    /// below were supplied; otherwise the taxpayer's own paths or in-memory bytes are used as they
    /// are.
    /// </summary>
    private readonly IFielRepository? _fielRepository;
    private readonly FielEncryptionService? _fielEncryptionService;
    private readonly FielStore _fielStore;
    private readonly ISatAvailabilityPolicy _availabilityPolicy;

    /// <summary>
    /// Only the HttpClient is required; a missing FielStore, availability policy or endpoint falls
    /// back to a default. The client takes ownership of the HttpClient, because Dispose disposes
    /// it.
    /// </summary>
    public SatAuthClient(
        HttpClient httpClient,
        IFielRepository? fielRepository = null,
        FielEncryptionService? fielEncryptionService = null,
        FielStore? fielStore = null,
        string? authEndpoint = null,
        ISatAvailabilityPolicy? availabilityPolicy = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _fielRepository = fielRepository;
        _fielEncryptionService = fielEncryptionService;
        _fielStore = fielStore ?? new FielStore();
        _availabilityPolicy = availabilityPolicy ?? new SatAvailabilityPolicy();
        _authEndpoint = authEndpoint ?? "https://cfdidescargamasivasolicitud.clouda.sat.gob.mx/Autenticacion/Autenticacion.svc";
    }

    /// <summary>
    /// Fails fast on a null taxpayer, a blank RFC or CIEC before any cache lookup, so those inputs
    /// never reach the FIEL or the network. A cached token is returned without loading the key at
    /// all.
    /// </summary>
    public async Task<string> ObtenerTokenAsync(Contribuyente contribuyente)
    {
        ArgumentNullException.ThrowIfNull(contribuyente);

        if (string.IsNullOrWhiteSpace(contribuyente.Rfc))
        {
            throw new ArgumentException("El RFC del contribuyente es requerido.", nameof(contribuyente));
        }

        if (contribuyente.MetodoAutenticacion == Domain.Models.MetodoAutenticacion.Ciec)
        {
            throw new InvalidOperationException(
                $"El contribuyente {contribuyente.Rfc} está configurado con CIEC. " +
                $"La autenticación SOAP (descarga masiva) requiere FIEL. " +
                $"Use la autenticación CIEC desde la pantalla de Configuración para descargas individuales.");
        }

        // Check cache FIRST — before touching FIEL or Credential Locker
        if (_tokenCache.TryGetToken(contribuyente.Rfc, out var cached))
        {
            return cached;
        }

        // Only if no cached token: ensure central FIEL is prepared
        await PrepararFielCentralAsync(contribuyente);

        // Loading runs on the thread pool because CargarFiel does synchronous file reads and key
        // decryption.
        var (certificate, privateKey) = await Task.Run(() => CargarFiel(contribuyente));

        // Proactive cert validation
        try
        {
            // Both bounds are compared in UTC, so a certificate that is not yet valid is rejected
            // with the same exception type and message as an expired one.
            if (DateTime.UtcNow > certificate.NotAfter.ToUniversalTime() ||
                DateTime.UtcNow < certificate.NotBefore.ToUniversalTime())
            {
                throw new FielExpiredException(
                    $"El certificado de la FIEL para RFC {contribuyente.Rfc} ha expirado. " +
                    $"Vigencia: {certificate.NotBefore:yyyy-MM-dd} a {certificate.NotAfter:yyyy-MM-dd}");
            }
        }
        catch (FielExpiredException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure while reading the dates is also surfaced as FielExpiredException,
            // so callers handle one exception type for every certificate-date problem.
            throw new FielExpiredException(
                "No se pudo verificar la vigencia del certificado de la FIEL.", ex);
        }

        // The DER-encoded certificate is embedded as base64 in the BinarySecurityToken element.
        var certBase64 = Convert.ToBase64String(certificate.GetEncoded());

        string soapRequest;
        try
        {
            // Signing failures are reported as FielExpiredException with a password hint, so
            // callers see one FIEL-related exception type here too.
            soapRequest = BuildWsSecuritySoapEnvelope(certBase64, privateKey);
        }
        catch (Exception cryptoEx)
        {
            throw new FielExpiredException(
                "Error al firmar la solicitud de autenticación con la llave privada. " +
                "Verifique que la contraseña de la FIEL sea correcta.",
                cryptoEx);
        }

        // Only the host part is logged, not the full endpoint or the request body, which carries
        // the certificate and signature.
        var endpointHost =
            Uri.TryCreate(_authEndpoint, UriKind.Absolute, out var endpointUri)
                ? endpointUri.Host
                : "(invalid endpoint)";
        AppLogger.Debug(
            $"SOAP auth request prepared (operation=Autentica, host={endpointHost}, len={soapRequest.Length})",
            nameof(ObtenerTokenAsync));

        // Perform the SAT request
        var token = await SendAuthRequestAsync(soapRequest);
        
        // Update cache
        _tokenCache.SetToken(contribuyente.Rfc, token);

        // The token is cached only after a successful response, so a failed request leaves any
        // previous entry untouched.
        return token;
    }

    /// <summary>
    /// Builds the signed envelope by hand from string templates rather than an XML signature
    /// library. The digest and signature are computed over literal strings, so any change to these
    /// templates must keep the digested Timestamp and SignedInfo byte-identical to their
    /// exclusive-canonical form inside the envelope.
    /// </summary>
    private string BuildWsSecuritySoapEnvelope(string certBase64, AsymmetricKeyParameter privateKey)
    {
        var uuid = Guid.NewGuid().ToString("D");
        
        // Security token id in the "uuid-{guid}-4" format, referenced from KeyInfo
        var securityTokenId = $"uuid-{uuid}-4";
        
        // The created and expires times read the clock separately and use millisecond "Z" format;
        // expires is five minutes after created.
        var created = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        var expires = DateTime.UtcNow.AddMinutes(5).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        
        // Exact Timestamp construction to compute the digest
        var timestampXml = $"<u:Timestamp xmlns:u=\"http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd\" u:Id=\"_0\"><u:Created>{created}</u:Created><u:Expires>{expires}</u:Expires></u:Timestamp>";
        
        // The digest is SHA-1 over the standalone Timestamp string, which declares the "u" prefix
        // on itself. Exclusive canonicalization of the embedded Timestamp yields that same form,
        // so the server's digest matches.
        byte[] timestampHash;
        using (var sha1 = SHA1.Create())
        {
            timestampHash = sha1.ComputeHash(Encoding.UTF8.GetBytes(timestampXml));
        }
        var digestValue = Convert.ToBase64String(timestampHash);

        // Signed Info exact construction
        var signedInfoXml = $"<SignedInfo xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></CanonicalizationMethod><SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\"></SignatureMethod><Reference URI=\"#_0\"><Transforms><Transform Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\"></Transform></Transforms><DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\"></DigestMethod><DigestValue>{digestValue}</DigestValue></Reference></SignedInfo>";

        // Cryptographic signature
        var signer = SignerUtilities.GetSigner("SHA1WithRSA");
        signer.Init(true, privateKey);
        
        // The signed SignedInfo carries the xmldsig namespace and explicit end tags, the canonical
        // form of the self-closing SignedInfo placed in the envelope. Only these UTF-8 bytes are
        // signed.
        var signedInfoBytes = Encoding.UTF8.GetBytes(signedInfoXml);
        signer.BlockUpdate(signedInfoBytes, 0, signedInfoBytes.Length);
        
        // SHA1withRSA over SignedInfo, matching the rsa-sha1 SignatureMethod declared in it;
        // KeyInfo points to the BinarySecurityToken through the same "uuid-…-4" id.
        var signatureValue = Convert.ToBase64String(signer.GenerateSignature());

        // Assemble physical packet with inline namespace definitions (Document C14N style)
        return $@"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:u=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd""><s:Header><o:Security s:mustUnderstand=""1"" xmlns:o=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd""><u:Timestamp u:Id=""_0""><u:Created>{created}</u:Created><u:Expires>{expires}</u:Expires></u:Timestamp><o:BinarySecurityToken u:Id=""{securityTokenId}"" ValueType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"" EncodingType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary"">{certBase64}</o:BinarySecurityToken><Signature xmlns=""http://www.w3.org/2000/09/xmldsig#""><SignedInfo><CanonicalizationMethod Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""/><SignatureMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#rsa-sha1""/><Reference URI=""#_0""><Transforms><Transform Algorithm=""http://www.w3.org/2001/10/xml-exc-c14n#""/></Transforms><DigestMethod Algorithm=""http://www.w3.org/2000/09/xmldsig#sha1""/><DigestValue>{digestValue}</DigestValue></Reference></SignedInfo><SignatureValue>{signatureValue}</SignatureValue><KeyInfo><o:SecurityTokenReference><o:Reference ValueType=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3"" URI=""#{securityTokenId}""/></o:SecurityTokenReference></KeyInfo></Signature></o:Security></s:Header><s:Body><Autentica xmlns=""http://DescargaMasivaTerceros.gob.mx""/></s:Body></s:Envelope>";
    }

    private async Task<string> SendAuthRequestAsync(string soapEnvelope)
    {
        // Goes through the availability policy under the key "sat-auth-soap"; any retry behaviour
        // is up to the policy.
        return await _availabilityPolicy.ExecuteAsync(
            "sat-auth-soap",
            _ => SendAuthRequestCoreAsync(soapEnvelope))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Performs one HTTP attempt; retries, if any, come from the availability policy wrapper above.
    /// </summary>
    private async Task<string> SendAuthRequestCoreAsync(string soapEnvelope)
    {
        using var content = new StringContent(soapEnvelope, Encoding.UTF8, "text/xml");

        // The defaults added by StringContent are cleared and Content-Type is set again with an
        // explicit "charset=utf-8", then the SOAPAction header naming the Autentica operation is
        // added.
        content.Headers.Clear();
        content.Headers.Add("Content-Type", "text/xml; charset=utf-8");
        content.Headers.Add("SOAPAction", "http://DescargaMasivaTerceros.gob.mx/IAutenticacion/Autentica");

        HttpResponseMessage response;
        try
        {
            // Only HttpRequestException is wrapped with a connectivity message; other exceptions
            // from the call, such as cancellation, propagate unchanged.
            response = await _httpClient.PostAsync(_authEndpoint, content);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException(
                "Error de conexión al servicio de autenticación SAT. " +
                "Verifique su conexión a internet e intente nuevamente.", ex);
        }

        var responseBody = await response.Content.ReadAsStringAsync();

        // The body is read before the status check so its length can be logged; the status code
        // travels to callers as a SatHttpException inner exception.
        if (!response.IsSuccessStatusCode)
        {
            AppLogger.Error($"SAT auth HTTP {(int)response.StatusCode}, response length={responseBody.Length}", nameof(SendAuthRequestCoreAsync));
            // Don't include raw response body in exception to avoid leaking sensitive SAT fault data
            throw new InvalidOperationException(
                $"El servicio de autenticación SAT respondió con error HTTP {(int)response.StatusCode}. " +
                $"La respuesta no contiene detalles seguros para mostrar.",
                new SatHttpException(response.StatusCode));
        }

        return ExtractTokenFromResponse(responseBody);
    }

    /// <summary>
    /// Parses the SOAP response and returns the token text. Missing or blank tokens and this
    /// method's own errors surface as InvalidOperationException with their message intact; XML
    /// parse errors and other failures are wrapped in a generic processing error.
    /// </summary>
    private static string ExtractTokenFromResponse(string responseBody)
    {
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(responseBody);

            // Search for AutenticaResult regardless of namespace prefix
            var resultElement = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "AutenticaResult");

            // If AutenticaResult exists but is blank, the fallback below is not tried and the
            // method throws.
            if (resultElement != null)
            {
                var token = resultElement.Value?.Trim();
                if (!string.IsNullOrWhiteSpace(token))
                {
                    return token;
                }
            }
            else
            {
                // Fallback: join the values of leaf elements longer than 100 characters.
                var tokenValue = string.Join(
                    " ",
                    doc.Descendants().Where(e => !e.HasElements).Select(e => e.Value.Trim())
                    .Where(v => v.Length > 100));
                // Fallback example: two leaf elements of 150 and 200 characters give one
                // 351-character string joined by a single space; a response whose leaf values are
                // all 100 characters or fewer yields an empty string and the method throws.
                if (!string.IsNullOrWhiteSpace(tokenValue))
                {
                    return tokenValue;
                }
            }

            throw new InvalidOperationException(
                "No se pudo extraer el token de autenticación de la respuesta del SAT. " +
                "La respuesta no contiene un token válido.");
        }
        catch (InvalidOperationException)
        {
            // Rethrown as-is so the no-token message is not wrapped by the general handler below.
            throw;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException(
                "Error al procesar la respuesta de autenticación SAT.", ex);
        }
    }

    /// <summary>
    /// Any failure during central preparation is swallowed so that loading can still proceed from
    /// the taxpayer's file paths or existing bytes.
    /// </summary>
    private async Task PrepararFielCentralAsync(Contribuyente contribuyente)
    {
        if (_fielRepository == null || _fielEncryptionService == null)
        {
            return;
        }

        try
        {
            await _fielStore.PrepararFielCentralAsync(
                contribuyente.Id,
                contribuyente,
                _fielRepository,
                _fielEncryptionService);
        }
        catch (Exception)
        {
            // Don't fail here - may be using direct file paths
        }
    }

    /// <summary>
    /// Returns the BouncyCastle certificate and decrypted private key. Certificate and key bytes
    /// come from memory when both are present, otherwise from the configured .cer and .key files.
    /// </summary>
    private static unsafe (X509Certificate certificate, AsymmetricKeyParameter privateKey) CargarFiel(Contribuyente contribuyente)
    {
        // Defensa en profundidad: si llegamos aquí con CIEC, no tenemos FIEL para autenticar
        if (contribuyente.MetodoAutenticacion == Domain.Models.MetodoAutenticacion.Ciec)
        {
            throw new InvalidOperationException(
                $"El contribuyente {contribuyente.Rfc} está configurado con CIEC. " +
                $"No se puede cargar una FIEL para autenticación CIEC.");
        }

        // When credentials are hydrated into memory (FielCentralService path),
        // the bytes are already available — skip the file-existence checks.
        bool hasInMemoryBytes = contribuyente.CertificadoData != null && contribuyente.KeyRawBytes != null;

        // Path, password and file-existence checks apply only to the file-based case; in-memory
        // bytes skip them entirely.
        if (!hasInMemoryBytes)
        {
            if (string.IsNullOrWhiteSpace(contribuyente.CertificadoPath))
            {
                throw new InvalidOperationException("La ruta del archivo .cer no está configurada.");
            }

            if (string.IsNullOrWhiteSpace(contribuyente.KeyPath))
            {
                throw new InvalidOperationException("La ruta del archivo .key no está configurada.");
            }

            if (contribuyente.KeyPasswordEncrypted == null || contribuyente.KeyPasswordEncrypted.Length == 0)
            {
                throw new InvalidOperationException("La contraseña de la llave privada no está configurada.");
            }

            if (!File.Exists(contribuyente.CertificadoPath))
            {
                throw new FileNotFoundException(
                    $"No se encontró el archivo de certificado .cer en: {contribuyente.CertificadoPath}");
            }

            if (!File.Exists(contribuyente.KeyPath))
            {
                throw new FileNotFoundException(
                    $"No se encontró el archivo de llave .key en: {contribuyente.KeyPath}");
            }
        }

        // Decrypt key password from Secure Credential Locker
        var fielStore = new FielStore();
        string keyPasswordPlain;
        // The password is decrypted into a SecureString that is disposed right after being copied
        // into a managed string.
        using (var passwordSecure = fielStore.Unprotect(contribuyente.KeyPasswordEncrypted))
        {
            keyPasswordPlain = MarshalSecureString(passwordSecure);
        }

        try
        {
            // Load the .cer (public key certificate)
            var cerBytes = hasInMemoryBytes
                ? contribuyente.CertificadoData!
                : File.ReadAllBytes(contribuyente.CertificadoPath);
            // ReadCertificate accepts the .cer bytes in either DER or PEM form.
            var certParser = new X509CertificateParser();
            var certificate = certParser.ReadCertificate(cerBytes);

            // Load the .key (private key in PKCS#8 DER or PEM format)
            var keyBytes = hasInMemoryBytes
                ? contribuyente.KeyRawBytes!
                : File.ReadAllBytes(contribuyente.KeyPath);
            
            // A key starting with five '-' bytes is treated as PEM text; anything else is treated
            // as encrypted PKCS#8 DER.
            AsymmetricKeyParameter privateKeyParam;

            // FIEL .key files from SAT are PKCS#8 DER format (binary, not PEM)
            // Detect PEM by its text header; fall back to DER decryption
            if (keyBytes.Length >= 5 && keyBytes[0] == '-' && keyBytes[1] == '-' && keyBytes[2] == '-' && keyBytes[3] == '-' && keyBytes[4] == '-')
            {
                // PEM format
                using var reader = new StringReader(Encoding.UTF8.GetString(keyBytes));
                // The PEM reader asks PasswordFinder for the password only if the PEM object is
                // encrypted.
                var pemReader = new PemReader(reader, new PasswordFinder(keyPasswordPlain));
                var pemObject = pemReader.ReadObject();
                
                // A PEM file may hold a full key pair, of which only the private half is kept, or
                // a bare key parameter; anything else is rejected.
                privateKeyParam = pemObject switch
                {
                    AsymmetricCipherKeyPair kp => kp.Private,
                    AsymmetricKeyParameter param => param,
                    _ => throw new InvalidOperationException("El archivo .key no contiene una llave privada válida.")
                };
            }
            else
            {
                // PKCS#8 DER/binary format (standard for SAT FIEL)
                try
                {
                    // A wrong password shows up as InvalidCipherTextException and becomes a
                    // password message; other decoding errors propagate unchanged.
                    privateKeyParam = PrivateKeyFactory.DecryptKey(keyPasswordPlain.ToCharArray(), keyBytes);
                }
                catch (InvalidCipherTextException)
                {
                    throw new InvalidOperationException(
                        "La contraseña de la llave privada no es válida.");
                }
            }

            return (certificate, privateKeyParam);
        }
        finally
        {
            // Zero out password characters
            var passwordChars = keyPasswordPlain.AsSpan();
            // Runs on success and on failure alike, overwriting the password's characters in place
            // after the key has been decrypted.
            fixed (char* ptr = &passwordChars.GetPinnableReference())
            {
                for (int i = 0; i < keyPasswordPlain.Length; i++)
                {
                    ptr[i] = '\0';
                }
            }
        }
    }

    /// <summary>
    /// Copies the SecureString into a managed string through an unmanaged BSTR.
    /// </summary>
    private static string MarshalSecureString(System.Security.SecureString secureString)
    {
        IntPtr ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(secureString);
        try
        {
            return System.Runtime.InteropServices.Marshal.PtrToStringBSTR(ptr)
                ?? throw new InvalidOperationException("Error al descifrar la contraseña.");
        }
        finally
        {
            // The BSTR is zeroed and freed whether the copy succeeds or throws.
            System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ptr);
        }
    }

    /// <summary>
    /// Disposes the HttpClient passed to the constructor, so the caller must not keep using it
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        _httpClient.Dispose();
    }

    /// <summary>
    /// Adapts the plain password to BouncyCastle's IPasswordFinder for encrypted PEM keys.
    /// </summary>
    private sealed class PasswordFinder : IPasswordFinder
    {
        private readonly string _password;

        public PasswordFinder(string password)
        {
            _password = password;
        }

        /// <summary>
        /// Returns a new char array on each call, so the reader gets its own copy of the password.
        /// </summary>
        public char[] GetPassword()
        {
            return _password.ToCharArray();
        }
    }
}

/// <summary>
/// Thread-safe map from RFC to the last token obtained and the time it was stored.
/// </summary>
internal class TokenCache
{
    /// <summary>
    /// Tokens are reused for four minutes and deleted only once they are older than five. Example:
    /// a 3-minute-old token is returned; at 4.5 minutes it is not returned but is kept; at 6
    /// minutes it is removed on lookup.
    /// </summary>
    private static readonly TimeSpan ReuseWindow = TimeSpan.FromMinutes(4);
    private static readonly TimeSpan AbsoluteExpiry = TimeSpan.FromMinutes(5);

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TokenCacheEntry> _cache = new();

    public bool TryGetToken(string rfc, out string token)
    {
        token = string.Empty;

        // On every miss, token is set to an empty string rather than null.
        if (_cache.TryGetValue(rfc, out var entry))
        {
            var age = DateTime.UtcNow - entry.Created;
            if (age <= ReuseWindow)
            {
                token = entry.Token;
                return true;
            }

            // Entries between four and five minutes old stay in the map and are overwritten by the
            // next SetToken.
            if (age > AbsoluteExpiry)
            {
                _cache.TryRemove(rfc, out _);
            }
        }

        return false;
    }

    /// <summary>
    /// Stores a new entry stamped with the current UTC time, replacing any existing entry for the
    /// RFC.
    /// </summary>
    public void SetToken(string rfc, string token)
    {
        var entry = new TokenCacheEntry
        {
            Token = token,
            Created = DateTime.UtcNow
        };

        _cache.AddOrUpdate(
            rfc,
            entry,
            (_, _) => entry);
    }

    /// <summary>
    /// Drops the RFC's entry so the next lookup misses and a fresh token is requested.
    /// </summary>
    public void Invalidate(string rfc)
    {
        _cache.TryRemove(rfc, out _);
    }

    /// <summary>
    /// Created holds a UTC time, which TryGetToken compares against DateTime.UtcNow.
    /// </summary>
    private class TokenCacheEntry
    {
        public string Token { get; set; } = string.Empty;
        public DateTime Created { get; set; }
    }
}
