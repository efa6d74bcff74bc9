/*
 * Plain data holders with no logic. MigrationStatus describes the data found in an old storage
 * path and in the current data folder, RfcLocation describes one RFC folder in either place, and
 * MigrationResult tallies the outcome of a migration.
 */
namespace SatDescargaMasiva.Application.Services;

public class MigrationStatus
{
    public bool OldPathExists { get; set; }
    public string OldPath { get; set; }
    public string CurrentDataFolder { get; set; }
    public List<RfcLocation> RfcsEnOldPath { get; set; } = new();
    public List<RfcLocation> RfcsEnDataFolder { get; set; } = new();
    public int TotalXmlsOld { get; set; }
    public int TotalXmlsDataFolder { get; set; }
    public bool HasDuplicates { get; set; }
}

public class RfcLocation
{
    public string Rfc { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public int XmlCount { get; set; }
    public bool HasDatabase { get; set; }
    public int AcuseCount { get; set; }
}

public class MigrationResult
{
    public bool Success { get; set; }
    public int XmlsMigrated { get; set; }
    public int XmlsSkipped { get; set; }
    public int AcusesMigrated { get; set; }
    public int DatabasesMigrated { get; set; }
    public int DatabasesUpdated { get; set; }
    public int DatabasesCreated { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add errors without a null check.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}
