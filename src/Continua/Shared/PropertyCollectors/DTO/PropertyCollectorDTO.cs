/*
 * Serializable data contract that describes one configured property collector: its namespace, the
 * names of the properties it produces, the plug-in that produces them, where it runs, and flags
 * for user creation, overriding and read-only state. The DataMember orders fix the sequence of
 * fields in the serialized contract.
 */
using Continua.DTO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Plugins.DTO;

namespace Continua.Shared.PropertyCollectors.DTO
{
    [DataContract(Name = "PropertyCollector")]
    public class PropertyCollectorDTO : DataTransferObject
    {
        public PropertyCollectorDTO()
        {
            PropertyNames = new List<String>();
        }

        public PropertyCollectorDTO(String @namespace, List<String> propertyNames, String description, PlugInDTO plugIn)
        {
            Namespace = @namespace;
            // Both constructors leave PropertyNames non-null, and a null list passed in here
            // becomes an empty one, but the public setter can still assign null later.
            PropertyNames = propertyNames ?? new List<String>();
            Description = description;
            PlugIn = plugIn;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }
        [DataMember(Order = 2)]
        public String Description { get; set; }
        [DataMember(Order = 3)]
        public IList<String> PropertyNames { get; set; }
        [DataMember(Order = 4)]
        public String Namespace { get; set; }
        [DataMember(Order = 5)]
        public PlugInDTO PlugIn { get; set; }
        [DataMember(Order = 6)]
        public PropertyCollectorRunOn RunOn { get; set; }
        [DataMember(Order = 7)]
        public Boolean UserCreated { get; set; }
        [DataMember(Order = 8)]
        public Boolean IsOverridden { get; set; }
        [DataMember(Order = 9)]
        public Boolean ReadOnly { get; set; }
    }
}
