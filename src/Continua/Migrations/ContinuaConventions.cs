/*
 * Supplies FluentMigrator naming conventions that give unnamed primary keys, unique constraints,
 * foreign keys and indexes a generated name, plus a convention set that registers them. Each Apply
 * writes a name only when the current one is null or empty, so explicit names are kept. It changes
 * the definition in place and returns the same expression object. ContinuaConventionSet puts each
 * naming convention ahead of one shared DefaultSchemaConvention instance in the constraint,
 * foreign key and index lists, and that same instance also serves sequences and the
 * SchemaConvention property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FluentMigrator.Expressions;
using FluentMigrator.Model;
using FluentMigrator.Runner.Conventions;

namespace Continua.Migrations
{
    /// <summary>
    /// Names constraint expressions that arrive without a name, telling primary keys from unique
    /// constraints by IsPrimaryKeyConstraint.
    /// </summary>
    public class ContinuaConstraintNameConvention : IConstraintConvention
    {
        /// <summary>
        /// When a primary key is created the constraint name value can be empty. This convention will just fill in a valid name for the constraint
        /// </summary>
        /// <param name="expression">Expression</param>
        /// <returns>Constraint Expression</returns>
        public IConstraintExpression Apply(IConstraintExpression expression)
        {
            if (string.IsNullOrEmpty(expression.Constraint.ConstraintName))
                expression.Constraint.ConstraintName = GetConstraintName(expression.Constraint);

            return expression;
        }

        /// <summary>
        /// Convention is the following - pk_tablename_column or uc_tablename_column, all in lower case
        /// </summary>
        /// <param name="expression">Constraint Expression</param>
        /// <returns>ConstraintName convention</returns>
        private static string GetConstraintName(ConstraintDefinition expression)
        {
            var constraintName = new StringBuilder();
            // Any constraint that is not a primary key gets the uc_ prefix.
            constraintName.Append(expression.IsPrimaryKeyConstraint ? "pk_" : "uc_");
            constraintName.Append(expression.TableName);

            foreach (var column in expression.Columns)
            {
                constraintName.Append('_').Append(column);
            }

            // Lowercasing is applied once to the whole string, table and columns included, using
            // the current culture; for example table Users with columns Email and Tenant gives
            // uc_users_email_tenant.
            return constraintName.ToString().ToLower();
        }
    }

    public class ContinuaConventionSet : IConventionSet
    {
        public ContinuaConventionSet()
        {
            // One instance is created and shared by several convention lists and the
            // SchemaConvention property; it is built with a null default schema name.
            var defaultSchemaConvention = new DefaultSchemaConvention(new DefaultSchemaNameConvention(null));

            // Primary keys declared on column definitions are named here, while primary keys
            // created as constraint expressions go through ContinuaConstraintNameConvention.
            ColumnsConventions = new List<IColumnsConvention> { new ContinuaPrimaryKeyNameConvention() };
            // In each list the naming convention comes before the shared schema convention.
            ConstraintConventions = new List<IConstraintConvention>
                                        {
                                           new ContinuaConstraintNameConvention(),
                                            defaultSchemaConvention
                                        };
            ForeignKeyConventions = new List<IForeignKeyConvention>
                                        {
                                            new ContinuaForeignKeyNameConvention(),
                                            defaultSchemaConvention
                                        };
            IndexConventions = new List<IIndexConvention>
                                   {
                                      new ContinuaIndexNameConvention(),
                                       defaultSchemaConvention
                                   };
            SequenceConventions = new List<ISequenceConvention> { defaultSchemaConvention };
            AutoNameConventions = new List<IAutoNameConvention> { new DefaultAutoNameConvention() };
            SchemaConvention = defaultSchemaConvention;
            // Built with a null root path.
            RootPathConvention = new DefaultRootPathConvention(null);
        }

        public IRootPathConvention RootPathConvention { get; }
        public DefaultSchemaConvention SchemaConvention { get; }
        public IList<IColumnsConvention> ColumnsConventions { get; }
        public IList<IConstraintConvention> ConstraintConventions { get; }
        public IList<IForeignKeyConvention> ForeignKeyConventions { get; }
        public IList<IIndexConvention> IndexConventions { get; }
        public IList<ISequenceConvention> SequenceConventions { get; }
        public IList<IAutoNameConvention> AutoNameConventions { get; }
    }

    public class ContinuaForeignKeyNameConvention : IForeignKeyConvention
    {
        /// <summary>
        /// Applies the convention of fk_ForeignTableName_ForeignColumn_PrimaryTableName_PrimaryColumn if
        /// the user has not provided a Foreign Key Name
        /// </summary>
        /// <param name="expression">Forign Key Expression</param>
        /// <returns>the foreign key expression</returns>
        public IForeignKeyExpression Apply(IForeignKeyExpression expression)
        {
            if (string.IsNullOrEmpty(expression.ForeignKey.Name))
                expression.ForeignKey.Name = GetForeignKeyName(expression.ForeignKey);

            return expression;
        }

        /// <summary>
        /// The convention is the following - fk_ForeignTableName_ForeignColumn_PrimaryTableName_PrimaryColumn  For example:
        /// fk_Employee_location_id_location_id
        /// </summary>
        /// <param name="foreignKey">Foreight Key Definition</param>
        /// <returns>the foreign key name convention</returns>
        private static string GetForeignKeyName(ForeignKeyDefinition foreignKey)
        {
            var sb = new StringBuilder();

            sb.Append("fk_");
            // The foreign table name is appended as given, while the column names and the primary
            // table are lowercased; the documented example fk_Employee_location_id_location_id
            // comes from foreign table Employee, foreign column location_id, primary table
            // location and primary column id.
            sb.Append(foreignKey.ForeignTable);
            foreach (var column in foreignKey.ForeignColumns)
            {
                sb.Append("_");
                sb.Append(column.ToLowerInvariant());
            }

            sb.Append("_");
            sb.Append(foreignKey.PrimaryTable.ToLowerInvariant());
            // Every column of a composite key is appended in its listed order, on both the foreign
            // and the primary side.
            foreach (var column in foreignKey.PrimaryColumns)
            {
                sb.Append("_");
                sb.Append(column.ToLowerInvariant());
            }

            return sb.ToString();
        }
    }

    public class ContinuaIndexNameConvention : IIndexConvention
    {
        /// <summary>
        /// Applies the Index convention for indexs that don't have a provided name
        /// </summary>
        /// <param name="expression">the index expression</param>
        /// <returns>the index expression</returns>
        public IIndexExpression Apply(IIndexExpression expression)
        {
            if (string.IsNullOrEmpty(expression.Index.Name))
                expression.Index.Name = GetIndexName(expression.Index);

            return expression;
        }

        /// <summary>
        /// The convention is the following - ix_TableName_ColumnName 
        /// </summary>
        /// <param name="index">Index Definition</param>
        /// <returns>index name</returns>
        private static string GetIndexName(IndexDefinition index)
        {
            var sb = new StringBuilder();

            sb.Append("ix_");
            sb.Append(index.TableName.ToLowerInvariant());
            // Columns are appended in definition order and their sort direction is not part of the
            // name; table Orders with columns CustomerId and Date gives ix_orders_customerid_date.
            foreach (var column in index.Columns)
            {
                sb.Append("_");
                sb.Append(column.Name.ToLowerInvariant());
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Names primary keys declared inline on column definitions rather than through a separate
    /// constraint.
    /// </summary>
    public class ContinuaPrimaryKeyNameConvention : IColumnsConvention
    {
        public IColumnsExpression Apply(IColumnsExpression expression)
        {
            foreach (var column in expression.Columns)
            {
                if (column.IsPrimaryKey)
                {
                    if (string.IsNullOrEmpty(column.PrimaryKeyName))
                    {
                        // A column's own TableName takes precedence, and the expression's
                        // TableName is used when the column has none.
                        string tableNameForConvention = string.IsNullOrEmpty(column.TableName) ? expression.TableName : column.TableName;
                        column.PrimaryKeyName = GetPrimaryKeyName(tableNameForConvention);
                    }
                }
            }

            return expression;
        }

        private static string GetPrimaryKeyName(string tableName)
        {
            // The name holds only the table, so every unnamed primary key column of one table gets
            // the same name, for example pk_orders for table Orders.
            return "pk_" + tableName.ToLowerInvariant();
        }
    }
}
