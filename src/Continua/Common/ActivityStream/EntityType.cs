namespace Continua.Common.ActivityStream
{
    /// <summary>
    /// The entity type numbers that activity stream links (Link.Tag) carry.
    /// </summary>
    public static class EntityType
    {
        public const int Project = 0;
        public const int Configuration = 1;
    }
}
