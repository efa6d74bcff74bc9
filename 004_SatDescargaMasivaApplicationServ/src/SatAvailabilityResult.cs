using System.Net;

namespace SatDescargaMasiva.Application.Services;

public sealed record SatAvailabilityResult(
    SatAvailabilityClassification Classification,
    string? Message = null,
    HttpStatusCode? HttpStatusCode = null)
{
    /// <summary>
    /// Only outcomes other than planned maintenance and availability are treated as relevant.
    /// </summary>
    public bool IsRelevant => Classification is not SatAvailabilityClassification.PlannedMaintenance
        and not SatAvailabilityClassification.Available;
}
