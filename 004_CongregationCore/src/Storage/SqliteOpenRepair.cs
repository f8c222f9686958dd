/*
 * Opens a SQLite-backed resource in up to three attempts. A corrupt or not-a-database error from
 * the first open runs the caller's repair step and retries. If that fails the same way, the
 * caller's reset step runs before a final open. Other errors, and any error from the final open,
 * reach the caller.
 */
using Microsoft.Data.Sqlite;

namespace Congregation.Core.Storage;

public static partial class SqliteOpenRepair
{
    public static async Task<T> OpenWithRecoveryAsync<T>(
        Func<Task<T>> open,
        Func<Task> repairThenRetry,
        Func<Task> resetThenRetry,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await open().ConfigureAwait(false);
        }
        catch (SqliteException ex) when (IsRepairable(ex))
        {
            try
            {
                await repairThenRetry().ConfigureAwait(false);
                return await open().ConfigureAwait(false);
            }
            catch (SqliteException repairEx) when (IsRepairable(repairEx))
            {
                // Also reached when the repair step itself throws a repairable error, not only the
                // retried open.
                await resetThenRetry().ConfigureAwait(false);
                return await open().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// A damaged or unreadable file (SQLITE_CORRUPT 11, SQLITE_NOTADB 26) is worth repairing;
    /// every other error is passed on.
    /// </summary>
    public static bool IsRepairable(SqliteException ex) => (ex.SqliteErrorCode & 0xFF) is 11 or 26;
}
