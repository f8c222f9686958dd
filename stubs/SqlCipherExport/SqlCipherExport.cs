// Stand-in for SQLCipher's sqlcipher_export() SQL function, which the served SQLite build (SQLite3 Multiple
// Ciphers) lacks. DatabaseMigrator ATTACHes the target database with its key and runs
// SELECT sqlcipher_export('name'); registered on the connection, this copies main's schema and rows into
// the attached database: tables with their rows first, then indexes, triggers and views, then user_version.
using Microsoft.Data.Sqlite;

namespace Congregation.App.Storage;

public static class SqlCipherExport
{
    static readonly string[] Kinds = ["CREATE TABLE ", "CREATE UNIQUE INDEX ", "CREATE INDEX ", "CREATE TRIGGER ", "CREATE VIEW "];

    /// <summary>Makes sqlcipher_export(target) callable on this connection.</summary>
    public static void Register(SqliteConnection connection) =>
        connection.CreateFunction("sqlcipher_export", (string target) => Export(connection, target));

    static int Export(SqliteConnection connection, string target)
    {
        var to = Quote(target);
        var objects = new List<(string Type, string Name, string Sql)>();
        using (var read = Command(connection, "SELECT type, name, sql FROM main.sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY rowid"))
        using (var r = read.ExecuteReader())
            while (r.Read()) objects.Add((r.GetString(0), r.GetString(1), r.GetString(2)));

        foreach (var (_, name, sql) in objects.Where(o => o.Type == "table"))
        {
            Run(connection, Qualify(sql, to));
            Run(connection, $"INSERT INTO {to}.{Quote(name)} SELECT * FROM main.{Quote(name)}");
        }
        foreach (var (_, _, sql) in objects.Where(o => o.Type != "table"))
            Run(connection, Qualify(sql, to));
        using var version = Command(connection, "PRAGMA main.user_version");
        Run(connection, $"PRAGMA {to}.user_version = {Convert.ToInt64(version.ExecuteScalar())}");
        return 0;
    }

    /// <summary>"CREATE TABLE X (...)" → "CREATE TABLE target.X (...)" (sqlite_master keeps the statement's text).</summary>
    static string Qualify(string sql, string target)
    {
        var kind = Kinds.First(k => sql.StartsWith(k, StringComparison.OrdinalIgnoreCase));
        return kind + target + "." + sql[kind.Length..].TrimStart();
    }

    static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    static SqliteCommand Command(SqliteConnection connection, string sql)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        return command;
    }

    static void Run(SqliteConnection connection, string sql)
    {
        using var command = Command(connection, sql);
        command.ExecuteNonQuery();
    }
}
