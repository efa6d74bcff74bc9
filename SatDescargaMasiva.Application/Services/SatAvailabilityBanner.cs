/*
 * Maps a classification result to the Spanish text shown to the user. It returns null, meaning no
 * banner, for Available and Unknown. Only BusinessError uses the result's Message; every other
 * text is fixed.
 */
namespace SatDescargaMasiva.Application.Services;

public static class SatAvailabilityBanner
{
    public static string? GetText(SatAvailabilityResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Unavailable is split on HttpStatusCode. The classifier sets a status only for 502, 503
        // and 504 replies, so a status means a reply did arrive. A null status comes from timeouts
        // and transport failures, so that text points the user at the local connection instead.
        return result.Classification switch
        {
            SatAvailabilityClassification.Unavailable => result.HttpStatusCode is null
                ? "No se pudo contactar al SAT desde este equipo. Verifique su conexión y vuelva a intentar en unos minutos. Esto no confirma que el SAT esté caído globalmente."
                : "El servicio SAT parece no estar disponible temporalmente. Esto no indica que su FIEL o contraseña sean incorrectas.",
            SatAvailabilityClassification.CircuitOpen =>
                "El servicio SAT está temporalmente no disponible. Se pausaron nuevos intentos durante unos segundos para evitar saturarlo. Vuelva a intentar más tarde.",
            SatAvailabilityClassification.LocalNetwork =>
                "No se pudo conectar con el SAT desde este equipo. Verifique su conexión de red, DNS o firewall y vuelva a intentar.",
            SatAvailabilityClassification.Captcha =>
                "El captcha fue rechazado o pudo haber expirado. Genere uno nuevo e ingréselo nuevamente.",
            SatAvailabilityClassification.Credentials =>
                "El SAT respondió, pero rechazó las credenciales o el certificado. Verifique la FIEL/CIEC.",
            SatAvailabilityClassification.AuthenticationRejected =>
                "El SAT rechazó la autenticación CIEC. Verifique el captcha y la contraseña CIEC.",
            SatAvailabilityClassification.SessionExpired =>
                "La sesión con el portal SAT expiró. Vuelva a iniciar sesión (Login CIEC) y vuelva a intentar la descarga.",
            SatAvailabilityClassification.BusinessError =>
                string.IsNullOrWhiteSpace(result.Message)
                    ? "El SAT respondió con un mensaje de negocio. Revise el estado de la solicitud y las condiciones del período."
                    : $"El SAT respondió: {result.Message}",
            _ => null
        };
    }
}
