using System.Security.Cryptography;
using Congregation.Core.Storage;
using Congregation.Crypto;

namespace Congregation.App.Storage;

/// <summary>
/// Lusta, egyszer létrehozott SQLite-repozitórium az alkalmazás egész élettartamára:
/// a kulcs-tárolási hozzáférés és a DB-séma előkészítése csak egyszer történik
/// (az első lekéréskor), nem minden oldalnyitásnál. A Lazy szálbiztosan védi a
/// megnyitást; többszöri hívásra sem ismétlődik a kulcs lekérése.
/// </summary>
public sealed class CongregationRepositoryProvider
{
    // Állandó név, hogy a kulcstároló minden indításkor ugyanazt a kulcsot adja vissza.
    private const string LocalDatabaseKeyName = "local-database-key";

    private readonly ISecureKeyStore _keyStore;
    private Lazy<Task<ICongregationRepository>> _repository;

    /// <summary>
    /// A helyi adatbázisfájl elérési útja.
    /// </summary>
    private static string DatabasePath => Path.Combine(FileSystem.AppDataDirectory, "congregation.db");

    public CongregationRepositoryProvider(ISecureKeyStore keyStore)
    {
        _keyStore = keyStore;
        _repository = new Lazy<Task<ICongregationRepository>>(OpenAsync);
    }

    /// <summary>Törli a helyi adatbázisfájlokat; a következő lekérés újat hoz létre.</summary>
    public async Task ResetDatabaseAsync()
    {
        // Pooled connections keep the file open. Clearing the pools and waiting 150 ms lets the
        // handles close before the files are deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        await Task.Delay(150).ConfigureAwait(false);
        // The journal and WAL side files are deleted too, so a new database never picks up pages
        // from the old one.
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            var path = DatabasePath + suffix;
            if (File.Exists(path)) File.Delete(path);
        }

        // A new Lazy makes the next GetRepositoryAsync open and initialize a fresh database. The
        // stored key is reused.
        _repository = new Lazy<Task<ICongregationRepository>>(OpenAsync);
    }

    /// <summary>
    /// Import/visszaállítás után felszabadítja a kapcsolatokat; a következő
    /// lekérés újranyitja az adatbázist.
    /// </summary>
    public async Task ReopenAsync()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        await Task.Delay(150).ConfigureAwait(false);
        _repository = new Lazy<Task<ICongregationRepository>>(OpenAsync);
    }

    public string DatabaseFilePath => DatabasePath;

    /// <summary>Checkpoint után kimásolja az adatbázisfájlt a megadott helyre.</summary>
    public async Task BackupToAsync(string destinationPath)
    {
        var repo = await _repository.Value.ConfigureAwait(false);
        // The checkpoint writes the WAL contents into the main file, so copying that single file
        // captures all committed data.
        await repo.CheckpointAsync().ConfigureAwait(false);

        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        await Task.Delay(150).ConfigureAwait(false);
        File.Copy(DatabasePath, destinationPath, overwrite: true);
    }

    /// <summary>Visszaállítja a DB-t mentésből és újranyitja ugyanazzal a titkosítási kulccsal.</summary>
    public async Task RestoreFromAsync(string backupPath)
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        await Task.Delay(150).ConfigureAwait(false);
        // A stale WAL or shm left next to the restored file would be applied over it, so they are
        // removed before the copy.
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var path = DatabasePath + suffix;
            if (File.Exists(path)) File.Delete(path);
        }

        // The backup must have been created with the same local key, because the reopened database
        // reads the key from the store.
        File.Copy(backupPath, DatabasePath, overwrite: true);
        _repository = new Lazy<Task<ICongregationRepository>>(OpenAsync);
    }

    public Task<ICongregationRepository> GetRepositoryAsync() => _repository.Value;

    private async Task<ICongregationRepository> OpenAsync()
    {
        var key = await _keyStore.RetrieveAsync(LocalDatabaseKeyName).ConfigureAwait(false);
        // On first run a random 32-byte key is created and stored. If the store loses it, a new
        // key is made that does not match the key of an existing file.
        if (key is null)
        {
            key = RandomNumberGenerator.GetBytes(32);
            await _keyStore.StoreAsync(LocalDatabaseKeyName, key).ConfigureAwait(false);
        }

        var repository = new SqliteCongregationRepository(DatabasePath, key, true);
        await repository.InitializeAsync().ConfigureAwait(false);
        // Standard duty types are ensured on every open, including after reset or restore.
        await StandardDutyTypeSeeder.EnsureAsync(repository).ConfigureAwait(false);
        return repository;
    }
}
