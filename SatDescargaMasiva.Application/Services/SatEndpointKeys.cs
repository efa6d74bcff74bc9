/*
 * Defines five constant string keys, one for each SAT endpoint: four SOAP services plus the CIEC
 * portal.
 */
namespace SatDescargaMasiva.Application.Services;

public static class SatEndpointKeys
{
    public const string AuthSoap = "sat-auth-soap";
    public const string RequestSoap = "sat-request-soap";
    public const string VerificationSoap = "sat-verification-soap";
    public const string PackageDownloadSoap = "sat-package-download-soap";
    public const string PortalCiec = "sat-portal-ciec";
}
