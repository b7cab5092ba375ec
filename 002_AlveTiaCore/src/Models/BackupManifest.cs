/*
 * Constants for backup manifests: the current schema version and the backup type names stored as
 * text.
 */
namespace AlveTia.Core.Models;

public static class BackupManifestConstants
{
    public const int CurrentSchemaVersion = 4;
}

public static class BackupTypes
{
    public const string IncrementalSupplemental = "IncrementalSupplemental";
    public const string FullDatabaseSnapshot = "FullDatabaseSnapshot";
    public const string FullRecoveryPoint = "FullRecoveryPoint";
}
