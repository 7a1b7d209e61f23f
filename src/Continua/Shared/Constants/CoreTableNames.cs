namespace Continua.Shared.Constants
{
    public static class CoreTableNames
    {
        public const string CoreUser = Database.TableNames.User;
        public const string CorePublisher = Database.TableNames.Publishers;
        public const string CorePropertyCollector = Database.TableNames.PropertyCollector;
    }

    public static class CoreConstants
    {
        public static class Database
        {
            public static class TableNames
            {
                /// <summary>
                /// Named in full because a bare Database here would bind to this nested class,
                /// making the constant refer to itself.
                /// </summary>
                public const string User = Shared.Constants.Database.TableNames.User;
                public const string Project = "core_project";
            }
        }
    }
}
