namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// Outcome of an availability check against a tax authority service; members are named values only.
/// </summary>
public enum SatAvailabilityClassification
{
    Available,
    Unknown,
    Unavailable,
    LocalNetwork,
    Captcha,
    Credentials,
    AuthenticationRejected,
    SessionExpired,
    BusinessError,
    CircuitOpen
}
