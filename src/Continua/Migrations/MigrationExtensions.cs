using FluentMigrator.Builders.Create.Table;

namespace Continua.Migrations
{
    /// <summary>
    /// The columns that many tables share, in one place.
    /// </summary>
    public static class MigrationExtensions
    {
        public static ICreateTableColumnOptionOrWithColumnSyntax WithGuidPrimaryKeyColumn(this ICreateTableWithColumnSyntax table)
        {
            return table.WithColumn("id").AsGuid().NotNullable().PrimaryKey();
        }

        /// <summary>
        /// The ids of these tables come from core_nh_hilo, so the column is no identity.
        /// </summary>
        public static ICreateTableColumnOptionOrWithColumnSyntax WithIntPrimaryKeyColumn(this ICreateTableWithColumnSyntax table)
        {
            return table.WithColumn("id").AsInt32().NotNullable().PrimaryKey();
        }

        public static ICreateTableColumnOptionOrWithColumnSyntax WithNameColumn(this ICreateTableWithColumnSyntax table)
        {
            return table.WithColumn("name").AsString(128).NotNullable();
        }

        public static ICreateTableColumnOptionOrWithColumnSyntax WithDescriptionColumn(this ICreateTableWithColumnSyntax table)
        {
            return table.WithColumn("description").AsString(256).Nullable();
        }

        public static ICreateTableColumnOptionOrWithColumnSyntax WithArchivedColumn(this ICreateTableWithColumnSyntax table)
        {
            return table.WithColumn("archived").AsBoolean().NotNullable().WithDefaultValue(false);
        }

        /// <summary>
        /// The serialized plug-in of a row.
        /// </summary>
        public static ICreateTableColumnOptionOrWithColumnSyntax WithPlugInColumn(this ICreateTableWithColumnSyntax table)
        {
            return table.WithColumn("plugin").AsString(10485760).NotNullable();
        }

        /// <summary>
        /// Enums are stored as their integer value.
        /// </summary>
        public static ICreateTableColumnOptionOrWithColumnSyntax WithEnumColumn(this ICreateTableWithColumnSyntax table, string name)
        {
            return table.WithColumn(name).AsInt32().Nullable();
        }
    }
}
