// Stand-in for SQL Server Compact (System.Data.SqlServerCe), a Windows-only embedded database that no
// package serves here. It holds the members the legacy build log sessions call; no SQL Server Compact
// database can be created or opened, so every data call throws NotSupportedException.
using System;
using System.Collections.Generic;

namespace System.Data.SqlServerCe
{
    internal static class SqlCeUnavailable
    {
        public static NotSupportedException Error()
        {
            return new NotSupportedException("SQL Server Compact databases are not supported on this platform.");
        }
    }

    public sealed class SqlCeEngine : IDisposable
    {
        public SqlCeEngine(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public void CreateDatabase()
        {
            throw SqlCeUnavailable.Error();
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : IDisposable
    {
        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public void Open()
        {
            throw SqlCeUnavailable.Error();
        }

        public void Close()
        {
        }

        /// <summary>
        /// Unlike SQL Server Compact's CreateCommand, the returned command is not tied to this
        /// connection; this stub's command has no Connection at all.
        /// </summary>
        public SqlCeCommand CreateCommand()
        {
            return new SqlCeCommand();
        }

        public SqlCeTransaction BeginTransaction()
        {
            throw SqlCeUnavailable.Error();
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeTransaction : IDisposable
    {
        public void Commit()
        {
            throw SqlCeUnavailable.Error();
        }

        public void Rollback()
        {
            throw SqlCeUnavailable.Error();
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeCommand : IDisposable
    {
        public string CommandText { get; set; }

        public SqlCeTransaction Transaction { get; set; }

        public SqlCeParameterCollection Parameters { get; } = new SqlCeParameterCollection();

        public int ExecuteNonQuery()
        {
            throw SqlCeUnavailable.Error();
        }

        public object ExecuteScalar()
        {
            throw SqlCeUnavailable.Error();
        }

        public SqlCeDataReader ExecuteReader()
        {
            throw SqlCeUnavailable.Error();
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeParameterCollection
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>
        /// Returns nothing and keeps one value per name, overwriting a repeated name, whereas SQL
        /// Server Compact's AddWithValue returns the SqlCeParameter it adds.
        /// </summary>
        public void AddWithValue(string parameterName, object value)
        {
            _values[parameterName] = value;
        }

        public void Clear()
        {
            _values.Clear();
        }
    }

    public sealed class SqlCeDataReader : IDisposable
    {
        private SqlCeDataReader()
        {
        }

        public bool Read() => throw SqlCeUnavailable.Error();
        public bool IsDBNull(int ordinal) => throw SqlCeUnavailable.Error();
        public int GetInt32(int ordinal) => throw SqlCeUnavailable.Error();
        public string GetString(int ordinal) => throw SqlCeUnavailable.Error();
        public DateTime GetDateTime(int ordinal) => throw SqlCeUnavailable.Error();
        public decimal GetDecimal(int ordinal) => throw SqlCeUnavailable.Error();
        public Guid GetGuid(int ordinal) => throw SqlCeUnavailable.Error();

        public void Dispose()
        {
        }
    }
}
