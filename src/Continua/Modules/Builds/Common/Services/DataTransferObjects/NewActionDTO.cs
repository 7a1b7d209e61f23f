/*
 * Extends ActionDTO with a parent row id, parent item id and iteration, so a newly logged action
 * can be placed under its parent.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class NewActionDTO : ActionDTO
    {
        /// <summary>
        /// Copies six members from the given action; Executions is assigned, not cloned, the three
        /// added members stay null, and a null argument throws NullReferenceException.
        /// </summary>
        public NewActionDTO(ActionDTO actionDTO)
        {
            Id = actionDTO.Id;
            HasChildren = actionDTO.HasChildren;
            Executions = actionDTO.Executions;
            Name = actionDTO.Name;
            NameEx = actionDTO.NameEx;
            TypeName = actionDTO.TypeName;
        }

        [DataMember(Order = 7)]
        public string ParentRowId { get; set; }

        [DataMember(Order = 8)]
        public Guid? ParentItemId { get; set; }

        [DataMember(Order = 9)]
        public int? Iteration { get; set; }
    }
}
