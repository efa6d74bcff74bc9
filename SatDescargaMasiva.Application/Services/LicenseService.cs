/*
 * Defines result shapes for licensing and health responses. JsonPropertyName maps each property to
 * a Spanish or snake_case wire key, so renaming a C# property leaves the payload unchanged, but
 * editing an attribute string breaks the mapping to that key.
 */
using System.Text.Json.Serialization;

namespace SatDescargaMasiva.Application.Services;

/// <summary>
/// HasLicense and Active come from distinct keys, so either can be set without the other.
/// </summary>
public class DemoRecoveryResult
{
    [JsonPropertyName("tiene_licencia")]
    public bool HasLicense { get; set; }

    [JsonPropertyName("serial")]
    public string? Serial { get; set; }

    [JsonPropertyName("tipo")]
    public string? Type { get; set; }

    /// <summary>
    /// Nullable, so an absent or null "expira" key leaves Expires null rather than
    /// DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("expira")]
    public DateTime? Expires { get; set; }

    [JsonPropertyName("activo")]
    public bool Active { get; set; }

    [JsonPropertyName("activated_at")]
    public DateTime? ActivatedAt { get; set; }
}

public class LicenseStatus
{
    [JsonPropertyName("valido")]
    public bool IsValid { get; set; }

    [JsonPropertyName("expira")]
    public DateTime? Expires { get; set; }

    [JsonPropertyName("tipo")]
    public string? LicenseType { get; set; }

    [JsonPropertyName("mensaje")]
    public string? Message { get; set; }
}

public class DemoResult
{
    /// <summary>
    /// Success reads the same "valido" key that LicenseStatus.IsValid uses.
    /// </summary>
    [JsonPropertyName("valido")]
    public bool Success { get; set; }

    [JsonPropertyName("serial")]
    public string? Serial { get; set; }

    [JsonPropertyName("expira")]
    public DateTime? Expires { get; set; }

    [JsonPropertyName("mensaje")]
    public string? Message { get; set; }
}

public class LicenseResult
{
    /// <summary>
    /// Here Success maps to "exito", not "valido" as in DemoResult.
    /// </summary>
    [JsonPropertyName("exito")]
    public bool Success { get; set; }

    [JsonPropertyName("mensaje")]
    public string? Message { get; set; }
}

public class HealthResult
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }
}
