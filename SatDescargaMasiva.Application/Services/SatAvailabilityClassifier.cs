/*
 * Turns a SAT failure into one SatAvailabilityClassification. The exception overload walks the
 * exception and its InnerException chain and applies checks in a fixed order: user cancellation,
 * open circuit, 502/503/504, local network, timeouts and other transport errors, typed
 * authentication failures, captcha text, 401/403, credential text, then business codes. The first
 * match wins, so reordering the checks changes results. The string overload classifies a SAT reply
 * from its code, status and message.
 */
using System.Net;
using System.Net.Sockets;
using SatDescargaMasiva.Domain.Exceptions;

namespace SatDescargaMasiva.Application.Services;

public sealed class SatAvailabilityClassifier : ISatAvailabilityClassifier
{
    /// <summary>
    /// Matched case-insensitively as substrings of each message in the chain.
    /// </summary>
    private static readonly string[] CredentialMarkers =
    [
        "fiel inválida", "fiel no válida", "fiel vencida", "certificado inválido", "credenciales",
        "contraseña ciec", "token inválido", "token expirado", "access denied", "unauthorized"
    ];

    /// <summary>
    /// A message counts as a captcha failure only when it holds one of these terms and also one of
    /// the failure markers below. "Captcha incorrecto" matches both lists; "Ingrese el captcha"
    /// matches only this one, so it does not count.
    /// </summary>
    private static readonly string[] CaptchaTerms =
    [
        "captcha", "código de seguridad", "codigo de seguridad", "imagen de seguridad"
    ];

    /// <summary>
    /// These are stems: "inválid" covers inválido and inválida, and "expir" covers expirado and
    /// expiró.
    /// </summary>
    private static readonly string[] CaptchaFailureMarkers =
    [
        "incorrect", "inválid", "invalido", "expir", "rechaz", "no es correcto", "no es el correcto"
    ];

    /// <summary>
    /// Plain substrings, so any message that contains "dns" or "socket" anywhere is treated as a
    /// local network failure.
    /// </summary>
    private static readonly string[] LocalNetworkMarkers =
    [
        "no such host", "name or service not known", "dns", "socket", "network is unreachable"
    ];

    public SatAvailabilityResult Classify(Exception exception, bool userCancellation = false)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // A cancellation the user asked for is returned as Unknown before anything else is
        // inspected, so it gets no banner.
        if (userCancellation)
        {
            return new SatAvailabilityResult(
                SatAvailabilityClassification.Unknown,
                exception.Message);
        }

