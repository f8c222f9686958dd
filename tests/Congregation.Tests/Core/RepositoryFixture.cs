/*
 * Derived test classes share the static Key, By and Now values, while Dir is computed per
 * instance. InitializeAsync creates the folder before opening the repository inside it.
 * DisposeAsync has to close the repository before deleting the folder that holds its file.
 */
using Congregation.Core.Storage;

namespace Congregation.Tests.Core;

/// <summary>Each test gets its own temp folder with an encrypted, initialized repository.</summary>
public abstract class RepositoryFixture : IAsyncLifetime
{
    protected static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    protected static readonly Guid By = Guid.NewGuid();
    protected static readonly DateTimeOffset Now = new(2025, 3, 1, 10, 0, 0, TimeSpan.FromHours(1));
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    protected string DbPath => Path.Combine(Dir, "congregation.db");
    protected SqliteCongregationRepository Repo = null!;

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Dir);
        Repo = new SqliteCongregationRepository(DbPath, Key);
        await Repo.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Repo.DisposeAsync();
        Directory.Delete(Dir, true);
    }
}
