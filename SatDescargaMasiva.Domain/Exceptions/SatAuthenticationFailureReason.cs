/*
 * Names the distinct reasons an SAT authentication attempt can fail.
 */
namespace SatDescargaMasiva.Domain.Exceptions;

public enum SatAuthenticationFailureReason
{
    InvalidCaptcha,
    InvalidPassword,
    InvalidRfc,
    AuthenticationRejected,
    SessionExpired
}
