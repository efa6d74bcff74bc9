using SatDescargaMasiva.Domain.Interfaces;

namespace SatDescargaMasiva.Application.Services;

public static class CfdiPathHelper
{
    public const string DefaultDataFolder = @"C:\SatCFDI";

    public static string GetDataFolder(IDbConfigService configService)
    {
        ArgumentNullException.ThrowIfNull(configService);
        // The default is also used when the lookup succeeds but returns null.
        return configService.TryGetDataFolder(out var folder) && folder != null
            ? folder
            : DefaultDataFolder;
    }

    public static string BuildXmlPath(IDbConfigService configService, string rfc, DateTime? fecha, string uuid)
    {
        var date = fecha ?? DateTime.UtcNow;
        var folder = GetDataFolder(configService);
        return Path.Combine(folder, rfc, $"{date:yyyy}", $"{date:MM}", $"{uuid}.xml");
    }
}
