using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Plugins.DTO
{
    /// <summary>
    /// Represents a lightweight copy of a PlugIn
    /// </summary>
    [DataContract( Name = "PlugIn" )]
    [SuppressMessage( "Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Property" )]
    public class PlugInDTO : DataTransferObject 
    {
        public PlugInDTO()
        {
            Properties = new List<PlugInPropertyDTO>();
        }

        public PlugInDTO(string name) : this()
        {
            Name = name;
        }

        public PlugInDTO(string name, IList<PlugInPropertyDTO> properties) : this(name)
        {
            // A null list keeps the empty list set by the default constructor, so Properties is
            // not left null by this constructor.
            if (properties != null) Properties = properties;
        }

        /// <summary>
        /// The name of the PlugIn.
        /// </summary>
        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember( Order = 2 )]
        public IList<PlugInPropertyDTO> Properties { get; set; }

        /// <summary>
        /// For an action being edited: its id and the StageEditId of its stage (empty for a new one).
        /// </summary>
        [DataMember( Order = 3 )]
        public Guid Id { get; set; }

        [DataMember( Order = 4 )]
        public Guid StageEditId { get; set; }

        public override string ToString()
        {
            return "PlugIn: " + Name;
        }

        /// <summary>
        /// Deep copy: each property is cloned, so editing the copy's settings leaves this plug-in
        /// untouched.
        /// </summary>
        public override object Clone()
        {
            // Throws if Properties was set to null through the public setter.
            var props = Properties.Select(p=>(PlugInPropertyDTO)p.Clone()).ToList();

            return new PlugInDTO(Name,props);
        }
    }
}
