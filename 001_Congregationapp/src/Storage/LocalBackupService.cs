namespace Congregation.App.Storage;

/// <summary>One automatic backup file of the local database.</summary>
public sealed record LocalBackup(DateTime Timestamp, long SizeBytes, string Path);

/// <summary>
/// Automatic local copies of the database under AppData/backups: made on leaving the app at most
/// once per interval (preference <c>backup.intervalHours</c>, default 24), the newest few kept.
/// </summary>
public sealed class LocalBackupService
{
    private const string IntervalPrefKey = "backup.intervalHours";
    private const string LastBackupPrefKey = "backup.lastUtc";
    private const int Keep = 10;

    private readonly CongregationRepositoryProvider _provider;

    public LocalBackupService(CongregationRepositoryProvider provider) => _provider = provider;

    private static string Folder => Path.Combine(FileSystem.AppDataDirectory, "backups");

    /// <summary>The backups on this machine, newest first.</summary>
    public static IReadOnlyList<LocalBackup> List()
    {
        if (!Directory.Exists(Folder)) return Array.Empty<LocalBackup>();
        return new DirectoryInfo(Folder).GetFiles("congregation-*.db")
            .Select(f => new LocalBackup(f.LastWriteTime, f.Length, f.FullName))
            .OrderByDescending(b => b.Timestamp)
            .ToList();
    }

    public async Task BackupIfDueAsync()
    {
        if (!File.Exists(_provider.DatabaseFilePath)) return;
        var interval = TimeSpan.FromHours(Preferences.Default.Get(IntervalPrefKey, 24.0));
        var last = Preferences.Default.Get(LastBackupPrefKey, DateTime.MinValue);
        if (DateTime.UtcNow - last < interval) return;

        Directory.CreateDirectory(Folder);
        await _provider.BackupToAsync(Path.Combine(Folder, $"congregation-{DateTime.Now:yyyyMMdd-HHmmss}.db")).ConfigureAwait(false);
        Preferences.Default.Set(LastBackupPrefKey, DateTime.UtcNow);
        foreach (var old in List().Skip(Keep)) File.Delete(old.Path);
    }

    public Task RestoreAsync(string path) => _provider.RestoreFromAsync(path);
}
