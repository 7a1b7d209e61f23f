/*
 * Groups VariableDTO entries under a name and links to an enclosing namespace through Parent, so
 * namespaces nest as a chain.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract]
    public class VariableNamespaceDTO
    {
        [DataMember( Order = 1 )]
        public Guid Id { get; set; }

        [DataMember( Order = 2 )]
        public string Name { get; set; }

        [DataMember( Order = 3 )]
        public virtual VariableNamespaceDTO Parent { get; set; }

        [DataMember( Order = 4 )]
        public VariableDTO[] Variables { get; set; }
    }
}
