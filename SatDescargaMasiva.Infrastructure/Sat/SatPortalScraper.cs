/*
 * Drives the SAT portal over HTTP for one taxpayer at a time. A CIEC login is split into fetching
 * the login page with its captcha and then posting the user's answer, while a FIEL login signs a
 * challenge with the taxpayer's private key. Each login creates a fresh HttpClient with its own
 * cookies and, on success, hands it to a PortalSession that later search and download calls use.
 * Responses go through EnsurePortalSuccessAsync, which turns a 401 into a
 * SatAuthenticationException with a reason and marks a session unauthenticated so the session
 * manager can log in again.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Sat;

/// <summary>
/// Talks to the SAT portal: CIEC login with captcha, FIEL login, CFDI search, XML and acuse
/// download. Every session gets its own HttpClient with its own cookie container. The portal
/// answers with a login page (HTML form with the captcha image) and small XML documents; a
/// refused login or a dead session comes back as &lt;Error Codigo="..."&gt;.
/// </summary>
public class SatPortalScraper : ISatPortalScraper
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly FielStore _fielStore;
    private readonly string _portalUrl;
    /// <summary>
    /// Guards _pendingLogin, which concurrent login calls may read and replace.
    /// </summary>
    private readonly object _lock = new();
    // The login page whose captcha the user is reading; CompleteCiecLoginAsync posts to it.
    private (HttpClient Client, CookieContainer Cookies, string Wcid)? _pendingLogin;

    public SatPortalScraper(IServiceScopeFactory scopeFactory, FielStore fielStore, string? portalUrl = null)
    {
        _scopeFactory = scopeFactory;
        _fielStore = fielStore;
        // The trailing slash matters: relative paths such as "login" resolve under the base's last
        // segment only when the base ends in '/'; otherwise that segment would be replaced.
        _portalUrl = (portalUrl ?? "https://portalcfdi.facturaelectronica.sat.gob.mx").TrimEnd('/') + "/";
    }

    /// <summary>
    /// Starts a CIEC login. The page's WCID field and the base64 part of its data-URI captcha image
    /// are pulled out by regex; when either is missing its value is an empty string, not an error.
    /// </summary>
    public async Task<CiecLoginInfo> GetCiecLoginInfoAsync()
    {
        var (client, cookies) = NewClient();
        var html = await client.GetStringAsync("login").ConfigureAwait(false);
        var wcid = Regex.Match(html, "name=\"WCID\" value=\"([^\"]*)\"").Groups[1].Value;
        var captcha = Regex.Match(html, "data:image/[a-z]+;base64,([^\"]+)\"").Groups[1].Value;

        // Only one CIEC login can be pending: starting another disposes the previous client, so an
        // earlier captcha can no longer be answered.
        lock (_lock)
        {
            _pendingLogin?.Client.Dispose();
            _pendingLogin = (client, cookies, wcid);
        }
        return new CiecLoginInfo { CaptchaBase64 = captcha, PageHtml = html, SessionToken = wcid };
    }

    public async Task<PortalSession> CompleteCiecLoginAsync(Contribuyente contribuyente, string password, string captchaText)
    {
        (HttpClient Client, CookieContainer Cookies, string Wcid) pending;
        // Taking and clearing the pending login under the lock lets each login page be completed
        // once; a second call, or a call without GetCiecLoginInfoAsync first, throws.
        lock (_lock)
        {
            pending = _pendingLogin ?? throw new InvalidOperationException("Primero obtenga la página de login CIEC (captcha).");
            _pendingLogin = null;
        }

        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["WCID"] = pending.Wcid,
            ["Ux"] = contribuyente.Rfc,
            ["Pw"] = password,
            ["Captcha"] = captchaText
        });
        // On any failure the client is disposed and the pending login is already cleared, so a
        // retry, for example after a wrong captcha, must fetch a new login page.
        try
        {
            using var response = await pending.Client.PostAsync("login", form).ConfigureAwait(false);
            await EnsurePortalSuccessAsync(response).ConfigureAwait(false);
        }
        catch (Exception)
        {
            pending.Client.Dispose();
            throw;
        }

        AppLogger.Info($"Sesión CIEC del portal SAT iniciada para RFC {contribuyente.Rfc}");
        // The client and its cookies now belong to the returned session instead of being disposed.
        return new PortalSession(contribuyente, pending.Client) { CookieContainer = pending.Cookies, IsAuthenticated = true };
    }

    public async Task<PortalSession> AuthenticateAsync(Contribuyente contribuyente)
    {
        ArgumentNullException.ThrowIfNull(contribuyente);
        // Only non-CIEC taxpayers log in here; CIEC ones need the captcha flow above.
        if (contribuyente.MetodoAutenticacion == MetodoAutenticacion.Ciec)
            throw new InvalidOperationException(
                $"El contribuyente {contribuyente.Rfc} está configurado con CIEC. Use el inicio de sesión CIEC.");

        // The key is loaded and decrypted before any request, so a missing file or a wrong
        // password fails without contacting the portal.
        var (certificado, llave) = await CargarFielAsync(contribuyente).ConfigureAwait(false);
        var (client, cookies) = NewClient();
        try
        {
            // The challenge is the text of the root element of the XML returned by GET fiel; its
            // UTF-8 bytes are signed with SHA-256 RSA using the decrypted private key.
            var reto = XDocument.Parse(await client.GetStringAsync("fiel").ConfigureAwait(false)).Root!.Value;
            var signer = SignerUtilities.GetSigner("SHA256WithRSA");
            signer.Init(true, llave);
            var retoBytes = Encoding.UTF8.GetBytes(reto);
            signer.BlockUpdate(retoBytes, 0, retoBytes.Length);

            // The challenge goes back unchanged together with the RFC, the certificate and the
            // signature, the binary parts encoded as base64.
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["Reto"] = reto,
                ["Rfc"] = contribuyente.Rfc,
                ["Certificado"] = Convert.ToBase64String(certificado),
                ["Firma"] = Convert.ToBase64String(signer.GenerateSignature())
            });
            using var response = await client.PostAsync("fiel", form).ConfigureAwait(false);
            await EnsurePortalSuccessAsync(response).ConfigureAwait(false);
        }
        catch (Exception)
        {
            client.Dispose();
            throw;
        }

        AppLogger.Info($"Sesión FIEL del portal SAT iniciada para RFC {contribuyente.Rfc}");
        return new PortalSession(contribuyente, client) { CookieContainer = cookies, IsAuthenticated = true };
    }

    public async Task<List<CfdiSearchResult>> BuscarUuidsPorPeriodoAsync(PortalSession session, DateTime fechaInicio, DateTime fechaFin, string tipo, string? tipoCfdi = null)
    {
        // Only the date part of each bound is sent, as yyyy-MM-dd, so any time of day is dropped;
        // the voucher type filter is added only when it is non-empty.
        var url = $"consulta?tipo={Uri.EscapeDataString(tipo)}&desde={fechaInicio:yyyy-MM-dd}&hasta={fechaFin:yyyy-MM-dd}";
        if (!string.IsNullOrEmpty(tipoCfdi))
            url += $"&tipoComprobante={Uri.EscapeDataString(tipoCfdi)}";

        using var response = await session.HttpClient.GetAsync(url).ConfigureAwait(false);
        await EnsureSessionSuccessAsync(session, response).ConfigureAwait(false);
        var doc = XDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

        // Each Cfdi child of the root becomes one result. Its Descarga attribute is resolved
        // against the session's base address, so a relative link becomes absolute, and a missing
        // FechaCancelacion leaves the date null; a present one is parsed with the invariant
        // culture.
        var resultados = doc.Root!.Elements("Cfdi").Select(e => new CfdiSearchResult
        {
            Uuid = (string)e.Attribute("Uuid")!,
            DownloadUrl = new Uri(session.HttpClient.BaseAddress!, (string)e.Attribute("Descarga")!).ToString(),
            FechaCancelacion = e.Attribute("FechaCancelacion") is { } fc
                ? DateTime.Parse(fc.Value, CultureInfo.InvariantCulture)
                : null,
            TipoComprobante = (string?)e.Attribute("Tipo")
        }).ToList();
        AppLogger.Info($"Portal SAT: {resultados.Count} CFDIs {tipo} de {fechaInicio:yyyy-MM-dd} a {fechaFin:yyyy-MM-dd}");
        return resultados;
    }

    /// <summary>
    /// Both downloads share DownloadAsync, with the UUID escaped into the query string.
    /// </summary>
    public Task<byte[]> DownloadXmlAsync(PortalSession session, string uuid) =>
        DownloadAsync(session, $"xml?uuid={Uri.EscapeDataString(uuid)}");

    public Task<byte[]> DownloadAcuseAsync(PortalSession session, string uuid) =>
        DownloadAsync(session, $"acuse?uuid={Uri.EscapeDataString(uuid)}");

    /// <summary>
    /// The file's bytes; empty when the portal has none for the UUID (404).
    /// </summary>
    private static async Task<byte[]> DownloadAsync(PortalSession session, string url)
    {
        using var response = await session.HttpClient.GetAsync(url).ConfigureAwait(false);
        // Checked before the status check, so a UUID without a file gives empty bytes instead of
        // an exception; callers must treat an empty array as no file.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return [];
        await EnsureSessionSuccessAsync(session, response).ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Each login gets its own cookie container, so sessions from different logins never share
    /// cookies.
    /// </summary>
    private (HttpClient Client, CookieContainer Cookies) NewClient()
    {
        var cookies = new CookieContainer();
        var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true })
        {
            BaseAddress = new Uri(_portalUrl)
        };
        return (client, cookies);
    }

    private static async Task EnsureSessionSuccessAsync(PortalSession session, HttpResponseMessage response)
    {
        // A 401 on an existing session marks it dead before throwing, so the session manager's
        // next GetSessionAsync logs a FIEL taxpayer in again.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            session.IsAuthenticated = false;
        await EnsurePortalSuccessAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// A refused login or a dead session (401 with &lt;Error Codigo="..."&gt;) becomes a
    /// SatAuthenticationException with its reason; any other failure an HttpRequestException.
    /// </summary>
    private static async Task EnsurePortalSuccessAsync(HttpResponseMessage response)
    {
        // Any other non-success status throws HttpRequestException from EnsureSuccessStatusCode; a
        // success returns without reading the body.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            response.EnsureSuccessStatusCode();
            return;
        }

        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        string codigo = string.Empty, mensaje = "El portal del SAT rechazó la autenticación.";
        // A body that is not XML keeps the empty code and the default message, and so maps to
        // AuthenticationRejected.
        try
        {
            var error = XDocument.Parse(body).Root!;
            codigo = (string?)error.Attribute("Codigo") ?? string.Empty;
            // The element's text, when present, replaces the default message shown to the user.
            if (!string.IsNullOrWhiteSpace(error.Value)) mensaje = error.Value;
        }
        catch (System.Xml.XmlException)
        {
        }

        // For example, an Error element with Codigo="Sesion" gives SessionExpired; an unknown or
        // empty code gives AuthenticationRejected.
        var reason = codigo switch
        {
            "Captcha" => SatAuthenticationFailureReason.InvalidCaptcha,
            "Contrasena" => SatAuthenticationFailureReason.InvalidPassword,
            "Rfc" => SatAuthenticationFailureReason.InvalidRfc,
            "Sesion" => SatAuthenticationFailureReason.SessionExpired,
            _ => SatAuthenticationFailureReason.AuthenticationRejected
        };
        AppLogger.Warning($"Portal SAT rechazó la solicitud: {codigo} - {mensaje}");
        throw new SatAuthenticationException(reason, mensaje);
    }

    /// <summary>
    /// The taxpayer's e.firma: the central one when stored, else the .cer/.key files; the key is
    /// decrypted with the protected key password.
    /// </summary>
    private async Task<(byte[] Certificado, AsymmetricKeyParameter Llave)> CargarFielAsync(Contribuyente contribuyente)
    {
        // A failure to load the central FIEL is only logged, since the taxpayer may still have
        // .cer and .key paths. When loading succeeds it fills CertificadoData, KeyRawBytes and
        // KeyPasswordEncrypted on this same object, and those then win over the paths below.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            await scope.ServiceProvider.GetRequiredService<IFielLoader>().PrepararFielCentralAsync(contribuyente).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The files may still be there.
            AppLogger.Debug($"Portal SAT: sin FIEL central para {contribuyente.Rfc}: {ex.Message}");
        }

        // Bytes already in memory take precedence; a path is read only when there are none, and a
        // blank path throws.
        var certificado = contribuyente.CertificadoData
            ?? (string.IsNullOrWhiteSpace(contribuyente.CertificadoPath)
                ? throw new InvalidOperationException("La ruta del archivo .cer no está configurada.")
                : await File.ReadAllBytesAsync(contribuyente.CertificadoPath).ConfigureAwait(false));
        var llave = contribuyente.KeyRawBytes
            ?? (string.IsNullOrWhiteSpace(contribuyente.KeyPath)
                ? throw new InvalidOperationException("La ruta del archivo .key no está configurada.")
                : await File.ReadAllBytesAsync(contribuyente.KeyPath).ConfigureAwait(false));

        // A null or empty protected password unprotects to an empty SecureString, so the key is
        // then decrypted with an empty password.
        using var secure = _fielStore.Unprotect(contribuyente.KeyPasswordEncrypted);
        try
        {
            return (certificado, PrivateKeyFactory.DecryptKey(new NetworkCredential(string.Empty, secure).Password.ToCharArray(), llave));
        }
        catch (InvalidCipherTextException)
        {
            // Reached only for InvalidCipherTextException, which BouncyCastle raises for a wrong
            // key password; other decryption errors propagate unchanged.
            throw new InvalidOperationException("La contraseña de la llave privada no es válida.");
        }
    }
}
