/*
 * Classifies database types: PostgreSQL is PostgreSQL, and every other value counts as SQL Server.
 */
namespace Continua.Shared.Data
{
   public static class DatabaseTypeExtensions
   {
      public static bool IsSQLServer(this DatabaseType dbtype) => dbtype != DatabaseType.PostgreSQL;

      public static bool IsPostgreSQL(this DatabaseType dbtype) => dbtype == DatabaseType.PostgreSQL;
   }
}
