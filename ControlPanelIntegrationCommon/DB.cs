/*
 * Wraps one SQLite file under C:\ProgramData, named after the current process, that holds log
 * entries and periodic disk, CPU, memory and site bandwidth statistics. Each helper opens its own
 * connection, builds one SQL statement from its arguments and runs it under a process-wide
 * ReaderWriterLockSlim. Reads take the shared lock, while schema changes, inserts and deletes take
 * the exclusive one. Table, column and where text go into the SQL as given, and only Insert binds
 * values as parameters. Failures are logged with the query and rethrown, except in AddColumn,
 * which only logs.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace ControlPanelIntegrationCommon
{
    public static class DB
    {
        public enum DataType
        {
            TEXT,
            REAL,
            INTEGER,
            BLOB
        }

        public class SqliteColumn
        {
            public string ColumnName { get; set; }
            public bool PrimaryKey { get; set; }
            public DataType ColumnType { get; set; }
        }

        /// <summary>
        /// Several readers may overlap, but a write waits for them and blocks new readers. The lock
        /// only coordinates threads inside this process.
        /// </summary>
        private static ReaderWriterLockSlim readerWriterLock = new ReaderWriterLockSlim();
        
        /// <summary>
        /// Both the path and the connection string derive from the process name, so each executable
        /// gets its own database file. The two strings must name the same file.
        /// </summary>
        private static string LOG_DATABASE_PATH = $@"C:\ProgramData\{System.Diagnostics.Process.GetCurrentProcess().ProcessName}\integrationtools.db";

        internal static string LOG_CONNECTION_STRING = $@"Data Source=C:\ProgramData\{System.Diagnostics.Process.GetCurrentProcess().ProcessName}\integrationtools.db;Version=3;";
        
        /// <summary>
        /// The log and statistics tables and their date indexes are created only when the database
        /// file does not exist yet, and without IF NOT EXISTS; the first connection opened creates
        /// the file. The bandwidth table and its index use IF NOT EXISTS and are checked on every
        /// call, so an existing file that lacks them gains them too.
        /// </summary>
        public static void CreateDbIfNotExists()
        {
            // Create log database if it doesn't exist
            if (!File.Exists(LOG_DATABASE_PATH))
            {
                // ID INTEGER PRIMARY KEY makes ID the SQLite rowid alias, so rows inserted without
                // an ID get one assigned.
                CreateTable("LogEntries", new List<SqliteColumn>
                {
                    new SqliteColumn {ColumnName="ID", ColumnType=DataType.INTEGER, PrimaryKey=true },
                    new SqliteColumn {ColumnName="CallSite", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Date", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Exception", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Level", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Logger", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="MachineName", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Message", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="StackTrace", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Thread", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn {ColumnName="Username", ColumnType=DataType.TEXT, PrimaryKey=false }
                });

                // Dates are stored as INTEGER. DBLogCleanup compares DateRetrieved against
                // DateTime tick counts.
                CreateTable("DiskStatistics", new List<SqliteColumn>
                {
                    new SqliteColumn { ColumnName="DateRetrieved", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn { ColumnName="DriveName", ColumnType=DataType.TEXT, PrimaryKey=false },
                    new SqliteColumn { ColumnName="TotalDiskInBytes", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn { ColumnName="DiskUsageInBytes", ColumnType=DataType.INTEGER, PrimaryKey=false }
                });
                CreateIndex("disk_statistics_date_index", "DiskStatistics", "DateRetrieved");

                CreateTable("CpuStatistics", new List<SqliteColumn>
                {
                    new SqliteColumn { ColumnName="DateRetrieved", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn { ColumnName="CpuUsagePercent", ColumnType=DataType.REAL, PrimaryKey=false }
                });
                CreateIndex("cpu_statistics_date_index", "CpuStatistics", "DateRetrieved");

                CreateTable("MemoryStatistics", new List<SqliteColumn>
                {
                    new SqliteColumn { ColumnName="DateRetrieved", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn { ColumnName="TotalMemoryInBytes", ColumnType=DataType.INTEGER, PrimaryKey=false },
                    new SqliteColumn { ColumnName="MemoryUsageInBytes", ColumnType=DataType.INTEGER, PrimaryKey=false }
                });
                CreateIndex("memory_statistics_date_index", "MemoryStatistics", "DateRetrieved");
            }
            CreateTable("SiteBandwidthStatistics", new List<SqliteColumn>
            { 
                new SqliteColumn { ColumnName="SiteId", ColumnType=DataType.INTEGER, PrimaryKey=false },
                new SqliteColumn { ColumnName="SiteName", ColumnType=DataType.TEXT, PrimaryKey=false },
                new SqliteColumn { ColumnName="BandwidthUsage", ColumnType=DataType.INTEGER, PrimaryKey=false },
                new SqliteColumn { ColumnName="DateRetrieved", ColumnType=DataType.INTEGER, PrimaryKey=false },
                new SqliteColumn { ColumnName="LogDate", ColumnType=DataType.INTEGER, PrimaryKey=false }
            }, true);
            CreateIndex("site_bandwidth_statistics_index", "SiteBandwidthStatistics", "DateRetrieved", true);
        }

        /// <summary>
        /// AddColumn("LogEntries", "Extra", DataType.TEXT) runs ALTER TABLE LogEntries ADD COLUMN
        /// Extra TEXT, because the enum name is used as the SQL type. Unlike the other helpers it
        /// swallows any failure after logging, such as a column that already exists, so callers get
        /// no signal. ColumnExists can be used to check beforehand.
        /// </summary>
        public static void AddColumn(string tableName, string columnName, DataType columnType)
        {
            var query = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnType}";
            try
            {
                try
                {
                    readerWriterLock.EnterWriteLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                finally { readerWriterLock.ExitWriteLock(); }
            }
            catch
            {
                Logging.Log.Error($"Error occurred during ADD COLUMN: {query}");
            }
        }

        public static void CreateIndex(string indexName, string tableName, string columnName = null, bool ifNotExists = false)
        {
            var query = "";
            try
            {
                // When ifNotExists is false the clause collapses to an extra space.
                // CreateIndex("cpu_statistics_date_index", "CpuStatistics", "DateRetrieved") gives
                // CREATE INDEX  cpu_statistics_date_index ON CpuStatistics (DateRetrieved). A null
                // or empty columnName leaves the parenthesised column out.
                query = $"CREATE INDEX {(ifNotExists ? "IF NOT EXISTS" : "")} {indexName} ON {tableName}" + (string.IsNullOrEmpty(columnName) ? "" : $" ({columnName})");
                try
                {
                    readerWriterLock.EnterWriteLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                finally { readerWriterLock.ExitWriteLock(); }
            }
            catch
            {
                Logging.Log.Error($"Error occurred during CREATE INDEX: {query}");
                throw;
            }
        }

        public static bool ColumnExists(string tableName, string columnName)
        {
            var query = $"PRAGMA table_info({tableName})";

            bool exists = false;
            try
            {
                try
                {
                    readerWriterLock.EnterReadLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        using (var dr = command.ExecuteReader())
                        {
                            var nameIndex = dr.GetOrdinal("name");
                            while (dr.Read())
                            {
                                if (dr.GetString(nameIndex).Equals(columnName))
                                    exists = true;
                            }
                            // Returning from inside the try still runs the finally below, so the
                            // read lock is released on this path as well.
                            return exists;
                        }
                    }
                }
                finally { readerWriterLock.ExitReadLock(); }
            }
            catch (Exception)
            {
                Logging.Log.Error($"Error occurred during PRAGMA STATEMENT: {query}");
                throw;
            }
        }

        public static void CreateTable(string tableName, IEnumerable<SqliteColumn> columns, bool ifNotExists = false)
        {
            // This is checked before any SQL is built. A table with no key column is allowed.
            if (columns.Where(c => c.PrimaryKey).Count() > 1)
                throw new Exception("Could not create table. More than one column is marked as a PRIMARY KEY");

            var query = "";
            try
            {
                // Each column becomes "Name TYPE", plus " PRIMARY KEY" when flagged, and the
                // columns are joined by commas, for example ID INTEGER PRIMARY KEY,CallSite TEXT.
                query = $"CREATE TABLE {(ifNotExists ? "IF NOT EXISTS" : "")} {tableName} ({string.Join(",", columns.Select(k => string.Format("{0} {1}{2}", k.ColumnName, k.ColumnType, (k.PrimaryKey ? " PRIMARY KEY" : ""))))})";
                try
                {
                    readerWriterLock.EnterWriteLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                finally { readerWriterLock.ExitWriteLock(); }
            }
            catch
            {
                Logging.Log.Error($"Error occurred during CREATE TABLE: {query}");
                throw;
            }
        }

        /// <summary>
        /// Returns results by column: one list per column name, where index i of every list belongs
        /// to row i. The dictionary is created on the first row read, so a query with no rows
        /// returns null rather than an empty dictionary. whereClause is appended after a space and
        /// must carry its own WHERE or other keyword.
        /// </summary>
        public static Dictionary<string, List<object>> Select(string tableName, IEnumerable<string> fields, string whereClause = null)
        {
            var query = "";
            try
            {
                query = $"SELECT {string.Join(",", fields)} FROM {tableName}" + (string.IsNullOrEmpty(whereClause) ? "" : $" {whereClause}");
                try
                {
                    readerWriterLock.EnterReadLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    {
                        connection.Open();
                        using (var command = new SQLiteCommand(query, connection))
                        using (var dr = command.ExecuteReader())
                        {
                            // Two rows (1, 0.5) and (2, 0.7) from DateRetrieved, CpuUsagePercent
                            // give {DateRetrieved: [1, 2], CpuUsagePercent: [0.5, 0.7]}.
                            Dictionary<string, List<object>> rows = null;
                            while (dr.Read())
                            {
                                if (rows == null)
                                {
                                    rows = new Dictionary<string, List<object>>();
                                    for (int i = 0; i < dr.FieldCount; i++)
                                        rows[dr.GetName(i)] = new List<object>();
                                }
                                for (int i = 0; i < dr.FieldCount; i++)
                                    rows[dr.GetName(i)].Add(dr.GetValue(i));
                            }
                            return rows;
                        }
                    }
                }
                finally { readerWriterLock.ExitReadLock(); }
            }
            catch
            {
                Logging.Log.Error($"Error occurred during SELECT: {query}");
                throw;
            }
        }

        /// <summary>
        /// Returns the same result shape as the overload above, including null for no rows. field
        /// is inserted as given, so it may be one column, a comma-separated list or *.
        /// </summary>
        public static Dictionary<string, List<object>> Select(string tableName, string field, string whereClause = null)
        {
            var query = "";
            try
            {
                query = $"SELECT {field} FROM {tableName}" + (string.IsNullOrEmpty(whereClause) ? "" : $" {whereClause}");
                try
                {
                    readerWriterLock.EnterReadLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    {
                        connection.Open();
                        using (var command = new SQLiteCommand(query, connection))
                        using (var dr = command.ExecuteReader())
                        {
                            Dictionary<string, List<object>> rows = null;
                            while (dr.Read())
                            {
                                if (rows == null)
                                {
                                    rows = new Dictionary<string, List<object>>();
                                    for (int i = 0; i < dr.FieldCount; i++)
                                        rows[dr.GetName(i)] = new List<object>();
                                }
                                for (int i = 0; i < dr.FieldCount; i++)
                                    rows[dr.GetName(i)].Add(dr.GetValue(i));
                            }
                            return rows;
                        }
                    }
                }
                finally { readerWriterLock.ExitReadLock(); }
            }
            catch
            {
                Logging.Log.Error($"Error occurred during SELECT: {query}");
                throw;
            }
        }

        public static void Insert(string tableName, Dictionary<string, object> fieldsValues)
        {
            var query = "";
            try
            {
                query = $"INSERT INTO {tableName}" +
                            $" ({string.Join(",", fieldsValues.Select(fv => fv.Key))})" +
                            $" VALUES ({string.Join(",", fieldsValues.Select(fv => "@" + fv.Key))})";
                try
                {
                    readerWriterLock.EnterWriteLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        foreach (var kvp in fieldsValues)
                        {
                            // Values are passed to SQLite as bound parameters rather than written
                            // into the SQL text.
                            command.Parameters.AddWithValue($"@{kvp.Key}", kvp.Value);
                        }

                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                finally { readerWriterLock.ExitWriteLock(); }
            }
            catch
            {
                Logging.Log.Error($"Error occurred during INSERT: {query}");
                throw;
            }
        }

        /// <summary>
        /// A null or empty whereClause deletes every row in the table. This is the only helper that
        /// logs the exception itself along with the query.
        /// </summary>
        public static void Delete(string tableName, string whereClause)
        {
            var query = "";
            try
            {
                query = $"DELETE FROM {tableName}" + (string.IsNullOrEmpty(whereClause) ? "" : $" {whereClause}");
                try
                {
                    readerWriterLock.EnterWriteLock();
                    using (var connection = new SQLiteConnection(LOG_CONNECTION_STRING))
                    using (var command = new SQLiteCommand(query, connection))
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
                finally { readerWriterLock.ExitWriteLock(); }
            }
            catch (Exception e)
            {
                Logging.Log.Error(e, $"Error occurred during DELETE: {query}");
                throw;
            }
        }
    }
}
