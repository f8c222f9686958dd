using Congregation.Core.Storage;
using Congregation.Crypto;

namespace Congregation.FieldService.Storage;

/// <summary>
/// Lazily opens / migrates the encrypted Field Service database on first access. The
/// repository instance is created once and held for the lifetime of the provider.
/// </summary>
public sealed class FieldServiceRepositoryProvider
{
    private const string LocalDatabaseKeyName = "fieldservice-database-key";

    private readonly ISecureKeyStore _keyStore;
    /// <summary>
    /// Lazy gives a single shared initialization task, so concurrent first callers await the same
    /// open-and-migrate. A faulted task stays cached and is not retried.
    /// </summary>
    private Lazy<Task<ICongregationRepository>> _repository;

    public FieldServiceRepositoryProvider(ISecureKeyStore keyStore)
    {
        ArgumentNullException.ThrowIfNull(keyStore);
        _keyStore = keyStore;
        _repository = new Lazy<Task<ICongregationRepository>>(InitializeAsync);
    }

    public string DatabaseFilePath => DatabasePath;

    public Task<ICongregationRepository> GetRepositoryAsync() => _repository.Value;

    /// <summary>
    /// The database sits in the app data folder.
    /// </summary>
    private static string DatabasePath => Path.Combine(FileSystem.AppDataDirectory, AppPaths.DatabaseFileName);

    private async Task<ICongregationRepository> InitializeAsync()
    {
        // The key is created on first use. If it is lost or unreadable, a new key is generated and
        // the existing database file cannot be opened with it.
        var key = await _keyStore.RetrieveAsync(LocalDatabaseKeyName).ConfigureAwait(false);
        if (key is null)
        {
            key = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            await _keyStore.StoreAsync(LocalDatabaseKeyName, key).ConfigureAwait(false);
        }

        var repository = new SqliteCongregationRepository(DatabasePath, key);

        await repository
            .InitializeAsync()
            .ConfigureAwait(false);

        return repository;
    }
}
