/*
 * Pairs a revision string with its comment for transfer. Its only logic is the null handling in
 * one constructor.
 */
using Continua.DTO;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class ChangesetQueryInfoDTO
    {
        public ChangesetQueryInfoDTO()
        {
            
        }
        
        /// <summary>
        /// Null arguments become empty strings, so objects built here never carry null. The
        /// parameterless constructor and the setters still allow null.
        /// </summary>
        public ChangesetQueryInfoDTO(string commit, string comment)
        {
            Revision = commit ?? string.Empty;
            Comment = comment ?? string.Empty;
        }

        [DataMember(Order = 1)]
        public string Revision
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public string Comment
        {
            get;
            set;
        }
    }
}
