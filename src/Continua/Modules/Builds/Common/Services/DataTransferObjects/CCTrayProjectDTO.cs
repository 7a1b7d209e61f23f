/*
 * Carries one configuration's status as a flat record. The slugs and the name identify it, and the
 * activity, last result, last and next build times and last build label describe its state. The
 * constructor sets nothing, so strings start null and enums start at their zero value.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    [DataContract]
    public class CCTrayProjectDTO: DTO.DataTransferObject
    {
        public CCTrayProjectDTO()
        {
        }
        
        [DataMember(Order = 1)]
        public string ProjectSlug
        {
            get;
            set;
        }
        
        [DataMember(Order = 2)]
        public string ConfigSlug
        {
            get;
            set;
        }
        
        [DataMember(Order = 3)]
        public string Name
        {
            get;
            set;
        }
        
        [DataMember(Order = 4)]
        public CCTrayActivity Activity
        {
            get;
            set;
        }
        
        [DataMember(Order = 5)]
        public CCTrayLastBuildStatus LastBuildStatus
        {
            get;
            set;
        }
        
        /// <summary>
        /// This is non-nullable, so a configuration that has never built sends DateTime.MinValue
        /// unless a caller sets it. NextBuildTime behaves the same way.
        /// </summary>
        [DataMember(Order = 6)]
        public DateTime LastBuildTime
        {
            get;
            set;
        }
        
        [DataMember(Order = 7)]
        public DateTime NextBuildTime
        {
            get;
            set;
        }
        
        [DataMember(Order = 8)]
        public string LastBuildLabel
        {
            get;
            set;
        }

    }
}
