namespace SatDescargaMasiva.Domain.Models;

/// <summary>
/// Datos retornados por el SAT al solicitar la página de login CIEC.
/// Contiene la imagen del captcha (base64 PNG) y metadatos necesarios para el POST.
/// </summary>
public class CiecLoginInfo
{
    /// <summary>Imagen del captcha en base64 PNG (sin el prefijo data:image/...).</summary>
    public string CaptchaBase64 { get; set; } = string.Empty;

    /// <summary>HTML completo de la página de login para extraer tokens del formulario.</summary>
    public string PageHtml { get; set; } = string.Empty;

    /// <summary>Token de sesión generado (usado como WCID en el POST).</summary>
    public string SessionToken { get; set; } = string.Empty;
}
