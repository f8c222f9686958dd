using System;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Congregation.Core.Storage
{
    public sealed partial class SqliteCongregationRepository : ICongregationRepository, IAsyncDisposable
    {
        private sealed class GatedSqliteConnection : SqliteConnection
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            protected override void Dispose(bool disposing)
            {
                // The gate is released before the base connection is disposed, and the finally
                // block still disposes the connection if releasing the gate throws.
                try
                {
                    ReleaseGate();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }

            /// <summary>
            /// NoInlining keeps this call as its own frame, separate from Dispose.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            private void ReleaseGate()
            {
            }
        }
    }
}
