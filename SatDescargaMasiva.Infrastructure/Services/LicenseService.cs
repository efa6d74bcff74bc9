/*
 * Wraps the licence server's JSON endpoints (check, demo, activate, demo/recover, health) and
 * writes what a successful demo, activation or recovery grants into LicenseStore. Every request
 * builds its address through Url, which throws InvalidOperationException when the base address is
 * unset. Every request also throws on a non-success HTTP status and turns a JSON null body into a
 * default-constructed result. Activating a serial makes a second call, to check, before anything
 * is saved.
 */
using System.Net.Http.Json;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.Infrastructure.Services;

/// <summary>
/// Asks the licence server at SATDM_LICENSE_URL (JSON over HTTP) and keeps what it grants in
/// LicenseStore. It lives in Infrastructure because Application cannot see LicenseStore. No
/// licence server address is written in the code: without the setting every call fails.
/// </summary>
public class LicenseService : ILicenseService
{
    private readonly HttpClient _httpClient;
    private readonly LicenseStore _licenseStore;
    /// <summary>
    /// Read once, when the service is built, so a later change to the variable is not seen by this
    /// instance.
    /// </summary>
    private readonly string? _baseUrl = Environment.GetEnvironmentVariable("SATDM_LICENSE_URL");

    public LicenseService(HttpClient httpClient, LicenseStore licenseStore)
    {
        _httpClient = httpClient;
        _licenseStore = licenseStore;
    }

    /// <summary>
    /// With no stored licence, or one that can't be read back, the check goes out with a null
    /// serial and only the machine id.
    /// </summary>
    public Task<LicenseStatus> CheckLicenseAsync() =>
        CheckAsync(_licenseStore.LoadLicense()?.Serial, _licenseStore.GetMachineId());

    public async Task<DemoResult> ActivateDemoAsync(string machineId)
    {
        var result = await PostAsync<DemoResult>("demo", new { machine_id = machineId });
        // Saved only on success: the expiry comes from the server, the activation time from this
        // machine's UTC clock.
        if (result.Success)
            _licenseStore.SaveLicense(new LicenseData { Serial = result.Serial, LicenseType = "demo", ActivatedAt = DateTime.UtcNow, Expires = result.Expires });
        return result;
    }

    public async Task<LicenseResult> ActivateSerialAsync(string serial, string rfc, string machineId)
    {
        var result = await PostAsync<LicenseResult>("activate", new { serial, rfc, machine_id = machineId });
        if (result.Success)
        {
            // The activation reply names neither type nor expiry; the server's check of the serial does.
            var status = await CheckAsync(serial, machineId);
            // If the follow-up check does not confirm the serial, nothing is stored, yet the
            // activation result is still returned unchanged.
            if (status.IsValid)
                _licenseStore.SaveLicense(new LicenseData { Serial = serial, LicenseType = status.LicenseType, ActivatedAt = DateTime.UtcNow, Expires = status.Expires });
        }
        return result;
    }

    public async Task<HealthResult> HealthCheckAsync()
    {
        using var response = await _httpClient.GetAsync(Url("health"));
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<HealthResult>() ?? new HealthResult();
    }

    public async Task<DemoRecoveryResult> TryRecoverDemoAsync(string machineId)
    {
        var result = await PostAsync<DemoRecoveryResult>("demo/recover", new { machine_id = machineId });
        // Recovery saves on HasLicense rather than Success and keeps the server's own activation
        // date and type.
        if (result.HasLicense)
            _licenseStore.SaveLicense(new LicenseData { Serial = result.Serial, LicenseType = result.Type, ActivatedAt = result.ActivatedAt, Expires = result.Expires });
        return result;
    }

    private Task<LicenseStatus> CheckAsync(string? serial, string machineId) =>
        PostAsync<LicenseStatus>("check", new { serial, machine_id = machineId });

    private async Task<T> PostAsync<T>(string path, object body) where T : new()
    {
        using var response = await _httpClient.PostAsJsonAsync(Url(path), body);
        response.EnsureSuccessStatusCode();
        // A body that deserializes to null becomes new T(), so callers get a default-constructed
        // result rather than null.
        return await response.Content.ReadFromJsonAsync<T>() ?? new T();
    }

    /// <summary>
    /// Trailing slashes of the base are trimmed, so a base "B/" and path "check" give "B/check"
    /// with a single slash.
    /// </summary>
    private string Url(string path) => string.IsNullOrWhiteSpace(_baseUrl)
        ? throw new InvalidOperationException("No está configurada la dirección del servidor de licencias (SATDM_LICENSE_URL).")
        : $"{_baseUrl.TrimEnd('/')}/{path}";
}
