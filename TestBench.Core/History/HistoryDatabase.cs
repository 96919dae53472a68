using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Microsoft.Data.Sqlite;

namespace TestBench.Core.History;

/// <summary>
/// The local SQLite history: one file, opened per use, holding runs, results, source snapshots
/// and baselines.
/// </summary>
public sealed class HistoryDatabase : IDisposable
{
    private HistoryDatabase(DataConnection connection)
    {
        Connection = connection;
    }

    public DataConnection Connection { get; }

    /// <summary>
    /// Opens (or creates) the database at <paramref name="path"/>, the default history file when
    /// null, and creates any table it lacks.
    /// </summary>
    public static HistoryDatabase Open(string? path = null)
    {
        var file = Path.GetFullPath(path ?? TestBenchPaths.HistoryDatabasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);

        var connectionString = new SqliteConnectionStringBuilder { DataSource = file }.ToString();
        var connection = new DataConnection(new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft));
        try
        {
            connection.CreateTable<RunRecord>(tableOptions: TableOptions.CreateIfNotExists);
            connection.CreateTable<TestResultRecord>(tableOptions: TableOptions.CreateIfNotExists);
            connection.CreateTable<SourceManifestRecord>(tableOptions: TableOptions.CreateIfNotExists);
            connection.CreateTable<SourceFileRecord>(tableOptions: TableOptions.CreateIfNotExists);
            connection.CreateTable<SourceBlobRecord>(tableOptions: TableOptions.CreateIfNotExists);
            connection.CreateTable<BaselineRecord>(tableOptions: TableOptions.CreateIfNotExists);
            connection.CreateTable<FileHashCacheRecord>(tableOptions: TableOptions.CreateIfNotExists);
        }
        catch
        {
            connection.Dispose();
            throw;
        }

        return new HistoryDatabase(connection);
    }

    public void Dispose() => Connection.Dispose();
}
