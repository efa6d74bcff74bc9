/*
 * Checks how SatAvailabilityClassifier sorts failures and SAT reply codes into
 * SatAvailabilityClassification values. One overload takes an exception and decides from its type,
 * HTTP status, inner exception or message text. The other takes a reply code, a status and a
 * message. The cases also fix the order between rules that overlap, such as a user cancel, or a
 * captcha message that wraps a 403.
 */
using System.Net;
using System.Net.Sockets;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Exceptions;
using C = SatDescargaMasiva.Application.Services.SatAvailabilityClassification;

namespace SatDescargaMasiva.Tests.Application;

public class SatAvailabilityClassifierTests
{
    private readonly SatAvailabilityClassifier _classifier = new();

    /// <summary>
    /// Each entry is an exception and the class it must get. The circuit-open case is found only in
    /// the inner exception, and the captcha case only in the message text. 5002 is a known business
    /// rejection, while a bare 5010 falls to Unknown.
    /// </summary>
    public static TheoryData<Exception, C> Failures => new()
    {
        { new SatHttpException(HttpStatusCode.ServiceUnavailable), C.Unavailable },
        { new HttpRequestException("fallo", new SocketException((int)SocketError.ConnectionRefused)), C.LocalNetwork },
        { new InvalidOperationException("Solicitud rechazada. Código: 5002"), C.BusinessError },
        { new Exception("El código de seguridad es incorrecto"), C.Captcha },
        { new TimeoutException(), C.Unavailable },
        { new Exception("x", new SatCircuitOpenException("sat-auth-soap", TimeSpan.FromSeconds(5))), C.CircuitOpen },
        { new SatAuthenticationException(SatAuthenticationFailureReason.SessionExpired, "x"), C.SessionExpired },
        { new SatHttpException(HttpStatusCode.Forbidden), C.Credentials },
        { new Exception("Código: 5010"), C.Unknown },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void Classify_maps_failures(Exception failure, C expected)
    {
        // Only the Classification part of the result is compared here.
        Assert.Equal(expected, _classifier.Classify(failure).Classification);
    }

    [Fact]
    public void Status_is_kept_and_rule_order_decides()
    {
        // The result also keeps the HTTP status of the failure it classified.
        Assert.Equal(HttpStatusCode.ServiceUnavailable,
            _classifier.Classify(new SatHttpException(HttpStatusCode.ServiceUnavailable)).HttpStatusCode);
        // A user's cancel is never an outage; a rejected captcha answered with 403 asks for a new captcha.
        Assert.Equal(C.Unknown, _classifier.Classify(new TimeoutException(), userCancellation: true).Classification);
        // The captcha wording in the outer message wins over the inner 403, which on its own maps
        // to Credentials, as the Failures data shows.
        Assert.Equal(C.Captcha, _classifier.Classify(new Exception("captcha inválido", new SatHttpException(HttpStatusCode.Forbidden))).Classification);
    }

    /// <summary>
    /// 5000 means accepted, 5002 a business limit and 300 a credentials refusal. With no code the
    /// message text decides, and all-null input gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("5000", null, "Solicitud Aceptada", C.Available)]
    [InlineData("5002", null, "Se agotó las solicitudes de por vida", C.BusinessError)]
    [InlineData("300", null, "Usuario no válido", C.Credentials)]
    [InlineData(null, null, "Captcha expirado", C.Captcha)]
    [InlineData(null, null, null, C.Unknown)]
    public void Classify_reply_codes(string? code, string? status, string? message, C expected)
    {
        Assert.Equal(expected, _classifier.Classify(code, status, message).Classification);
    }
}
