using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Continua.Shared.Data.Hibernate
{
   /// <summary>
   /// Opens a pooled connection lazily on first use and hands it back to the factory on dispose.
   /// </summary>
   internal class ConnectionWrapper : IDatabaseConnection, IDisposable
   {
      private DbConnection _connection;
      private readonly DatabaseType _dbType;
      private bool disposing;

      public ConnectionWrapper(DatabaseType dbType)
      {
         _connection = null;
         _dbType = dbType;
      }

      public IDbConnection Connection
      {
         get
         {
            // After Dispose sets the field to null, reading Connection opens a fresh connection,
            // but the disposing flag then stops any later Dispose from closing it.
            if (_connection == null)
               _connection = NHibernateDatabaseFactory.GetConnection();
            return _connection;
         }
      }

      public DatabaseType DbType  => _dbType;

      /// <summary>
      /// Buffered, so all rows are read before returning and the reader never outlives the call.
      /// </summary>
      public IEnumerable<T> Query<T>(string sql, object param = null) => Connection.Query<T>(sql, param, buffered: true);

      public void Dispose()
      {
         if (!disposing && _connection != null)
         {
            disposing = true;
            NHibernateDatabaseFactory.CloseConnection(_connection);

            //We null out the connection object so that if the object is disposed multiple times, we don't incorrectly attempt to close the connection object again once someone is done with it
            _connection = null;
         }
      }
   }
}
