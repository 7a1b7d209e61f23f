/*
 * Carries a batch of new log content, stages, actions, messages and executions, plus flags for
 * whether more messages remain and whether the build has finished. The constructor creates all
 * four lists empty, and both flags start false.
 */
using Continua.DTO;
using Continua.Stepping.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    public class LogUpdatesDTO : DataTransferObject
    {
        public LogUpdatesDTO()
        {
            Stages = new List<StageDTO>();
            Actions = new List<NewActionDTO>();
            Messages = new List<NewMessage>();
            Executions = new List<NewExecutionDTO>();
        }

        [DataMember(Order = 1)]
        public IList<StageDTO> Stages { get; set; }

        [DataMember(Order = 2)]
        public IList<NewActionDTO> Actions { get; set; }

        [DataMember(Order = 3)]
        public IList<NewMessage> Messages { get; set; }

        [DataMember(Order = 4)]
        public IList<NewExecutionDTO> Executions { get; set; }

        /// <summary>
        /// Set by whoever fills the batch; nothing here sets it, so a fresh object reports false.
        /// </summary>
        [DataMember(Order = 7)]
        public bool AdditionalMessagesExist { get; set; }

        [DataMember(Order = 8)]
        public bool BuildFinished { get; set; }
    }
}
