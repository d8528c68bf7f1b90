using DalleVan.Core;
using DalleVan.Data;
using Microsoft.Data.Sqlite;

namespace DalleVan.Services;

/// <summary>
/// Backup is a consistent copy made by SQLite itself. Restore swaps the database
/// file on disk - which is why a restore needs a restart: the other open connections
/// would otherwise keep reading the old file.
/// </summary>
public static class BackupService
{
    /// <summary>Writes a consistent copy of the live database to <paramref name="destination"/>.
    /// SQLite's own backup API - safe even while other connections are writing.</summary>
    public static void Backup(string destination)
    {
        // Any file already at the destination is replaced, not merged into.
        if (File.Exists(destination)) File.Delete(destination);
        using var src = Db.Open();
        // No pooling, so the destination file is released as soon as the connection is disposed.
        using var dst = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = destination, Pooling = false }.ToString());
        dst.Open();
        src.BackupDatabase(dst);
        AppLog.Info($"Database backed up to {destination}");
    }

    /// <summary>Replaces the live database with the backup at <paramref name="source"/> (after validating it).</summary>
    public static void Restore(string source)
    {
        // Validate first: it must be a readable SQLite file with our tables; a file SQLite can't read has none.
        var tables = 0;
        try
        {
            using var check = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            check.Open();
            using var cmd = check.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('employees','punches','settings')";
            tables = Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch (SqliteException) { }
        // All three table names must exist; a file missing any of them is refused before the
        // live file is touched.
        if (tables != 3)
            throw new InvalidOperationException("The selected file is not an dalleVan backup.");

        // Pooled connections hold the file open; clearing them lets the checkpoint and the copy
        // run.
        SqliteConnection.ClearAllPools();
        var current = Db.FilePath;
        using (var live = Db.Open())                       // fold any WAL into the main file before it is discarded
        using (var cmd = live.CreateCommand()) { cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);"; cmd.ExecuteNonQuery(); }
        // Releases the connection just used for the checkpoint before the file is overwritten.
        SqliteConnection.ClearAllPools();
        // Only one earlier copy is kept; each restore overwrites it.
        File.Copy(current, current + ".before-restore", overwrite: true);   // one-deep safety net
        File.Copy(source, current, overwrite: true);
        // The old database's WAL and shared-memory files would not match the copied file on the
        // next open.
        foreach (var leftover in new[] { current + "-wal", current + "-shm" })
            if (File.Exists(leftover)) File.Delete(leftover);
        AppLog.Info($"Database restored from {source}");
    }
}
