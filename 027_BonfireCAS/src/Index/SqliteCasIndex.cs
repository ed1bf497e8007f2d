/*
 * Keeps the CAS index as rows of one SQLite table, cas_entries, with one row per URI string
 * holding its size, its last access as DateTime ticks and a pin flag. EnsureSchema must run before
 * the other calls, which all assume the table exists. Every write is a single parameterized
 * statement sent through ExecuteAsync. Add, touch and pin are upserts, so they work whether or not
 * the row already exists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Bonfire.CAS.Abstractions;
using Bonfire.CAS.Core;
using Microsoft.Data.Sqlite;

namespace Bonfire.CAS.Index
{
    /// <summary>
    /// The index kept in a SQLite file, with the same rules as InMemoryCasIndex. Each call opens
    /// its own pooled connection, so calls from several threads do not share one.
    /// </summary>
    internal sealed class SqliteCasIndex : ICasIndex
    {
        private readonly string _connectionString;

        public SqliteCasIndex(string dbPath)
        {
            // Building the string through the builder keeps the path as one properly escaped Data
            // Source value.
            _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();
        }

        /// <summary>
        /// Returns true when the table did not exist yet and was created.
        /// </summary>
        public bool EnsureSchema()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            using var check = connection.CreateCommand();
            check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'cas_entries'";
            // The table is looked up in sqlite_master first so the return value can tell a new
            // table from an existing one; the IF NOT EXISTS below also keeps a creation that
            // happens between check and create from failing.
            if (Convert.ToInt64(check.ExecuteScalar()) > 0)
                return false;

            using var create = connection.CreateCommand();
            create.CommandText = "CREATE TABLE IF NOT EXISTS cas_entries (uri TEXT PRIMARY KEY, size_bytes INTEGER NOT NULL, " +
                                 "last_access_ticks INTEGER NOT NULL, pinned INTEGER NOT NULL DEFAULT 0)";
            create.ExecuteNonQuery();

            return true;
        }

        /// <summary>
        /// Adding uses the wall clock as the access time and keeps any existing pin.
        /// </summary>
        public Task RecordAddAsync(CasUri uri, long sizeBytes, CancellationToken ct = default)
            => ExecuteAsync("INSERT INTO cas_entries (uri, size_bytes, last_access_ticks) VALUES ($uri, $size, $time) " +
                            "ON CONFLICT(uri) DO UPDATE SET size_bytes = excluded.size_bytes, last_access_ticks = excluded.last_access_ticks",
                            uri, sizeBytes, DateTime.UtcNow, ct);

        /// <summary>
        /// Touching an unknown URI creates a row with size 0; on a known URI only the access time
        /// changes, so the size from RecordAdd and the pin stay. GetAllAsync reads the stored ticks
        /// back as UTC, so a local time passed here would be read as UTC.
        /// </summary>
        public Task RecordTouchAsync(CasUri uri, DateTime utcNow, CancellationToken ct = default)
            => ExecuteAsync("INSERT INTO cas_entries (uri, size_bytes, last_access_ticks) VALUES ($uri, $size, $time) " +
                            "ON CONFLICT(uri) DO UPDATE SET last_access_ticks = excluded.last_access_ticks",
                            uri, 0, utcNow, ct);

        public async Task<bool> IsPinnedAsync(CasUri uri, CancellationToken ct = default)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(ct).ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT pinned FROM cas_entries WHERE uri = $uri";
            command.Parameters.AddWithValue("$uri", uri.ToString());

            var pinned = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);
            // When no row exists the scalar is null, so an unknown URI reads as unpinned.
            return pinned != null && Convert.ToInt64(pinned) != 0;
        }

        /// <summary>
        /// Pinning an unknown URI creates a row with size 0 and the current time. Example: PinAsync
        /// followed by RecordAddAsync with 1024 bytes leaves one row with pinned 1 and size 1024,
        /// because the add's upsert leaves pinned alone.
        /// </summary>
        public Task PinAsync(CasUri uri, CancellationToken ct = default)
            => ExecuteAsync("INSERT INTO cas_entries (uri, size_bytes, last_access_ticks, pinned) VALUES ($uri, $size, $time, 1) " +
                            "ON CONFLICT(uri) DO UPDATE SET pinned = 1",
                            uri, 0, DateTime.UtcNow, ct);

        /// <summary>
        /// This only updates, so unpinning an unknown URI creates no row, and the default time
        /// passed in is never used.
        /// </summary>
        public Task UnpinAsync(CasUri uri, CancellationToken ct = default)
            => ExecuteAsync("UPDATE cas_entries SET pinned = 0 WHERE uri = $uri", uri, 0, default, ct);

        /// <summary>
        /// Rows whose URI no longer parses are left out, as in InMemoryCasIndex.
        /// </summary>
        public async Task<IReadOnlyList<CasIndexEntry>> GetAllAsync(CancellationToken ct)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(ct).ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = "SELECT uri, size_bytes, last_access_ticks, pinned FROM cas_entries";

            var results = new List<CasIndexEntry>();
            using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                // Rows that fail to parse are skipped here but stay in the table; they are simply
                // not returned.
                if (!CasUri.TryParse(reader.GetString(0), out var uri))
                    continue;

                results.Add(new CasIndexEntry(
                    uri,
                    reader.GetInt64(1),
                    new DateTime(reader.GetInt64(2), DateTimeKind.Utc),
                    reader.GetInt64(3) != 0));
            }

            return results;
        }

        public Task RecordRemoveAsync(CasUri uri, CancellationToken ct)
            => ExecuteAsync("DELETE FROM cas_entries WHERE uri = $uri", uri, 0, default, ct);

        /// <summary>
        /// Runs one statement. The values always go in as parameters ($uri, $size, $time); a
        /// statement that does not name one leaves it unused.
        /// </summary>
        private async Task ExecuteAsync(string sql, CasUri uri, long sizeBytes, DateTime time, CancellationToken ct)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync(ct).ConfigureAwait(false);

            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$uri", uri.ToString());
            command.Parameters.AddWithValue("$size", sizeBytes);
            // The time is stored as its ticks, an integer; default(DateTime) passes 0, which
            // statements without $time never read.
            command.Parameters.AddWithValue("$time", time.Ticks);

            await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }
    }
}
