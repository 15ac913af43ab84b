/*
 * Opens one SQLite cache file per workspace under the user's application data folder, switches it
 * to WAL journaling and creates the schema on first open. The constructor does all the setup, so
 * an instance is already open and migrated when it is returned. Execute, QueryScalar and
 * CreateCommand all run on that single connection, which stays open until Dispose closes it.
 */
using Microsoft.Data.Sqlite;

namespace FlickClient.Core.Cache;

public class DatabaseManager : IDisposable
{
    private readonly SqliteConnection _connection;
    private bool _disposed;

    /// <summary>
    /// The tenant string becomes the file name as given, so studio opens studio.sqlite in the
    /// databases folder.
    /// </summary>
    public DatabaseManager(string tenant)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Flick", "databases");
        // Creating the folders comes first because opening with ReadWriteCreate creates a missing
        // database file but not its parent folders; the call does nothing if they already exist.
        Directory.CreateDirectory(dir);

        var dbPath = Path.Combine(dir, $"{tenant}.sqlite");
        var connStr = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
        }.ToString();

        _connection = new SqliteConnection(connStr);
        _connection.Open();
        // A setup that throws leaves no instance to dispose, so the connection is closed here.
        try
        {
            Execute("PRAGMA journal_mode=WAL");
            Execute("PRAGMA synchronous=NORMAL");
            Migrate();
        }
        catch { _connection.Dispose(); throw; }
    }

    public SqliteConnection Connection => _connection;

    private void Migrate()
    {
        Execute("CREATE TABLE IF NOT EXISTS schema_version (version INTEGER NOT NULL)");
        // COALESCE turns the MAX of an empty table into 0, so a new file reads as version 0 and
        // runs the version 1 script.
        var current = QueryScalar<long>("SELECT COALESCE(MAX(version), 0) FROM schema_version");
        if (current < 1)
        {
            // Every statement in this text runs as one command, and the version row is inserted
            // last, so it is only recorded after the tables and indexes exist; IF NOT EXISTS lets
            // the script run again over tables that are already there.
            Execute(@"
                CREATE TABLE IF NOT EXISTS groups (
                    id TEXT PRIMARY KEY NOT NULL,
                    name TEXT NOT NULL,
                    description TEXT,
                    logoDownloadUrl TEXT,
                    storageUsedBytes INTEGER NOT NULL DEFAULT 0,
                    storageQuotaBytes INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS folders (
                    id TEXT PRIMARY KEY NOT NULL,
                    name TEXT NOT NULL,
                    parentId TEXT,
                    groupId TEXT NOT NULL,
                    createdById TEXT NOT NULL DEFAULT '',
                    createdAt TEXT NOT NULL DEFAULT '',
                    updatedAt TEXT NOT NULL DEFAULT ''
                );
                CREATE INDEX IF NOT EXISTS idx_folders_groupId ON folders(groupId);
                CREATE INDEX IF NOT EXISTS idx_folders_parentId ON folders(parentId);

                CREATE TABLE IF NOT EXISTS files (
                    id TEXT PRIMARY KEY NOT NULL,
                    originalName TEXT NOT NULL,
                    mimeType TEXT NOT NULL DEFAULT '',
                    sizeBytes INTEGER NOT NULL DEFAULT 0,
                    fileType TEXT NOT NULL DEFAULT '',
                    status TEXT NOT NULL DEFAULT '',
                    hasTranscoded INTEGER NOT NULL DEFAULT 0,
                    folderId TEXT,
                    groupId TEXT NOT NULL DEFAULT '',
                    uploadedById TEXT NOT NULL DEFAULT '',
                    createdAt TEXT NOT NULL DEFAULT '',
                    updatedAt TEXT NOT NULL DEFAULT ''
                );
                CREATE INDEX IF NOT EXISTS idx_files_groupId ON files(groupId);
                CREATE INDEX IF NOT EXISTS idx_files_folderId ON files(folderId);

                CREATE TABLE IF NOT EXISTS sync_cursors (
                    key TEXT PRIMARY KEY NOT NULL,
                    cursor TEXT NOT NULL,
                    updatedAt TEXT NOT NULL
                );

                INSERT OR REPLACE INTO schema_version (version) VALUES (1);
            ");
        }
    }

    public void Execute(string sql)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns default(T) when the query yields no row or a NULL; otherwise Convert.ChangeType
    /// turns the SQLite value, such as an Int64 for COUNT or MAX, into T and throws if it cannot.
    /// </summary>
    public T? QueryScalar<T>(string sql)
    {
        using var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        var val = cmd.ExecuteScalar();
        if (val is null or DBNull) return default;
        return (T)Convert.ChangeType(val, typeof(T));
    }

    /// <summary>
    /// The command is bound to the shared connection and returned undisposed, so the caller must
    /// dispose it.
    /// </summary>
    public SqliteCommand CreateCommand(string sql)
    {
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd;
    }

    public void Dispose()
    {
        // The flag makes a second Dispose call return at once.
        if (_disposed) return;
        _disposed = true;
        _connection.Close();
        _connection.Dispose();
    }
}
