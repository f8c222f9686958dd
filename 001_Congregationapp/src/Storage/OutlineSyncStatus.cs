/*
 * Possible results of a sync attempt, from having no source through to failure.
 */
namespace Congregation.App.Storage;

public enum OutlineSyncStatus
{
    NoSource,
    Throttled,
    Unchanged,
    Updated,
    Failed
}
