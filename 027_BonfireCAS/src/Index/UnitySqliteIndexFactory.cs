using System;
using System.IO;
using Bonfire.CAS.Abstractions;
using Microsoft.Data.Sqlite;

namespace Bonfire.CAS.Index
{
    public sealed class UnitySqliteIndexOpenResult
    {
        public UnitySqliteIndexOpenResult(ICasIndex index, bool requiresRebuildFromDisk, string dbPath)
        {
            Index                   = index;
            RequiresRebuildFromDisk = requiresRebuildFromDisk;
            DbPath                  = dbPath;
        }

        public ICasIndex Index { get; }
        /// <summary>
        /// True when the index table was just created, so the index is empty and must be filled
        /// from the blobs on disk.
        /// </summary>
        public bool RequiresRebuildFromDisk { get; }
        public string DbPath { get; }
    }

    public static class UnitySqliteIndexFactory
    {
        /// <summary>
        /// Opens the index database, creating the file and its table when missing. A file that is
        /// not a readable database is replaced by a new one, since the index can be rebuilt.
        /// </summary>
        public static UnitySqliteIndexOpenResult OpenOrCreate(string dbPath)
        {
            if (string.IsNullOrWhiteSpace(dbPath))
                throw new ArgumentException("Index database path is required.", nameof(dbPath));

            dbPath = Path.GetFullPath(dbPath);
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));

            var index = new SqliteCasIndex(dbPath);
            bool created;
            try
            {
                created = index.EnsureSchema();
            }
            catch (SqliteException)
            {
                SqliteConnection.ClearAllPools();
                File.Delete(dbPath);
                created = index.EnsureSchema();
            }

            return new UnitySqliteIndexOpenResult(index, created, dbPath);
        }
    }
}
