/*
 * Adds three nullable columns to core_user: a temporary password of up to 256 characters, a GUID
 * password-reset link token, and that token's expiry time.
 */
using System;
using FluentMigrator;
namespace Continua.Migrations
{
    [Migration(1L)]
    public class Continua_1_0001 : Migration
    {
        public override void Up()
        {
            base.Create.Column("temporarypassword").OnTable("core_user").AsString(256).Nullable();
            base.Create.Column("passwordresetlinktoken").OnTable("core_user").AsGuid().Nullable();
            base.Create.Column("passwordresetexpires").OnTable("core_user").AsDateTime().Nullable();
        }
        public override void Down()
        {
            // Down drops exactly the columns Up created, which discards any values stored in them.
            base.Delete.Column("temporarypassword").FromTable("core_user");
            base.Delete.Column("passwordresetlinktoken").FromTable("core_user");
            base.Delete.Column("passwordresetexpires").FromTable("core_user");
        }
    }
}