        if (FindInner<SatCircuitOpenException>(exception) is not null)
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.CircuitOpen);
        }

        var httpStatus = FindHttpStatus(exception);
        // These statuses mean a reply came back with a gateway or server failure, so they take
        // precedence over the socket and timeout checks below.
        if (httpStatus is HttpStatusCode.BadGateway or
            HttpStatusCode.ServiceUnavailable or
            HttpStatusCode.GatewayTimeout)
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Unavailable, exception.Message, httpStatus);
        }

        // Checked before the timeout branch, so a SocketException wrapped in an
        // HttpRequestException is LocalNetwork, not Unavailable.
        if (HasInner<SocketException>(exception) || HasMarker(exception, LocalNetworkMarkers))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.LocalNetwork, exception.Message);
        }

        // An OperationCanceledException that reaches this point was not a user cancellation, so it
        // is treated like a timeout. Unlike the other tests here, it is checked only on the outer
        // exception.
        if (exception is TimeoutException ||
            HasInner<TimeoutException>(exception) ||
            HasInner<HttpRequestException>(exception) ||
            exception is OperationCanceledException)
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Unavailable, exception.Message);
        }

        // Typed authentication failures map by Reason, and any reason not listed falls back to
        // Credentials.
        var authentication = FindInner<SatAuthenticationException>(exception);
        if (authentication is not null)
        {
            return authentication.Reason switch
            {
                SatAuthenticationFailureReason.InvalidCaptcha =>
                    new SatAvailabilityResult(SatAvailabilityClassification.Captcha, exception.Message),
                SatAuthenticationFailureReason.AuthenticationRejected =>
                    new SatAvailabilityResult(SatAvailabilityClassification.AuthenticationRejected, exception.Message),
                SatAuthenticationFailureReason.SessionExpired =>
                    new SatAvailabilityResult(SatAvailabilityClassification.SessionExpired, exception.Message),
                _ =>
                    new SatAvailabilityResult(SatAvailabilityClassification.Credentials, exception.Message)
            };
        }

        // Runs before the credential checks, so "Código de seguridad incorrecto, verifique sus
        // credenciales" is classified as Captcha even though it also contains a credential marker.
        if (HasCaptchaMarker(exception))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Captcha, exception.Message);
        }

        // Any HttpRequestException in the chain was already classified above, whatever its status.
        // This check is therefore reached only for 401 or 403 carried by a SatHttpException.
        if (httpStatus is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Credentials, exception.Message, httpStatus);
        }

        if (HasMarker(exception, CredentialMarkers))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Credentials, exception.Message);
        }

        if (HasBusinessCode(exception.Message))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.BusinessError, exception.Message);
        }

        return new SatAvailabilityResult(SatAvailabilityClassification.Unknown, exception.Message);
    }

    /// <summary>
    /// Trims the code and status before comparing them. The captcha and credential text checks run
    /// first, so a matching message overrides a success code.
    /// </summary>
    public SatAvailabilityResult Classify(string? code, string? statusCode, string? message)
    {
        var normalizedCode = code?.Trim();
        var normalizedStatus = statusCode?.Trim();

        if (HasCaptchaMarker(message))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Captcha, message);
        }

        if (normalizedCode == "300" || HasMarker(message, CredentialMarkers))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Credentials, message);
        }

        // Either test alone is enough. For example, code "5004" with status "200" is Available,
        // because the status matches.
        if (normalizedCode is "5000" or "0" || normalizedStatus is "5000" or "200")
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.Available, message);
        }

        // Any other non-blank code or status is a business reply. With both blank or null and no
        // marker in the message, the result is Unknown.
        if (!string.IsNullOrWhiteSpace(normalizedCode) || !string.IsNullOrWhiteSpace(normalizedStatus))
        {
            return new SatAvailabilityResult(SatAvailabilityClassification.BusinessError, message);
        }

        return new SatAvailabilityResult(SatAvailabilityClassification.Unknown, message);
    }

    /// <summary>
    /// Walks from the outer exception inward and returns the status of the first SatHttpException,
    /// or of the first HttpRequestException that has one. An HttpRequestException without a status
    /// is skipped, so an inner exception can still supply one.
    /// </summary>
    private static HttpStatusCode? FindHttpStatus(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is SatHttpException typed)
            {
                return typed.StatusCode;
            }

            if (current is HttpRequestException httpRequestException && httpRequestException.StatusCode.HasValue)
            {
                return httpRequestException.StatusCode;
            }
        }

        return null;
    }

    private static bool HasInner<T>(Exception exception) where T : Exception
    {
        return exception is T || exception.InnerException is not null && HasInner<T>(exception.InnerException);
    }

    private static T? FindInner<T>(Exception exception) where T : Exception
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            if (current is T typed)
            {
                return typed;
            }
        }

        return null;
    }

    private static bool HasMarker(Exception exception, IReadOnlyCollection<string> markers)
    {
        return HasMarker(exception.Message, markers) ||
            exception.InnerException is not null && HasMarker(exception.InnerException, markers);
    }

    private static bool HasMarker(string? message, IReadOnlyCollection<string> markers)
    {
        return !string.IsNullOrWhiteSpace(message) &&
            markers.Any(marker => message.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasCaptchaMarker(Exception exception)
    {
        return HasCaptchaMarker(exception.Message) ||
            exception.InnerException is not null && HasCaptchaMarker(exception.InnerException);
    }

    /// <summary>
    /// The term and the failure marker must appear in the same message. An outer "captcha" with an
    /// inner "incorrecto" does not match.
    /// </summary>
    private static bool HasCaptchaMarker(string? message)
    {
        return HasMarker(message, CaptchaTerms) && HasMarker(message, CaptchaFailureMarkers);
    }

    /// <summary>
    /// Matches only the labelled form, such as "Código: 5004" or "Codigo: 5004"; a bare "5004" does
    /// not count. The caller passes only the outer exception's message.
    /// </summary>
    private static bool HasBusinessCode(string? message)
    {
        var codes = new[] { "5002", "5003", "5004" };
        return !string.IsNullOrWhiteSpace(message) &&
            codes.Any(code =>
                message.Contains($"Código: {code}", StringComparison.OrdinalIgnoreCase) ||
                message.Contains($"Codigo: {code}", StringComparison.OrdinalIgnoreCase));
    }
}
