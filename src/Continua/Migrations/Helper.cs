/*
 * Builds raw SQL that deletes duplicate rows, meaning rows sharing the same values in the given
 * columns, with one variant for SQL Server and one for PostgreSQL; each keeps one row per group.
 */
using System.Linq;

namespace Continua.Migrations
{
    internal static class Helper
    {
        public static string GetRemoveDuplicatesSQLServerStr(string tblName, string[] colNames)
        {
            // ROW_NUMBER restarts for each combination of column values, and ORDER BY (SELECT 0)
            // imposes no order, so which duplicate survives as RN 1 is arbitrary.
            return @"WITH cte
						AS
						(
							SELECT ROW_NUMBER() OVER (PARTITION BY " + string.Join(", ", colNames) +
						@"
							ORDER BY (SELECT 0)) RN
							FROM " + tblName +
						@"
						)
						DELETE FROM cte WHERE RN > 1 ";
        }

        public static string GetRemoveDuplicatesPostgresStr(string tblName, string[] colNames)
        {
            string retVal = "DELETE FROM " + tblName + " a " +
                            @"
						WHERE a.ctid <> (SELECT min(b.ctid) 
						FROM " + tblName + " b ";

            int i = 0;
            foreach (string col in colNames)
            {
                // The first column opens the subquery's WHERE and later ones add AND, so columns x
                // and y give WHERE a.x = b.x AND a.y = b.y; the row with the smallest ctid in each
                // group is kept.
                if (i == 0)
                {
                    retVal = retVal + "WHERE a." + col + " = b." + col + " ";
                }
                else
                {
                    retVal = retVal + "AND a." + col + " = b." + col + " ";
                }

                i++;
            }

            retVal = retVal + ")";

            return retVal;
        }
    }
}
