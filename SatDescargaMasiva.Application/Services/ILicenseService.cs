/*
 * Contract for licensing: check status, activate a demo or an RFC-bound serial per machine id,
 * recover a demo, or run a health check.
 */
using SatDescargaMasiva.Domain.Entities;

namespace SatDescargaMasiva.Application.Services
{
    public interface ILicenseService
    {
        Task<LicenseStatus> CheckLicenseAsync();
        Task<DemoResult> ActivateDemoAsync(string machineId);
        Task<LicenseResult> ActivateSerialAsync(string serial, string rfc, string machineId);
        Task<HealthResult> HealthCheckAsync();
        Task<DemoRecoveryResult> TryRecoverDemoAsync(string machineId);
    }
}
