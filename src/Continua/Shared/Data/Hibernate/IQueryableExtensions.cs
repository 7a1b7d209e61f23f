/*
 * Renders an NHibernate LINQ query as SQL text followed by its parameter values. The session is
 * read from the query provider by reflection, NHibernate's AST translator turns the expression
 * into SQL, and each named parameter is then appended.
 */
using NHibernate;
using NHibernate.Engine;
using NHibernate.Hql.Ast.ANTLR;
using NHibernate.Linq;
using NHibernate.Type;
using System.Linq;
using System.Reflection;

namespace Continua.Shared.Data.Hibernate
{
    // Continua.ISession would hide the NHibernate type here.
    using ISession = NHibernate.ISession;

   public static class IQueryableExtensions
   {
      public static string ToSql(this IQueryable queryable)
      {
         var provider = queryable.Provider as DefaultQueryProvider;
         // Session is not public on DefaultQueryProvider, so it is read by reflection. A provider
         // of any other type leaves provider null.
         var sessionField = typeof(DefaultQueryProvider).GetProperty("Session", BindingFlags.NonPublic | BindingFlags.Instance);
         var session = sessionField.GetValue(provider, null) as ISession;
         var sessionImpl = session.GetSessionImplementation();
         var sessionFactoryImpl = sessionImpl.Factory;
         var nhLinqExpression = new NhLinqExpression(queryable.Expression, sessionFactoryImpl);
         var translatorFactory = new ASTQueryTranslatorFactory();
         // Only the first translator's SQL string is kept.
         string sql = translatorFactory.CreateQueryTranslators(nhLinqExpression, null, false, sessionImpl.EnabledFilters, sessionFactoryImpl).First().SQLString;
         var paramsDictionary = nhLinqExpression.ParameterValuesByName.ToDictionary((x) => x.Key, (x) => x.Value.Item1);
         // The result looks like 'select …' Parameters are (p0:'5'; ), with each value in its
         // default string form.
         string sqlWithParams = "'" + sql + "' Parameters are (";
         foreach (var value in paramsDictionary)
         {
            sqlWithParams += $"{value.Key}:'{value.Value}'; ";
         }
         sqlWithParams += ")";
         return sqlWithParams;
      }
   }
}
