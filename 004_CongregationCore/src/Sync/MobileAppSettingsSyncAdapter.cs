using Congregation.Core.Entities;
using Congregation.Core.Storage;

namespace Congregation.Core.Sync;

/// <summary>
/// Registered under the EntityType key below; each key must be unique across adapters.
/// </summary>
public sealed class MobileAppSettingsSyncAdapter : SyncEntityAdapter<MobileAppSettings>
{
    /// <summary>
    /// The registry rejects two adapters that share this key.
    /// </summary>
    public override string EntityType => SyncEntityTypes.MobileAppSettings;
    protected override Task SaveAsync(ICongregationRepository repository, MobileAppSettings entity, CancellationToken cancellationToken)
        => repository.SaveMobileAppSettingsAsync(entity, cancellationToken);
    // The repository has no delete for it: the row is left as it is.
    public override Task DeleteAsync(ICongregationRepository repository, string entityId, CancellationToken cancellationToken)
        => Task.CompletedTask;
}
