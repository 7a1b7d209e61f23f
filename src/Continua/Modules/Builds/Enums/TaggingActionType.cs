/*
 * Data-contract tagging actions: create, create or move, or delete a tag; zero is CreateNewTag.
 */
namespace Continua.Modules.Builds.Enums
{
    using System.Runtime.Serialization;

    [DataContract]
    public enum TaggingActionType
    {
        [EnumMember]
        CreateNewTag,
        [EnumMember]
        CreateNewTagOrMoveExistingTag,
        [EnumMember]
        DeleteExistingTag
    }
}
