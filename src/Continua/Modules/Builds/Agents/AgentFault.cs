/*
 * Records a fault message against a registered agent; Agent is required, and Message is required
 * but may be empty, with a limit of 10240 characters.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Continua.Modules.Builds.Agents
{
    public class AgentFault
    {
        public AgentFault() { }

        public AgentFault(string message)
        {
            Message = message;
        }
    
        public virtual Guid Id { get; set; }

        [Required]
        public virtual RegisteredAgent Agent { get; set; }

        [Required(AllowEmptyStrings = true)]
        [StringLength(10240)]
        public virtual string Message { get; set; }
    }
}
