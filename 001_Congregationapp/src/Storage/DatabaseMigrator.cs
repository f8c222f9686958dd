using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Congregation.Crypto;
using Microsoft.Data.Sqlite;

namespace Congregation.App.Storage;

/// <summary>
/// One-shot helpers around the local SQLCipher database: export it as a
/// plaintext SQLite file and later import such a file, encrypted with the
/// local key (generated and stored first if none exists yet). This lets a
/// user move their instance to a new phone without ever handling the key by
/// hand.
///
/// The actual schema/data copying is delegated to SQLCipher itself
/// (<c>sqlcipher_export</c>), so every table and index is migrated
/// automatically — no per-table code to drift out of sync with the schema.
/// </summary>
public static class DatabaseMigrator
{
    /// <summary>
    /// Names the secure-store entry for the database key; export and import must use the same name
    /// or import generates a fresh key.
    /// </summary>
    private const string LocalDatabaseKeyName = "local-database-key";
    private const string DatabaseFileName = "congregation.db";

    /// <summary>File name used for an exported plaintext database.</summary>
    public const string ExportFileName = "congregation-export.db";

    private static string LiveDatabasePath =>
        Path.Combine(FileSystem.AppDataDirectory, DatabaseFileName);

    /// <summary>
    /// Copies the current encrypted database into a plaintext SQLite file.
    /// The result can be opened by any SQLite reader, off-device. Returns the
    /// absolute path of the exported file.
    /// </summary>
    public static async Task<string> ExportDecryptedAsync(ISecureKeyStore keyStore)
    {
        // Without the stored key the SQLCipher file cannot be opened, so export stops here.
        var keyMaterial = await keyStore.RetrieveAsync(LocalDatabaseKeyName).ConfigureAwait(false);
        if (keyMaterial is null)
        {
            throw new InvalidOperationException(
                "Ezen a gépen nincs adatbázis-kulcs a biztonságos tárolóban — nincs mit exportálni.");
        }

        var sourcePath = LiveDatabasePath;
        if (!File.Exists(sourcePath))
        {
            throw new InvalidOperationException($"Nem található adatbázis: {sourcePath}");
        }

        // The export goes to the cache directory under a fixed name, so each export replaces the
        // previous one.
        var outPath = Path.Combine(FileSystem.CacheDirectory, ExportFileName);
        // Any earlier export and its -wal/-shm/-journal leftovers are removed first, so the ATTACH
        // creates an empty file and no stale journal is applied to it.
        DeleteDatabaseFiles(outPath);

        // The SQLite provider must be registered before the first SqliteConnection is opened.
        EnsureProviderInitialized();

        // KEY '' on the ATTACH gives the new file the default (plaintext)
        // SQLite header, so it can be opened with any standard tool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Password = Convert.ToHexString(keyMaterial),
        };

        // The key bytes are passed as hex text; a 32-byte key becomes a 64-character password.
        await using (var connection = new SqliteConnection(builder.ConnectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            SqlCipherExport.Register(connection);
            // The path is bound as a parameter, so quotes or spaces in the cache path need no
            // escaping.
            await ExecuteAsync(connection, "ATTACH DATABASE @path AS plaintext KEY '';", ("@path", outPath)).ConfigureAwait(false);
            await ExecuteAsync(connection, "SELECT sqlcipher_export('plaintext');").ConfigureAwait(false);
            // Detaching finishes the writes to the exported file before its path is returned.
            await ExecuteAsync(connection, "DETACH DATABASE plaintext;").ConfigureAwait(false);
        }

        // Release the source file handle (and its mmap) before anything else
        // so a later overwrite of the live database is not blocked.
        SqliteConnection.ClearAllPools();

        return outPath;
    }

    /// <summary>
    /// Replaces the current local database with a plaintext SQLite file,
    /// encrypting it under the local key; a new key is generated and stored
    /// when none exists yet. The caller is responsible for having checked
    /// that the file actually contains a congregation database before
    /// calling this.
    /// </summary>
    public static async Task ImportPlaintextAsync(ISecureKeyStore keyStore, string plaintextPath)
    {
        if (!File.Exists(plaintextPath))
        {
            throw new InvalidOperationException($"A kiválasztott fájl nem található: {plaintextPath}");
        }

        var keyMaterial = await keyStore.RetrieveAsync(LocalDatabaseKeyName).ConfigureAwait(false);
        if (keyMaterial is null)
        {
            // First import on this device: 32 random bytes become the key and are stored before
            // use, so the new database is never left without a retrievable key.
            keyMaterial = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
            await keyStore.StoreAsync(LocalDatabaseKeyName, keyMaterial).ConfigureAwait(false);
        }

        var dbPath = LiveDatabasePath;
        // The temporary file sits next to the live database, so the final File.Move is a rename
        // within one directory.
        var tempPath = dbPath + ".import.tmp";
        // Leftovers from an earlier interrupted import are cleared so the ATTACH starts from an
        // empty file.
        DeleteDatabaseFiles(tempPath);

        EnsureProviderInitialized();

        var keyLiteral = Convert.ToHexString(keyMaterial);

        // No password is given, so the chosen file is opened as plain SQLite.
        var sourceBuilder = new SqliteConnectionStringBuilder { DataSource = plaintextPath };

        await using (var connection = new SqliteConnection(sourceBuilder.ConnectionString))
        {
            await connection.OpenAsync().ConfigureAwait(false);
            SqlCipherExport.Register(connection);
            await ExecuteAsync(connection,
                $"ATTACH DATABASE @path AS encrypted KEY '{keyLiteral}';",
                ("@path", tempPath)).ConfigureAwait(false);
            await ExecuteAsync(connection, "SELECT sqlcipher_export('encrypted');").ConfigureAwait(false);
            await ExecuteAsync(connection, "DETACH DATABASE encrypted;").ConfigureAwait(false);
        }

        // Pooled handles on the new file are released so it can be moved.
        SqliteConnection.ClearAllPools();

        // Only touch the local database once the new file is fully written and
        // detached — a failed export above leaves the original untouched.
        DeleteDatabaseFiles(dbPath);
        // File.Move without overwrite throws if the target exists, so the live files must be
        // deleted first.
        File.Move(tempPath, dbPath);
    }

    private static async Task ExecuteAsync(
        SqliteConnection connection,
        string sql,
        params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value);
        }

        await command.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    private static void DeleteDatabaseFiles(string path)
    {
        // The empty suffix covers the main file; the others are SQLite's side files for the same
        // path.
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            var candidate = path + suffix;
            if (File.Exists(candidate))
            {
                File.Delete(candidate);
            }
        }
    }

    private static void EnsureProviderInitialized()
    {
        SQLitePCL.Batteries_V2.Init();
    }
}
