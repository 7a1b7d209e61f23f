using System;
using System.Data.SqlClient;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using Continua.Common.Services.Faults;

namespace Continua.Shared.Exceptions {
    /// <summary>
    ///     Extension methods for exceptions
    /// </summary>
    public static class ExceptionExtensions {
        /// <summary>
        ///     The exception in full: types, messages and stack traces of it and its inner
        ///     exceptions, and the loader exceptions of a failed type load.
        /// </summary>
        public static string ToDetailedString(this Exception ex) {
            if (ex == null)
                return string.Empty;

            var sb = new StringBuilder(ex.ToString());
            if (ex is ReflectionTypeLoadException typeLoadException && typeLoadException.LoaderExceptions != null) {
                foreach (var loaderException in typeLoadException.LoaderExceptions) {
                    if (loaderException != null)
                        sb.AppendLine().Append("Loader exception: ").Append(loaderException.Message);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        ///     The WCF fault to send to remote callers in place of the exception. An exception
        ///     with no fault of its own gives a ServerErrorFault carrying its message.
        /// </summary>
        public static FaultException AsFault(this Exception ex) {
            if (ex is IContinuaFaultException faultException)
                return faultException.AsFault();

            if (ex is FaultException fault)
                return fault;

            return new FaultException<ServerErrorFault>(
                   new ServerErrorFault(),
                   new FaultReason(new FaultReasonText(ex.Message)),
                   new FaultCode("ServerError"));
        }

        /// <summary>
        ///     Whether the exception, or one inside it, says the database cannot be reached.
        /// </summary>
        public static bool IsDatabaseUnavailable(this Exception ex) {
            for (var current = ex; current != null; current = current.InnerException) {
                if (current is DatabaseUnavailableException || current is SocketException)
                    return true;

                // SQL Server: -1 and 2 connection errors, 53 server not found, 4060 database
                // cannot be opened.
                if (current is SqlException sqlEx && (sqlEx.Number == -1 || sqlEx.Number == 2 || sqlEx.Number == 53 || sqlEx.Number == 4060))
                    return true;

                // PostgreSQL: class 08 connection exceptions, 57P01-57P03 server shutting down or
                // not yet accepting connections. SqlState is read by reflection, as in
                // NHibernateDatabase.
                if (current.GetType().GetProperty("SqlState")?.GetValue(current) is string sqlState
                    && (sqlState.StartsWith("08", StringComparison.Ordinal) || sqlState.StartsWith("57P0", StringComparison.Ordinal)))
                    return true;
            }

            return false;
        }
    }
}
