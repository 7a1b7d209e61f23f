/*
 * Adds file, issue and tag counts and a first tag name to the changeset table, then fills them in
 * for existing rows. The three counts are non-null integers defaulting to 0, and firsttagname is a
 * nullable string of up to 1024 characters. The update statements must follow the column
 * additions, since they write into the new columns.
 */
using FluentMigrator;

namespace Continua.Migrations
{
    using global::Continua.Modules.Builds.Common;

    [Migration(104, "Add count fields to changeset")]
    public class Continua_1_0104 : Migration
    {
        public override void Down()
        {
        }

        public override void Up()
        {
            Alter.Table(BuildConstants.Database.TableNames.Changeset)
                .AddColumn(BuildConstants.Database.ChangesetColumns.FileCount).AsInt32().NotNullable().WithDefaultValue(0);

            Alter.Table(BuildConstants.Database.TableNames.Changeset)
                .AddColumn(BuildConstants.Database.ChangesetColumns.IssueCount).AsInt32().NotNullable().WithDefaultValue(0);

            Alter.Table(BuildConstants.Database.TableNames.Changeset)
                .AddColumn(BuildConstants.Database.ChangesetColumns.TagCount).AsInt32().NotNullable().WithDefaultValue(0);

            Alter.Table(BuildConstants.Database.TableNames.Changeset)
                .AddColumn(BuildConstants.Database.ChangesetColumns.FirstTagName).AsString(1024).Nullable();

            // A correlated subquery counts each changeset's file rows; a changeset with none gets
            // count(*) = 0, matching the column default.
            Execute.Sql($"update {BuildConstants.Database.TableNames.Changeset} set filecount = (select count(*) from {BuildConstants.Database.TableNames.ChangesetFile} where {BuildConstants.Database.TableNames.ChangesetFile}.changesetid = {BuildConstants.Database.TableNames.Changeset}.id);");
            Execute.Sql($"update {BuildConstants.Database.TableNames.Changeset} set issuecount = (select count(*) from {BuildConstants.Database.TableNames.ChangesetIssue} where {BuildConstants.Database.TableNames.ChangesetIssue}.changesetid = {BuildConstants.Database.TableNames.Changeset}.id);");
            Execute.Sql($"update {BuildConstants.Database.TableNames.Changeset} set tagcount = (select count(*) from {BuildConstants.Database.TableNames.ChangesetTag} where {BuildConstants.Database.TableNames.ChangesetTag}.changesetid = {BuildConstants.Database.TableNames.Changeset}.id);");
            // min(name) over no tag rows is NULL, so changesets without tags keep a NULL
            // firsttagname. Otherwise it is the lowest name, for example tags beta and alpha give
            // alpha, the same expression the changeset views use.
            Execute.Sql($"update {BuildConstants.Database.TableNames.Changeset} set firsttagname = (select cast(min(name) as text) from {BuildConstants.Database.TableNames.ChangesetTag} where {BuildConstants.Database.TableNames.ChangesetTag}.changesetid = {BuildConstants.Database.TableNames.Changeset}.id);");
        }
    }
}
