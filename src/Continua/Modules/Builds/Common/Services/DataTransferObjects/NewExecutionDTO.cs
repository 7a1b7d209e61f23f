/*
 * Extends ExecutionDTO with a parent row id and parent item id, so a newly logged execution can be
 * placed under its parent; it can be built empty, from an id and iteration, or by copying an
 * existing execution.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class NewExecutionDTO : ExecutionDTO
    {
        public NewExecutionDTO() { }

        public NewExecutionDTO(Guid id, int iteration) : base(id, iteration) { }

        /// <summary>
        /// Copies nine members from the given execution, leaving ParentRowId and ParentItemId null;
        /// a null argument throws NullReferenceException.
        /// </summary>
        public NewExecutionDTO(ExecutionDTO executionDTO)
        {
            Id = executionDTO.Id;
            Finished = executionDTO.Finished;
            HasMessages = executionDTO.HasMessages;
            Iteration = executionDTO.Iteration;
            IterationText = executionDTO.IterationText;
            Result = executionDTO.Result;
            Started = executionDTO.Started;
            State = executionDTO.State;
            TimeStamp = executionDTO.TimeStamp;
        }

        [DataMember(Order = 10)]
        public string ParentRowId { get; set; }

        [DataMember(Order = 11)]
        public Guid? ParentItemId { get; set; }
    }
}
