/*
 * Types for labelling a SAT failure: the possible classifications, and a result that carries an
 * optional message and HTTP status. The classifier works either from an exception or from the
 * code, status and message strings of a SAT reply.
 */
using System.Net;

namespace SatDescargaMasiva.Application.Services;

public enum SatAvailabilityClassification
{
    Available,
    Unavailable,
    CircuitOpen,
    LocalNetwork,
    Captcha,
    Credentials,
    AuthenticationRejected,
    SessionExpired,
    BusinessError,
    Unknown
}

public sealed record SatAvailabilityResult(
    SatAvailabilityClassification Classification,
    string? Message = null,
    HttpStatusCode? HttpStatusCode = null);

public interface ISatAvailabilityClassifier
{
    SatAvailabilityResult Classify(Exception exception, bool userCancellation = false);

    SatAvailabilityResult Classify(string? code, string? statusCode, string? message);
}
