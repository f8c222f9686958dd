namespace Congregation.App.Storage;

/// <summary>Represents the result of importing an external workspace outline.</summary>
public sealed record OutlineSyncResult(
    OutlineSyncStatus Status,
    int Added = 0,
    int Updated = 0,
    int InvalidCount = 0,
    string? Message = null);
